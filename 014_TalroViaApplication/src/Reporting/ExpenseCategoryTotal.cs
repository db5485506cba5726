using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>One category on an expense register: how many entries, and
/// for how much.</summary>
[EditionFeature(Feature.PosLedger)]
public readonly record struct ExpenseCategoryTotal(string CategoryName, int Count, Money Amount);

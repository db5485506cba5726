using System;
using TalroVia.Core.Editions;

namespace TalroVia.Application.SalespersonCommission;

/// <summary>
/// A salesperson offered for choosing: just the id and the name.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public sealed record Salesperson(Guid Uid, string Name);

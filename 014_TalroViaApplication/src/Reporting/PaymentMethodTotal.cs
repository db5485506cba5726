using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Reporting;

/// <summary>One payment method's count of payments and the amount they took.</summary>
[EditionFeature(Feature.CoreTill)]
public readonly record struct PaymentMethodTotal(
    string MethodName,
    int Count,
    Money Amount);

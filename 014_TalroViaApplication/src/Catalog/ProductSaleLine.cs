using TalroVia.Application.Security;

namespace TalroVia.Application.Catalog;

/// <summary>One settled line of this product: when, how much, and at what price.</summary>
public readonly record struct ProductSaleLine(
    Guid SaleUid,
    DateTimeOffset OccurredAt,
    long QuantityScaled,
    long NetScaled,
    long GrossScaled);

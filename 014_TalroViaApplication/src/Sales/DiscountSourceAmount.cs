using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// One row of the breakdown the discount panel shows — a source and what it
/// gives away in this sale. Never re-derived by the destination, so the sum of
/// the figures is what the merchant sees, not a second opinion about it.
/// </summary>
public sealed record DiscountSourceAmount(DiscountSources Source, Money Amount);

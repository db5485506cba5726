/*
 * Carries the cart's state-bearing data as one immutable record, with required identifiers,
 * currency, customer name and lines, and defaults for the rest.
 */
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// The cart's state-bearing data as one value: two projections are equal when every field is equal.
/// </summary>
public sealed record CartStateProjection
{
    public required Guid RegisterUid { get; init; }
    public required Guid BranchUid { get; init; }
    public SaleMode Mode { get; init; }
    public required string CustomerDisplayName { get; init; }
    public Guid CustomerUid { get; init; }
    public CustomerGroupDiscount CustomerGroup { get; init; } = CustomerGroupDiscount.None;
    /// <summary>
    /// Defaults to -1, below any zero-based line position, when no index is set.
    /// </summary>
    public int SelectedLineIndex { get; init; } = -1;
    public required Currency Currency { get; init; }
    public RoundingMode RoundingMode { get; init; }
    public ManualDiscount InvoiceDiscount { get; init; } = ManualDiscount.None;
    /// <summary>
    /// Record equality compares this list by reference, not by its lines.
    /// </summary>
    public required IReadOnlyList<CartLineInput> Lines { get; init; }
    public FoodServiceOrderType? OrderType { get; init; }
    public Guid SalespersonUid { get; init; }
}

using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// The bills-review read's filter block: bills over a date range, per supplier, by status,
/// above a minimum total, up to a limit.
/// </summary>
public readonly record struct BillQuery(
    Guid SupplierUid, BillStatus Status, DateOnly? From, DateOnly? To,
    Money? MinimumTotal, int Limit)
{
    /// <summary>Every bill, of every supplier.</summary>
    public static BillQuery All(int limit) => new(
        SupplierUid: Guid.Empty, Status: BillStatus.Any, From: null, To: null,
        MinimumTotal: null, Limit: limit);

    /// <summary>One supplier's bills.</summary>
    public static BillQuery Of(Guid supplierUid, int limit) => new(
        SupplierUid: supplierUid, Status: BillStatus.Any, From: null, To: null,
        MinimumTotal: null, Limit: limit);

    /// <summary>
    /// Returns a copy with only the status replaced; the rest of the filter is kept, so calls can
    /// be chained in any order after All or Of.
    /// </summary>
    public BillQuery With(BillStatus status) => this with { Status = status };
    /// <summary>
    /// Either bound may be null to leave that side of the date range open; passing both null clears
    /// a range set earlier in the chain.
    /// </summary>
    public BillQuery Between(DateOnly? from, DateOnly? to) => this with { From = from, To = to };

    /// <summary>A floor on bill totals.</summary>
    public BillQuery Above(Money? minimum) => this with { MinimumTotal = minimum };
}

using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Receive goods — the single authenticated path for taking stock in. Back office, handheld and the
/// auto-generated receipt (from a payment with no PO) all use this same contract. A device may be
/// supplied up-front; otherwise the receipt arrives waiting for its bill and devices are entered when it lands.
/// </summary>
public sealed record ReceiveGoods(
    Guid ClientKey,
    Guid SupplierUid,
    Guid? OrderUid,
    Guid LocationUid,
    DateTimeOffset? ReceivedAtUtc,
    string? DeliveryReference,
    string? Note,
    IReadOnlyList<GoodsReceiptLine> Lines,
    IReadOnlyList<IReadOnlyList<DeviceUnitEntry>>? Devices = null)
{
    /// <summary>The devices entered for line <paramref name="line"/> (null for a non-device line).</summary>
    public IReadOnlyList<DeviceUnitEntry>? DevicesOf(int line) =>
        Devices is { } all && line >= 0 && line < all.Count && all[line] is { Count: > 0 } mine ? mine : null;

    /// <summary>
    /// True only when some line carries at least one device; null or empty inner lists don't count,
    /// matching DevicesOf returning null for them.
    /// </summary>
    public bool HasDevices => Devices?.Any(d => d is { Count: > 0 }) == true;
}

/// <summary>
/// Void a goods receipt as a whole — a delivery that never arrived, or was entered against the wrong
/// order. The stock put in by its lines is reversed, and the order's receipt status is updated to match.
/// </summary>
public sealed record VoidGoodsReceipt(Guid ReceiptUid, string? Reason);

/// <summary>The goods-receipt listing filter, mirroring the PO list's shape.</summary>
public sealed record GoodsReceiptQuery
{
    /// <summary>
    /// Each null filter is left unapplied, so an empty query lists every receipt.
    /// </summary>
    public Guid? SupplierUid { get; init; }
    public Guid? OrderUid { get; init; }
    public Guid? LocationUid { get; init; }
    /// <summary>Only receipts for the selected date range.</summary>
    public DateOnly? From { get; init; }
    /// <summary>
    /// Paired with From; either end may be left null, leaving that side of the range open.
    /// </summary>
    public DateOnly? To { get; init; }
    /// <summary>Only the receipts still waiting for their supplier's bill — the auto-generated ones being finished.</summary>
    public bool WaitingForBillOnly { get; init; }
    /// <summary>
    /// Empty means no search filter; the default keeps it non-null so callers need no null check.
    /// </summary>
    public string Search { get; init; } = string.Empty;
    public int Offset { get; init; }
    /// <summary>
    /// Page size defaults to 100 receipts; Offset counts receipts skipped from the start of the
    /// filtered list.
    /// </summary>
    public int Limit { get; init; } = 100;
}

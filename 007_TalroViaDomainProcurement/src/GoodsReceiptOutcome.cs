namespace TalroVia.Domain.Procurement;

using TalroVia.Core.Monetary;

/// <summary>
/// The result of booking a goods receipt, carried as data rather than as an exception.
/// <para>
/// <see cref="Total"/> is in the receipt's currency on every verdict. A refused outcome carries
/// <see cref="Money.Zero"/> in that currency.
/// </para>
/// </summary>
public readonly record struct GoodsReceiptOutcome(
    GoodsReceiptVerdict Verdict,
    Guid ReceiptUid,
    string DocumentNumber,
    Money Total,
    PurchaseOrderStatus? OrderStatus = null,
    int? RefusedLine = null,
    bool Replayed = false,
    IReadOnlyList<DeviceFinding>? DeviceFindings = null,
    IReadOnlyList<DeviceIntaked>? Devices = null,
    IReadOnlyList<LotExpiryFinding>? TrackingFindings = null)
{
    /// <summary>True only when the verdict is <see cref="GoodsReceiptVerdict.Applied"/>.</summary>
    public bool Applied => Verdict == GoodsReceiptVerdict.Applied;

    /// <summary>A refused booking: no receipt, no document number, <see cref="Total"/> zero in <paramref name="currency"/>.</summary>
    public static GoodsReceiptOutcome Refused(GoodsReceiptVerdict verdict,
        Currency currency, int? refusedLine = null)
        => new(verdict, Guid.Empty, string.Empty, Money.Zero(currency), null, refusedLine, Replayed: false, null, null, null);

    /// <summary>
    /// The refused outcome of <see cref="GoodsReceiptVerdict.LotOrExpiryRequired"/>: the findings are
    /// carried along, <see cref="RefusedLine"/> is the line of the first of them, and
    /// <see cref="DocumentNumber"/> is left empty like every other refusal here.
    /// </summary>
    public static GoodsReceiptOutcome RefusedForTracking(Currency currency,
        IReadOnlyList<LotExpiryFinding> findings)
        => new(GoodsReceiptVerdict.LotOrExpiryRequired, Guid.Empty, string.Empty, Money.Zero(currency),
            null, findings.Count > 0 ? findings[0].Line : null, Replayed: false,
            null, null, findings);
}

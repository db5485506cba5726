using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// The outcome of a purchase operation: its verdict together with the bill, receipt or payment it
/// concerns and the amounts that go with it.
///
/// Each refusal carries the fields its answer needs: a duplicate names its original, a drain
/// refusal the available amount, an over-receipt its refused line.
/// </summary>
public readonly record struct PurchaseOutcome(
    PurchaseVerdict Verdict,
    Guid BillUid, string DocumentNumber, Money Total, Money Outstanding,
    string DuplicateOfDocumentNumber,
    Guid ReceiptUid = default, string ReceiptNumber = "",
    Guid PaymentUid = default, string PaymentNumber = "",
    bool Replayed = false,
    Money? AvailableInDrawer = null,
    /// <summary>Non-blocking device verdicts for a recorded bill's lines.</summary>
    IReadOnlyList<DeviceFinding> DeviceFindings = null,
    /// <summary>Devices intaken by a recorded or received bill.</summary>
    IReadOnlyList<DeviceIntaked> Devices = null,
    /// <summary>The batch/expiry capture's findings.</summary>
    IReadOnlyList<LotExpiryFinding> TrackingFindings = null,
    /// <summary>The refused line's number on a refusal that names a line.</summary>
    int? RefusedLine = null,
    /// <summary>The supplier account's available headroom on an account-drain refusal.</summary>
    Money? AvailableInAccount = null,
    /// <summary>The amount the refused account drain would have taken the account to.</summary>
    Money? OverdrawnFrom = null)
{
    /// <summary>
    /// A refused verdict — carries no bill, so the money fields are zero of the presented
    /// currency and the duplicate reference empty.
    /// </summary>
    public static PurchaseOutcome Refused(PurchaseVerdict verdict, Currency currency,
        IReadOnlyList<LotExpiryFinding> trackingFindings = null, int? refusedLine = null) => new(
        Verdict: verdict,
        BillUid: Guid.Empty,
        DocumentNumber: string.Empty,
        Total: Money.Zero(currency),
        Outstanding: Money.Zero(currency),
        DuplicateOfDocumentNumber: string.Empty,
        TrackingFindings: trackingFindings,
        RefusedLine: refusedLine);

    /// <summary>
    /// Only Applied counts as success; every refusal, and any other verdict, reads false here.
    /// Refused builds such an outcome with an empty bill identity and zero money in the presented
    /// currency, so callers should test this flag before reading the bill, receipt or payment
    /// fields.
    /// </summary>
    public bool Applied => Verdict == PurchaseVerdict.Applied;
}

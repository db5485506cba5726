using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// The result of committing one operator-reviewed bulk PURCHASE, on the business RESULT - never
/// on a caller-classified tuple.
/// </summary>
/// <param name="Verdict">One path. No unrecorded outcome is reported as recorded.</param>
/// <param name="RunKey">
/// The RUN identity the Retry key was derived from, returned so a caller that re-invokes under
/// the SAME session supplies the SAME key.
/// </param>
/// <param name="Lines">
/// The bill's lines, DTO-clean.
/// </param>
/// <param name="Unbilled">The lines of the run that were not billed.</param>
[EditionFeature(Feature.BulkCreate)]
public sealed record BulkCreatePurchaseOutcome(
    BulkCreatePurchaseVerdict Verdict,
    Guid RunKey,
    IReadOnlyList<BulkCreatePurchaseLine> Lines,
    IReadOnlyList<BulkCreateUnbilledLine> Unbilled)
{
    /// <summary>
    /// True only for the two verdicts on which a persisted row exists.
    /// </summary>
    public bool Recorded => Verdict is BulkCreatePurchaseVerdict.AlreadyRecorded or BulkCreatePurchaseVerdict.Recorded;

    /// <summary>
    /// Whether the run carries lines yet was not recorded, so a retry under the SAME
    /// <see cref="RunKey"/> is owed - never when the key is used by another purchase.
    /// </summary>
    public bool OwesRetry => !Recorded && Lines.Count > 0 && Verdict != BulkCreatePurchaseVerdict.KeyUsedByAnotherPurchase;

    /// <summary>
    /// <see cref="PurchaseVerdict"/> of the bill leg, surfaced DEFENSIVELY only.
    /// </summary>
    public PurchaseVerdict? BillVerdict { get; init; }

    /// <summary>
    /// The guard's verdict when <see cref="Verdict"/> is <see cref="BulkCreatePurchaseVerdict.Refused"/>.
    /// </summary>
    public GuardVerdict? Guard { get; init; }

    /// <summary>
    /// The guard's CANONICAL PERMISSION on a refusal, else empty. <see cref="Guard"/> is the
    /// VERDICT; the permission rides alongside it.
    /// </summary>
    public string RefusedPermission { get; init; } = string.Empty;

    /// <summary>
    /// The newly minted bill's UID. The server mints, the client displays, never recomputes.
    /// </summary>
    public Guid BillUid { get; init; }

    /// <summary>The bill's number, else empty.</summary>
    public string BillNumber { get; init; } = string.Empty;

    /// <summary>The receipt's number, else empty.</summary>
    public string ReceiptNumber { get; init; } = string.Empty;

    /// <summary>The payment's number, else empty.</summary>
    public string PaymentNumber { get; init; } = string.Empty;

    /// <summary>The bill's total.</summary>
    public Money? Total { get; init; }

    /// <summary>The amount still owed on the bill.</summary>
    public Money? Outstanding { get; init; }

    /// <summary>The amount available to pay from.</summary>
    public Money? Available { get; init; }

    /// <summary>The failure that ended the run, if any.</summary>
    public Exception? Failure { get; init; }

    /// <summary>The amount needed now.</summary>
    public Money? NeededNow { get; init; }

    /// <summary>Whether the payment is taken from the till.</summary>
    public bool FromTill { get; init; }

    /// <summary>Whether the payment was deferred.</summary>
    public bool PaymentDeferred { get; init; }
}

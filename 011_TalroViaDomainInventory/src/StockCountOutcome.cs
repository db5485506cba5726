using TalroVia.Core.Editions;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// What <c>DocumentNumberingService.PostStockCountAsync</c> found — captured and
/// returned like <c>TransferOutcome</c>, not thrown: "OUT and BUS do not abort a
/// posting — they record a no-op", and a throw inside the posting's
/// transaction would roll it back.
/// </summary>
/// <remarks>
/// <para><b>Refusal does not publish.</b> A refused posting has nothing to transmit.
/// <c>AdjustmentUid</c> is the second outbox row's aggregate and <c>CountUid</c> its
/// <c>ReplayId</c>.</para>
/// </remarks>
[EditionFeature(Feature.StockCount)]
public readonly record struct StockCountOutcome(
    StockCountVerdict Verdict,
    Guid CountUid,
    string DocumentNumber,
    Guid AdjustmentUid,
    string AdjustmentNumber,
    int MovedLines,
    AdjustmentVerdict Inner = AdjustmentVerdict.Applied,
    string Subject = "")
{
    /// <summary>
    /// A refusal carries no document number, no adjustment and zero moved lines, so only the
    /// verdict, the count, the inner adjustment verdict and the subject say why; the count id
    /// defaults to empty when no count was resolved.
    /// </summary>
    public static StockCountOutcome Refused(
        StockCountVerdict verdict, Guid countUid = default,
        AdjustmentVerdict inner = AdjustmentVerdict.Applied, string subject = "") =>
        new(verdict, countUid, string.Empty, Guid.Empty, string.Empty, 0, inner, subject);

    /// <summary>Whether a posted document exists to correct.</summary>
    public bool Applied => Verdict == StockCountVerdict.Applied;
}

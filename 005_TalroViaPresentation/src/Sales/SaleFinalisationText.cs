/*
 * Turns a finalisation result into localised cashier text by picking a resource key for its
 * verdict and filling only the tokens the result carries. Render tries its cases in a fixed order.
 * A printable document comes first and supplies just the business number. Next, an offending line
 * index of zero or more adds line, serial and product. Then a non-empty serial alone, and finally
 * the bare key text. KeyFor is the single verdict-to-key map used by every branch, and it throws
 * for any verdict it does not list. RenderPrinting reads a separate completion result and reports
 * at most one printing outcome: a failure, then lost characters, then a skipped queue.
 */
using System.Globalization;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Sales;

/// <summary>
/// The <see cref="SaleFinalisationService"/> verdict -> the one sentence a cashier reads about
/// finalising a sale, and the closing line about printing its receipt.
/// </summary>
public static class SaleFinalisationText
{
    /// <summary>
    /// Every branch resolves its key through KeyFor, so a verdict missing from that map throws here
    /// instead of returning text.
    /// </summary>
    public static string Render(ILocaliser localiser, SaleFinalisationResult result)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        // A printable document takes precedence over any offending-line data: only the number
        // token is filled, wrapped by DocumentNumberText.Isolate before substitution.
        if (result.HasPrintableDocument)
            return localiser.Text(KeyFor(result.Verdict), new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["number"] = DocumentNumberText.Isolate(result.BusinessNumber),
            });
        // The offending line, serial and product ride every sentence that names them: a
        // cashier reconciling a refusal needs to know which of the lines it was.
        if (result.OffendingLineIndex >= 0)
        {
            var line = (result.OffendingLineIndex + 1).ToString(CultureInfo.InvariantCulture);
            // Serial and product are supplied as the result holds them, with no emptiness check
            // here, under the same verdict key the other branches use.
            return localiser.Text(KeyFor(result.Verdict), new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["line"] = line,
                ["serial"] = DocumentNumberText.Isolate(result.OffendingSerialNo),
                ["product"] = result.RefusedProductName,
            });
        }
        // With no offending line, a non-empty serial still gets its own token; an empty serial
        // falls through to the key's text with no values substituted at all.
        return result.OffendingSerialNo.Length > 0
            ? localiser.Text(KeyFor(result.Verdict),
                new Dictionary<string, string>(StringComparer.Ordinal) { ["serial"] = DocumentNumberText.Isolate(result.OffendingSerialNo) })
            : localiser.Text(KeyFor(result.Verdict));
    }

    /// <summary>
    /// Maps each verdict onto its resource key. RefusedCreditBlocked draws its key from
    /// CustomersStringKeys, and the other listed verdicts draw theirs from FinalisationStringKeys.
    /// A new verdict needs an arm here, or both Render and any other caller of KeyFor will throw
    /// for it.
    /// </summary>
    public static ResourceKey KeyFor(SaleFinalisationVerdict verdict) => verdict switch
    {
        SaleFinalisationVerdict.Completed                  => FinalisationStringKeys.Completed,
        SaleFinalisationVerdict.Replayed                   => FinalisationStringKeys.Replayed,
        SaleFinalisationVerdict.RefusedNoLines             => FinalisationStringKeys.RefusedNoLines,
        SaleFinalisationVerdict.RefusedLineQuantity        => FinalisationStringKeys.RefusedLineQuantity,
        SaleFinalisationVerdict.RefusedLinePrice           => FinalisationStringKeys.RefusedLinePrice,
        SaleFinalisationVerdict.RefusedLineTax             => FinalisationStringKeys.RefusedLineTax,
        SaleFinalisationVerdict.RefusedTotalsUnbalanced    => FinalisationStringKeys.RefusedTotalsUnbalanced,
        SaleFinalisationVerdict.RefusedTotalsMoved         => FinalisationStringKeys.RefusedTotalsMoved,
        SaleFinalisationVerdict.RefusedPaymentShort        => FinalisationStringKeys.RefusedPaymentShort,
        SaleFinalisationVerdict.RefusedRegisterSessionRequired => FinalisationStringKeys.RefusedRegisterSessionRequired,
        SaleFinalisationVerdict.RefusedCurrencyMismatch    => FinalisationStringKeys.RefusedCurrencyMismatch,
        SaleFinalisationVerdict.RefusedNoNumberingSeries   => FinalisationStringKeys.RefusedNoNumberingSeries,
        SaleFinalisationVerdict.RefusedKeyNotOpen          => FinalisationStringKeys.RefusedKeyNotOpen,
        SaleFinalisationVerdict.RefusedKeyMissing          => FinalisationStringKeys.RefusedKeyMissing,
        SaleFinalisationVerdict.RefusedLineProductUnknown  => FinalisationStringKeys.RefusedLineProductUnknown,
        SaleFinalisationVerdict.RefusedDurableWriteFailed  => FinalisationStringKeys.RefusedDurableWriteFailed,
        SaleFinalisationVerdict.ReplayedDocumentUnavailable => FinalisationStringKeys.ReplayedDocumentUnavailable,
        SaleFinalisationVerdict.RefusedStoreCreditShort    => FinalisationStringKeys.RefusedStoreCreditShort,
        SaleFinalisationVerdict.RefusedExchangeUnavailable   => FinalisationStringKeys.RefusedExchangeUnavailable,
        SaleFinalisationVerdict.RefusedCorrectionUnavailable => FinalisationStringKeys.RefusedCorrectionUnavailable,
        SaleFinalisationVerdict.RefusedCorrectionConflict  => FinalisationStringKeys.RefusedCorrectionConflict,
        SaleFinalisationVerdict.RefusedSerialUnavailable   => FinalisationStringKeys.RefusedSerialUnavailable,
        SaleFinalisationVerdict.RefusedCreditLimit         => FinalisationStringKeys.RefusedCreditLimit,
        SaleFinalisationVerdict.RefusedCreditBlocked       => CustomersStringKeys.CreditRefusedBlocked,
        SaleFinalisationVerdict.RefusedCreditNeedsCustomer => FinalisationStringKeys.RefusedCreditNeedsCustomer,
        SaleFinalisationVerdict.RefusedNegativeStock       => FinalisationStringKeys.RefusedNegativeStock,
        SaleFinalisationVerdict.RefusedReturnConflict      => FinalisationStringKeys.RefusedReturnConflict,
        SaleFinalisationVerdict.RefusedTradeInUnavailable  => FinalisationStringKeys.RefusedTradeInUnavailable,
        SaleFinalisationVerdict.RefusedTradeInNotPermitted => FinalisationStringKeys.RefusedTradeInNotPermitted,
        SaleFinalisationVerdict.RefusedTradeInApproval     => FinalisationStringKeys.RefusedTradeInApproval,
        SaleFinalisationVerdict.RefusedTradeInSeller       => FinalisationStringKeys.RefusedTradeInSeller,
        SaleFinalisationVerdict.RefusedTradeInCnic         => FinalisationStringKeys.RefusedTradeInCnic,
        SaleFinalisationVerdict.RefusedTradeInDevice       => FinalisationStringKeys.RefusedTradeInDevice,
        SaleFinalisationVerdict.RefusedTradeInPayout       => FinalisationStringKeys.RefusedTradeInPayout,
        SaleFinalisationVerdict.RefusedDeviceNeedsPrice    => FinalisationStringKeys.RefusedDeviceNeedsPrice,
        SaleFinalisationVerdict.RefusedFamilyHoldsStock    => FinalisationStringKeys.RefusedFamilyHoldsStock,
        SaleFinalisationVerdict.RefusedDeviceVariantMoved  => FinalisationStringKeys.RefusedDeviceVariantMoved,
        SaleFinalisationVerdict.RefusedDeviceIsOnePiece    => FinalisationStringKeys.RefusedDeviceIsOnePiece,
        SaleFinalisationVerdict.RefusedAboveMrp            => FinalisationStringKeys.RefusedAboveMrp,
        SaleFinalisationVerdict.RefusedBelowMinimumPrice   => FinalisationStringKeys.RefusedBelowMinimumPrice,
        SaleFinalisationVerdict.RefusedLotNotNamed         => FinalisationStringKeys.RefusedLotNotNamed,
        SaleFinalisationVerdict.RefusedPriceIsZero         => FinalisationStringKeys.RefusedPriceIsZero,
        SaleFinalisationVerdict.RefusedPriceChangeNotAllowed => FinalisationStringKeys.RefusedPriceChangeNotAllowed,
        SaleFinalisationVerdict.RefusedProductUnavailable  => FinalisationStringKeys.RefusedProductUnavailable,
        SaleFinalisationVerdict.RefusedExchangeOutsideWindow => FinalisationStringKeys.RefusedExchangeOutsideWindow,

        // Every verdict carries its own sentence. Throw, never synthesise: a fallback would
        // render one refusal as another and tell a cashier something false.
        _ => throw new ArgumentOutOfRangeException(nameof(verdict), verdict,
            "This verdict has no message. A fallback here would render one refusal as another, which on this path tells a cashier to fix something that is not wrong (POS-219)."),
    };

    /// <summary>
    /// The closing line of the printing story: failed, degraded or skipped. Empty when the
    /// sale did not complete, carries no handoff, or the receipt was queued as it is.
    /// </summary>
    public static string RenderPrinting(ILocaliser localiser, SaleCompletionResult completion)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        // Nothing is reported unless the sale completed and a handoff exists; the pattern also
        // binds the handoff for the checks below.
        if (!completion.IsCompleted || completion.Handoff is not { } handoff) return string.Empty;
        // A recorded failure is checked first, so a failed print never also reports lost
        // characters or a skipped queue.
        if (handoff.Failure is not null) return localiser.Text(FinalisationStringKeys.PrintFailed);
        // A positive count of characters the printer could not represent yields the degraded
        // sentence; a count of 3, for example, fills the count token with "3", formatted
        // invariantly.
        if (handoff.UnrepresentableCharacters > 0)
            return localiser.Text(FinalisationStringKeys.PrintDegraded, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = handoff.UnrepresentableCharacters.ToString(CultureInfo.InvariantCulture),
            });
        // Once there is no failure and no lost characters, an enqueued handoff is the ordinary
        // case and yields no text; a handoff that was not enqueued yields the skipped sentence.
        return handoff.Enqueued ? string.Empty : localiser.Text(FinalisationStringKeys.PrintSkipped);
    }
}

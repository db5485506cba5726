using System;
using System.Collections.Immutable;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Tax;

namespace TalroVia.Application.Sales;

/// <summary>
/// One salesperson's commission claim on a sale — the commission engine's
/// <see cref="SalespersonPriorAllocation"/> shape, lifted to where the cashier's
/// intent lives.
/// </summary>
/// <param name="StaffUid">The salesperson.</param>
/// <param name="RateBp">Credit rate in basis points (percent × 100).</param>
/// <param name="FlatE4">Flat amount, base ×1e4. Meaningful only with
/// <paramref name="UsesAmount"/>.</param>
/// <param name="UsesAmount">Credit the flat amount instead of the rate.</param>
/// <param name="DeductOnReturn">Whether a return claws this credit back.</param>
/// <remarks>
/// <b>Reports only, never money</b>: credit is computed off the
/// tax-exclusive total and appears in no drawer, settlement or tax
/// return.
/// </remarks>
public sealed record SalespersonCredit(
    Guid StaffUid,
    int RateBp,
    long FlatE4 = 0,
    bool UsesAmount = false,
    bool DeductOnReturn = true);

/// <summary>
/// The sales pipeline's <b>pure</b> entry and exit checks
/// (finalisation verdicts and registration). Everything here is a function of
/// its arguments — no store, no hardware — so the SLP-E2E journeys drive it
/// directly and the <c>SalesFinalisationService</c> shell stays thin.
/// </summary>
/// <remarks>
/// Sanctioned no-entitlement surface (<c>stage-b-classification-Spec-v1.md</c>
/// §3.2, LG-2 / KB-168; HELM-113).
/// </remarks>
[NoEntitlementCheck("LIC-ENT-004, PC-14")]
public static class SaleValidation
{
    /// <summary>
    /// Pre-flight checks run before the engine is touched, in
    /// a fixed order. Returns the refusal to present, or <see langword="null"/> when
    /// the draft is postable.
    /// </summary>
    public static SaleFinalisationResult? Validate(SaleDraft draft)
    {
        // A null draft throws; a refusal verdict would present a bug as a cashier-facing message.
        ArgumentNullException.ThrowIfNull(draft);
        var currency = draft.Currency;

        // Checked before the per-line loop, so an empty draft gets the specific no-lines verdict
        // rather than passing the loop vacuously.
        if (draft.Lines.Count == 0)
        {
            return SaleFinalisationResult.Refused(SaleFinalisationVerdict.RefusedNoLines, currency);
        }

        // Lines are checked in order and the first failing line wins. Its index goes into the
        // refusal so the screen can point at that row.
        for (var i = 0; i < draft.Lines.Count; i++)
        {
            var problem = ValidateLine(draft.Lines[i], i, currency);
            if (problem is not null)
            {
                return problem;
            }
        }

        // Both maths, not just the cart's: the vouchers are the recomputed truth.
        if (!draft.Totals.IsBalanced)
        {
            // The −1 index marks a whole-sale refusal rather than one tied to a line. The
            // discrepancy travels with it for display.
            return SaleFinalisationResult.Refused(
                SaleFinalisationVerdict.RefusedTotalsUnbalanced, currency, -1,
                draft.Totals.Discrepancy);
        }

        // The cart's own totals must also balance, even when the voucher totals already did.
        if (!draft.CartTotals.IsBalanced)
        {
            return SaleFinalisationResult.Refused(
                SaleFinalisationVerdict.RefusedTotalsUnbalanced, currency, -1,
                draft.CartTotals.Discrepancy);
        }

        // Both totals can balance internally yet disagree with each other. The delta is cart minus
        // voucher, so if the cart reads 105.00 and the vouchers read 100.00, the refusal carries
        // +5.00.
        if (draft.CartTotals.Total != draft.Totals.Total)
        {
            return SaleFinalisationResult.Refused(
                SaleFinalisationVerdict.RefusedTotalsMoved, currency, -1,
                draft.CartTotals.Total - draft.Totals.Total);
        }

        // A sale does not post against unpaid money. Exact equality, no epsilon:
        // the settled figure is an integer-minor aggregate and the total is exact
        // decimal arithmetic, so shortfall is -5.00, not 4.9999999999.
        if (draft.Payment.Settled != draft.Totals.Total)
        {
            // Any mismatch refuses, overpayment included. The delta is settled minus total, so
            // 95.00 settled against 100.00 gives −5.00.
            return SaleFinalisationResult.Refused(
                SaleFinalisationVerdict.RefusedPaymentShort, currency, -1,
                draft.Payment.Settled - draft.Totals.Total);
        }

        // The session check comes last, so money and line faults are reported ahead of it even
        // when the session is closed.
        if (draft.RegisterSessionRequired && !draft.RegisterSessionOpen)
        {
            return SaleFinalisationResult.Refused(
                SaleFinalisationVerdict.RefusedRegisterSessionRequired, currency);
        }

        // Null means postable. Callers must treat only null as success, not a missing result.
        return null;
    }

    /// <summary>
    /// Two consumers, one rule set: the save gate asks this
    /// before dispatch, and dispatch reaches the same questions as typed
    /// vouchers. A zero or absent quantity does not clear — a
    /// quantity is always present on the engine's wire, and legacy
    /// &lt;= guards would mask the missing-quantity fail.
    /// </summary>
    private static SaleFinalisationResult? ValidateLine(SaleDraftLine line, int index, Currency currency)
    {
        var input = line.Input;

        // IsSpecified is tested separately because a missing quantity must fail on its own, not
        // pass through the ScaledUnits comparison; zero is refused as well.
        if (!input.Quantity.IsSpecified || input.Quantity.ScaledUnits <= 0)
        {
            return SaleFinalisationResult.Refused(SaleFinalisationVerdict.RefusedLineQuantity, currency, index);
        }

        // Each line's price currency must equal the draft currency, otherwise the later Money sums
        // would mix currencies.
        if (input.UnitPrice.Currency != currency)
        {
            return SaleFinalisationResult.Refused(SaleFinalisationVerdict.RefusedCurrencyMismatch, currency, index);
        }

        // Negative discount and negative charge are valid (invoice discounts
        // may exceed subtotal; charges may be negative). The line *price*
        // canNOT be negative.
        if (input.UnitPrice.IsNegative || line.Calculated.Gross.IsNegative)
        {
            return SaleFinalisationResult.Refused(SaleFinalisationVerdict.RefusedLinePrice, currency, index);
        }

        // The retained schedule must name every component the engine's own
        // dispatch reads: a schedule short of the effective rates would
        // let a component go un-cut.
        if (line.Calculated.ComponentTax.Count != input.TaxComponentRates.Count)
        {
            // The calculated tax components must match the input rates one-for-one. A count of two
            // against three rates refuses the line.
            return SaleFinalisationResult.Refused(SaleFinalisationVerdict.RefusedLineTax, currency, index);
        }

        // Per-line identity: net + discount + tax must equal gross exactly. For example, 80 + 5 +
        // 15 = 100 passes, while a one-minor-unit slip refuses.
        if (line.Calculated.Net + line.Calculated.Discount + line.Calculated.Tax != line.Calculated.Gross)
        {
            return SaleFinalisationResult.Refused(SaleFinalisationVerdict.RefusedLineTax, currency, index);
        }

        return null;
    }
}

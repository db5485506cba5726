using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>pay-draft-entry / pay-display: the figures the Pay tab draws.
/// This is a VIEW — it computes nothing. Each figure already exists in the
/// domain, which is its single accountant:
///   PayCalculator   — earned, declarations, verdicts, loan minimum
///   PayBalances     — five pots, one owner each
///   PaySettlement   — the one clause that orders refusal and then residue
///   PayLedger.Changer.changerForDay — the changer wait for each day row
///
/// Presenting needs the loan agreements too (the Loans section), and
/// Earned + CorrectionsTotal is the draft the tap commits — so both apps
/// call this; the date maths and the "what the draft is" choice do not
/// then live twice (the Day OS lesson).
/// </summary>
[EditionFeature(Feature.PayAdvances)]
public sealed record PayEstimate(
    Guid StaffUid,
    string Name,
    DateOnly? From, DateOnly To,
    DateOnly? PaidThrough,
    PayVerdict? Refusal,
    IReadOnlyList<PayLine> Lines,
    IReadOnlyList<PayLine> Corrections,
    IReadOnlyList<DateOnly> HeldDays,
    IReadOnlyList<DateOnly> UnmarkedDays,
    Money Earned, Money CorrectionsTotal, Money Additions, Money Deductions, Money Net,
    PayBalances Balances,
    Money AgreedInstalment,
    PaySettlement Settlement, PayVerdict? SettlementRefusal)
{
    /// The rule: a held day blocks payment of the DAY'S WORK — days
    /// are never both. Correction days are outside the verified window,
    /// so a correction line is payable however the day rows hold.
    /// CanBeMade surfaces the open question: what confirming a correction
    /// does to a held day is for the restrictions rebuild to decide, not
    /// this screen.
    public bool CanBeMade => Refusal is null && HeldDays.Count == 0;

    /// Loans with money at stake, newest first (legacy FillLoanList):
    /// five-day minimum, debt, diligence.
    public IReadOnlyList<LoanStanding> Loans { get; init; } = System.Array.Empty<LoanStanding>();

    /// day → what it was accepted as. Legacy changer_fields.notes
    /// ("✅5/5 OUT 7pm (✅5/5×480.55=2402.75)") annotated the pay row, its
    /// wait line and its receipt line — so two iPhones on one pay week
    /// printed four identical days and four identical twos. ONE map here,
    /// one accepter (PayLedger.Changer.Annotate); every surface of the pay
    /// reads it and none of them parses a note.
    public IReadOnlyDictionary<DateOnly, DayChange> Changers { get; init; }
        = new System.Collections.Generic.Dictionary<DateOnly, DayChange>();

    /// Instalments the verdict WITHHELD, dated (legacy hold_credits —
    /// "loan hold credit (hold_day: 2, hold_instalment: 320)"): the days
    /// 320 was held and "Instalment sur avance" was clicked. Sale-time KEPT
    /// is Ventes & solde's per-sale note; this is the pay's side of the
    /// same register, and the same place Mark Received returns one to.
    public IReadOnlyList<HeldAdvance> AdvanceNotes { get; init; } = System.Array.Empty<HeldAdvance>();

    /// What the sum is FOR: the 5/5 rate, or the two numbers beside it
    /// (legacy showed "5 × 480.55 × 5/5 = 2 402.75" — the proof above the
    /// figure). PoolDrawFor's rule; passed in, not re-derived, so the
    /// numbers cannot drift apart. Null when the pot is 0/0 — that day's
    /// sum is the credit, and no proof is shown (legacy math=0).
    public PayslipBasis? Basis { get; init; }

    // ─── what the advance runs to (PayView.Preview's accountancy) ──────
    //
    // The overlay's commission row and the drag both need the same
    // four numbers beside `Net`: the pod commission is ONE figure however
    // many lines carry it, and the net it produces is `Net` minus the
    // REPLACED commission minus the new one. PayView.Preview read all
    // four from a PayView it had already built; a screen that wants the
    // totals without judging scenarios (AdvanceScreen, which prices the
    // run before anyone drafts) reads them here instead — the same one
    // line, the same net, the same total (preview-overlay conformance).

    /// From PayCalculator.Preview's explain: the one pod-commission line,
    /// or null when no sale in the draft carried one.
    public PayLine? Commission { get; init; }

    /// The per-sale entries the line above was summed from — the rows each
    /// pod-commission chip expands into (legacy drew them under the card).
    /// An HONEST empty when no sale carried one: "nothing to show" is the
    /// figure, not a hole — the pop sheets (pay-draft-entry) read this.
    public IReadOnlyList<PayCommissionEntry> CommissionEntries { get; init; }
        = System.Array.Empty<PayCommissionEntry>();

    /// The days the pop row below lists (legacy pay_tick_dates[type]):
    /// Commission → the tick days of the sales that carried one,
    /// Instalment → the held days the agreed price withheld from,
    /// Drawing → the days behind the draw. Completeness SAYS which days
    /// carried it — a commission with no sale is an honest empty, not a
    /// hole (pay-draft-entry).
    public IReadOnlyList<DateOnly> TickDays { get; init; } = System.Array.Empty<DateOnly>();

    /// The unmarked days are in the ESTIMATE: legacy run_pay_select walked
    /// the un-ticked rows too, flags grey because nobody VERIFIED them —
    /// so correct_pay_if_needed's instalment reassessment read every day
    /// IN THE RANGE, ticked or not, and a held one was its documented stop
    /// ("at least one day still has to be verified"; examples at
    /// 298, 389, 413). `HeldDays` is the legacy print count — ticked
    /// holds only, because that is who Mark Received returns to. The RULE
    /// reads the full in-range hold set via `VerificationReadout.HeldDates`.
    public bool IncludedNotMarkedDays { get; init; } = true;

    /// What the correction will ADD — the one commission line's amount, or
    /// zero when no sale carried one (legacy changePodCommission). A view
    /// SUMMING for display, not calculating: the one line is already built.
    public Money CommissionTotal =>
        Commission?.Amount ?? Money.Zero(Earned.Currency);

    /// What the preview's Net must read. PayView.Preview keeps the SAME
    /// `Earned` across scenarios and swaps in `CorrectionsTotal` (which
    /// nets the commission a chip REMOVED out — legacy's negative
    /// adjustment line), so adding `CommissionTotal` on top would give the
    /// removed sale's commission back: "Net" 4 500 + 240 = 4 740 where the
    /// engine reads 4 500 (proof run: /proof/advance-apply → /api/pay/apply).
    /// For the screen's own "nothing removed" preview this sum IS clip-5's
    /// "Net 4 500 + 240 = 4 740 DA" — which is why that overlay's number
    /// saw no double count: there CorrectionsTotal is zero.
    public Money EarnedSince => Earned + CorrectionsTotal + CommissionTotal;
}

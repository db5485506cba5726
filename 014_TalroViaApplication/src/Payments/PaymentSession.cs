using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Documents;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>
/// Allocates tendered value across the sale's outstanding balance: a list of tender
/// lines, each with a method and a received amount, whose running total settles the sale. When the
/// received amounts sum to more than the balance the difference is change; when they fall short the
/// remainder is still due. Both are allowed here -- the old process modules refused any transaction
/// that did not balance to the cent, which produced entries that could not be posted.
/// </summary>
public sealed partial class PaymentSession
{
    /// <summary>The name the trade-in's tender lines carry.</summary>
    public string TradeInTenderName { get; set; } = "trade_in";
    private readonly List<PaymentLine> settled = new();

    /// <summary>
    /// The method a surplus is paid out by, where the sale is not paying out entirely in cash.
    /// Null until the cashier has chosen it when more than one method refunds.
    /// </summary>
    private PaymentMethod? chosenPayoutMethod;

    /// <summary>The shop's own names for its methods.</summary>
    private readonly IPaymentMethodNaming naming;

    /// <summary>The committed line denominations, for CASH change only.</summary>
    private readonly RoundOffPolicy changeRounding;
    private readonly RoundingMode roundingMode;
    private readonly IReadOnlyList<decimal> quickTenderSteps;
    private readonly IReadOnlyList<decimal> quickTenderDenominations;

    /// <summary>The cashier confirming, who alone authorises a refund charged to the cash drawer.</summary>
    private readonly Guid userUid;

    /// <summary>The method subsequent tenders are recorded against.</summary>
    private PaymentMethod method;

    /// <summary>The amount currently keyed in for the selected method.</summary>
    private Money tendered;

    private readonly List<TradeInEntry> tradeIns = new();
    private readonly Dictionary<Guid, Dictionary<string, string>> payoutReferences = new();

    /// <summary>
    /// Each method's captured reference fields, keyed by the method's uid and then the field's
    /// per-method position. Held per method rather than as the dialog's current set so
    /// keying one method's account never has to remember to clear another's: they were
    /// never one set.
    /// </summary>
    private readonly Dictionary<Guid, Dictionary<string, string>> references = new();


    /// <summary>
    /// The methods whose lines an exchange's credit wrote: settled already and not the
    /// cashier's to take off.
    /// </summary>
    private readonly HashSet<Guid> lockedMethods = new();

    /// <summary>
    /// Each method's ceiling on what may be settled on it, in the sale's currency.
    /// Its absence is no ceiling: every other method may settle what remains, change included.
    /// </summary>
    private readonly Dictionary<Guid, Money> ceilings = new();

    /// <summary>The cashier's acknowledgements of the popup about each method.</summary>
    private readonly List<UnavailableMethod> unavailable = new();

    internal PaymentSession(OpenOperation operation, DocumentTotals totals, IReadOnlyList<PaymentMethod> methods,
        PaymentMethod selected, IPaymentMethodNaming naming, RoundOffPolicy changeRounding,
        IReadOnlyList<decimal> quickTenderSteps, IReadOnlyList<decimal> quickTenderDenominations, Guid userUid, bool prefilled)
    {
        Operation = operation;
        Totals = totals;
        AvailableMethods = methods;
        this.naming = naming;
        this.changeRounding = changeRounding;
        this.quickTenderSteps = quickTenderSteps;
        this.quickTenderDenominations = quickTenderDenominations;
        this.userUid = userUid;
        roundingMode = totals.Mode;
        method = selected;
        prefilledTender = prefilled;

        // The keypad opens on the selected method's default tender.
        tendered = DefaultTenderFor(selected, continuing: false);
    }

    /// <summary>
    /// Settles part of the balance on a system method, with the account's captured fields.
    /// The sale's own method list is the TenderApplication's concern -- this adds the line and
    /// carries the reference to the ledger, which finds the account over the same shape it reads
    /// from a cashier's hand.
    /// </summary>
    public void ApplyCredit(Guid methodUid, string methodName, PaymentBehaviourClass methodClass, int accountCode,
        Money amount)
    {
        RequireOpen();
        if (amount.ScaledUnits <= 0)
        {
            return;
        }

        if (amount.ScaledUnits > Outstanding.ScaledUnits)
        {
            // The only caller takes Outstanding first, so this states the invariant rather than
            // clamping: a credit line that settled more than the sale owes would be change, and
            // change is never given in credit.
            throw new InvalidOperationException(
                "A credit cannot settle more than is outstanding. The rest of the returned value is a refund, and a refund " +
                "leaves through the return, never as change on this sale (POS-272).");
        }

        Money zero = Money.Zero(Totals.Currency);
        settled.Add(new PaymentLine(
            settled.Count + 1, methodUid, methodName ?? string.Empty, methodClass,
            amount, amount, zero, zero, zero,
            string.Empty, accountCode, Totals.Currency.Code, userUid, Guid.Empty, string.Empty, null, false));
        lockedMethods.Add(methodUid);

        // The balance the next method would otherwise be handed is this credit's: a stack opening
        // after the credit was applied must default to what is still owed, not to the whole.
        // A hand-typed tender is left alone -- this changes the default, never the entry.
        tendered = DefaultTenderFor(method, continuing: false);
    }

    /// <summary>Whether the line may not be taken off.</summary>
    public bool IsLocked(int lineNo) => lineNo >= 1 && lineNo <= settled.Count && lockedMethods.Contains(settled[lineNo - 1].MethodUid);

    /// <summary>
    /// Caps what may be settled on one method, in the sale's currency. Like the
    /// trade-in and the credit, the cap is the caller's -- the session carries it, offers the rest
    /// as the default tender, and reports when the amount typed goes past it.
    /// </summary>
    public void SetCeiling(Guid methodUid, Money ceiling)
    {
        ceilings[methodUid] = ceiling;

        // Install-time, before the cursor has moved (the cashier's credit is itemised from a
        // credit note carried into the sale): the default tender is computed from the ceiling,
        // and the session was built before the ceiling existed. Once the cursor is off a method,
        // re-defaulting it would undo a key the cashier owns.
        if (methodUid == method.Uid)
        {
            tendered = DefaultTenderFor(method, continuing: false);
        }
    }

    /// <summary>
    /// The class of method the keypad opens on what is owed, usable from the adapter that cannot
    /// see the session's private methods: card, credit and store credit.
    /// </summary>
    public static bool FillsTender(PaymentMethod candidate)
        => candidate.BehaviourClass is PaymentBehaviourClass.Card or PaymentBehaviourClass.Credit
            or PaymentBehaviourClass.CustomerStoreCredit;

    /// <summary>A method whose cursor does not move to another (an exchange's credit).</summary>
    public static bool LocksTender(PaymentMethod candidate) => candidate.BehaviourClass == PaymentBehaviourClass.Credit;

    /// <summary>
    /// What the keypad shows for <paramref name="chosen"/>: what is still owing the moment the
    /// cursor arrives, then nothing, where the shop's flag refuses the default.
    /// </summary>
    private Money DefaultTenderFor(PaymentMethod chosen, bool continuing)
    {
        Money zero = Money.Zero(Totals.Currency);
        Money left = Outstanding;
        if (left.ScaledUnits <= 0)
        {
            return zero;
        }

        switch (chosen.BehaviourClass)
        {
            case PaymentBehaviourClass.Card:
            case PaymentBehaviourClass.Credit:
                return left;

            case PaymentBehaviourClass.CustomerStoreCredit:
                // The ceiling, net of what the session itself has already settled on it: a prefilled
                // store-credit tender, or a second stack's, must not restate the first's amount and
                // step over the remaining balance.
                if (!ceilings.TryGetValue(chosen.Uid, out Money ceiling))
                {
                    return left;
                }

                // Worked example: a ceiling of 50.00 with 30.00 already settled on the same method
                // leaves 20.00. Against 40.00 outstanding the keypad then opens on 20.00, and
                // against 10.00 outstanding it opens on 10.00.
                long remaining = ceiling.ScaledUnits;
                foreach (PaymentLine line in settled)
                {
                    if (line.MethodUid == chosen.Uid)
                    {
                        remaining -= line.Amount.ScaledUnits;
                    }
                }

                if (remaining <= 0)
                {
                    return zero;
                }

                return remaining >= left.ScaledUnits ? left : Money.FromScaledUnits(remaining, Totals.Currency);

            default:
                // Cash is the one place the keypad's on-open amount is optional: the
                // setting defaults on, and a keypad that opens empty is where turning it off shows.
                // The first caller passes the prefilled flag; a method the cashier reaches later is
                // dialled in like any label-less method.
                return (continuing || !prefilledTender) ? zero : left;
        }
    }

    /// <summary>The method's ceiling this session enforces, if one was set.</summary>
    public Money? CeilingFor(Guid methodUid) => ceilings.TryGetValue(methodUid, out Money ceiling) ? ceiling : null;

    /// <summary>Whether the amount typed settles more than the customer holds on the method.</summary>
    public bool ExceedsCeiling
    {
        get
        {
            if (!ceilings.TryGetValue(method.Uid, out Money ceiling))
            {
                return false;
            }

            // Counts the amount being keyed now together with every earlier line on the same
            // method. A second line can therefore never step past the ceiling that the first line
            // already used up.
            long settling = Current.Settled.ScaledUnits;
            foreach (PaymentLine line in settled)
            {
                if (line.MethodUid == method.Uid)
                {
                    settling += line.Amount.ScaledUnits;
                }
            }

            return settling > ceiling.ScaledUnits;
        }
    }

    /// <summary>The ULID whose tender is being negotiated.</summary>
    public OpenOperation Operation { get; }

    /// <summary>What the bill says about what is owed, and what rounding was settled off.</summary>
    public DocumentTotals Totals { get; }

    /// <summary>The eligible methods, cash first.</summary>
    public IReadOnlyList<PaymentMethod> AvailableMethods { get; }

    /// <summary>The cashier's acknowledgements of the method popup.</summary>
    public IReadOnlyList<UnavailableMethod> UnavailableMethods => unavailable;

    /// <summary>
    /// Records the cashier's acknowledgement of the popup, for the trail: a method made unavailable
    /// by the till or by the licence, and one set aside for a cash takings drawer.
    /// </summary>
    public void MarkUnavailable(PaymentMethod method, MethodUnavailableReason reason)
    {
        unavailable.Add(new UnavailableMethod(method, reason));
    }

    /// <summary>The method currently selected.</summary>
    public PaymentMethod Method => method;

    /// <summary>The amount currently keyed in for the selected method.</summary>
    public Money Tendered => tendered;

    /// <summary>The tender lines entered so far.</summary>
    public IReadOnlyList<PaymentLine> SettledLines => settled;

    /// <summary>
    /// The trade-in lines applied so far, in the order they went in. They are committed to the
    /// sale already, so they are displayed but not editable in any way.
    /// </summary>
    public IReadOnlyList<TradeInEntry> TradeIns => tradeIns;

    /// <summary>
    /// Whether the line is the device's credit rather than a tender the cashier took, because
    /// its method is the trade-in's one shop-configured method.
    /// </summary>
    public bool IsTradeInLine(int lineNo)
        => lineNo >= 1 && lineNo <= settled.Count && Sales.TradeInTender.Is(settled[lineNo - 1].MethodUid);

    /// <summary>
    /// The trade-in detail the line carries, or null for a line that
    /// is not one. A caller that printed a line instead would have to know that not every line
    /// in the list has a detail, which is an invariant nothing enforces.
    /// </summary>
    public TradeInEntry? TradeInOf(int lineNo)
    {
        if (!IsTradeInLine(lineNo))
        {
            return null;
        }

        // The line's position among the trade-in lines is its position in the entries: one line
        // per entry and no other line is of this method, so the settlement screen holds no line
        // apart from what went in by this function.
        return tradeIns[settled.Take(lineNo - 1).Count(line => Sales.TradeInTender.Is(line.MethodUid))];
    }

    /// <summary>
    /// Offsets the device's value against the order, within the trade-in's else-branch: the
    /// allocation is a cap on it. Re-allocates the whole sale's trade-in lines, because
    /// the else-branch's earlier lines are the ones whose amounts depend on what comes after them.
    /// </summary>
    public TradeInVerdict ApplyTradeIn(TradeInEntry entry) => ApplyOrReplaceTradeIn(entry, replacing: -1);

    /// <summary>
    /// Replaces an already-applied trade-in with a corrected one, in place so the
    /// sale keeps the one line, re-checking against the ceiling every line reserves.
    /// </summary>
    public TradeInVerdict ReplaceTradeIn(int lineNo, TradeInEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        RequireOpen();

        // In the rule's own words: what changed was a decision, and either that decision was a
        // line on this sale or there was nothing to change.
        if (!IsTradeInLine(lineNo))
        {
            throw new ArgumentOutOfRangeException(nameof(lineNo), lineNo,
                "Only a trade-in's row can be replaced by a corrected trade-in (PAY-TRD-007).");
        }

        return ApplyOrReplaceTradeIn(entry, replacing: settled.Take(lineNo - 1)
            .Count(line => Sales.TradeInTender.Is(line.MethodUid)));
    }

    /// <param name="replacing">The entry's position being replaced, or -1 for an addition.</param>
    private TradeInVerdict ApplyOrReplaceTradeIn(TradeInEntry entry, int replacing)
    {
        ArgumentNullException.ThrowIfNull(entry);
        RequireOpen();

        if (entry.Value.Currency != Totals.Currency)
        {
            throw new ArgumentException(
                "A trade-in's value is in the sale's currency (X-MON-06); the form reads it through the shop's formatter.",
                nameof(entry));
        }

        // Every device is one record and is found by its code, so a device the
        // caller did not name has no code to look itself up by.
        if (entry.Device is null || entry.Device.Codes is not { Count: > 0 })
        {
            throw new ArgumentException("A trade-in names the device's codes: one device is one record, and it is found by its code (R1).", nameof(entry));
        }

        // The bands on their own, checked before anything that prices the sale: a trade-in the
        // sale never reads cannot become a verdict that said something else happened to the order.
        if (entry.Value.ScaledUnits <= 0)
        {
            return TradeInVerdict.ValueNotPositive;
        }

        // Worked example: on a two-place currency the step is 100 scaled units, so a value of
        // 12.3450 is refused and 12.3400 is accepted.
        if (entry.Value.ScaledUnits % UnitStep != 0)
        {
            return TradeInVerdict.ValueNotInCurrencyUnits;
        }

        // A device is sold once and traded in once, both operations naming its own
        // master record, so a second trade-in of it would write the record twice and count
        // its takeaway into the else-branch's cost once for each. Before anything else prices
        // the sale, for the reason the bands get the same treatment.
        if (tradeIns.Where((_, position) => position != replacing).Any(held => SharesACode(held, entry)))
        {
            return TradeInVerdict.DeviceAlreadyApplied;
        }

        // The sale's ceiling is its total less what the non-trade-in lines settled: cash against the
        // total is not credited, the same arithmetic the else-branch's reservation uses.
        long ceiling = Totals.Total.ScaledUnits - OtherLinesSettled();

        // The trade-in's own lines are what is being redistributed, not what the ceiling reserves.
        if (replacing >= 0 ? ceiling <= 0 : Outstanding.ScaledUnits <= 0)
        {
            return TradeInVerdict.NothingDue;
        }

        // This is the trade-in value already held, less the entry being replaced. The surplus test
        // below then measures the sale as it would stand after the change.
        long held_ = TradeInValue.ScaledUnits - (replacing >= 0 ? tradeIns[replacing].Value.ScaledUnits : 0);

        // A surplus beyond the sale's ceiling is paid out, and no payout is made where a credit line
        // settles part of the sale: change is never given in credit.
        if (held_ + entry.Value.ScaledUnits > ceiling &&
            settled.Any(static line => line.MethodClass == PaymentBehaviourClass.Credit))
        {
            return TradeInVerdict.CreditBlocksPayout;
        }

        if (replacing >= 0)
        {
            // The codes, the operator and the times are the new decision's, and only the money is
            // redistributed: the clocked step times belong to the device.
            int position = 0;
            // Only the approver is copied onto the line. The amount is set by ReallocateTradeIns
            // just below, because a line's share depends on every trade-in ahead of it.
            for (int i = 0; i < settled.Count; i++)
            {
                if (Sales.TradeInTender.Is(settled[i].MethodUid) && position++ == replacing)
                {
                    settled[i] = settled[i] with { ApproverUid = entry.ApprovedByUid ?? Guid.Empty };
                    break;
                }
            }

            tradeIns[replacing] = entry;
            ReallocateTradeIns();

            // THE balance that reached the keypad was the one the replaced decision left owing, so
            // the tender in it is dialled in against a balance that no longer exists.
            tendered = DefaultTenderFor(method, continuing: true);
            return TradeInVerdict.Applied;
        }

        // At zero nothing has been committed, any more than a credit before it is --
        // and nothing has been committed at all yet when the walk-in prices the sale before
        // writing the taking-in, so that case builds the settled list's entries fresh.
        Money zero = Money.Zero(Totals.Currency);
        tradeIns.Add(entry);
        // The line goes in at zero and takes its real share from ReallocateTradeIns. Working out
        // the share here would ignore the lines after it.
        settled.Add(new PaymentLine(settled.Count + 1, Sales.TradeInTender.MethodUid, TradeInTenderName,
            PaymentBehaviourClass.TradeIn, zero, zero, zero, zero, zero, string.Empty,
            AccountCode: 1950, Totals.Currency.Code, userUid, entry.ApprovedByUid ?? Guid.Empty, string.Empty, null, false));

        ReallocateTradeIns();
        tendered = DefaultTenderFor(method, continuing: true);
        return TradeInVerdict.Applied;
    }

    /// <summary>
    /// The methods a payout may be made through, cash-account methods first, then bank-account
    /// ones, then the rest.
    /// </summary>
    public IReadOnlyList<PaymentMethod> PayoutMethods
        => [.. AvailableMethods.Where(IsPayoutMethod).OrderBy(candidate => PayoutKindRank(candidate))];

    /// <summary>
    /// The method the refund's payout settles through: the cashier's own choice where one
    /// was made, else the till's cash method, else the one method that pays out at all.
    /// </summary>
    public PaymentMethod? PayoutMethod => chosenPayoutMethod ?? DefaultCashPayoutMethod() ?? OnlyPayoutMethod();

    /// <summary>
    /// The single payout method on the cash account, or, where there are several, the one coded
    /// "cash".
    /// </summary>
    private PaymentMethod? DefaultCashPayoutMethod()
    {
        PaymentMethod? first = null;
        PaymentMethod? cashCoded = null;
        int count = 0;
        foreach (PaymentMethod candidate in AvailableMethods)
        {
            if (IsPayoutMethod(candidate) && candidate.AccountCode == 1000)
            {
                count++;
                if (first is null)
                {
                    first = candidate;
                }

                if (cashCoded is null && string.Equals(candidate.Code, "cash", StringComparison.Ordinal))
                {
                    cashCoded = candidate;
                }
            }
        }

        // With exactly one cash-account payout method, that method is used. With none or several,
        // only a method coded exactly "cash" is used, and otherwise the result is null.
        return count != 1 ? cashCoded : first;
    }

    /// <summary>True when the cashier's choice cannot be defaulted out of hand.</summary>
    public bool PayoutNeedsChoice => PayoutMethod is null && PayoutMethods.Count > 1;

    /// <summary>The one payout method offered, or null where there is none or more than one.</summary>
    private PaymentMethod? OnlyPayoutMethod()
    {
        PaymentMethod? only = null;
        foreach (PaymentMethod candidate in AvailableMethods)
        {
            if (IsPayoutMethod(candidate))
            {
                if (only is not null)
                {
                    return null;
                }

                only = candidate;
            }
        }

        return only;
    }

    /// <summary>
    /// A method a payout can leave through: one that holds money — a drawer or a bank account — and
    /// that the shop wired to an account, so the surplus it pays is credited somewhere.
    /// </summary>
    private static bool IsPayoutMethod(PaymentMethod candidate)
        => candidate.HoldsMoney && candidate.AccountCode != 0;

    /// <summary>
    /// 1000 is ranked first and 1100 second, which gives the cash-then-bank order described on
    /// PayoutMethods. Any other account code ranks after them.
    /// </summary>
    private static int PayoutKindRank(PaymentMethod candidate)
        => candidate.AccountCode switch
        {
            1000 => 0,
            1100 => 1,
            _ => 2,
        };

    /// <summary>
    /// Records the cashier's choice of the payout method. The choice is the
    /// method's shop configuration, so choosing one the shop did not wire to an account would
    /// credit the sale's surplus to nothing (a reasoning which is per-method).
    /// </summary>
    public TradeInPayoutVerdict SelectPayoutMethod(PaymentMethod selected)
    {
        ArgumentNullException.ThrowIfNull(selected);

        RequireOpen();
        if (!AvailableMethods.Any(available => available.Uid == selected.Uid))
        {
            return TradeInPayoutVerdict.NotOffered;
        }

        if (!IsPayoutMethod(selected))
        {
            return TradeInPayoutVerdict.NotAPayoutMethod;
        }

        chosenPayoutMethod = selected;
        return TradeInPayoutVerdict.Selected;
    }

    // ---- THE PAYOUT'S REFERENCE --------------------------------------------------

    /// <summary>The payout method's captured reference fields, field code to value.</summary>
    public IReadOnlyDictionary<string, string> CapturedPayoutReference
    {
        get
        {
            // Returns a copy of the stored fields. A caller that edits the result cannot reach the
            // fields that will be encoded onto the payout.
            return PayoutMethod is not { } method || !payoutReferences.TryGetValue(method.Uid, out Dictionary<string, string>? captured)
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : new Dictionary<string, string>(captured, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// The first reference field the chosen payout method requires and the cashier has left empty,
    /// in the method's entry order. A chosen card refund must name a card, or nothing can
    /// be paid out against it. Null where nothing is owed on it.
    /// </summary>
    public PaymentReferenceField? MissingPayoutReference
        => IsPayingOut && PayoutMethod is { } method ? PaymentReference.FirstMissing(method, CapturedPayoutReference) : null;

    /// <summary>
    /// Captures one reference field of the chosen payout method, by its position in the
    /// method's own field list. A code it does not carry is ignored: the dialog renders what the
    /// method carries, so an unknown code is a stale label.
    /// </summary>
    public void CapturePayoutReference(string fieldCode, string value)
    {
        ArgumentNullException.ThrowIfNull(fieldCode);
        RequireOpen();

        if (PayoutMethod is not { } method || !method.ReferenceFields.Any(field => string.Equals(field.Code, fieldCode, StringComparison.Ordinal)))
        {
            return;
        }

        if (!payoutReferences.TryGetValue(method.Uid, out Dictionary<string, string>? captured))
        {
            captured = new Dictionary<string, string>(StringComparer.Ordinal);
            payoutReferences[method.Uid] = captured;
        }

        captured[fieldCode] = value ?? string.Empty;
    }

    /// <summary>
    /// The unit the trade-in value is moved in: the sale is priced at four decimal places, and a
    /// step finer than the currency's own places cannot name an amount in it. The client's own
    /// scale, which also prices the else-branch's reservation.
    /// </summary>
    private long UnitStep
    {
        get
        {
            // Worked example: a currency with two decimal places gives 100 and one with no decimal
            // places gives 10000. A currency with four or more places gives 1.
            long step = 1;
            for (int place = Totals.Currency.DecimalPlaces; place < 4; place++)
            {
                step *= 10;
            }

            return step;
        }
    }

    /// <summary>What the non-trade-in lines settled: the ceiling a trade-in line is allocated under.</summary>
    private long OtherLinesSettled()
        => settled.Where(line => !Sales.TradeInTender.Is(line.MethodUid)).Sum(line => line.Amount.ScaledUnits);

    /// <summary>Whether the two trade-ins name a code of the same device.</summary>
    private static bool SharesACode(TradeInEntry held, TradeInEntry candidate)
    {
        foreach (Domain.Inventory.DeviceCode code in candidate.Device.Codes)
        {
            // Codes are compared without regard to case. The same code written in a different case
            // still counts as the same device.
            if (held.Device.Codes.Any(other => string.Equals(other.Code, code.Code, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether any trade-in has been applied to the sale.</summary>
    public bool HasTradeIn => tradeIns.Count > 0;

    /// <summary>The sum of the applied trade-ins' values.</summary>
    public Money TradeInValue => tradeIns.Aggregate(Money.Zero(Totals.Currency), (running, entry) => running + entry.Value);

    /// <summary>What the else-branch has actually reserved: the credit lines in the tender list.</summary>
    public Money TradeInApplied
        => settled.Where(line => Sales.TradeInTender.Is(line.MethodUid)).Aggregate(Money.Zero(Totals.Currency), (running, line) => running + line.Amount);

    /// <summary>What the device is worth beyond the order: a refund, and the reason this session prices it.</summary>
    public Money Payout => TradeInValue - TradeInApplied;

    /// <summary>True when the sale is one whose trade-in leaves something to pay out, not a sale to settle.</summary>
    public bool IsPayingOut => Payout.ScaledUnits > 0;

    /// <summary>
    /// Gives each trade-in line its share of the else-branch's ceiling, front to back: what happens
    /// to the order first, then what comes back. Amount and tendered move together --
    /// a credit tendered is a credit settled through the ledger, and the two have never differed.
    /// Gives a line zero, not the line, where the order has nothing left to absorb.
    /// </summary>
    private void ReallocateTradeIns()
    {
        if (tradeIns.Count == 0)
        {
            // Nothing is left to pay out, so a method chosen against the last trade-in is stale.
            chosenPayoutMethod = null;
            return;
        }

        // Worked example: a total of 100.00 with 30.00 settled in cash leaves a ceiling of 70.00.
        // Trade-ins of 50.00 and 40.00 then receive 50.00 and 20.00 in that order, and the Payout
        // is 20.00. Math.Max stops the ceiling from going negative when other lines already exceed
        // the total.
        long remaining = Math.Max(0L, Totals.Total.ScaledUnits - OtherLinesSettled());
        int next = 0;
        for (int i = 0; i < settled.Count; i++)
        {
            if (!Sales.TradeInTender.Is(settled[i].MethodUid))
            {
                continue;
            }

            // next counts the trade-in lines in list order. This relies on tradeIns and the
            // trade-in lines in settled being the same length and in the same order.
            long share = Math.Min(tradeIns[next++].Value.ScaledUnits, remaining);
            remaining -= share;

            Money value = Money.FromScaledUnits(share, Totals.Currency);
            settled[i] = settled[i] with { Amount = value, Tendered = value };
        }
    }

    /// <summary>
    /// Takes out any trade-in line that ended up settling nothing.
    /// </summary>
    private static void DropEmptyTradeInLines(List<PaymentLine> lines)
    {
        if (!lines.Any(line => Sales.TradeInTender.Is(line.MethodUid) && line.Amount.IsZero))
        {
            return;
        }

        // Line numbers are made contiguous again after removal, for the same reason as in
        // RemoveTender.
        lines.RemoveAll(line => Sales.TradeInTender.Is(line.MethodUid) && line.Amount.IsZero);
        for (int i = 0; i < lines.Count; i++)
        {
            lines[i] = lines[i] with { LineNo = i + 1 };
        }
    }

    /// <summary>
    /// Every trade-in applied to the sale and what it costs to apply.
    /// A device with nothing left over still yields its one settlement, whose payout is null:
    /// the line is the single point at which the cashier decided to take the device at
    /// all, so it is written whether or not the arithmetic had anything left to do.
    /// </summary>
    private void SettleTradeIns(List<TradeInSettlement> into)
    {
        if (tradeIns.Count == 0)
        {
            return;
        }

        Money payout = Payout;

        // One payout for what the device leaves, through the payout method: the cashier's choice
        // where the shop offered one.
        TradeInPayoutMethod? payout_method = null;
        if (payout.ScaledUnits > 0 && PayoutMethod is { } method)
        {
            // The .Value is taken on AccountUid without any check here. A payout method whose
            // account uid is null will throw at this point.
            payout_method = new TradeInPayoutMethod(method.Uid, naming.NameOf(method), method.BehaviourClass,
                method.AccountCode, method.AccountUid!.Value,
                PaymentReference.Encode(method.ReferenceFields, CapturedPayoutReference), method.AccountName);
        }

        // Only the trade-in's own method settles the order's share: a line the cashier took by hand
        // is money, and the tendered model has always treated it as such.
        PaymentLine[] creditLines = settled
            .Where(line => Sales.TradeInTender.Is(line.MethodUid))
            .ToArray();

        for (int i = 0; i < tradeIns.Count; i++)
        {
            // This indexes the credit lines by the entry's position, which again relies on one
            // line per entry in the same order.
            Money reserved = creditLines[i].Amount;
            Money heldBack = tradeIns[i].Value - reserved;

            into.Add(new TradeInSettlement(tradeIns[i], reserved,
                heldBack,
                heldBack.ScaledUnits > 0 ? payout_method : null));
        }
    }

    /// <summary>
    /// True when the sale is paying out a trade-in surplus and there is no payout method to pay it
    /// through, or that method still lacks a reference it requires.
    /// </summary>
    private void PayoutIsIncomplete(ref bool incomplete)
    {
        // No method at all, or the one refund the dialog will settle through is missing a field
        // the method requires: nothing may be confirmed until both are resolved.
        incomplete = PayoutMethod is null || MissingPayoutReference is not null;
    }

    /// <summary>What the lines entered so far have settled.</summary>
    public Money SettledSoFar
        => settled.Aggregate(Money.Zero(Totals.Currency), (running, line) => running + line.Amount);
    /// <summary>What is still owed on the bill, before any change is given back.</summary>
    public Money Outstanding => Totals.Total - SettledSoFar;

    /// <summary>
    /// What the credit lines have settled so far. Zero where none has been applied.
    /// </summary>
    public Money CreditTendered
    {
        get
        {
            Money credit = Money.Zero(Totals.Total.Currency);
            foreach (PaymentLine line in settled)
            {
                if (line.MethodClass == PaymentBehaviourClass.Credit)
                {
                    credit += line.Amount;
                }
            }

            return credit;
        }
    }

    /// <summary>True once at least one line has been entered whose amount is part of the settlement.</summary>
    public bool IsSplit => settled.Count > 0;

    /// <summary>
    /// True once the session has ended one way or the other and must not be entered into again. A
    /// fresh one is minted for the next attempt, because the ULID is what links the attempt to its
    /// tender.
    /// </summary>
    public bool IsResolved { get; private set; }
    /// <summary>The live arithmetic for the method currently selected, recomputed on each read.</summary>
    public TenderComputation Current =>
        TenderComputation.Compute(Outstanding, tendered, method.Behaviour, changeRounding, roundingMode);

    #region TENDERED

    private readonly bool prefilledTender;

    /// <summary>
    /// The quick-tender buttons for the balance being settled: steps resting on a
    /// denomination, not below the balance, dropping the one equal to it.
    /// </summary>
    public IReadOnlyList<QuickTenderOption> QuickTenderOptions
        => QuickTender.For(Outstanding, quickTenderSteps, quickTenderDenominations);

    /// <summary>
    /// What this method's enforceable fields have captured so far, field code to value.
    /// Empty where nothing has been captured for it.
    /// </summary>
    public IReadOnlyDictionary<string, string> CapturedReference
        => references.TryGetValue(method.Uid, out Dictionary<string, string>? captured)
            ? new Dictionary<string, string>(captured, StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The first enforceable field Confirm() is waiting on, or null where there is none.</summary>
    public PaymentReferenceField? MissingReference => PaymentReference.FirstMissing(method, CapturedReference);

    /// <summary>
    /// Captures one of the selected method's enforceable fields, keyed by the field's own
    /// per-method code. A value for a code the method does not carry is ignored: the dialog renders
    /// what the method carries, so an unknown code is a stale label or a reordered vocabulary --
    /// neither of which may be mistyped against another field holding a different kind of value.
    /// </summary>
    public void CaptureReference(string fieldCode, string value)
    {
        ArgumentNullException.ThrowIfNull(fieldCode);
        RequireOpen();

        if (!method.ReferenceFields.Any(field => string.Equals(field.Code, fieldCode, StringComparison.Ordinal)))
        {
            return;
        }

        if (!references.TryGetValue(method.Uid, out Dictionary<string, string>? captured))
        {
            captured = new Dictionary<string, string>(StringComparer.Ordinal);
            references[method.Uid] = captured;
        }

        captured[fieldCode] = value ?? string.Empty;
    }

    /// <summary>
    /// Enters the tendered amount. An amount of zero is accepted as "nothing tendered yet" rather
    /// than raising: the cashier is mid-keystroke and the right answer to an invalid intermediate
    /// state is to display the recomputed shortfall, not to refuse the keystroke.
    /// </summary>
    public TenderComputation Tender(Money amount)
    {
        RequireOpen();

        // A method whose cursor does not move keeps its own amount whatever arrives: the
        // keypad is a card terminal's, and revisiting the line (Tab out, Tab back) re-entered
        // the sale's due instead.
        tendered = LocksTender(method) ? DefaultTenderFor(method, continuing: true) : amount;

        // Nothing changes hands on a sale being paid out: a typed payout would put a
        // figure on the receipt nothing was taken for, while every received amount is a transfer
        // from the device's record into the sale.
        if (IsPayingOut)
        {
            tendered = Money.Zero(Totals.Currency);
        }

        return Current;
    }

    /// <summary>
    /// Adds the tendered amount as a line and resets the entry for the next one. This is the
    /// keypad's Finish verb expressed over the line list rather than over a single value.
    /// </summary>
    public TenderComputation AddTender()
    {
        RequireOpen();
        TenderComputation current = Current;

        if (IsPayingOut)
        {
            // The every-other-verb clause, here: the dialog holds the Pay button down and
            // a caller can still reach this verb, and a tender line here would move money
            // across the order that nothing else owes and put a payout row with no account behind
            // it -- the clause that refuses a non-cash Payment Account payout.
            throw new InvalidOperationException(
                "Nothing is due: the traded-in device is worth more than the sale owes, so no other tender is taken while " +
                "the surplus is paid out (PAY-TRD-008).");
        }

        if (current.Settled.IsZero)
        {
            throw new InvalidOperationException(
                "A tender line settles something. Adding a zero line would put a row on the receipt that moved no money " +
                "and post a ledger entry of nothing (PAY-060).");
        }

        if (MissingReference is { } missing)
        {
            throw new InvalidOperationException(
                $"'{method.Code}' requires the reference field '{missing.Code}' and it is empty. A tender line settles money, and " +
                "PAY-005's captured values are snapshot onto the payment row at that moment -- X-INT-02 will not let anybody add them afterwards.");
        }

        if (ExceedsCeiling)
        {
            throw new InvalidOperationException(
                "The selected method would settle more than the customer holds on it (CUS-STC-002). Store credit is spent, never overdrawn.");
        }

        // Worked example: against 40.00 owed, a tender of 50.00 gives 10.00 change and leaves
        // nothing due. A state that shows both change and a remaining balance is refused rather
        // than recorded.
        if (!current.RawChange.IsZero && !current.RemainingDue.IsZero)
        {
            throw new InvalidOperationException(
                "A tender cannot both give change and leave a balance outstanding (PAY-065).");
        }

        // Line numbers start at 1 and follow on from the existing count, so they stay contiguous
        // as lines are added.
        settled.Add(LineFrom(current, settled.Count + 1, note: string.Empty, default));

        // The next method's keypad opens on what is still owed; the ones that do not (a stored-value or
        // Payment Account line's amount is its own and nobody is handed change) open empty.
        tendered = DefaultTenderFor(method, continuing: true);
        return Current;
    }

    /// <summary>
    /// Puts what is still owed onto the customer's account through the shop's credit method, and
    /// goes back to the method the cashier was on. A tender already keyed in is added as
    /// its own line first; the keypad is left empty afterwards.
    /// </summary>
    public CreditResidualVerdict PutRemainderOnAccount(Guid customerUid)
    {
        RequireOpen();

        TenderComputation figures = Current;
        Money residual = figures.RemainingDue;
        if (residual.IsZero)
        {
            return CreditResidualVerdict.NothingOutstanding;
        }

        // Anonymous has no account for the residual to be put on.
        if (customerUid == Guid.Empty)
        {
            return CreditResidualVerdict.CustomerRequired;
        }

        // Checked before anything changes hands: the cashier's partial settlement survives the
        // refusal, which is the point of a distinct verdict rather than a thrown exception.
        PaymentMethod? carried = AvailableMethods.FirstOrDefault(
            candidate => candidate.BehaviourClass == PaymentBehaviourClass.Credit);
        if (carried is null)
        {
            return CreditResidualVerdict.NoCreditMethod;
        }

        // The reference is checked before the keyed tender is added. Otherwise AddTender would
        // throw only after part of the work, and the verdict is meant to leave everything
        // unchanged.
        if (!figures.Settled.IsZero && MissingReference is not null)
        {
            return CreditResidualVerdict.ReferenceRequired;
        }

        if (!figures.Settled.IsZero)
        {
            AddTender();
        }

        // The cursor is moved to the credit method only long enough for AddTender to build the
        // credit line, and is then put back. The residual is what RemainingDue reported before any
        // line was added.
        PaymentMethod previous = method;
        method = carried;
        tendered = residual;
        AddTender();
        method = previous;
        tendered = Money.Zero(Totals.Currency);
        return CreditResidualVerdict.OnAccount;
    }

    /// <summary>
    /// Takes off a line the cashier entered: the display and the receipt show the movements
    /// that took place, which is why a line is a real line a cashier can see and do this.
    /// </summary>
    public TenderComputation RemoveTender(int lineNo)
    {
        RequireOpen();
        int index = lineNo - 1;
        if (index < 0 || index >= settled.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(lineNo), lineNo, "There is no such tender line. PAY-061 removes a line a cashier can see, and a caller asking for one that is not there is asking about a screen that has moved on.");
        }

        if (IsLocked(lineNo))
        {
            throw new InvalidOperationException(
                "An exchange's credit is not a tender the cashier took and cannot be taken off (POS-271). " +
                "Leaving the exchange is Esc from the tender step.");
        }

        // A trade-in line's list index is not its entries': the two coincide only before the
        // first trade-in is recognised. Map through the method rather than through the position,
        // so the entry leaves with its line and applying again does not resurrect it.
        if (Sales.TradeInTender.Is(settled[index].MethodUid))
        {
            // The position among the trade-in lines ahead of this index is the entry's index in
            // tradeIns. Removing that entry keeps the two lists aligned.
            tradeIns.RemoveAt(settled.Take(index).Count(line => Sales.TradeInTender.Is(line.MethodUid)));
        }

        settled.RemoveAt(index);

        // Numbers shift left behind a removal and must be re-contiguous: LineNo is meant to be the
        // cashier's row number, so a gap would print on the receipt as a line that was never there.
        for (int i = 0; i < settled.Count; i++)
        {
            settled[i] = settled[i] with { LineNo = i + 1 };
        }

        // What the removed share owed, and what still owes, is recomputed behind it.
        ReallocateTradeIns();

        // The balance just came back, and the cursor still sits on the method the cashier used to pay
        // it, so the figure is put where the cashier can see it to be corrected or re-entered.
        if (FillsTender(method))
        {
            tendered = DefaultTenderFor(method, continuing: true);
        }

        return Current;
    }

    /// <summary>
    /// Changes which method subsequent tenders are recorded against.
    /// </summary>
    public TenderComputation SelectMethod(PaymentMethod selected)
    {
        ArgumentNullException.ThrowIfNull(selected);
        RequireOpen();

        if (!AvailableMethods.Any(available => available.Uid == selected.Uid))
        {
            throw new ArgumentException("The method is not one this payment session offers.", nameof(selected));
        }

        bool changed = selected.Uid != method.Uid;
        method = selected;

        // Only on an actual change of method: re-selecting the current one can be the dialog
        // re-affirming what is already there, and that must not wipe a key the cashier owns.
        if (changed)
        {
            tendered = DefaultTenderFor(selected, continuing: false);
        }

        return Current;
    }

    /// <summary>
    /// Confirms the settlement if the composition so far is valid. A trade-in surplus is resolved
    /// first: the device's remainder is the register's to pay back.
    /// </summary>
    public PaymentComposition? Confirm(string note = "", Guid approverUid = default)
    {
        RequireOpen();

        TenderComputation current = Current;
        if (IsPayingOut)
        {
            // Nothing is received and the whole device payout is owed.
            current = TenderComputation.Compute(Outstanding, Money.Zero(Totals.Currency),
                method.Behaviour, changeRounding, roundingMode);

            bool missingPayout = false;
            // A null return means the session stays open. The cashier can choose a payout method
            // or fill in its reference and then confirm again.
            PayoutIsIncomplete(ref missingPayout);
            if (missingPayout)
            {
                // The trade-in's ELSE, in the one place every path to the sale can reach it: without a
                // method to pay the surplus through, or with its reference still missing, the sale
                // is not sealed.
                return null;
            }
        }

        if (!current.CanConfirm)
        {
            return null;
        }

        if (!current.Settled.IsZero && ExceedsCeiling)
        {
            // The same refusal AddTender gives, on the path that just confirmed instead: a line that
            // would settle past the ceiling is never the last line.
            return null;
        }

        if (!current.Settled.IsZero && MissingReference is not null)
        {
            // Same defence a second time: if a caller reaches Confirm() with value still to be tendered
            // and the required reference still absent, refuse rather than seal an uncited line.
            return null;
        }

        // An empty tender after earlier lines settles nothing, so it is not appended: it would make a
        // TENDERED line that moved no money.
        List<PaymentLine> lines = current.Settled.IsZero && settled.Count > 0
            ? [.. settled]
            : [.. settled, LineFrom(current, settled.Count + 1, note ?? string.Empty, approverUid)];

        // Empty trade-in lines are dropped from the copy, while settled itself is left unchanged.
        // SettleTradeIns below still pairs each entry with its line, including those at zero.
        DropEmptyTradeInLines(lines);

        var settlements = new List<TradeInSettlement>();
        SettleTradeIns(settlements);

        // The session is marked resolved only after every refusal above, so any later call to
        // RequireOpen will throw.
        IsResolved = true;
        var composition = PaymentComposition.Create(Operation,
            DocumentTotals.FromStored(Totals.LineSubtotal, Totals.Discounts, Totals.Taxes, Totals.Charges,
                Totals.RoundOff, Totals.Total, current.ChangeRoundOff, Totals.Mode, Totals.DecimalPlaces),
            lines, lines.Aggregate(Money.Zero(Totals.Currency), (sum, line) => sum + line.Change), current.ChangeRoundOff, lines.Any(line => line.OpensDrawer),
            settlements);

        return composition;
    }

    #endregion

    /// <summary>
    /// Once abandoned, every mutating member throws through RequireOpen. A new session is needed
    /// for the next attempt.
    /// </summary>
    internal void MarkAbandoned() => IsResolved = true;

    /// <summary>
    /// The selected method's tender line, built from the arithmetic passed in, with the method's
    /// captured reference and account.
    /// </summary>
    private PaymentLine LineFrom(TenderComputation current, int lineNo, string note, Guid approverUid) => new(
        lineNo, method.Uid, naming.NameOf(method), method.BehaviourClass,
        current.Settled, current.Tendered, current.ChangeGiven, current.ChangeRoundOff, Money.Zero(Totals.Currency),
        PaymentReference.Encode(method.ReferenceFields, CapturedReference), method.AccountCode, Totals.Currency.Code, userUid, approverUid, note,
        method.AccountUid,
        method.Behaviour.OpensDrawer);

    private void RequireOpen()
    {
        // Every public verb that changes state calls this first. Once a session has been confirmed
        // or abandoned, it is never entered again.
        if (IsResolved)
        {
            throw new InvalidOperationException(
                "This payment session has already been confirmed or abandoned. Re-opening the dialog mints a new operation " +
                "key; re-using a resolved one would make a retry look like a replay of the attempt it is not (BR8).");
        }
    }
}

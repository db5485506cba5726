using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Sales;

/// <summary>What a refund is worth and where it goes.</summary>
public sealed record RefundPlanResult(
    Money SettledToKhata,
    Money Refunded,
    IReadOnlyList<ReturnSettlement> Settlement,
    Money Cash,
    Money ShortfallToCash);

/// <summary>What the original sale was paid from, in the rail's own changes.</summary>
public readonly record struct RefundSource(RefundMethod Method, Money Paid);

/// <summary>
/// Works out how a refund is settled: the Khata balance first, then the original tenders (the chosen one first,
/// the rest in the order they were paid), then cash for any remainder.
/// </summary>
/// <remarks>
/// <para><b>The Khata first.</b> What the customer still owes is settled before anything leaves the till,
/// and the till only sees what the balance could not absorb.</para>
///
/// <para><b>Only what was actually received.</b> Each method's cap is what was actually paid through it on
/// this sale, less what it has already refunded.</para>
/// </remarks>
public static class RefundPlan
{
    /// <summary>
    /// The code for where cash refunds for a goods exchange.
    /// </summary>
    
    public const string ExchangeCode = "exchange";
    /// <summary>How the rail splits <paramref name="total"/>.</summary>
    public static RefundPlanResult For(Money total, Money owed, RefundMode mode, IReadOnlyList<RefundSource> payments,
        IReadOnlyDictionary<Guid, long> alreadyRefunded, RefundMethod cash, IIdGenerator ids,
        Guid target = default, RefundMethod? storeCredit = default,
        IReadOnlyList<RefundMethod>? offered = null)
    {
        ArgumentNullException.ThrowIfNull(payments);
        ArgumentNullException.ThrowIfNull(alreadyRefunded);
        ArgumentNullException.ThrowIfNull(ids);

        Currency currency = total.Currency;
        // Khata settlement is owed clamped to the range 0 to total. A negative balance settles
        // nothing, and a large debt never takes more than the refund. For example, a total of 500
        // with 800 owed settles 500 and leaves 0. A total of 500 with 200 owed settles 200 and
        // leaves 300.
        long settleKhata = Math.Min(Math.Max(0, owed.ScaledUnits), total.ScaledUnits);
        long remaining = total.ScaledUnits - settleKhata;

        var settlement = new List<ReturnSettlement>();
        long leftForReversal = remaining;
        long cashNeeded = 0;

        if (mode == RefundMode.Cash)
        {
            // Cash mode sends the whole remainder to cash but leaves cashNeeded at zero.
            // ShortfallToCash is only set when a method could not take the money, while Cash still
            // counts this row.
            Append(settlement, cash, leftForReversal, currency, ids);
            leftForReversal = 0;
        }
        else if (mode == RefundMode.StoreCredit && storeCredit is { } credit)
        {
            // Without a store credit method the mode falls through to the original tenders.
            Append(settlement, credit, leftForReversal, currency, ids);
            leftForReversal = 0;
        }
        else if (mode == RefundMode.SpecificMethod)
        {
            // The target is looked up in the sale's tenders first, then in the offered list. So a
            // method the sale never used can still be chosen if it is offered.
            RefundMethod? chosen = null;
            foreach (RefundSource source in payments)
            {
                if (source.Method.Uid == target)
                {
                    chosen = source.Method;
                    break;
                }
            }

            if (chosen is null && offered is not null)
            {
                foreach (RefundMethod method in offered)
                {
                    if (method.Uid == target)
                    {
                        chosen = method;
                        break;
                    }
                }
            }

            // An empty target never matches, even against a method whose Uid is empty. A chosen
            // method that cannot receive refunds is passed over, and the money goes to the cash
            // fallback below.
            if (target != Guid.Empty && chosen is { } method2 && CanReceiveRefund(method2))
            {
                Append(settlement, method2, leftForReversal, currency, ids);
                leftForReversal = 0;
            }

            if (leftForReversal > 0)
            {
                cashNeeded = leftForReversal;
                Append(settlement, cash, leftForReversal, currency, ids);
                leftForReversal = 0;
            }
        }
        else
        {
            // ByMethod keeps the order in which each method was first paid, so earlier tenders are
            // refunded first; a chosen target goes first, as far as its cap takes it.
            foreach ((RefundMethod method, long paid) in ByMethod(payments).OrderBy(each => each.Method.Uid != target || target == Guid.Empty))
            {
                if (leftForReversal == 0)
                {
                    break;
                }

                if (!CanReceiveRefund(method))
                {
                    continue;
                }

                long already = alreadyRefunded.TryGetValue(method.Uid, out long done) ? done : 0;
                // A method's cap is what it took on this sale, less what it has already refunded.
                // For example, with 1000 paid, 400 already refunded and 800 left, it takes 600 and
                // passes 200 on.
                long take = Math.Min(paid - already, leftForReversal);
                // A method that has already refunded as much as it took, or more, gives a zero or
                // negative cap and is skipped.
                if (take <= 0)
                {
                    continue;
                }

                Append(settlement, method, take, currency, ids);
                leftForReversal -= take;
            }

            // Whatever the tenders could not absorb goes to cash, and it is also reported as the
            // shortfall.
            if (leftForReversal > 0)
            {
                cashNeeded = leftForReversal;
                Append(settlement, cash, leftForReversal, currency, ids);
                leftForReversal = 0;
            }
        }

        // Cash is summed by class, not by the cash method alone. A specific or original tender of
        // the Cash class counts towards Cash as well.
        long cashTotal = 0;
        foreach (ReturnSettlement row in settlement)
        {
            if (row.MethodClass == PaymentBehaviourClass.Cash)
            {
                cashTotal += row.Amount.ScaledUnits;
            }
        }

        return new RefundPlanResult(
            Money.FromScaledUnits(settleKhata, currency),
            Money.FromScaledUnits(remaining, currency),
            settlement,
            Money.FromScaledUnits(cashTotal, currency),
            Money.FromScaledUnits(cashNeeded, currency));
    }

    /// <summary>Stable DTO codes for the dialog and API before they carry native sum enums.</summary>
    public static string CodeFor(RefundMode mode) => mode switch
    {
        RefundMode.Cash => "cash",
        RefundMode.StoreCredit => "store_credit",
        RefundMode.SpecificMethod => "method",
        _ => "original",
    };

    /// <summary>
    /// Store credit, suspense liabilities, exchange credit and trade-in tenders never receive money
    /// back. They are skipped as sources and refused as targets.
    /// </summary>
    private static bool CanReceiveRefund(RefundMethod method)
        => method.Class is not PaymentBehaviourClass.StoreCredit
            and not PaymentBehaviourClass.SuspenseLiability
           && !ExchangeCredit.Is(method.Uid)
           && !TradeInTender.Is(method.Uid);

    /// <summary>Whether the plan may settle money back through a tender.</summary>
    public static bool AcceptsRefund(RefundMethod method) => CanReceiveRefund(method);

    /// <summary>
    /// How much more this method can refund, given what it was charged and what it has already refunded.
    /// For the controls that need it settled before a plan runs.
    /// </summary>
    public static long RemainingCap(Guid method, IReadOnlyList<RefundSource> payments,
        IReadOnlyDictionary<Guid, long> alreadyRefunded)
    {
        ArgumentNullException.ThrowIfNull(payments);
        ArgumentNullException.ThrowIfNull(alreadyRefunded);

        long paid = 0;
        foreach ((RefundMethod m, long units) in ByMethod(payments))
        {
            if (m.Uid == method)
            {
                paid += units;
            }
        }

        long done = alreadyRefunded.TryGetValue(method, out long have) ? have : 0;
        // The cap is clamped to zero when more has been refunded than was paid.
        return Math.Max(0, paid - done);
    }

    private static void Append(List<ReturnSettlement> rows, RefundMethod method, long amount, Currency currency, IIdGenerator ids)
    {
        // Zero and negative amounts add no row, so the sequence numbers stay contiguous.
        if (amount <= 0)
        {
            return;
        }

        // The sequence is 1-based and follows append order: Khata-free remainder rows in the order
        // they were planned.
        rows.Add(new ReturnSettlement(
            ids.NewId(),
            rows.Count + 1,
            method.Uid,
            method.Name,
            method.Class,
            Money.FromScaledUnits(amount, currency),
            string.Empty,
            method.AccountCode));
    }

    private static List<(RefundMethod Method, long Units)> ByMethod(IReadOnlyList<RefundSource> payments)
    {
        // Keyed on the method itself rather than the name or the code, so two methods with the same name
        // stay separate, and the return names each one the way the sale did.
        var order = new List<(RefundMethod Method, long Units)>(payments.Count);
        var index = new Dictionary<Guid, int>(payments.Count);
        foreach (RefundSource source in payments)
        {
            // Zero and negative payment lines are dropped, so they neither create a method entry
            // nor reduce another line's cap.
            if (source.Paid.ScaledUnits <= 0)
            {
                continue;
            }

            // Several lines on the same method add up into one entry, in the position where that
            // method first appeared.
            if (index.TryGetValue(source.Method.Uid, out int i))
            {
                order[i] = (order[i].Method, order[i].Units + source.Paid.ScaledUnits);
            }
            else
            {
                index[source.Method.Uid] = order.Count;
                order.Add((source.Method, source.Paid.ScaledUnits));
            }
        }

        return order;
    }

    /// <summary>
    /// What was paid with, maps onto the refund method configured now. A method since deactivated stays in the
    /// history but leaves the picker, and cannot be refunded through.
    /// </summary>
    public static List<RefundSource> PaidWith(IReadOnlyList<SaleHistoryPayment> payments, IReadOnlyList<RefundMethod> configured)
    {
        ArgumentNullException.ThrowIfNull(payments);
        ArgumentNullException.ThrowIfNull(configured);

        var byUid = new Dictionary<Guid, RefundMethod>(configured.Count);
        foreach (RefundMethod method in configured)
        {
            byUid[method.Uid] = method;
        }

        var result = new List<RefundSource>(payments.Count);
        foreach (SaleHistoryPayment payment in payments)
        {
            // Payments through a method that is no longer configured are dropped. Their amounts
            // then cap nothing, and in original mode that share ends up in cash.
            if (byUid.TryGetValue(payment.MethodUid, out RefundMethod method))
            {
                result.Add(new RefundSource(method, payment.Amount));
            }
        }

        return result;
    }
}

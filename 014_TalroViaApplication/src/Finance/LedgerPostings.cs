using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>A journal's postings, kept together until they are known to balance.</summary>
public readonly record struct LedgerJournal(IReadOnlyList<LedgerPosting> Postings)
{
    /// <summary>
    /// A default struct has null postings; reading through Lines makes that an empty journal, which
    /// balances and passes the checks.
    /// </summary>
    public IReadOnlyList<LedgerPosting> Lines => Postings ?? Array.Empty<LedgerPosting>();

    /// <summary>Checks the invariants the posting must uphold before it is written.</summary>
    /// <remarks>A defect, not a refusal to offer — a programme wrote the lines, and a throw says so where a returned string would not.</remarks>
    public LedgerJournal Assert(string documentType)
    {
        // Totals are summed in scaled units as longs, so the comparison is exact; debit and credit
        // are added per line, so a line carrying both still counts on each side.
        long debits = 0;
        long credits = 0;
        foreach (var leg in Lines)
        {
            debits += leg.Debit.ScaledUnits;
            credits += leg.Credit.ScaledUnits;

            var isMoneyLeg = MoneyAccountCodes.IsMoneyAccountCode(leg.AccountCode);
            // The uid rule works both ways: a money code must name its account instance and any
            // other code must not, so balances per instance are never pooled or misfiled.
            if (isMoneyLeg && leg.AccountUid is null)
            {
                throw new InvalidOperationException(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"A {documentType}'s leg to account {leg.AccountCode} names no account (FIN-ACC-005, ADR-0138 D5). " +
                    $"A posting to 1000, 1100, 1120 or 1150 must carry the uid of the account the money moved in; " +
                    $"a code alone would credit every account that shares it."));
            }

            if (!isMoneyLeg && leg.AccountUid is not null)
            {
                throw new InvalidOperationException(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"A {documentType}'s leg to account {leg.AccountCode} names an account, but that code is not one money sits in (ADR-0138 D5). " +
                    $"Only 1000, 1100, 1120 and 1150 carry an account uid."));
            }
        }

        // Throwing before the journal is returned means no caller can hold an unbalanced journal,
        // since every builder below returns only through this check.
        if (debits != credits)
        {
            throw new InvalidOperationException(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"A {documentType}'s postings must balance (FIN-MDL-005, X-INT-09): debits {debits} against credits {credits}. " +
                $"The difference is a defect in the posting rule rather than a rounding -- every figure entering a journal is already fixed point."));
        }
        return this;
    }
}

/// <summary>
/// One of a document's balances, resolved from its writer's actual return.
/// </summary>
/// <remarks>
/// Construction checks nothing and asserts no document balances: a sale may
/// arrive with only a change supplement against a gross it explicitly kept.
/// A journal is asserted before a line is persisted; a balances
/// store records what did persist and the actual resulting balance by source.
/// </remarks>
public readonly record struct DocumentBalance(int SourceType, Guid SourceUid, long Debits, long Credits)
{
    public bool Balances => Debits == Credits;
}

/// <summary>One leg of a sale's or a sale return's settlement, carrying the method's account code.</summary>
/// <param name="AccountCode">The chart account the method posts to, named from the settlement's snapshot.</param>
/// <param name="Amount">The leg's share of the total.</param>
public readonly record struct RefundLeg(int AccountCode, Money Amount, Guid? AccountUid = null);

/// <summary>Journal inputs for sales.</summary>
public static class SalesPostings
{
    /// <summary>
    /// The reversal of a sale, in four purposes: what people owe, the tax the
    /// authority had been credited, the settlements, and the cost of value handed back.
    /// </summary>
    /// <param name="goods">The gross value at which the sale entered revenue.</param>
    /// <param name="discount">Its portion kept as a discount at the sale; the revenue leg is debited with it and the discount account (4200) credited.</param>
    /// <param name="tax">VAT (2200) given back. Never negative.</param>
    /// <param name="toKhata">What returns to the customer's khata (1200).</param>
    /// <param name="refunds">One leg per settlement taken back, each named by the code the method posts to.</param>
    /// <remarks>Bad Debt Written Off (5400) is not debited and no loss is recorded.</remarks>
    public static LedgerJournal Return(Money goods, Money discount, Money tax,
        Money toKhata, IReadOnlyList<RefundLeg> refunds)
    {
        ArgumentNullException.ThrowIfNull(refunds);

        // Room for the four purposes' postings and one per refund leg.
        var lines = new List<LedgerPosting>(refunds.Count + 4);

        // Revenue is debited at goods plus discount and the discount credited back to 4200, so the
        // net effect on revenue is the goods figure. Goods 90 and discount 10 give a 4100 debit of
        // 100 and a 4200 credit of 10.
        var revenueReversal = goods + discount;
        // Zero amounts add no line at all, so a return with nothing in a purpose leaves no empty
        // posting.
        if (!revenueReversal.IsZero)
        {
            lines.Add(Debited(4100, revenueReversal));
        }
        if (!discount.IsZero)
        {
            lines.Add(Credited(4200, discount));
        }
        if (!tax.IsZero)
        {
            lines.Add(Debited(2200, tax));
        }
        if (!toKhata.IsZero)
        {
            lines.Add(Credited(1200, toKhata));
        }
        // Refund legs are checked against the chart one by one and only when nonzero, so a zero
        // leg with an unknown code passes without a throw.
        foreach (var refund in refunds)
        {
            if (!refund.Amount.IsZero)
            {
                // A leg naming an account the chart does not hold would put a phantom
                // balance on the trial balance. The settlement snapshots these codes,
                // so a refund books against the method's own account.
                _ = ChartOfAccounts.Find(refund.AccountCode)
                    ?? throw new InvalidOperationException(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"A refund of {refund.Amount} names account {refund.AccountCode}, which is not in the chart (FIN-MDL-002). " +
                        $"A settlement must snapshot its method's account code (PAY-003)."));

                lines.Add(Credited(new LedgerAccountRef(refund.AccountCode, refund.AccountUid), refund.Amount));
            }
        }

        return new LedgerJournal(lines).Assert("sale return");
    }

    /// <summary>
    /// A sale, the mirror of <see cref="Return"/>: each settlement debited to the account its method posts to, the
    /// tax credited to 2200, the discount debited to 4200 and the rest credited to sales revenue (4000), so the
    /// journal balances on what was taken.
    /// </summary>
    public static LedgerJournal Sale(Money discount, Money tax, IReadOnlyList<RefundLeg> settlements)
    {
        ArgumentNullException.ThrowIfNull(settlements);
        var lines = new List<LedgerPosting>(settlements.Count + 3);
        var revenue = discount - tax;
        foreach (var settlement in settlements)
        {
            if (!settlement.Amount.IsZero)
            {
                lines.Add(Debited(new LedgerAccountRef(settlement.AccountCode, settlement.AccountUid), settlement.Amount));
                revenue += settlement.Amount;
            }
        }
        if (!discount.IsZero)
        {
            lines.Add(Debited(4200, discount));
        }
        if (!tax.IsZero)
        {
            lines.Add(Credited(2200, tax));
        }
        if (!revenue.IsZero)
        {
            lines.Add(Credited(4000, revenue));
        }

        return new LedgerJournal(lines).Assert("sale");
    }

    /// <summary>
    /// The return's restock journal: goods coming back into
    /// inventory against the cost of goods sold.
    /// </summary>
    /// <param name="cost">The summed restock value across units.</param>
    public static LedgerJournal RestockedGoods(Money cost)
    {
        // A zero cost returns an empty journal without asserting, which is still balanced; a
        // negative cost is not turned around here and posts as given.
        if (cost.ScaledUnits == 0)
        {
            return new LedgerJournal(Array.Empty<LedgerPosting>());
        }

        return new LedgerJournal(new[]
        {
            Debited(1300, cost),
            Credited(5100, cost),
        }).Assert("sale return restock");
    }

    /// <summary>Opening Balances for an account, debit against Opening Balance Equity.</summary>
    /// <remarks>A negative opening credits the account against equity.</remarks>
    public static LedgerJournal Opening(int accountCode, Money amount) =>
        Opening(LedgerAccountRef.Of(accountCode), amount);

    /// <summary>Opening Balances for a named account instance, debit against Opening Balance Equity.</summary>
    public static LedgerJournal Opening(LedgerAccountRef account, Money amount)
    {
        // The sign picks the sides: a positive amount debits the account against equity 3000, a
        // negative one credits it by its absolute value, so every posted figure is positive.
        if (amount.IsZero)
        {
            return new LedgerJournal(Array.Empty<LedgerPosting>());
        }

        if (!amount.IsNegative)
        {
            return new LedgerJournal(new[]
            {
                Debited(account, amount),
                Credited(3000, amount),
            }).Assert("opening balance");
        }

        return new LedgerJournal(new[]
        {
            // The account instance goes on the money leg, so
            // this leg carries the same invariant the general posting obeys
            // rather than a second site losing it.
            Credited(account, -amount),
            Debited(3000, -amount),
        }).Assert("opening balance");
    }

    /// <summary>
    /// The non-sale approved change to a carried item quantity — count variance, identified
    /// waste, or a correction — debiting or crediting the surplus account (5300) against
    /// Inventory by the cost it carries.
    /// </summary>
    public static LedgerJournal StockAdjustment(Money cost)
    {
        // A positive cost is a loss debited to 5300 out of inventory; a negative cost puts
        // inventory back, posted as its absolute value.
        if (cost.IsZero)
        {
            return new LedgerJournal(Array.Empty<LedgerPosting>());
        }

        if (!cost.IsNegative)
        {
            return new LedgerJournal(new[]
            {
                Debited(5300, cost),
                Credited(1300, cost),
            }).Assert("stock adjustment");
        }

        return new LedgerJournal(new[]
        {
            Debited(1300, -cost),
            Credited(5300, -cost),
        }).Assert("stock adjustment");
    }

    /// <summary>A khata payment: debit where the money arrived, credit the receivable it settles.</summary>
    /// <remarks>
    /// The legs are the payment's methods' own codes, carried on the settlement rows
    /// at the moment of payment — a payment taken in Mobile Wallet posts to
    /// 1110, so the cashier sees digital funds grow and the khata shrink at once,
    /// rather than a control account with its own movements netted away.
    /// </remarks>
    /// <param name="amount">The amount of the receipt.</param>
    /// <param name="toAccount">The code of the account that received it.</param>
    public static LedgerJournal CustomerPayment(Money amount, LedgerAccountRef toAccount)
    {
        // Refused here as well as at the model and the table.
        _ = ChartOfAccounts.Find(toAccount.Code)
            ?? throw new InvalidOperationException(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"A customer payment of {amount} names account {toAccount.Code}, which is not in the chart (FIN-MDL-002). " +
                $"The payment must carry the account its method posts to (PAY-003)."));

        // The amount is posted as given with no zero check, so a zero payment yields two zero
        // lines that still balance.
        return new LedgerJournal(new[]
        {
            Debited(toAccount, amount),
            Credited(1200, amount),
        }).Assert("customer payment");
    }

    /// <summary>
    /// An adjustment to a customer's khata, debiting or crediting the receivable against
    /// the account its purpose names.
    /// </summary>
    /// <param name="amount">The increase against the receivable, or its negation for a decrease.</param>
    public static LedgerJournal KhataAdjustment(Money amount,
        TalroVia.Application.Customers.KhataAdjustmentPurpose purpose)
    {
        if (amount.IsZero)
        {
            return new LedgerJournal(Array.Empty<LedgerPosting>());
        }

        // Bad debt goes to 5400 and goodwill to 5000; any other purpose, including values added
        // later, falls to 4000.
        var revenue = purpose switch
        {
            TalroVia.Application.Customers.KhataAdjustmentPurpose.BadDebt => 5400,
            TalroVia.Application.Customers.KhataAdjustmentPurpose.Goodwill => 5000,
            _ => 4000,
        };

        // An increase raises the receivable against the purpose's account; a decrease posts the
        // same pair with sides exchanged and the amount made positive.
        if (!amount.IsNegative)
        {
            return new LedgerJournal(new[]
            {
                Debited(1200, amount),
                Credited(revenue, amount),
            }).Assert("khata adjustment");
        }

        return new LedgerJournal(new[]
        {
            Debited(revenue, -amount),
            Credited(1200, -amount),
        }).Assert("khata adjustment");
    }

    /// <summary>
    /// The zero side takes the amount's currency, so both sides of a line always share one
    /// currency.
    /// </summary>
    private static LedgerPosting Debited(int accountCode, Money amount) =>
        new(accountCode, amount, Money.Zero(amount.Currency));

    private static LedgerPosting Debited(LedgerAccountRef account, Money amount) =>
        new(account.Code, amount, Money.Zero(amount.Currency), AccountUid: account.Uid);

    private static LedgerPosting Credited(int accountCode, Money amount) =>
        new(accountCode, Money.Zero(amount.Currency), amount);

    private static LedgerPosting Credited(LedgerAccountRef account, Money amount) =>
        new(account.Code, Money.Zero(amount.Currency), amount, AccountUid: account.Uid);
}

/// <summary>Journal inputs for a transfer between own accounts.</summary>
public static class TransferPostings
{
    /// <summary>
    /// A transfer's lines: the destination account up by the amount, the source
    /// down by it, and, where there is a fee, the charges account (5500) up and
    /// the source down by the fee.
    /// </summary>
    /// <remarks>
    /// Postings name the account instances as well as their codes,
    /// carried by <see cref="LedgerAccountRef"/>, so two methods'
    /// balances are never pooled.
    /// </remarks>
    public static LedgerJournal Move(LedgerAccountRef from, LedgerAccountRef to,
        Money amount, Money fee)
    {
        var zero = Money.Zero(amount.Currency);
        var lines = new List<LedgerPosting>(4)
        {
            new(to.Code, amount, zero, AccountUid: to.Uid),
            new(from.Code, zero, amount, AccountUid: from.Uid),
        };

        // The fee is paid out of the source into charges 5500, which carries no uid because it is
        // not a money account. Amount 500 and fee 20 take 520 out of the source.
        if (!fee.IsZero)
        {
            lines.Add(new LedgerPosting(5500, fee, zero));
            lines.Add(new LedgerPosting(from.Code, zero, fee, AccountUid: from.Uid));
        }

        return new LedgerJournal(lines).Assert("transfer");
    }

    /// <summary>
    /// A void's lines: the source account up by the amount, the
    /// destination down by it — exactly the original with its sides exchanged, so
    /// the void restores every account the original moved.
    /// </summary>
    public static LedgerJournal Reversal(LedgerAccountRef from, LedgerAccountRef to,
        Money amount, Money fee)
    {
        // Each line here is the matching line of Move with its debit and credit sides exchanged,
        // the fee included, so the two journals added together net to zero on every account and
        // uid.
        var zero = Money.Zero(amount.Currency);
        var lines = new List<LedgerPosting>(4)
        {
            new(from.Code, amount, zero, AccountUid: from.Uid),
            new(to.Code, zero, amount, AccountUid: to.Uid),
        };

        // The fee is reversed as well, so the source gets back both amount and fee and 5500 is
        // reduced by the fee.
        if (!fee.IsZero)
        {
            lines.Add(new LedgerPosting(from.Code, fee, zero, AccountUid: from.Uid));
            lines.Add(new LedgerPosting(5500, zero, fee));
        }

        return new LedgerJournal(lines).Assert("transfer void");
    }
}

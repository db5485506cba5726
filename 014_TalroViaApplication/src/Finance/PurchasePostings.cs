using TalroVia.Core.Monetary;

namespace TalroVia.Application.Finance;

/// <summary>
/// The ledger journal each purchasing event posts: a supplier bill debits Inventory and credits Accounts
/// Payable; a supplier payment debits Accounts Payable and credits Cash or the named bank account; a
/// return debits Accounts Payable and credits Inventory; and the cost of goods a sale carries debits Cost
/// of Goods Sold and credits Inventory. Each is its own small journal rather than one arrangement shared
/// by all of them.
/// </summary>
public static class PurchasePostings
{
    /// <summary>
    /// Money a trade-in already settled: Accounts Payable is debited and the settlement account credited
    /// with the same amount.
    /// </summary>
    public static LedgerJournal TradeInSettlement(Money amount) =>
        new LedgerJournal([Debited(2000, amount), Credited(1950, amount)]).Assert("trade-in settlement");

    /// <summary>
    /// A supplier bill. Inventory is debited and Accounts Payable is credited with the bill's total; where
    /// anything was paid at the door as well, a second pair of lines debits Accounts Payable and credits the
    /// named account, so the supplier's ledger still shows the bill and the payment on their own lines.
    /// </summary>
    public static LedgerJournal Bill(Money total, Money paidAtTheDoor, LedgerAccountRef fromAccount)
    {
        // Capacity 4 covers the bill pair plus the optional payment pair.
        var lines = new List<LedgerPosting>(4) { Debited(1300, total), Credited(2000, total) };
        // A zero or negative amount paid at the door adds no lines, so the bill posts as two lines
        // only.
        if (paidAtTheDoor.ScaledUnits > 0)
        {
            lines.Add(Debited(2000, paidAtTheDoor));
            lines.Add(Credited(fromAccount, paidAtTheDoor));
        }
        return new LedgerJournal(lines).Assert("purchase bill");
    }

    /// <summary>
    /// A bill against receipts. The difference between the bill and the receipts is addressed to Purchase
    /// Price Variance, debited where it was a cost and credited where the supplier invoiced less, so the
    /// bill's debits equal its credits by construction rather than being topped up afterwards.
    /// </summary>
    public static LedgerJournal BillAgainstReceipts(Money receiptsValue, Money billTotal)
    {
        var lines = new List<LedgerPosting>(3);
        // Zero amounts are skipped so the journal holds no empty lines. For receipts 100 and bill
        // 110, it posts Dr 1300 100, Dr 5200 10 and Cr 2000 110.
        if (receiptsValue.ScaledUnits != 0)
        {
            lines.Add(Debited(1300, receiptsValue));
        }
        var variance = billTotal - receiptsValue;
        if (variance.ScaledUnits > 0)
        {
            lines.Add(Debited(5200, variance));
        }
        else if (variance.ScaledUnits < 0)
        {
            // A negative variance is negated so the credit line carries a positive amount.
            lines.Add(Credited(5200, -variance));
        }
        if (billTotal.ScaledUnits != 0)
        {
            lines.Add(Credited(2000, billTotal));
        }
        return new LedgerJournal(lines).Assert("purchase bill against receipts");
    }

    /// <summary>
    /// The mirror journal that undoes another journal's postings: every line's debit and credit are
    /// swapped, which keeps balance by construction and preserves which account each line touched.
    /// </summary>
    public static LedgerJournal Reversal(LedgerJournal journal, string documentType)
    {
        var lines = new List<LedgerPosting>();
        // Every line's account, note and account uid are kept. Only the two sides are swapped.
        lines.AddRange(journal.Lines.Select(line => line with { Debit = line.Credit, Credit = line.Debit }));
        // The caller's document type becomes the label Assert reports under.
        return new LedgerJournal(lines).Assert(documentType);
    }

    public static LedgerJournal Payment(Money amount, LedgerAccountRef fromAccount) =>
        new LedgerJournal([Debited(2000, amount), Credited(fromAccount, amount)]).Assert("supplier payment");

    public static LedgerJournal Return(Money supplierCredit, Money inventoryRelieved)
    {
        // The two sides can differ. The variance line below closes the gap: credit 80 and
        // inventory 100 give Dr 5200 20, making both sides 100.
        var lines = new List<LedgerPosting>(3) { Debited(2000, supplierCredit), Credited(1300, inventoryRelieved) };
        var variance = inventoryRelieved - supplierCredit;
        if (variance.ScaledUnits > 0)
        {
            lines.Add(Debited(5200, variance));
        }
        else if (variance.ScaledUnits < 0)
        {
            lines.Add(Credited(5200, -variance));
        }
        return new LedgerJournal(lines).Assert("purchase return");
    }

    /// <summary>
    /// What the goods a sale carried cost: Cost of Goods Sold is debited and Inventory credited. A zero
    /// cost posts nothing.
    /// </summary>
    public static LedgerJournal CostOfGoods(Money cost)
    {
        // No Assert here, because an empty journal has nothing to balance.
        if (cost.ScaledUnits == 0)
        {
            return new(Array.Empty<LedgerPosting>());
        }
        return new LedgerJournal([Debited(5100, cost), Credited(1300, cost)]).Assert("sale cost of goods");
    }

    private static LedgerPosting Debited(int accountCode, Money amount)
    {
        // The zero credit takes the amount's currency, so both sides of a line always share one
        // currency.
        return new(accountCode, amount, Money.Zero(amount.Currency), string.Empty, null);
    }

    private static LedgerPosting Credited(int accountCode, Money amount)
    {
        return new(accountCode, Money.Zero(amount.Currency), amount, string.Empty, null);
    }

    private static LedgerPosting Credited(LedgerAccountRef account, Money amount)
    {
        // This overload carries the account uid so the posting names a specific till or bank
        // account, not just its code.
        return new(account.Code, Money.Zero(amount.Currency), amount, string.Empty, account.Uid);
    }
}

using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Finance;

/// <summary>What one person owes or one house owes, totalled.</summary>
[EditionFeature(Feature.Accounting)]
public readonly record struct OwedParty(
    Guid PartyUid,
    string Name,
    Money Balance,
    DateOnly? LastMovement,
    int TermsDays,
    bool CustomerSeller = false);

/// <summary>
/// One side of what is owed, with two readings a shopkeeper must tell apart: the
/// accounts that owe on this side, and the in-credit sums deliberately left off it.
/// BooksBalance is the ledger's figure for this side, so the table can be checked
/// against the books.
/// </summary>
[EditionFeature(Feature.Accounting)]
public sealed record OwedSide(IReadOnlyList<OwedParty> Rows, Money Total, Money InCredit,
    int CreditCount, Money BooksBalance)
{
    /// <summary>
    /// A null row list reads as empty, so Count is zero rather than throwing.
    /// </summary>
    public IReadOnlyList<OwedParty> Parties => Rows ?? Array.Empty<OwedParty>();
    public int Count => Parties.Count;

    /// <summary>True when this table, less what is in credit, reproduces the books figure.
    /// Only meaningful when the side is complete: a side built without its books figure
    /// carries zero here and therefore never ties.</summary>
    public bool TiesToBooks => Total - InCredit == BooksBalance;
}

/// <summary>
/// The customer's running account, derived from its movements' running balances
/// rather than a stored column.
/// </summary>
[EditionFeature(Feature.Accounting)]
public static class StatementAccountFigures
{
    /// <summary>The account as it stood on a day: the balance after the last movement
    /// dated on or before it, zero if there were none. The statement's opening balance
    /// is this on the day before the range starts.</summary>
    public static Money AsAt(IReadOnlyList<AccountMovement> movements, DateOnly day,
        Func<DateTimeOffset, DateOnly> dayOf, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(movements);
        ArgumentNullException.ThrowIfNull(dayOf);

        // With no movements on or before the day, the balance stays zero in the given currency.
        var balance = Money.Zero(currency);
        // The last qualifying movement in list order wins, so the result relies on the movements
        // arriving in date order. A later-listed but earlier-dated movement would override the
        // true figure.
        foreach (var m in movements)
            if (dayOf(m.When) <= day) balance = m.BalanceAfter;
        return balance;
    }
}

/// <summary>
/// The independent sources a shopkeeper reconciles a statement against: what is owed to
/// the shop, what the shop owes, and what stock on hand is worth. Each is nullable
/// because any can be unavailable; a missing source stays missing rather than being
/// replaced by a wrong one.
/// </summary>
[EditionFeature(Feature.Accounting)]
public readonly record struct StatementTieReadings(
    Money? OwedToYou,
    Money? OwedByYou,
    Money? StockOnHand)
{
    /// <summary>No tie of any kind.</summary>
    public static StatementTieReadings None => new(null, null, null);
}

/// <summary>What store credit the business owes, and to how many customers.</summary>
[EditionFeature(Feature.Accounting)]
public readonly record struct StoreCreditOwedFigures(Money Total, int Customers);

/// <summary>
/// Reads the customer and supplier balance tables, totals each side and sets it
/// beside the ledger's receivable or payable balance.
/// </summary>
[EditionFeature(Feature.Accounting)]
public sealed class OwedAndOwingReader
{
    private readonly IOwedAndOwingStore store;
    private readonly IFinancialStatementQuery books;
    private readonly Func<DateTimeOffset, DateOnly> dayOf;
    private readonly Currency currency;

    public OwedAndOwingReader(IOwedAndOwingStore store, IFinancialStatementQuery books,
        Func<DateTimeOffset, DateOnly> dayOf, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(books);
        ArgumentNullException.ThrowIfNull(dayOf);
        this.store = store;
        this.books = books;
        this.dayOf = dayOf;
        this.currency = currency;
    }

    /// <summary>Who owes what, as of now. Sorted biggest first, tied by name then uid —
    /// several rows are exactly equal and the order must not depend on the store.</summary>
    public OwedSide Customers() => SideOf(PartyKind.Customer, owesWhenPositive: true);

    /// <summary>The other side — what this shop owes, not what shops owe it.</summary>
    public OwedSide Suppliers() => SideOf(PartyKind.Supplier, owesWhenPositive: false);

    private OwedSide SideOf(PartyKind kind, bool owesWhenPositive)
    {
        var owing = new List<OwedParty>();
        // The sum is kept in scaled whole units so that adding many accounts stays exact.
        long inCreditScaled = 0;
        int inCreditCount = 0;

        foreach (var row in store.Read(kind))
        {
            // Suppliers are flipped so that a positive amount always means owing on this side. For
            // example, a supplier net of -500 becomes 500 owed by the shop.
            var amount = owesWhenPositive ? row.NetScaled : -row.NetScaled;
            // Zero balances fall through both branches. They are neither listed nor counted as in
            // credit.
            if (amount > 0)
                owing.Add(new OwedParty(row.PartyUid, row.Name,
                    Money.FromScaledUnits(amount, currency),
                    // The local day of the last movement, not its UTC calendar date.
                    row.LastMovementUtc is { } t ? dayOf(t) : null,
                    row.TermsDays, row.CustomerSeller));
            else if (amount < 0)
            {
                // In-credit sums are kept as a positive magnitude. For example, nets of -30 and
                // -20 give 50 across 2 accounts.
                inCreditScaled += -amount;
                inCreditCount++;
            }
        }

        // Exactly equal balances are common, so name and then uid fix the order regardless of how
        // the store returns rows.
        var parties = owing
            .OrderByDescending(party => party.Balance.ScaledUnits)
            .ThenBy(party => party.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(party => party.PartyUid)
            .ToArray();

        // The total covers only the listed owing rows. In-credit sums stay out of it, which is why
        // TiesToBooks subtracts them.
        var total = Money.Zero(currency);
        foreach (var p in parties) total += p.Balance;

        // Read as at the latest possible day so every posting counts. The customer side reads
        // account 1200 and the supplier side reads 2000.
        var books = this.books.AsAt(DateOnly.MaxValue, null).BalanceOf(
            owesWhenPositive ? 1200 : 2000, currency);

        return new OwedSide(parties, total,
            Money.FromScaledUnits(inCreditScaled, currency), inCreditCount, books);
    }
}

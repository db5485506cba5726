using System.Globalization;
using TalroVia.Application.Payments;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>
/// Put the shipped finance masters in place for a branch, once each. Expense categories
/// are global configuration; the <E>money accounts</E> are per branch. Every row ships
/// live, so a shipped category is usable from the form that files an expense in it.
///
/// Each money account carries its <E>permanent</E> system key so it is found rather than
/// duplicated on a later run. After the accounts exist, <C>methodSeeder</C> links the
/// payment methods to the branch's accounts; running the seeder again is safe.
/// </summary>
public sealed class FinanceSeeding
{
    /// <summary>The operating account books.</summary>
    public const string CashAccountName = "Cash in hand";
    public const string CardAccountName = "Card";
    public const string BankAccountName = "Bank";
    public const string WalletAccountName = "Wallet";

    private readonly IExpenseCategoryStore categories;
    private readonly IFinancialAccountStore accounts;
    private readonly PaymentMethodSeeder? methodSeeder;

    public FinanceSeeding(
        IExpenseCategoryStore categories,
        IFinancialAccountStore accounts,
        IIdGenerator ids,
        PaymentMethodSeeder? methodSeeder = null)
    {
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(ids);
        this.categories = categories;
        this.accounts = accounts;
        this.methodSeeder = methodSeeder;
    }

    /// <returns>The number of rows that were missing and written.</returns>
    public int Seed(Guid branchUid)
    {
        var written = 0;
        foreach (var (code, name) in ShippedExpenseCategories.All)
        {
            // Codes already present are skipped, so a category renamed or retired in place is left
            // as it is and not counted.
            if (categories.FindByCode(code) is not null)
                continue;
            categories.Add(
                new ExpenseCategory(ShippedExpenseCategories.UidOf(code), code, name, ParentUid: null, IsArchived: false));
            written++;
        }

        // An empty branch uid gets only the global categories: no money accounts are written and
        // no payment methods are linked.
        if (branchUid == Guid.Empty)
            return written;

        written += SeedMoneyAccounts(accounts, branchUid);

        // Linked AFTER the accounts exist, so every link points at a row that is there.
        if (methodSeeder is not null)
            written += methodSeeder.LinkToAccounts(accounts.ListOf(branchUid, includeArchived: true));

        return written;
    }

    /// <summary>
    /// Ensures a branch has its usable cash, bank, card and wallet books.
    ///
    /// Permanent keys find the rows. An older unkeyed row of the same kind is adopted when
    /// it carries the shipped name, or when it is the only unkeyed row of that kind; card
    /// rows are never adopted. Otherwise a new keyed row is created.
    /// </summary>
    public static int SeedMoneyAccounts(IFinancialAccountStore accounts, Guid branchUid)
    {
        var written = 0;
        // Archived rows are included so a keyed account that was archived is found again and not
        // created a second time.
        var existing = accounts.ListOf(branchUid, includeArchived: true);

        // Bank is ensured before card because the card account settles into it.
        Ensure("cash", CashAccountName, AccountKind.Cash, settlesInto: null);
        var bank = Ensure("bank", BankAccountName, AccountKind.Bank, settlesInto: null);
        // Card settles into whichever row was found or created for bank, whether that row was
        // adopted, keyed earlier or just added.
        Ensure("card", CardAccountName, AccountKind.Card, settlesInto: bank.Uid);
        Ensure("wallet", WalletAccountName, AccountKind.Wallet, settlesInto: null);

        return written;

        FinancialAccount Ensure(string key, string name, AccountKind kind, Guid? settlesInto)
        {
            var keyed = existing.FirstOrDefault(
                account => string.Equals(account.SystemKey, key, StringComparison.Ordinal));
            if (keyed is not null)
                return keyed;

            // A row with an empty system key counts as unkeyed; a row keyed for some other purpose
            // is never a candidate.
            var unkeyedOfKind = existing.Where(
                account => account.Kind == kind && account.SystemKey.Length == 0).ToArray();

            // Only keyless rows of the same kind are candidates. Where several exist and none
            // carries the shipped name, the shipped row cannot be identified safely, so a new
            // permanent row is created rather than guessing.
            var legacy = kind == AccountKind.Card
                ? null
                : unkeyedOfKind.FirstOrDefault(
                    account => string.Equals(account.Name, name, StringComparison.OrdinalIgnoreCase)) ??

                  (unkeyedOfKind.Length == 1 ? unkeyedOfKind[0] : null);

            if (legacy is not null)
            {
                // Only the permanent key is written; everything else belongs to the book.
                accounts.SetSystemKey(legacy.Uid, key);
                // The adopted copy keeps every stored field except the key, so the returned row
                // matches what the store now holds.
                var adopted = legacy with { SystemKey = key };
                // The list is read again so the next kind sees the key just written and a row
                // already adopted cannot be claimed twice.
                existing = accounts.ListOf(branchUid, includeArchived: true);
                written++;
                return adopted;
            }

            var created = new FinancialAccount(
                MoneyAccountKeys.ShippedUid(branchUid, key),
                MoneyAccountCodes.CodeFor(kind),
                FreeName(name, existing),
                kind,
                string.Empty,
                string.Empty,
                AccountStatus.Active)
            {
                SettlesIntoUid = settlesInto,
                SystemKey = key
            };
            accounts.Add(created, branchUid);
            written++;
            // The list is reloaded after the add so the next account's name check and key lookup
            // see this row.
            existing = accounts.ListOf(branchUid, includeArchived: true);
            return created;
        }
    }

    /// <summary>
    /// <paramref name="wanted"/>, or where a branch has already taken it, the first of
    /// <C>wanted 2</C>, <C>wanted 3</C>, … that is free, so two rows never share a name.
    /// </summary>
    private static string FreeName(string wanted, IReadOnlyList<FinancialAccount> existing)
    {
        var name = wanted;
        // The comparison ignores case, so with "Bank" and "bank 2" already present the new row
        // becomes "Bank 3".
        for (var suffix = 2; existing.Any(account => string.Equals(account.Name, name, StringComparison.OrdinalIgnoreCase)); suffix++)
            name = string.Create(CultureInfo.InvariantCulture, $"{wanted} {suffix}");
        return name;
    }
}

using TalroVia.Application.Payments;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Finance;

/// <summary>The money accounts of the active branch as the register lists
/// them.</summary>
public interface IMoneyAccounts
{
    /// <summary> The branch's money accounts, with each one's live balance,
    /// newest movement and wiring.</summary>
    Task<IReadOnlyList<MoneyAccountRow>> ListAsync(bool includeArchived, CancellationToken cancellationToken = default);

    /// <summary> An account's postings in the range, each with the balance
    /// it left it at.</summary>
    Task<IReadOnlyList<AccountMovement>> MovementsAsync(
        Guid accountUid, DateRange? range, CancellationToken cancellationToken = default);

    /// <summary> What the branch holds in total today, in its currency.
    /// Wherever money sits is still money, a bank account and the float
    /// alike.</summary>
    Task<Money> TotalAsync(CancellationToken cancellationToken = default);
}

/// <summary>Lists the branch's money accounts and reads one account's
/// postings, through the seams a host supplies.</summary>
/// <param name="accounts">The branch's accounts with their balances.</param>
/// <param name="methods">The business's payment methods, each wired to the
/// account it takes money into.</param>
/// <param name="naming">Names a wired method as the host shows it.</param>
/// <param name="movements">One account's postings from its ledger.</param>
/// <param name="branchUid">The branch everything reads from.</param>
/// <param name="currency">The branch's currency, every balance shown in it.
/// </param>
public sealed class MoneyAccounts(
    IFinancialAccountStore accounts,
    IPaymentMethodStore methods,
    IPaymentMethodNaming naming,
    IAccountMovementStore movements,
    Guid branchUid,
    Currency currency) : IMoneyAccounts
{
    private readonly IFinancialAccountStore accounts =
        accounts ?? throw new ArgumentNullException(nameof(accounts));
    private readonly IPaymentMethodStore methods =
        methods ?? throw new ArgumentNullException(nameof(methods));
    private readonly IPaymentMethodNaming naming =
        naming ?? throw new ArgumentNullException(nameof(naming));
    private readonly IAccountMovementStore movements =
        movements ?? throw new ArgumentNullException(nameof(movements));
    private readonly Guid branchUid = branchUid;
    private readonly Currency currency = currency;

    /// <inheritdoc />
    public Task<IReadOnlyList<MoneyAccountRow>> ListAsync(
        bool includeArchived, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here, before any store is read; the reads that follow run
        // synchronously and cannot be stopped part way.
        cancellationToken.ThrowIfCancellationRequested();

        // All methods are read once and matched per account in memory, rather than asking the
        // store once for each account.
        var allMethods = methods.List();
        var branchAccounts = accounts.ListOf(branchUid, includeArchived);
        // Balances and latest movements are fetched in one batch for the whole list, and each row
        // indexes them by the account's id, so every listed account must have an entry or the
        // lookup throws.
        var balances = accounts.BalancesOf(branchAccounts);
        var movementsOf = movements.LastMovementsOf(branchAccounts);

        var rows = new List<MoneyAccountRow>();
        foreach (var account in branchAccounts)
        {
            // Null when no money-holding method points at the account; the row then carries no
            // method id, an empty name and is not selectable.
            var method = AccountMethods.Of(account, allMethods);
            rows.Add(new MoneyAccountRow(
                account.Uid,
                account.Name,
                account.Kind,
                account.BankName,
                balances[account.Uid],
                movementsOf[account.Uid],
                method?.Uid,
                method is null ? string.Empty : naming.NameOf(method),
                method?.IsSelectable ?? false,
                account.SettlesIntoUid,
                account.Status,
                account.Kind == AccountKind.Cash)
            {
                CardFeeHundredths = account.CardFeeHundredths,
                SettleAfterDays = account.SettleAfterDays,
                SettleMode = account.SettleMode,
            });
        }

        return Task.FromResult<IReadOnlyList<MoneyAccountRow>>(rows);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<AccountMovement>> MovementsAsync(
        Guid accountUid, DateRange? range, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // An unknown id yields an empty list rather than an error, so the screen shows no
        // postings.
        var account = accounts.Find(accountUid);
        if (account is null)
        {
            return Task.FromResult<IReadOnlyList<AccountMovement>>([]);
        }

        var legs = movements.Read(account, range);

        var zero = Money.Zero(currency);
        // The running balance starts from what the account held before the range, so the first
        // row's balance is right even when earlier postings are cut off.
        var balance = legs.OpeningE4;
        var postings = new List<AccountMovement>(legs.Legs.Count);
        foreach (var leg in legs.Legs)
        {
            // Debit adds and credit subtracts: opening 50000, a debit of 12500 and then a credit
            // of 2500 leave 62500 and then 60000, in scaled units.
            balance += leg.DebitE4 - leg.CreditE4;
            postings.Add(new AccountMovement(
                leg.OccurredAt,
                leg.Description,
                leg.DocumentNumber,
                leg.DebitE4 > 0 ? Money.FromScaledUnits(leg.DebitE4, currency) : zero,
                leg.CreditE4 > 0 ? Money.FromScaledUnits(leg.CreditE4, currency) : zero,
                Money.FromScaledUnits(balance, currency),
                leg.ActorName,
                leg.IsReversal,
                leg.IsVoided)
            {
                Source = SourceOf(leg.SourceType),
                SourceType = leg.SourceType,
                SourceUid = leg.SourceUid,
            });
        }

        return Task.FromResult<IReadOnlyList<AccountMovement>>(postings);
    }

    /// <inheritdoc />
    public Task<Money> TotalAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var total = Money.Zero(currency);
        // Archived accounts are counted too, since money left in an archived account is still held
        // by the branch.
        var branchAccounts = accounts.ListOf(branchUid, includeArchived: true);
        var balances = accounts.BalancesOf(branchAccounts);
        foreach (var account in branchAccounts)
        {
            // Each balance must be in the branch currency for the sum to be meaningful, since the
            // total starts as zero in that currency.
            total += balances[account.Uid];
        }

        return Task.FromResult(total);
    }

    /// <summary>Names a source code by the source itself.</summary>
    private static AccountMovementSource SourceOf(int sourceType) =>
        sourceType switch
        {
            2 => AccountMovementSource.Sale,
            1 => AccountMovementSource.SaleVoid,
            3 => AccountMovementSource.Return,
            15 => AccountMovementSource.CustomerPayment,
            28 => AccountMovementSource.CustomerRefund,
            16 => AccountMovementSource.SupplierPayment,
            17 => AccountMovementSource.Expense,
            93 => AccountMovementSource.Expense,
            21 => AccountMovementSource.CashMovement,
            90 => AccountMovementSource.OpeningBalance,
            91
                or 92 => AccountMovementSource.Transfer,
            101 => AccountMovementSource.OwnerCapital,
            102 => AccountMovementSource.OwnerDrawings,
            25
                or 97 => AccountMovementSource.StaffPayment,
            26 => AccountMovementSource.StaffAdvance,
            27
                or 94 => AccountMovementSource.StaffLoan,
            _ => AccountMovementSource.Other,
        };
}

/// <summary>Reads what an account's ledger holds.</summary>
public interface IAccountMovementStore
{
    /// <summary>When the account's latest posting was made, or nothing when
    /// it has none.</summary>
    DateTimeOffset? LastMovementOf(FinancialAccount account);

    /// <summary>Every account's latest posting in one read. An account with
    /// none keeps a nothing against its id. Defaults to asking for each
    /// account one at a time.</summary>
    /// <param name="accounts">The accounts to ask about.</param>
    IReadOnlyDictionary<Guid, DateTimeOffset?> LastMovementsOf(
        IReadOnlyCollection<FinancialAccount> accounts)
    {
        // Later entries overwrite earlier ones, so an account listed twice keeps a single entry
        // under its id.
        ArgumentNullException.ThrowIfNull(accounts);

        var dates = new Dictionary<Guid, DateTimeOffset?>();
        foreach (var account in accounts)
        {
            // One store call per account; a store that can read all of them at once should
            // override this default.
            dates[account.Uid] = LastMovementOf(account);
        }

        return dates;
    }

    /// <summary>The account's postings in the range, oldest first, and what
    /// it held at the range's start. Nothing on the range reads the whole
    /// ledger.</summary>
    /// <param name="account">The account to read.</param>
    /// <param name="range">The period; nothing reads the whole ledger.
    /// </param>
    AccountLegs Read(FinancialAccount account, DateRange? range);
}

/// <summary>Lists the branch's money accounts for a user allowed to view
/// finance.</summary>
public sealed class ViewMoneyAccountsOperation(
    IMoneyAccounts source,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<bool, IReadOnlyList<MoneyAccountRow>>(audit, branchUid, registerUid)
{
    /// <summary>
    /// The guard runs before the base class's checks could reach this operation, so a missing
    /// source fails at construction.
    /// </summary>
    private readonly IMoneyAccounts source =
        source ?? throw new ArgumentNullException(nameof(source));

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.FinanceView;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Account;

    /// <inheritdoc />
    protected override Task<IReadOnlyList<MoneyAccountRow>> ExecuteAsync(
        UserActor actor, bool includeArchived, CancellationToken cancellationToken)
    {
        // The base operation has already checked the finance-view permission and the lock before
        // this runs; the actor itself is not passed to the listing.
        ArgumentNullException.ThrowIfNull(actor);
        return source.ListAsync(includeArchived, cancellationToken);
    }
}

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>
/// One account the expense form may pay out of: a till or a bank account. Balance is present
/// only when the reader may view finance.
/// </summary>
[EditionFeature(Feature.Finance)]
public sealed record ExpenseAccountOption(Guid Uid, string Name, string Detail, AccountKind Kind, Money? Balance);

/// <summary>
/// What the expense screen renders before a form is showable: the selectable categories
/// (archived ones excluded, name order) and the active accounts an expense may pay out of,
/// already in the display order the screen applies. Balances are present only where the reader
/// may view finance.
/// </summary>
[EditionFeature(Feature.Finance)]
public sealed record ExpenseFormOptions(
    IReadOnlyList<ExpenseCategory> Categories,
    IReadOnlyList<ExpenseAccountOption> Accounts);

/// <summary>
/// Assembles the expense screen's fill-in form. A read: no transaction, no audit row, and the
/// refusal of an absent expense-create permission is written by the guard all the same.
/// </summary>
[EditionFeature(Feature.Finance)]
public sealed class ViewExpenseFormOperation : GuardedOperation<bool, ExpenseFormOptions>
{
    private readonly IExpenseCategoryStore categories;
    private readonly IMoneyAccounts accounts;

    public ViewExpenseFormOperation(
        IExpenseCategoryStore categories,
        IMoneyAccounts accounts,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentNullException.ThrowIfNull(accounts);

        this.categories = categories;
        this.accounts = accounts;
    }

    protected override PermissionKey RequiredPermission => Permissions.ExpenseCreate;

    protected override OriginationClass Originates => OriginationClass.None;

    // A locked display re-proves an identity, never opens a finance form.
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Expense;

    protected override async Task<ExpenseFormOptions> ExecuteAsync(
        UserActor actor,
        bool request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Decided once per read, so every option in one form either shows a balance or hides it.
        var showsBalances = actor.Permissions.Has(Permissions.FinanceView);

        // Archived accounts are excluded here, and the active-status filter below also drops any
        // remaining rows that are not active.
        IReadOnlyList<MoneyAccountRow> rows = await accounts.ListAsync(includeArchived: false, cancellationToken)
            .ConfigureAwait(false);

        // Categories are ordered by name ignoring case in the current culture, the same ordering
        // the accounts use for their names.
        IReadOnlyList<ExpenseCategory> category =
        [
            .. categories.List(includeArchived: false)
                .OrderBy(category => category.Name, StringComparer.CurrentCultureIgnoreCase)
        ];

        // The till first, then the rest by name: the screen shows exactly this order.
        IReadOnlyList<ExpenseAccountOption> accountOptions =
        [
            .. rows
                .Where(row => row.Status == AccountStatus.Active)
                .OrderBy(row => row.Kind == AccountKind.Cash ? 0 : 1)
                .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(row => new ExpenseAccountOption(
                    row.Uid,
                    row.Name,
                    row.Detail,
                    row.Kind,
                    showsBalances ? row.Balance : null))
        ];

        // Both lists are fully materialised, so the screen gets a fixed snapshot rather than a
        // deferred query.
        return new ExpenseFormOptions(category, accountOptions);
    }
}

/// <summary>
/// Records one operating outcome: resolves the category and the paying account, lets the store
/// post the row, the journal, and the account's balance movement as one piece, and writes the
/// business audit row once when that outcome is the recording. A refused attempt records
/// nothing here.
/// </summary>
[EditionFeature(Feature.Finance)]
public sealed class RecordExpenseOperation : GuardedOperation<NewExpense, ExpenseOutcome>
{
    private readonly IExpenseStore expenses;
    private readonly IExpenseCategoryStore categories;
    private readonly IFinancialAccountStore accounts;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public RecordExpenseOperation(
        IExpenseStore expenses,
        IExpenseCategoryStore categories,
        IFinancialAccountStore accounts,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(expenses);
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(audit);

        this.expenses = expenses;
        this.categories = categories;
        this.accounts = accounts;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.ExpenseCreate;

    protected override OriginationClass Originates => OriginationClass.None;

    // A locked display re-proves an identity, never records an expense.
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Expense;

    protected override long? RequestedScaledUnits(NewExpense request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // An amount carrying an approver is not offered to the guard's amount check; one with no
        // approver is, in scaled units.
        return request.ApprovedBy is null ? request.Amount.ScaledUnits : null;
    }

    protected override async Task<ExpenseOutcome> ExecuteAsync(
        UserActor actor,
        NewExpense request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // An empty category uid is refused before any store lookup.
        if (request.CategoryUid == Guid.Empty)
        {
            return ExpenseOutcome.Refused(ExpenseVerdict.UnknownCategory);
        }

        // Zero and negative amounts are refused together; both postings below assume a positive
        // amount.
        if (request.Amount.ScaledUnits <= 0)
        {
            return ExpenseOutcome.Refused(ExpenseVerdict.NotPositive);
        }

        var category = categories.Find(request.CategoryUid);

        // A missing category is refused with the archived verdict, so the caller cannot tell a
        // missing category from an archived one.
        if (category is null || category.IsArchived)
        {
            return ExpenseOutcome.Refused(ExpenseVerdict.CategoryArchived);
        }

        var account = accounts.Find(request.AccountUid);

        if (account is null || !account.IsActive)
        {
            // Unknown and inactive close together, so a refused verdict gives away no account
            // census.
            return ExpenseOutcome.Refused(ExpenseVerdict.UnknownAccount);
        }

        // The postings are finance's own, never supplied by the caller: the expense account is
        // debited and the paying account credited with the amount the till paid.
        var recordedAt = request.Amount;
        // Each posting leaves one side at zero in the expense's own currency, so both legs of the
        // journal stay in one currency.
        var noMoney = Money.Zero(recordedAt.Currency);
        // The two legs balance: the fixed expense code 5000 is debited and the paying account's
        // code credited by the same amount. For an amount of 1250 scaled units, 5000 has a debit
        // of 1250 and the paying account a credit of 1250.
        var postings = new[]
        {
            new LedgerPosting(
                5000,
                recordedAt,
                noMoney,
                category.Name),
            new LedgerPosting(
                account.Code,
                noMoney,
                recordedAt,
                category.Name,
                AccountUid: account.Uid),
        };

        // Only a store that says it audits within its own transaction gets the audit callback; any
        // other store is audited after it returns.
        var auditsWithin = expenses is IWritesAuditWithinTransaction { AuditsWithinTransaction: true };

        // The audit row goes into the store's own transaction when it keeps one, built from the
        // outcome the store wrote.
        var request_ = auditsWithin ? request with { AuditWithin = written => RecordedAudit(actor, request, category.Code, written) } : request;

        var outcome = await expenses.RecordAsync(
            request_,
            postings,
            actor.UserUid,
            request.ApprovedBy,
            cancellationToken).ConfigureAwait(false);

        // A refused outcome writes no audit row here, and when the store audits inside its
        // transaction the row is already written, so writing again would duplicate it.
        if (!outcome.Applied || auditsWithin)
        {
            return outcome;
        }

        await audit.WriteAsync(RecordedAudit(actor, request, category.Code, outcome), cancellationToken).ConfigureAwait(false);

        return outcome;
    }

    /// <summary>
    /// Builds the recorded-expense audit row from the outcome the store wrote, so the entity uid is
    /// the one the store assigned. The reason is the category code followed by whatever suffix
    /// BelowZeroAudit adds for the outcome's overdrawn value and the paying account uid.
    /// </summary>
    private AuditEvent RecordedAudit(UserActor actor, NewExpense request, string categoryCode, ExpenseOutcome outcome) => new()
    {
        Action = AuditAction.ExpenseRecorded,
        EntityType = AuditEntityType.Expense,
        EntityUid = outcome.ExpenseUid,
        ActorUid = actor.UserUid,
        ApproverUid = request.ApprovedBy,
        BranchUid = branchUid,
        RegisterUid = registerUid,
        // The amount only: the description and the memo stay out of the audit row.
        AfterValue = AuditValue.FromMoney(request.Amount),
        Reason = categoryCode + BelowZeroAudit.Suffix(
            outcome.OverdrawnFrom,
            request.Amount,
            request.AccountUid.ToString("N")),
    };
}

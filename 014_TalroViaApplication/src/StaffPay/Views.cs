using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Security;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// One row per staff member who has a non-zero owed, advance or loan balance.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record StaffOwedRow(Guid StaffUid, string Name, Money Owed, Money Advance, Money Loan);

/// <summary>
/// What the business owes its staff <i>right now</i>, from the pay ledger, beside the accounting ledger's balances
/// for the same three positions: what is owed, the advances and the loans.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record StaffOwed(
    IReadOnlyList<StaffOwedRow> Rows,
    Money Owed, Money Advances, Money Loans,
    Money LedgerOwed, Money LedgerAdvances, Money LedgerLoans)
{
    /// <summary>
    /// The pay ledger's totals and the accounting ledger's balances agree on all three positions.
    /// </summary>
    public bool Ties => Owed == LedgerOwed && Advances == LedgerAdvances && Loans == LedgerLoans;
}

/// <summary>Not period-bounded — "what is owed" is a position, read as at today.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed class ViewStaffOwedOperation(
    StaffPayServices services, IPayLedgerReader ledger,
    Finance.IFinancialStatementQuery statements, Currency currency,
    IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid, BranchRoleSource? branchRole = null)
    : PayReadOperation<StaffOwedRequest, StaffOwed>(audit, branchUid, registerUid, branchRole)
{
    private readonly StaffPayServices services = services ?? throw new ArgumentNullException(nameof(services));

    private readonly IPayLedgerReader ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));

    private readonly Finance.IFinancialStatementQuery statements = statements ?? throw new ArgumentNullException(nameof(statements));

    /// <summary>
    /// Only users holding the pay-view permission can read what staff are owed.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.PayView;

    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>
    /// The read is refused while the register is locked.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    /// <summary>
    /// A refused read is audited against the attendance-day entity type.
    /// </summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Attendance;

    protected override Task<PayView<StaffOwed>> ReadAsync(UserActor actor, StaffOwedRequest request, CancellationToken cancellationToken)
    {
        // Each staff member's balance comes from the pay ledger, keyed by staff id; the order it
        // arrives in does not matter because rows are sorted by name below.
        var balances = ledger.AllBalances();

        var rows = new List<StaffOwedRow>();
        var totalOwed = Money.Zero(currency);
        var totalAdvances = Money.Zero(currency);
        var totalLoans = Money.Zero(currency);

        // Totals take every balance, including all-zero ones, so they can still be set beside the
        // ledger balances even when no row is shown.
        foreach (var (staffUid, balance) in balances)
        {
            totalOwed += balance.Owed;
            totalAdvances += balance.Advance;
            totalLoans += balance.Loan;

            // A staff member with nothing owed, advanced or lent gets no row; skipping after the
            // totals leaves the totals unchanged.
            if (balance.Owed.IsZero && balance.Advance.IsZero && balance.Loan.IsZero)
                continue;

            // A staff id with no user record still gets a row, with an empty name, so its money
            // stays in the listed rows and not only in the totals.
            var person = services.Users.Find(staffUid);
            rows.Add(new StaffOwedRow(staffUid,
                person is null ? string.Empty : PayInputBuilder.NameOf(person),
                balance.Owed, balance.Advance, balance.Loan));
        }

        // The accounting ledger's own answer for the same three positions, across the whole branch.
        var statement = statements.AsAt(services.Today(), null);

        // Names compare ignoring case in the current culture, so the same list can sort
        // differently on machines with different culture settings.
        IReadOnlyList<StaffOwedRow> ordered = [.. rows.OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)];

        return Task.FromResult(new PayView<StaffOwed>(PayReadVerdict.Read,
            new StaffOwed(ordered, totalOwed, totalAdvances, totalLoans,
                statement.BalanceOf(2400, currency), statement.BalanceOf(1600, currency), statement.BalanceOf(1610, currency))));
    }
}

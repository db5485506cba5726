/*
 * Builds a cash-and-bank position report for a date range. After a finance-view permission check,
 * it reads balances at the range end and on the day before the range start, debit and credit
 * movements per account code for the range, and the names of the branch's non-archived accounts
 * grouped by code. It then walks the chart of accounts' cash-and-bank section and emits a row for
 * each account that has a balance, linked names or movement. Debits and credits are summed into
 * the report totals, and the report suite's own move sum and count for the request filter are
 * attached.
 */
using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using Feature = TalroVia.Core.Editions.Feature;
using FeatureAttribute = TalroVia.Core.Editions.EditionFeatureAttribute;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Строка отчёта о денежной позиции: счёт активов, имена привязанных к нему счетов филиала,
/// остаток на начало периода, приход, расход и остаток на конец.
/// </summary>
[FeatureAttribute(Feature.InventoryReporting)]
public readonly record struct MoneyPositionRow(
    int AccountCode,
    string LabelKey,
    IReadOnlyList<string> AccountNames,
    Money Balance)
{
    /// <summary>
    /// Falls back to an empty list when AccountNames is null, for example in a default-constructed
    /// row.
    /// </summary>
    public IReadOnlyList<string> Names => AccountNames ?? Array.Empty<string>();

    public Money Opening { get; init; }

    public Money In { get; init; }

    public Money Out { get; init; }
}

[FeatureAttribute(Feature.InventoryReporting)]
public sealed record MoneyPositionReport(
    FinancialReportVerdict Verdict,
    PermissionKey Required,
    DateOnly AsAt,
    IReadOnlyList<MoneyPositionRow> Rows,
    Money Total)
{
    /// <summary>
    /// Guards against null Rows the same way, so NothingHeld and callers can count lines without a
    /// null check.
    /// </summary>
    public IReadOnlyList<MoneyPositionRow> Lines => Rows ?? Array.Empty<MoneyPositionRow>();

    /// <summary>
    /// True only for a report that was not refused and has no rows; a refused report also has no
    /// rows but returns false here.
    /// </summary>
    public bool NothingHeld => Verdict != FinancialReportVerdict.StatementRefused && Lines.Count == 0;

    public DateOnly From { get; init; }

    public Money OpeningTotal { get; init; }

    public Money InTotal { get; init; }

    public Money OutTotal { get; init; }

    public Money Moved { get; init; }

    public int Moves { get; init; }

    /// <summary>
    /// Leaves the date and total at their defaults, has empty rows, and records the permission the
    /// actor lacked.
    /// </summary>
    public static MoneyPositionReport Refused(PermissionKey required) =>
        new(FinancialReportVerdict.StatementRefused, required, default, Array.Empty<MoneyPositionRow>(), default);
}

[FeatureAttribute(Feature.InventoryReporting)]
public sealed class ViewMoneyPositionReportOperation
    : GuardedOperation<FinancialReportRequest, MoneyPositionReport>
{
    private readonly IFinancialStatementQuery query;
    private readonly IFinancialAccountStore accounts;
    private readonly IFinancialReportSuiteStore reports;
    private readonly Currency currency;
    /// <summary>
    /// Used only to list account names when the request filter names no branch; balances and
    /// movements are still queried with the null branch as given.
    /// </summary>
    private readonly Guid ownBranchUid;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    public ViewMoneyPositionReportOperation(
        IFinancialStatementQuery query,
        IFinancialAccountStore accounts,
        IFinancialReportSuiteStore reports,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        Currency currency)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(reports);
        ArgumentNullException.ThrowIfNull(audit);
        this.query = query;
        this.accounts = accounts;
        this.reports = reports;
        this.currency = currency;
        ownBranchUid = branchUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.ReportViewFinancial;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override async Task<MoneyPositionReport> ExecuteAsync(
        UserActor actor,
        FinancialReportRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // On top of the base class's ReportViewFinancial requirement, FinanceView is also needed.
        // Without it, the refusal is audited with that permission's name and a refused report is
        // returned instead of an exception.
        if (!actor.Permissions.Has(Permissions.FinanceView))
        {
            await AuditAsync(
                actor,
                AuditAction.OperationRefused,
                AuditEntityType.Report,
                entityUid: null,
                before: AuditValue.Absent,
                after: AuditValue.FromText(Permissions.FinanceView.Name),
                cancellationToken).ConfigureAwait(false);
            return MoneyPositionReport.Refused(Permissions.FinanceView);
        }

        var to = request.Range.To;
        Guid? branch = request.Filter.BranchUid;
        var held = query.AsAt(to, branch);
        // Opening balances are taken on the day before the range start, so movements on the first
        // day land in In and Out rather than in Opening.
        var before = query.AsAt(request.Range.From.AddDays(-1), branch);
        // ToDictionary throws if the rollup yields two movements with the same account code.
        var movements = query.Rollup(request.Range, branch).Movements.ToDictionary(m => m.AccountCode);

        var names = new Dictionary<int, List<string>>();
        // Several accounts can share one code, so their names are gathered into one list per code.
        foreach (var account in accounts.ListOf(branch ?? ownBranchUid, includeArchived: false))
        {
            if (!names.TryGetValue(account.Code, out var list))
            {
                list = [];
                names[account.Code] = list;
            }

            list.Add(account.Name);
        }

        var lines = new List<MoneyPositionRow>();
        long sold = 0;
        long taken = 0;
        foreach (var account in ChartOfAccounts.All)
        {
            if (account.Section != StatementSection.CashAndBank)
            {
                continue;
            }

            var balance = held.BalanceOf(account.Code, currency);
            var registers = names.GetValueOrDefault(account.Code, []);
            // A code with no movement in the range yields the movement type's default value.
            var moved = movements.GetValueOrDefault(account.Code);

            // Sums are added before the skip test; an account is skipped only when both sums are
            // zero, so a skip never changes the totals.
            sold += moved.Debits;
            taken += moved.Credits;

            // Zero balance with one linked name still gives a row, because all four conditions
            // must hold to skip an account.
            if (balance.IsZero && registers.Count == 0 && moved.Debits == 0 && moved.Credits == 0)
            {
                continue;
            }

            // Sorts the list stored in names in place; that same list becomes the row's
            // AccountNames.
            registers.Sort(StringComparer.CurrentCultureIgnoreCase);
            lines.Add(new MoneyPositionRow(account.Code, account.LabelKey, registers, balance)
            {
                Opening = before.BalanceOf(account.Code, currency),
                In = Money.FromScaledUnits(moved.Debits, currency),
                Out = Money.FromScaledUnits(moved.Credits, currency),
            });
        }

        // This sum and count come from the report store for the filter and do not depend on the
        // rows built above.
        var (movedSum, movesCount) = reports.ReadOwnMoves(request.Filter);

        var report = new MoneyPositionReport(
            FinancialReportVerdict.Reported,
            Permissions.ReportViewFinancial,
            to,
            lines,
            held.TotalOf(StatementSection.CashAndBank, currency))
        {
            From = request.Range.From,
            OpeningTotal = before.TotalOf(StatementSection.CashAndBank, currency),
            InTotal = Money.FromScaledUnits(sold, currency),
            OutTotal = Money.FromScaledUnits(taken, currency),
            Moved = movedSum,
            Moves = movesCount,
        };
        return report;
    }
}

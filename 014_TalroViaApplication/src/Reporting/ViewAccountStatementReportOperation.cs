/*
 * Builds the statement of one ledger account over a period. It checks that account and profit
 * permissions allow it, then fetches the account's postings through the drill-through operation.
 * Opening and closing balances come from point-in-time queries, and the period totals come from a
 * rollup. The running balance is derived by walking the postings backwards from the closing
 * balance.
 */
using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Reporting;

/// <summary>The statement of one ledger account over a period: the opening
/// balance, the postings with a running balance, and the closing balance.</summary>
[EditionFeature(Feature.PosLedger)]
public sealed class ViewAccountStatementReportOperation : GuardedOperation<FinancialReportRequest, AccountStatementReport>
{
    /// <summary>
    /// Invoked as a separate guarded operation; its refusal is passed on with the permission it
    /// reports.
    /// </summary>
    private readonly DrillThroughStatementLineOperation postings;
    private readonly IFinancialStatementQuery query;
    private readonly IFinancialReportSuiteStore reports;
    private readonly Currency currency;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    public ViewAccountStatementReportOperation(DrillThroughStatementLineOperation postings, IFinancialStatementQuery query,
        IFinancialReportSuiteStore reports, IAuditWriter audit, Guid branchUid, Guid? registerUid, Currency currency)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(postings);
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(reports);
        ArgumentNullException.ThrowIfNull(audit);

        this.postings = postings;
        this.query = query;
        this.reports = reports;
        this.currency = currency;
    }

    protected override PermissionKey RequiredPermission => Permissions.ReportViewFinancial;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override async Task<AccountStatementReport> ExecuteAsync(UserActor actor, FinancialReportRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Code 0 means no account was chosen, so an empty result is returned before any query
        // runs.
        if (request.AccountCode == 0)
            return AccountStatementReport.NoAccount();

        // a user without the profit view cannot reconstruct a profit line
        // by pulling its postings
        LedgerAccount? chartAccount = ChartOfAccounts.Find(request.AccountCode);

        // Income and expense accounts also need the profit permission; a code absent from the
        // chart skips this check.
        if (chartAccount is { Type: AccountType.Income or AccountType.Expense } && !actor.Permissions.Has(Permissions.ReportViewProfit))
            return AccountStatementReport.Refused(Permissions.ReportViewProfit, request.AccountCode);

        var drill = await postings.InvokeAsync(actor,
            new DrillThroughRequest(request.AccountCode, request.Range, request.Filter.BranchUid, request.EffectiveRowLimit),
            cancellationToken).ConfigureAwait(false);

        // Any verdict other than Executed becomes a refusal that names the drill-through's
        // permission.
        if (drill.Verdict is not GuardVerdict.Executed)
            return AccountStatementReport.Refused(drill.Permission, request.AccountCode);

        // Taken as at the day before From, so postings dated on From fall inside the period.
        Money openingBalance = query.AsAt(request.Range.From.AddDays(-1), request.Filter.BranchUid)
            .BalanceOf(request.AccountCode, currency);

        Money closingBalance = query.AsAt(request.Range.To, request.Filter.BranchUid).BalanceOf(request.AccountCode, currency);

        // credit-normal accounts grow with credits instead
        bool moneyIncreasesWithDebit = chartAccount?.Normal != NormalBalance.Credit;

        List<LedgerPostingRow> lines = drill.Result.Postings.ToList();

        AccountStatementRow[] rows = new AccountStatementRow[lines.Count];

        // Starts from the closing balance because rows are filled from last to first.
        Money running = closingBalance;

        for (int i = 0; i < lines.Count; i++)
        {
            // Index from the end, so for 3 lines i=0 reads the last line and fills the last row.
            LedgerPostingRow line = lines[^(i + 1)];

            Money debit = Money.FromScaledUnits(line.Debit, currency);

            Money credit = Money.FromScaledUnits(line.Credit, currency);

            // walking back from the closing balance, each row carries
            // the balance after its own posting
            rows[^(i + 1)] = new AccountStatementRow(line.Uid, line.BusinessDay, line.SourceType, line.SourceUid, debit, credit, running);

            // Accounts not found in the chart count as debit-normal. Example: a closing balance of
            // 100 and a last posting with debit 30 give that row 100; the row before it then shows
            // 70.
            running -= moneyIncreasesWithDebit ? debit - credit : credit - debit;
        }

        // the rollup of the account over the period; its totals are the statement totals
        CodeMovement movement = query.Rollup(request.Range, request.Filter.BranchUid).Movements
            .FirstOrDefault(candidate => candidate.AccountCode == request.AccountCode);

        // Debits and Credits come from the rollup rather than being summed from the rows, which
        // may be cut at the row limit (see the Truncated flag). Numbers are read once per distinct
        // source document.
        AccountStatementReport report = new(FinancialReportVerdict.Reported, Permissions.ReportViewFinancial,
            request.AccountCode, chartAccount?.LabelKey ?? UnclassifiedKey(request.AccountCode), request.Range, openingBalance, rows,
            closingBalance, drill.Result.Truncated)
        {
            Debits = Money.FromScaledUnits(movement.Debits, currency),
            Credits = Money.FromScaledUnits(movement.Credits, currency),

            // Only accounts in the cash-and-bank section are flagged; an account missing from the
            // chart is treated as not money.
            IsMoney = chartAccount is { Section: StatementSection.CashAndBank },

            Numbers = reports.ReadDocumentNumbers(
                new List<Guid>(rows.Select(row => row.SourceUid).Distinct())),
        };

        return report;
    }

    /// <summary>
    /// For example, code 4100 with no chart entry yields "finance.account.unclassified.4100",
    /// formatted culture-invariantly.
    /// </summary>
    private static string UnclassifiedKey(int code) =>
        FormattableString.Invariant($"finance.account.unclassified.{code}");
}

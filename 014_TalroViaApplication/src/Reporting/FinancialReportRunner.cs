using System.Globalization;
using TalroVia.Application.Finance;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Sales;
using Money = TalroVia.Core.Monetary.Money;
using StatementLine = TalroVia.Application.Finance.StatementLine;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Renders the <c>rpt-fin-*</c> catalogue: the accounting statements the store keeps its books
/// with and the day-book readings it checks them against.
/// </summary>
/// <remarks>
/// Each report id is mapped once, in <see cref="Selector"/>, to the operation that reads it. What a
/// runner adds is the layout, the comparison with a prior period where the caller asked for one,
/// and the drill from a row to the account or document behind it.
/// </remarks>
[EditionFeature(Feature.AccountingReports)]
public sealed class FinancialReportRunner : IReportRunner
{
    private readonly ViewProfitAndLossReportOperation profitAndLoss;
    private readonly ViewBalanceSheetReportOperation balanceSheet;
    private readonly ViewCashFlowReportOperation cashFlow;
    private readonly ViewTrialBalanceReportOperation trialBalance;
    private readonly ViewExpenseSummaryReportOperation expenseSummary;
    private readonly ViewExpenseDetailReportOperation expenseDetail;
    private readonly ViewAccountStatementReportOperation accountStatement;
    private readonly ViewMoneyPositionReportOperation moneyPosition;
    private readonly ViewMoneyOwedReportOperation moneyOwed;
    private readonly ViewPayablesReportOperation payables;
    private readonly ViewCashReportOperation cash;
    private readonly ViewChequeRegisterOperation cheques;
    private readonly IRegisterStore registers;

    /// <summary>
    /// The label key of the statement line that carries the net profit.
    /// </summary>
    private const string NetProfitKey = "finance.statement.net_profit";

    /// <summary>
    /// Creates the runner over the reporting operations.
    /// </summary>
    public FinancialReportRunner(
        ViewProfitAndLossReportOperation profitAndLoss,
        ViewBalanceSheetReportOperation balanceSheet,
        ViewCashFlowReportOperation cashFlow,
        ViewTrialBalanceReportOperation trialBalance,
        ViewExpenseSummaryReportOperation expenseSummary,
        ViewExpenseDetailReportOperation expenseDetail,
        ViewAccountStatementReportOperation accountStatement,
        ViewMoneyPositionReportOperation moneyPosition,
        ViewMoneyOwedReportOperation moneyOwed,
        ViewPayablesReportOperation payables,
        ViewCashReportOperation cash,
        ViewChequeRegisterOperation cheques,
        IRegisterStore registers)
    {
        ArgumentNullException.ThrowIfNull(profitAndLoss);
        ArgumentNullException.ThrowIfNull(balanceSheet);
        ArgumentNullException.ThrowIfNull(cashFlow);
        ArgumentNullException.ThrowIfNull(trialBalance);
        ArgumentNullException.ThrowIfNull(expenseSummary);
        ArgumentNullException.ThrowIfNull(expenseDetail);
        ArgumentNullException.ThrowIfNull(accountStatement);
        ArgumentNullException.ThrowIfNull(moneyPosition);
        ArgumentNullException.ThrowIfNull(moneyOwed);
        ArgumentNullException.ThrowIfNull(payables);
        ArgumentNullException.ThrowIfNull(cash);
        ArgumentNullException.ThrowIfNull(cheques);
        ArgumentNullException.ThrowIfNull(registers);
        this.profitAndLoss = profitAndLoss;
        this.balanceSheet = balanceSheet;
        this.cashFlow = cashFlow;
        this.trialBalance = trialBalance;
        this.expenseSummary = expenseSummary;
        this.expenseDetail = expenseDetail;
        this.accountStatement = accountStatement;
        this.moneyPosition = moneyPosition;
        this.moneyOwed = moneyOwed;
        this.payables = payables;
        this.cash = cash;
        this.cheques = cheques;
        this.registers = registers;
    }

    /// <summary>
    /// States that this runner renders the financial family.
    /// </summary>
    public ReportFamily Family => ReportFamily.Financial;

    /// <summary>Whether <paramref name="id"/> is one of this family's reports: the ids the selector maps.</summary>
    public bool Projects(ReportId id) => Selector(id) is not null;

    /// <summary>
    /// Reads the report the definition names through the operation the catalogue named it for.
    /// </summary>
    /// <exception cref="ArgumentNullException">Any argument is <c>null</c>.</exception>
    public async Task<ReportRun> RunAsync(
        ReportDefinition definition,
        ReportRunRequest request,
        UserActor actor,
        ReportText text,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(actor);
        // An id outside the financial catalogue is not an error here: the run reports it as not
        // projected, so another family's runner can take it.
        if (Selector(definition.Id) is not { } projection) { return ReportRun.NotProjected(); }

        // The comparison period rides along with the filter and the row limit.
        FinancialReportRequest sheetRequest = new(
            request.Filter,
            RowLimit: request.RowLimit,
            AccountCode: 0) { CompareWith = request.CompareWith };

        // Every projection Selector can return has an arm, so the throwing arm is reached only if
        // a projection is added to the enum without one.
        return projection switch
        {
            FinancialProjection.BalanceSheet => await Statement(
                balanceSheet, definition, sheetRequest, actor, text, BalanceSheet, cancellationToken)
                    .ConfigureAwait(false),
            FinancialProjection.CashFlow => await Statement(
                cashFlow, definition, sheetRequest, actor, text, CashFlow, cancellationToken)
                    .ConfigureAwait(false),
            FinancialProjection.TrialBalance => await Statement(
                trialBalance, definition, sheetRequest, actor, text, TrialBalance, cancellationToken)
                    .ConfigureAwait(false),
            FinancialProjection.ExpenseSummary => await Sheet(
                expenseSummary, definition, sheetRequest, actor, text, ExpenseSummary, cancellationToken)
                    .ConfigureAwait(false),
            FinancialProjection.ExpenseDetail => await Sheet(
                expenseDetail, definition, sheetRequest, actor, text, ExpenseDetail, cancellationToken)
                    .ConfigureAwait(false),
            FinancialProjection.AccountStatement => await AccountStatementAsync(
                definition, request, actor, text, cancellationToken).ConfigureAwait(false),
            FinancialProjection.MoneyPosition => await Sheet(
                moneyPosition, definition, sheetRequest, actor, text, MoneyPosition, cancellationToken)
                    .ConfigureAwait(false),
            FinancialProjection.MoneyOwed => await Sheet(
                moneyOwed, definition, sheetRequest, actor, text, MoneyOwed, cancellationToken)
                    .ConfigureAwait(false),
            FinancialProjection.Payables => await Sheet(
                payables, definition, sheetRequest, actor, text, Ageing, cancellationToken)
                    .ConfigureAwait(false),
            FinancialProjection.Cash => await Sheet(
                cash, definition, sheetRequest, actor, text, Cash, cancellationToken)
                    .ConfigureAwait(false),
            FinancialProjection.Cheques => await Sheet(
                cheques, definition, sheetRequest, actor, text, Cheques, cancellationToken)
                    .ConfigureAwait(false),
            FinancialProjection.ProfitAndLoss => await ProfitAndLossAsync(
                definition, sheetRequest, actor, text, cancellationToken).ConfigureAwait(false),
            _ => throw new ArgumentOutOfRangeException(nameof(definition)),
        };
    }

    /// <summary>
    /// Names the report each financial report id belongs to.
    /// </summary>
    private static FinancialProjection? Selector(ReportId id) => id.Value switch
    {
        "rpt-fin-001" => FinancialProjection.ProfitAndLoss,
        "rpt-fin-002" => FinancialProjection.BalanceSheet,
        "rpt-fin-003" => FinancialProjection.CashFlow,
        "rpt-fin-004" => FinancialProjection.TrialBalance,
        "rpt-fin-005" => FinancialProjection.ExpenseSummary,
        "rpt-fin-006" => FinancialProjection.ExpenseDetail,
        "rpt-fin-007" => FinancialProjection.AccountStatement,
        "rpt-fin-008" => FinancialProjection.MoneyPosition,
        "rpt-fin-009" => FinancialProjection.MoneyOwed,
        "rpt-fin-010" => FinancialProjection.Payables,
        "rpt-fin-011" => FinancialProjection.Cash,
        "rpt-fin-013" => FinancialProjection.Cheques,
        _ => null,
    };

    /// <summary>
    /// Reads an operation whose sheet is the report itself, handing it over when the reader may see
    /// it and naming the permission it was refused for when the reader may not.
    /// </summary>
    private static async Task<ReportRun> Sheet<TResult>(
        GuardedOperation<FinancialReportRequest, TResult> operation,
        ReportDefinition definition,
        FinancialReportRequest request,
        UserActor actor,
        ReportText text,
        Func<ReportDefinition, TResult, ReportText, ReportSheet> project,
        CancellationToken cancellationToken)
        where TResult : class
    {
        GuardedOutcome<TResult> outcome = await operation.InvokeAsync(actor, request, cancellationToken)
            .ConfigureAwait(false);

        // Both a refused gate and an executed call with no result end as a refusal under the
        // gate's permission.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } result)
        {
            // An insufficient outcome carries no report at all, so the gate decides this sheet.
            return ReportRun.Refused(outcome.Permission);
        }

        // An operation can run and still return a report refused for a narrower permission; that
        // refusal wins over laying the sheet out.
        if (RefusedBy(result) is { } refused) { return ReportRun.Refused(refused); }
        return ReportRun.Of(project(definition, result, text));
    }

    /// <summary>
    /// Reads an operation whose sheet is a financial statement, handing it over only when the
    /// statement was reported and naming the permission it needed when it was not.
    /// </summary>
    private static async Task<ReportRun> Statement<TStatement>(
        GuardedOperation<FinancialReportRequest, FinancialStatementReport<TStatement>> operation,
        ReportDefinition definition,
        FinancialReportRequest request,
        UserActor actor,
        ReportText text,
        Func<TStatement, ReportText, (IReadOnlyList<ReportColumn>, IReadOnlyList<ReportRow>)> project,
        CancellationToken cancellationToken)
        where TStatement : class
    {
        GuardedOutcome<FinancialStatementReport<TStatement>> outcome =
            await operation.InvokeAsync(actor, request, cancellationToken).ConfigureAwait(false);

        // Only the verdict is checked here, so an executed outcome is relied on to carry a result.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            // An insufficient outcome carries no report at all, so the gate decides this sheet.
            return ReportRun.Refused(outcome.Permission);
        }

        FinancialStatementReport<TStatement> result = outcome.Result;
        // A statement that was not reported names the permission it needed, and the sheet is
        // refused under that permission rather than the gate's.
        if (!result.IsReported) { return ReportRun.Refused(result.Required); }

        TStatement statement = result.Statement;
        (IReadOnlyList<ReportColumn> columns, IReadOnlyList<ReportRow> rows) =
            project(statement, text);

        // The range the sheet says it covers is the one the caller named; the notices name what
        // the statement could not say about itself.
        return ReportRun.Of(ReportSheets.Of(
            definition,
            request.Range,
            columns,
            rows,
            text,
            Coverage(result.Coverage, text)));
    }

    /// <summary>
    /// Says what a financial statement could not account for itself: that it does not balance, and
    /// that some recorded account codes could not be classified.
    /// </summary>
    private static List<string> Coverage(StatementCoverage coverage, ReportText text)
    {
        List<string> notices = [];

        // A statement that does not balance is still laid out; the notice is all that marks it.
        if (!coverage.Balances)
        {
            notices.Add(text.Of("reports.port.notice.books-do-not-balance"));
        }

        IReadOnlyList<int>? unclassified = coverage.UnclassifiedCodes;
        // A null list of unclassified codes is treated the same as an empty one.
        if (unclassified is not null && unclassified.Count > 0)
        {
            notices.Add(text.Of("reports.port.notice.unclassified-codes"));
        }

        return notices;
    }

    /// <summary>
    /// Names the permission a report was refused for, when the operation returned a refused report
    /// rather than no report at all.
    /// </summary>
    private static PermissionKey? RefusedBy<TResult>(TResult report) where TResult : class => report switch
    {
        // Only these report types can carry a refusal of their own; any other result type is never
        // read as refused.
        MoneyPositionReport money when money.Verdict == FinancialReportVerdict.StatementRefused =>
            money.Required,
        PartyAgeingReport ageing when ageing.Verdict == FinancialReportVerdict.StatementRefused =>
            ageing.Required,
        MoneyOwedReport owed when owed.Verdict == FinancialReportVerdict.StatementRefused =>
            owed.Required,
        ExpenseSummaryReport summary when summary.Verdict == FinancialReportVerdict.StatementRefused =>
            summary.Required,
        ExpenseDetailReport detail when detail.Verdict == FinancialReportVerdict.StatementRefused =>
            detail.Required,
        CashReport cash when cash.Verdict == FinancialReportVerdict.StatementRefused =>
            cash.Required,
        ChequeRegister cheques when cheques.Verdict == FinancialReportVerdict.StatementRefused =>
            cheques.Required,
        _ => null,
    };

    /// <summary>
    /// Lays a profit and loss out: its lines, what was spent, the headline tiles and — when the
    /// caller asked for one — a second period read the same way and set against it.
    /// </summary>
    private async Task<ReportRun> ProfitAndLossAsync(
        ReportDefinition definition,
        FinancialReportRequest request,
        UserActor actor,
        ReportText text,
        CancellationToken cancellationToken)
    {
        GuardedOutcome<FinancialStatementReport<ProfitAndLoss>> outcome =
            await profitAndLoss.InvokeAsync(actor, request, cancellationToken).ConfigureAwait(false);

        if (outcome.Verdict != GuardVerdict.Executed)
        {
            // An insufficient outcome carries no statement at all, so the gate decides what the
            // sheet says.
            return ReportRun.Refused(outcome.Permission);
        }

        FinancialStatementReport<ProfitAndLoss> result = outcome.Result;
        if (!result.IsReported) { return ReportRun.Refused(result.Required); }

        ProfitAndLoss statement = result.Statement;
        ProfitAndLoss? prior = result.Prior;
        // A reported profit and loss without a net profit is treated as a broken contract rather
        // than an empty figure, because every tile and the totals row depend on it.
        Money net = statement.NetProfit ?? throw new InvalidOperationException(
            "The profit and loss report ran for a reader without report.view_profit.");
        Money? priorNet = prior?.NetProfit;

        List<ReportColumn> columns = new(capacity: 2)
        {
            new(text.Of("reports.financial.column.line"), ReportCellKind.Text),
            new(text.Of("reports.financial.column.this-period"), ReportCellKind.Money),
        };
        if (prior is not null)
        {
            columns.Add(new ReportColumn(
                text.Of("reports.financial.column.last-period"),
                ReportCellKind.Money));
            columns.Add(new ReportColumn(
                text.Of("reports.financial.column.change"),
                ReportCellKind.Percent));
        }

        Dictionary<(int Code, string Label), Money> amounts = AmountsOf(statement);
        Dictionary<(int Code, string Label), Money> priorAmounts = prior is null
            ? []
            : AmountsOf(prior);
        // The zero takes the net profit's currency, so a missing line reads as zero in the same
        // currency as the rest of the statement.
        Money zero = Money.Zero(net.Currency);

        // Subtotals carry no account of their own, so only the other lines drill.
        List<StatementLine> lines = MergedLines(statement, prior);
        List<ReportRow> rows = [];
        foreach (StatementLine line in lines)
        {
            (int, string) key = (line.AccountCode, line.LabelKey);
            string label = text.Of(line.LabelKey);
            Money amount = amounts.GetValueOrDefault(key, zero);

            // A line missing from one period reads as zero there, so a line merged in from the
            // prior period shows zero for this period rather than an empty cell. With no
            // comparison the prior amount is passed as null, which drops the last-period and
            // change cells.
            ReportRow row = Compared(label, amount, prior is null ? null : priorAmounts.GetValueOrDefault(key, zero), text);
            rows.Add(line.IsSubtotal ? row : row with
            {
                Drill = new ReportRowDrill(
                    ReportTarget.ProfitAndLoss,
                    line.AccountCode.ToString(CultureInfo.InvariantCulture)),
            });
        }

        // Everything the period spent, on a row of its own.
        rows.Add(Compared(
            text.Of("reports.financial.row.everything-spent"),
            statement.OperatingExpenses,
            prior?.OperatingExpenses,
            text));

        List<string> notices = Coverage(result.Coverage, text);

        // Account 5300 appearing among the merged lines, from either period, adds the notice about
        // write-offs.
        if (lines.Any(line => line.AccountCode == 5300))
        {
            notices.Add(text.Of("reports.financial.notice.write-offs-apart"));
        }

        List<ReportTile> tiles = new(capacity: 1)
        {
            MoneyTile("reports.financial.tile.net-sales", statement.NetRevenue, prior?.NetRevenue, upIsGood: true, caption: null, text),
        };

        // The gross profit tile appears only when the statement carries a gross profit.
        if (statement.GrossProfit is { } grossProfit)
        {
            tiles.Add(MoneyTile(
                "reports.financial.tile.gross-profit",
                grossProfit,
                prior?.GrossProfit,
                upIsGood: true,
                caption: ShareCaption("reports.financial.caption.of-sales", FinancialShare.Of(grossProfit, statement.NetRevenue), text),
                text));
        }

        tiles.Add(MoneyTile("reports.financial.tile.everything-spent", statement.OperatingExpenses, prior?.OperatingExpenses, upIsGood: false, caption: null, text));
        tiles.Add(MoneyTile(
            "reports.financial.tile.net-profit",
            net,
            priorNet,
            upIsGood: true,
            caption: ShareCaption("reports.financial.caption.of-sales", FinancialShare.Of(net, statement.NetRevenue), text),
            text));

        return ReportRun.Of(ReportSheets.Of(definition, request.Range, columns, rows, text, notices) with
        {
            Totals = Compared(text.Of(NetProfitKey), net, priorNet, text),
            Tiles = tiles,
        });
    }

    /// <summary>
    /// Merges the two statements' lines into the one read the reader sees, leaving out the net
    /// profit line.
    /// </summary>
    /// <remarks>
    /// A line present only in the prior period is slipped in after the last line the two periods
    /// share before it, rather than at the foot of the report.
    /// </remarks>
    private static List<StatementLine> MergedLines(ProfitAndLoss now, ProfitAndLoss? then)
    {
        // The net profit line is left out here because the net profit is shown as the sheet's
        // totals row; keeping it would print it twice.
        List<StatementLine> lines = (now.Lines ?? [])
            .Where(line => !IsNetProfit(line))
            .ToList();
        if (then is null) { return lines; }

        // The line being slipped in lands after the last shared line seen so far.
        int slot = 0;
        // The prior lines are walked in their own order, so a prior-only line keeps its place
        // relative to the shared lines around it. For example, now = [A, C] and then = [A, B, C]:
        // A sets the slot to 1, B is inserted at 1, C then sets the slot past itself, giving [A,
        // B, C].
        foreach (StatementLine line in (then.Lines ?? []).Where(line => !IsNetProfit(line)))
        {
            int at = lines.FindIndex(each =>
                each.AccountCode == line.AccountCode && each.LabelKey == line.LabelKey);
            // Matching is by both account code and label key, the same pair the amounts are keyed
            // by, so a line and its amount always meet.
            if (at >= 0) { slot = at + 1; }
            else
            {
                // Each insertion moves the slot on by one so that two consecutive prior-only lines
                // keep their order instead of landing in reverse.
                lines.Insert(slot, line);
                slot++;
            }
        }

        return lines;
    }

    /// <summary>
    /// Keys each line's amount by its account code and label, so two periods can be matched line
    /// by line.
    /// </summary>
    private static Dictionary<(int Code, string Label), Money> AmountsOf(ProfitAndLoss statement)
    {
        Dictionary<(int, string), Money> amounts = [];
        foreach (StatementLine line in statement.Lines ?? [])
        {
            amounts[(line.AccountCode, line.LabelKey)] = line.Amount;
        }

        return amounts;
    }

    /// <summary>
    /// Names a row's amount for the period it reads, and — when the caller named one — its value in
    /// the period it was read against and the change between them.
    /// </summary>
    private static ReportRow Compared(string label, Money now, Money? then, ReportText text)
    {
        List<ReportCell> values =
        [
            ReportCell.Of(label),
            Amount(now, text),
        ];

        if (then is { } before)
        {
            values.Add(Amount(before, text));
            values.Add(Percent(FinancialShare.Change(now, before), text));
        }

        return new ReportRow(values);
    }

    /// <summary>
    /// Names a money amount as a tile, with the prior period's value when one was asked for.
    /// </summary>
    private static ReportTile MoneyTile(
        string labelKey,
        Money now,
        Money? then,
        bool upIsGood,
        string? caption,
        ReportText text) => new(
            text.Of(labelKey),
            text.Formatter.Amount(now),
            now.ToDecimal(),
            ReportCellKind.Money,
            then?.ToDecimal(),
            upIsGood)
        {
            Caption = caption,
        };

    /// <summary>
    /// States a caption's percentage by filling one, or returns <see langword="null"/> when the
    /// share is undefined.
    /// </summary>
    private static string? ShareCaption(string templateKey, decimal? share, ReportText text)
        => share is not { } present ? null : ReportsFinancialStringKeys.Fill(
            text.Of(templateKey),
            "share",
            text.Formatter.Percent(present));

    /// <summary>
    /// Names a percentage cell — empty when the share could not be said, so a reader never reads
    /// an undefined division as a zero.
    /// </summary>
    private static ReportCell Percent(decimal? fraction, ReportText text)
        => fraction is { } present
            ? ReportCell.Of(text.Formatter.Percent(present), present)
            : ReportCell.Empty;

    /// <summary>
    /// Names an account code as the text its row carries, in the invariant spelling.
    /// </summary>
    private static string CodeText(int code) => code.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Lays the balance sheet out: the lines the statement carried, each under the section it
    /// belongs to.
    /// </summary>
    /// <remarks>
    /// The sheet does not total itself: the statement's subtotals and grand total are lines of the
    /// statement.
    /// </remarks>
    private static (IReadOnlyList<ReportColumn> Columns, IReadOnlyList<ReportRow> Rows) BalanceSheet(
        Finance.BalanceSheet statement,
        ReportText text)
    {
        ReportColumn section = new(text.Of("reports.port.column.section"), ReportCellKind.Text);
        List<ReportColumn> columns = [section, .. Ledger(text)];

        List<ReportRow> rows = [];
        Section(rows, "reports.port.section.assets", statement.Assets, text);
        Section(rows, "reports.port.section.liabilities", statement.Liabilities, text);
        Section(rows, "reports.port.section.equity", statement.Equity, text);

        return (columns, rows);
    }

    /// <summary>
    /// Lays the cash flow out: where its period began on cash, each of its three sections, and
    /// where it ended — so the three sections and the two frames read as one.
    /// </summary>
    private static (IReadOnlyList<ReportColumn>, IReadOnlyList<ReportRow>) CashFlow(
        Finance.CashFlow statement,
        ReportText text)
    {
        ReportColumn section = new(text.Of("reports.port.column.section"), ReportCellKind.Text);
        List<ReportColumn> columns = [section, .. Ledger(text)];

        List<ReportRow> rows =
        [
            Frame("reports.port.column.opening", statement.OpeningCash, text),
        ];

        Section(rows, "reports.port.section.operating", statement.Operating, text);
        Section(rows, "reports.port.section.investing", statement.Investing, text);
        Section(rows, "reports.port.section.financing", statement.Financing, text);

        rows.Add(Frame("reports.port.column.closing", statement.ClosingCash, text));

        return (columns, rows);
    }

    /// <summary>
    /// Lays the trial balance out: every account line, with its balance in the debit or the credit
    /// column.
    /// </summary>
    private static (IReadOnlyList<ReportColumn>, IReadOnlyList<ReportRow>) TrialBalance(
        Finance.TrialBalance statement,
        ReportText text)
    {
        List<ReportColumn> columns =
        [
            new(text.Of("reports.port.column.code"), ReportCellKind.Text),
            new(text.Of("reports.port.column.account"), ReportCellKind.Text),
            new(text.Of("reports.port.column.debit"), ReportCellKind.Money),
            new(text.Of("reports.port.column.credit"), ReportCellKind.Money),
        ];

        List<ReportRow> rows = [];
        foreach (StatementLine line in statement.Lines ?? [])
        {
            // A zero or positive balance goes in the debit column and a negative one in the credit
            // column, negated so both columns print positive amounts. For example, -150 prints as
            // 150 under credit.
            bool debit = line.Amount.ScaledUnits >= 0;

            rows.Add(new ReportRow([
                ReportCell.Of(text.Formatter.Count(line.AccountCode), line.AccountCode),
                ReportCell.Of(text.Of(line.LabelKey)),
                debit ? Amount(line.Amount, text) : ReportCell.Empty,
                debit ? ReportCell.Empty : Amount(-line.Amount, text),
            ]));
        }

        return (columns, rows);
    }

    /// <summary>
    /// Lays the expense summary out: one row per category, then the row for all other categories
    /// and the rows for categories that can no longer be entered, with the total kept apart in
    /// <see cref="ReportSheet.Totals"/>.
    /// </summary>
    /// <remarks>
    /// The share of gross profit appears only when the period carries a gross profit, and the prior
    /// period's columns only when the caller asked for a comparison.
    /// </remarks>
    private static ReportSheet ExpenseSummary(
        ReportDefinition definition,
        ExpenseSummaryReport report,
        ReportText text)
    {
        // When the period carries no gross profit the share-of-gross-profit column and its cells
        // are both left out, so every row keeps the same column count.
        Money? grossProfit = report.Profit?.GrossProfit;

        // Whether a prior period was named — a row can still be missing from it.
        bool compared = report.PriorCategories is not null;

        // Every row, including the total, goes through this local function, so the optional
        // columns stay in step with the header.
        ReportRow Row(string type, ReportCell count, Money? spent, Money? before)
        {
            List<ReportCell> values =
            [
                ReportCell.Of(type),
                count,
                spent is { } amount ? Amount(amount, text) : ReportCell.Empty,
                spent is { } part ? Percent(FinancialShare.Of(part, report.Total), text) : ReportCell.Empty,
            ];

            if (grossProfit is { } gross)
            {
                values.Add(spent is { } ofGross
                    ? Percent(FinancialShare.Of(ofGross, gross), text)
                    : ReportCell.Empty);
            }

            if (compared)
            {
                values.Add(before is { } earlier ? Amount(earlier, text) : ReportCell.Empty);
                // The change is left empty unless both periods have an amount, so it never reads a
                // missing figure as zero.
                values.Add(spent is { } current && before is { } previous
                    ? Percent(FinancialShare.Change(current, previous), text)
                    : ReportCell.Empty);
            }

            return new ReportRow(values);
        }

        List<ReportColumn> columns =
        [
            new(text.Of("reports.financial.column.type"), ReportCellKind.Text),
            new(text.Of("reports.port.column.documents"), ReportCellKind.Count),
            new(text.Of("reports.financial.column.spent"), ReportCellKind.Money),
            new(text.Of("reports.financial.column.share"), ReportCellKind.Percent),
        ];
        if (grossProfit is not null)
        {
            columns.Add(new ReportColumn(
                text.Of("reports.financial.column.of-gross-profit"),
                ReportCellKind.Percent));
        }

        if (compared)
        {
            columns.Add(new ReportColumn(
                text.Of("reports.financial.column.last-period"),
                ReportCellKind.Money));
            columns.Add(new ReportColumn(
                text.Of("reports.financial.column.change"),
                ReportCellKind.Percent));
        }

        // The earlier period's figures, by name, so each row below can be set against its own
        // category.
        Dictionary<string, Money> priorAmounts = [];
        foreach (ExpenseCategoryTotal category in report.PriorCategories ?? [])
        {
            // If two prior categories share a name, the later one's amount replaces the earlier
            // one.
            priorAmounts[category.CategoryName] = category.Amount;
        }

        List<ReportRow> rows = [];
        foreach (ExpenseCategoryTotal category in report.Rows)
        {
            rows.Add(Row(
                category.CategoryName,
                CountCell(category.Count, text),
                category.Amount,
                compared ? priorAmounts.GetValueOrDefault(category.CategoryName, Money.Zero(category.Amount.Currency)) : null)
                    with
                    {
                        // The drill opens the expenses screen with no particular document.
                        Drill = new ReportRowDrill(ReportTarget.Expenses, string.Empty),
                    });
        }

        // The categories past the listed ones, gathered into one row.
        Money? allOther = report.AllOther;
        if (allOther is not null)
        {
            // The all-other row passes no prior amount, so its last-period and change cells stay
            // empty.
            rows.Add(Row(
                ReportsFinancialStringKeys.Fill(
                    text.Of("reports.financial.row.all-other"),
                    "count",
                    text.Formatter.Count(report.AllOtherTypes)),
                CountCell(report.AllOtherCount, text),
                allOther,
                null));
        }

        List<string> notices = Truncation(report.Truncated, text);

        // Categories that can no longer be entered show only what they carried before, with a
        // notice naming each.
        foreach (ExpenseCategoryTotal outside in report.NotEnteredYet)
        {
            // These rows have no amount for this period, so their spent, share and change cells
            // are empty and only the prior amount shows.
            rows.Add(Row(outside.CategoryName, ReportCell.Empty, null, outside.Amount));

            notices.Add(ReportsFinancialStringKeys.Fill(
                ReportsFinancialStringKeys.Fill(
                    text.Of("reports.financial.notice.not-entered-yet"),
                    "type",
                    outside.CategoryName),
                "amount",
                text.Formatter.Amount(outside.Amount)));
        }

        ReportRow total = Row(
            text.Of("reports.financial.row.total"),
            CountCell(report.Count, text),
            report.Total,
            report.PriorTotal);

        List<ReportTile> tiles =
        [
            MoneyTile("reports.financial.tile.spent", report.Total, report.PriorTotal, upIsGood: false, caption: null, text),
            new(
                text.Of("reports.financial.tile.expenses"),
                text.Formatter.Count(report.Count),
                report.Count,
                ReportCellKind.Count)
            {
                Caption = report.Facts.FirstNumber.Length == 0
                    ? null
                    : ReportsFinancialStringKeys.Fill(
                        ReportsFinancialStringKeys.Fill(
                            text.Of("reports.financial.caption.expense-span"),
                            "first",
                            report.Facts.FirstNumber),
                        "last",
                        report.Facts.LastNumber),
            },
            MoneyTile(
                "reports.financial.tile.paid-from-cash",
                report.Facts.PaidFromCash,
                null,
                upIsGood: false,
                caption: ShareCaption(
                    "reports.financial.caption.of-spent",
                    FinancialShare.Of(report.Facts.PaidFromCash, report.Total),
                    text),
                text),
        ];

        // What is left after expenses, when the period's profit is known; otherwise the biggest
        // category.
        if (report.Profit?.NetProfit is { } leftover)
        {
            tiles.Add(MoneyTile(
                "reports.financial.tile.left-after-expenses",
                leftover,
                null,
                upIsGood: true,
                caption: ShareCaption(
                    "reports.financial.caption.net-profit-of-sales",
                    FinancialShare.Of(leftover, report.Profit.NetRevenue),
                    text),
                text));
        }
        else if (report.Rows.Count > 0)
        {
            // The first category is named as the biggest, so this relies on the categories coming
            // ordered by amount, largest first.
            ExpenseCategoryTotal biggest = report.Rows[0];
            tiles.Add(MoneyTile(
                "reports.financial.tile.biggest",
                biggest.Amount,
                null,
                upIsGood: false,
                caption: FinancialShare.Of(biggest.Amount, report.Total) is { } share
                    ? ReportsFinancialStringKeys.Fill(
                        ReportsFinancialStringKeys.Fill(
                            text.Of("reports.financial.caption.biggest"),
                            "type",
                            biggest.CategoryName),
                        "share",
                        text.Formatter.Percent(share))
                    : null,
                text));
        }

        return ReportSheets.Of(definition, report.Range, columns, rows, text, notices) with
        {
            Totals = total,
            Tiles = tiles,
        };
    }

    /// <summary>
    /// Names a document count as the cell a summary row carries.
    /// </summary>
    private static ReportCell CountCell(int count, ReportText text)
        => ReportCell.Of(text.Formatter.Count(count), count);

    /// <summary>
    /// Lays the expense detail out: one row per expense in the period, so a questioned total can
    /// be checked down to the document that made it.
    /// </summary>
    private static ReportSheet ExpenseDetail(
        ReportDefinition definition,
        ExpenseDetailReport report,
        ReportText text)
    {
        List<ReportColumn> columns =
        [
            new(text.Of("reports.port.column.date"), ReportCellKind.Date),
            new(text.Of("reports.port.column.document"), ReportCellKind.Text),
            new(text.Of("reports.port.column.category"), ReportCellKind.Text),
            new(text.Of("reports.port.column.account"), ReportCellKind.Text),
            new(text.Of("reports.port.column.payee"), ReportCellKind.Text),
            new(text.Of("reports.port.column.reference"), ReportCellKind.Text),
            new(text.Of("reports.port.column.amount"), ReportCellKind.Money),
        ];

        List<ReportRow> rows = [];
        foreach (ExpenseDetailRow expense in report.Rows)
        {
            // The whole business day is printed rather than a time of day.
            rows.Add(new ReportRow([
                ReportCell.OfDay(text.Formatter.BusinessDate(expense.BusinessDay), expense.BusinessDay),
                ReportCell.Of(expense.DocumentNumber),
                ReportCell.Of(expense.CategoryName),
                ReportCell.Of(expense.AccountName),
                ReportCell.Of(expense.Payee),
                ReportCell.Of(expense.Reference),
                Amount(expense.Amount, text),
            ]) with
            {
                Drill = new ReportRowDrill(ReportTarget.Expenses, expense.Uid.ToString("D", CultureInfo.InvariantCulture)),
            });
        }

        ReportRow total = new([
            ReportCell.Of(text.Of("reports.financial.row.total")),
            ReportCell.Of(text.Formatter.Count(report.Count)),
            ReportCell.Empty,
            ReportCell.Empty,
            ReportCell.Empty,
            ReportCell.Empty,
            Amount(report.Total, text),
        ]);

        return ReportSheets.Of(
            definition,
            report.Range,
            columns,
            rows,
            text,
            Truncation(report.Truncated, text)) with
        {
            Totals = total,
        };
    }

    /// <summary>
    /// Lays the money position out: one line per kind of account the store keeps money in, told
    /// by what was there at the start of the period and what remains now.
    /// </summary>
    private static ReportSheet MoneyPosition(
        ReportDefinition definition,
        MoneyPositionReport report,
        ReportText text)
    {
        List<ReportColumn> columns =
        [
            new(text.Of("reports.financial.column.kind"), ReportCellKind.Text),
            new(text.Of("reports.financial.column.accounts"), ReportCellKind.Text),
            new(text.Of("reports.financial.column.at-start"), ReportCellKind.Money),
            new(text.Of("reports.financial.column.money-in"), ReportCellKind.Money),
            new(text.Of("reports.financial.column.money-out"), ReportCellKind.Money),
            new(text.Of("reports.financial.column.now"), ReportCellKind.Money),
        ];

        List<ReportRow> rows = [];
        List<ReportTile> tiles =
        [
            MoneyTile(
                "reports.financial.tile.all-your-money",
                report.Total,
                report.OpeningTotal,
                upIsGood: true,
                caption: ReportsFinancialStringKeys.Fill(
                    ReportsFinancialStringKeys.Fill(
                        text.Of("reports.financial.caption.was-on"),
                        "amount",
                        text.Formatter.Amount(report.OpeningTotal)),
                    "date",
                    text.Formatter.BusinessDate(report.From)),
                text),
        ];

        foreach (MoneyPositionRow line in report.Lines)
        {
            // A line that gathers several accounts lists their names in one cell, separated by
            // commas.
            string accounts = string.Join(", ", line.Names);
            rows.Add(new ReportRow([
                ReportCell.Of(text.Of(line.LabelKey)),
                ReportCell.Of(accounts),
                Amount(line.Opening, text),
                Amount(line.In, text),
                Amount(line.Out, text),
                Amount(line.Balance, text),
            ]) with
            {
                Drill = new ReportRowDrill(ReportTarget.Account, CodeText(line.AccountCode)),
            });

            // Cash, bank and wallet kinds also get a headline tile of their own.
            if (KindTileOf(line.AccountCode) is { } tile)
            {
                tiles.Add(MoneyTile(tile, line.Balance, null, upIsGood: true,
                    caption: accounts.Length == 0 ? null : accounts, text));
            }
        }

        List<string> notices = [];

        // A line that gathers several accounts says so.
        if (report.Lines.Any(line => line.Names.Count > 1))
        {
            notices.Add(text.Of("reports.financial.notice.one-line-per-kind"));
        }

        // The notice names the count and the amount of the moves, and appears only when there was
        // at least one.
        if (report.Moves > 0)
        {
            notices.Add(ReportsFinancialStringKeys.Fill(
                ReportsFinancialStringKeys.Fill(
                    text.Of("reports.financial.notice.own-moves"),
                    "amount",
                    text.Formatter.Amount(report.Moved)),
                "count",
                text.Formatter.Count(report.Moves)));
        }

        ReportRow total = new([
            ReportCell.Of(text.Of("reports.financial.row.all-accounts")),
            ReportCell.Empty,
            Amount(report.OpeningTotal, text),
            Amount(report.InTotal, text),
            Amount(report.OutTotal, text),
            Amount(report.Total, text),
        ]);

        // The range runs from the period's start to the as-at day, matching the opening and
        // current columns.
        return ReportSheets.Of(
            definition,
            new ReportRange(report.From, report.AsAt),
            columns,
            rows,
            text,
            notices) with
        {
            Totals = total,
            Tiles = tiles,
        };
    }

    /// <summary>
    /// Names the tile a money kind is a headline under — till, bank, wallets — and <see langword="null"/>
    /// for any other account.
    /// </summary>
    private static string? KindTileOf(int code) => code switch
    {
        1000 => "reports.financial.tile.in-cash",
        1100 => "reports.financial.tile.in-banks",
        1150 => "reports.financial.tile.in-wallets",
        _ => null,
    };

    /// <summary>
    /// Lays out a party ageing: one row per horizon, with the document count and the amount
    /// outstanding under each.
    /// </summary>
    private static ReportSheet Ageing(
        ReportDefinition definition,
        PartyAgeingReport report,
        ReportText text)
    {
        List<ReportColumn> columns =
        [
            new(text.Of("reports.port.column.bucket"), ReportCellKind.Text),
            new(text.Of("reports.port.column.documents"), ReportCellKind.Count),
            new(text.Of("reports.port.column.outstanding"), ReportCellKind.Money),
        ];

        List<ReportRow> rows = [];
        foreach (AgeingBucket bucket in report.Rows)
        {
            rows.Add(new ReportRow([
                ReportCell.Of(BandLabel(bucket, text)),
                ReportCell.Of(text.Formatter.Count(bucket.Count), bucket.Count),
                Amount(bucket.Total, text),
            ]));
        }

        // The range does not narrow which documents the buckets hold — the ageing is as of the
        // run — so the sheet says so.
        List<string> notices = Truncation(report.Truncated, text);
        // This notice is always added, since the requested range never narrows what the ageing
        // holds.
        notices.Add(text.Of("reports.port.notice.range-not-applied"));
        if (!report.Reconciles)
        {
            notices.Add(text.Of("reports.port.notice.ageing-unreconciled"));
        }

        ReportRow total = new([
            ReportCell.Of(text.Of("reports.financial.row.total")),
            ReportCell.Of(text.Formatter.Count(report.Documents), report.Documents),
            Amount(report.BucketTotal, text),
        ]);

        // The as-of UTC instant is reduced to its date and used as both ends of the range, so the
        // sheet names the day the ageing was taken.
        return ReportSheets.Of(
            definition,
            new ReportRange(
                System.DateOnly.FromDateTime(report.AsOfUtc.Date),
                System.DateOnly.FromDateTime(report.AsOfUtc.Date)),
            columns,
            rows,
            text,
            notices) with
        {
            Totals = total,
        };
    }

    /// <summary>
    /// Lays both parties' ageing out side by side — who owes what, by how long — so the bands
    /// line up.
    /// </summary>
    private static ReportSheet MoneyOwed(
        ReportDefinition definition,
        MoneyOwedReport report,
        ReportText text)
    {
        PartyAgeingReport customers = report.Customers;
        PartyAgeingReport? supplier = report.Suppliers;

        List<ReportColumn> columns =
        [
            new(text.Of("reports.financial.column.how-long"), ReportCellKind.Text),
            new(text.Of("reports.financial.column.customers-owe"), ReportCellKind.Money),
        ];
        if (supplier is not null)
        {
            columns.Add(new ReportColumn(
                text.Of("reports.financial.column.you-owe"),
                ReportCellKind.Money));
            columns.Add(new ReportColumn(
                text.Of("reports.financial.column.difference"),
                ReportCellKind.Money));
        }

        // The zero takes the customers' currency, so a band missing on one side is zero in the
        // same currency as the other.
        Money zero = Money.Zero(customers.BucketTotal.Currency);

        ReportRow Row(string label, Money owed, Money? owing)
        {
            List<ReportCell> values =
            [
                ReportCell.Of(label),
                Amount(owed, text),
            ];

            if (owing is { } yours)
            {
                values.Add(Amount(yours, text));
                // The difference is what customers owe less what the store owes. For example, 500
                // owed to the store and 300 owed by it gives 200.
                values.Add(Amount(owed - yours, text));
            }

            return new ReportRow(values);
        }

        List<ReportRow> rows = [];
        foreach (AgeingBucket band in Bands(customers, supplier))
        {
            Money owed = BandTotal(customers, band, zero);
            rows.Add(Row(BandLabel(band, text), owed, supplier is null ? null : BandTotal(supplier, band, zero)));
        }

        List<ReportTile> tiles =
        [
            MoneyTile(
                "reports.financial.tile.customers-owe",
                customers.BucketTotal,
                null,
                upIsGood: false,
                caption: ReportsFinancialStringKeys.Fill(
                    text.Of("reports.financial.caption.customers-owing"),
                    "count",
                    text.Formatter.Count(customers.Parties)),
                text),
        ];
        // The supplier and difference tiles appear only when the supplier ageing exists and the
        // report carries a difference.
        if (supplier is not null && report.Difference is { } balance)
        {
            tiles.Add(MoneyTile(
                "reports.financial.tile.you-owe",
                supplier.BucketTotal,
                null,
                upIsGood: false,
                caption: ReportsFinancialStringKeys.Fill(
                    text.Of("reports.financial.caption.bills-unpaid"),
                    "count",
                    text.Formatter.Count(supplier.Documents)),
                text));
            tiles.Add(MoneyTile(
                "reports.financial.tile.difference",
                balance,
                null,
                upIsGood: true,
                caption: balance.IsZero ? null : text.Of(
                    balance.ScaledUnits > 0
                        ? "reports.financial.caption.owed-more"
                        : "reports.financial.caption.owe-more"),
                text));

            // What the store would hold once both sides were settled.
            if (report.MoneyHeld is { } held)
            {
                // The money held plus the difference is what the store would hold once both sides
                // were settled. For example, 1,000 held and a difference of -200 gives 800.
                tiles.Add(MoneyTile(
                    "reports.financial.tile.if-both-paid",
                    held + balance,
                    null,
                    upIsGood: true,
                    caption: text.Of("reports.financial.caption.if-both-paid"),
                    text));
            }
        }

        // One truncation notice covers both tables, raised when either side was cut short.
        List<string> notices = Truncation(customers.Truncated || (supplier?.Truncated ?? false), text);

        // Both tables are ageings, and an ageing is as of the run rather than of the period.
        notices.Add(text.Of("reports.port.notice.range-not-applied"));
        notices.Add(text.Of("reports.financial.notice.owed-basis"));
        // One unreconciled notice covers both tables, raised when either side fails to reconcile.
        if (!customers.Reconciles || (supplier is not null && !supplier.Reconciles))
        {
            notices.Add(text.Of("reports.port.notice.ageing-unreconciled"));
        }

        // The sheet's range is the customers' as-of day on both ends, because an ageing is taken
        // at a moment rather than over a period.
        return ReportSheets.Of(
            definition,
            new ReportRange(
                System.DateOnly.FromDateTime(customers.AsOfUtc.Date),
                System.DateOnly.FromDateTime(customers.AsOfUtc.Date)),
            columns,
            rows,
            text,
            notices) with
        {
            Totals = Row(
                text.Of("reports.financial.row.total"),
                customers.BucketTotal,
                supplier?.BucketTotal),
            Tiles = tiles,
        };
    }

    /// <summary>
    /// Names a band in the reader's words — "8 to 30 days", "over 90", "not yet due" — rather
    /// than as the bucket's edges.
    /// </summary>
    private static string BandLabel(AgeingBucket band, ReportText text)
    {
        // A band ending at day zero holds what is not yet due.
        if (band.ToDaysInclusive == 0)
        {
            // This check comes first, so a band ending at day zero is named as not yet due
            // whatever its start.
            return text.Of("reports.financial.band.not-yet-due");
        }

        string from = text.Formatter.Count(band.FromDaysInclusive);

        // A band with no upper edge is open-ended and is named as over the day before its start.
        // For example, a band from day 91 reads as over 90.
        if (band.ToDaysInclusive is not { } to)
        {
            return ReportsFinancialStringKeys.Fill(
                text.Of("reports.financial.band.over"),
                "days",
                text.Formatter.Count(band.FromDaysInclusive - 1));
        }

        return ReportsFinancialStringKeys.Fill(
            ReportsFinancialStringKeys.Fill(
                text.Of("reports.financial.band.days"),
                "from",
                from),
            "to",
            text.Formatter.Count(to));
    }

    /// <summary>
    /// Takes every bucket either side carries by its edges, so a horizon one side filled and the
    /// other left empty is still a row of the other table.
    /// </summary>
    private static List<AgeingBucket> Bands(PartyAgeingReport customers, PartyAgeingReport? suppliers)
    {
        // The customer bands come first, and a supplier band is added only when no band with the
        // same edges is there yet.
        List<AgeingBucket> bands = [.. customers.Rows];
        foreach (AgeingBucket band in suppliers?.Rows ?? [])
        {
            if (!bands.Any(each => SameBand(each, band))) { bands.Add(band); }
        }

        // The merged bands are ordered by their starting day so both tables read in one sequence.
        return [.. bands.OrderBy(band => band.FromDaysInclusive)];
    }

    /// <summary>
    /// Reads one side's total for the band given, zero when that side's table has no such band.
    /// </summary>
    private static Money BandTotal(
        PartyAgeingReport side,
        AgeingBucket band,
        Money zero)
        => side.Rows
            .Where(each => SameBand(each, band))
            .Select(each => each.Total)
            .DefaultIfEmpty(zero)
            .First();

    /// <summary>
    /// Two bands are the same only when both edges match, with an open upper edge matching only
    /// another open one.
    /// </summary>
    private static bool SameBand(AgeingBucket one, AgeingBucket other)
        => one.FromDaysInclusive == other.FromDaysInclusive
           && one.ToDaysInclusive == other.ToDaysInclusive;

    /// <summary>
    /// Lays the cash-book reading out: one row per business day and register, so money in and
    /// money out never share a column that must then mean two things.
    /// </summary>
    private ReportSheet Cash(
        ReportDefinition definition,
        CashReport report,
        ReportText text)
    {
        List<ReportColumn> columns =
        [
            new(text.Of("reports.port.column.date"), ReportCellKind.Date),
            new(text.Of("reports.port.column.register"), ReportCellKind.Text),
            new(text.Of("reports.port.column.cash-in"), ReportCellKind.Money),
            new(text.Of("reports.port.column.cash-out"), ReportCellKind.Money),
            new(text.Of("reports.port.column.movements"), ReportCellKind.Count),
        ];

        List<ReportRow> rows = [];
        foreach (CashDayRow day in report.Rows)
        {
            rows.Add(new ReportRow([
                // The whole business day rather than a time of day.
                ReportCell.OfDay(text.Formatter.BusinessDate(day.BusinessDay), day.BusinessDay),
                // The register is where the money was counted.
                ReportCell.Of(registers.Find(day.RegisterUid)?.Name ?? string.Empty),
                Amount(day.In, text),
                Amount(day.Out, text),
                ReportCell.Of(text.Formatter.Count(day.Movements), day.Movements),
            ]));
        }

        return ReportSheets.Of(
            definition,
            report.Range,
            columns,
            rows,
            text,
            Truncation(report.Truncated, text));
    }

    /// <summary>
    /// Lays the cheque register out: one row per cheque taken against a sale.
    /// </summary>
    private static ReportSheet Cheques(
        ReportDefinition definition,
        ChequeRegister report,
        ReportText text)
    {
        List<ReportColumn> columns =
        [
            new(text.Of("reports.port.column.date"), ReportCellKind.Date),
            new(text.Of("reports.port.column.sale"), ReportCellKind.Text),
            new(text.Of("reports.port.column.cheque"), ReportCellKind.Text),
            new(text.Of("reports.port.column.bank"), ReportCellKind.Text),
            new(text.Of("reports.port.column.cheque-date"), ReportCellKind.Text),
            new(text.Of("reports.port.column.method"), ReportCellKind.Text),
            new(text.Of("reports.port.column.amount"), ReportCellKind.Money),
        ];

        List<ReportRow> rows = [];
        foreach (ChequeRow cheque in report.Rows)
        {
            rows.Add(new ReportRow([
                ReportCell.OfDay(text.Formatter.BusinessDate(cheque.BusinessDay), cheque.BusinessDay),
                ReportCell.Of(cheque.SaleNumber),
                ReportCell.Of(cheque.ChequeNumber),
                ReportCell.Of(cheque.BankName),
                ReportCell.Of(cheque.ChequeDate),
                ReportCell.Of(cheque.MethodName),
                Amount(cheque.Amount, text),
            ]));
        }

        List<string> notices = Truncation(report.Truncated, text);
        // When the register does not cover outgoing cheques, the notice says so; no outgoing
        // cheques in it is not the same as none issued.
        if (!report.CoversOutgoing)
        {
            // State the absence: a register that quietly omitted outgoing cheques
            // would read as a register with none, which is not the same answer.
            notices.Add(text.Of("reports.port.notice.cheques-outgoing-absent"));
        }

        return ReportSheets.Of(definition, report.Range, columns, rows, text, notices);
    }

    /// <summary>
    /// Reads one account's statement and lays it out — the account's own rows when a subject
    /// account was chosen, a prompt to choose one when it was not, the refusal when the reader may
    /// not see it.
    /// </summary>
    /// <remarks>
    /// A money account reads its columns as money in and out; any other reads them as debit and
    /// credit.
    /// </remarks>
    private async Task<ReportRun> AccountStatementAsync(
        ReportDefinition definition,
        ReportRunRequest request,
        UserActor actor,
        ReportText text,
        CancellationToken cancellationToken)
    {
        // The account statement builds its own request from the subject, and it carries no
        // comparison period.
        FinancialReportRequest query = new(
            request.Filter,
            RowLimit: request.RowLimit,
            AccountCode: AccountCodeOf(request.Subject));

        GuardedOutcome<AccountStatementReport> outcome =
            await accountStatement.InvokeAsync(actor, query, cancellationToken).ConfigureAwait(false);

        // Both a refused gate and an executed call with no result end as a refusal under the
        // gate's permission.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } result)
        {
            // An insufficient outcome carries no report at all, so the gate decides this sheet.
            return ReportRun.Refused(outcome.Permission);
        }

        // The refused check comes before the columns are built, so a refusal never reveals whether
        // the account reads as money or as debit and credit.
        if (result.Verdict == FinancialReportVerdict.StatementRefused)
        {
            return ReportRun.Refused(result.Required);
        }

        string debits = result.IsMoney ? "reports.financial.column.money-in" : "reports.port.column.debit";
        string credits = result.IsMoney ? "reports.financial.column.money-out" : "reports.port.column.credit";
        List<ReportColumn> columns =
        [
            new(text.Of("reports.port.column.date"), ReportCellKind.Date),
            new(text.Of("reports.financial.column.what"), ReportCellKind.Text),
            new(text.Of("reports.financial.column.number"), ReportCellKind.Text),
            new(text.Of(debits), ReportCellKind.Money),
            new(text.Of(credits), ReportCellKind.Money),
            new(text.Of("reports.port.column.balance"), ReportCellKind.Money),
        ];

        // With no account chosen the sheet keeps its columns but has no rows, and covers the range
        // the caller asked for because the statement has none of its own.
        if (result.Verdict == FinancialReportVerdict.SubjectNotChosen)
        {
            return ReportRun.Of(ReportSheets.Of(
                definition,
                request.Filter.Range,
                columns,
                [],
                text,
                [text.Of("reports.port.notice.choose-account")]));
        }

        List<ReportRow> rows =
        [
            new([
                ReportCell.Of(text.Formatter.BusinessDate(result.Range.From), DateTimeOffset.MinValue),
                ReportCell.Of(text.Of("reports.port.column.opening")),
                ReportCell.Empty,
                ReportCell.Empty,
                ReportCell.Empty,
                Amount(result.Opening, text),
            ]),
        ];

        // The running number is the tiebreak inside a business day, so movements on one day keep
        // the order the statement gave them in.
        int number = 0;
        foreach (AccountStatementRow row in result.Movements)
        {
            rows.Add(new ReportRow([
                ReportCell.OfDay(text.Formatter.BusinessDate(row.BusinessDay), row.BusinessDay, ++number),
                ReportCell.Of(text.Of(ReportSourceTypes.KeyOf(row.SourceType))),
                ReportCell.Of(result.Numbers.GetValueOrDefault(row.SourceUid, string.Empty)),
                row.Debit.IsZero ? ReportCell.Empty : Amount(row.Debit, text),
                row.Credit.IsZero ? ReportCell.Empty : Amount(row.Credit, text),
                Amount(row.Balance, text),
            ]) with
            {
                // The movement drills to the document it was posted for, where there is one.
                Drill = DocumentDrill(row.SourceType, row.SourceUid),
            });
        }

        // The closing row sums debits and credits over the whole period, unlike the movement rows
        // that carry one movement each.
        ReportRow closing = new([
            ReportCell.Of(text.Formatter.BusinessDate(result.Range.To)),
            ReportCell.Of(text.Of("reports.port.column.closing")),
            ReportCell.Empty,
            Amount(result.Debits, text),
            Amount(result.Credits, text),
            Amount(result.Closing, text),
        ]);

        List<ReportTile> tiles =
        [
            MoneyTile("reports.financial.tile.at-start", result.Opening, null, upIsGood: true, caption: null, text),
            MoneyTile(
                result.IsMoney ? "reports.financial.tile.money-in" : "reports.port.column.debit",
                result.Debits,
                null,
                upIsGood: true,
                caption: null,
                text),
            MoneyTile(
                result.IsMoney ? "reports.financial.tile.money-out" : "reports.port.column.credit",
                result.Credits,
                null,
                upIsGood: false,
                caption: null,
                text),
            MoneyTile("reports.financial.tile.now", result.Closing, null, upIsGood: true, caption: null, text),
        ];

        return ReportRun.Of(ReportSheets.Of(
            definition,
            result.Range,
            columns,
            rows,
            text,
            Truncation(result.Truncated, text)) with
        {
            Totals = closing,
            Tiles = tiles,
        });
    }

    /// <summary>
    /// Names the document a movement was posted for, or <see langword="null"/> when the movement
    /// has no screen of its own to land on.
    /// </summary>
    private static ReportRowDrill? DocumentDrill(int sourceType, Guid document)
    {
        // Only these source types have a screen to land on; any other type yields no drill, and so
        // does an empty document id, because a drill to the empty id would open nothing.
        ReportTarget target = sourceType switch
        {
            1 or 2 => ReportTarget.SalesHistory,
            13 => ReportTarget.PurchaseBill,
            14 => ReportTarget.PurchaseReturn,
            16 => ReportTarget.SupplierPayment,
            17 => ReportTarget.Expenses,
            _ => ReportTarget.None,
        };

        return target == ReportTarget.None || document == Guid.Empty
            ? null
            : new ReportRowDrill(target, document.ToString("D", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Reads the subject the caller chose as an account code — a subject that is not one reads as
    /// zero.
    /// </summary>
    private static int AccountCodeOf(string subject)
        => int.TryParse(subject, NumberStyles.None, CultureInfo.InvariantCulture, out int code)
            ? code
            : 0;

    /// <summary>
    /// States the three columns a ledger line carries — its code, its account and its amount.
    /// </summary>
    private static List<ReportColumn> Ledger(ReportText text) =>
    [
        new(text.Of("reports.port.column.code"), ReportCellKind.Text),
        new(text.Of("reports.port.column.account"), ReportCellKind.Text),
        new(text.Of("reports.port.column.amount"), ReportCellKind.Money),
    ];

    /// <summary>
    /// Lays one statement line out — its code and its amount — leaving the code cell empty on a
    /// subtotal.
    /// </summary>
    private static ReportRow Line(StatementLine line, ReportText text) => new([
        line.IsSubtotal ? ReportCell.Empty : ReportCell.Of(text.Formatter.Count(line.AccountCode), line.AccountCode),
        ReportCell.Of(text.Of(line.LabelKey)),
        Amount(line.Amount, text),
    ]);

    /// <summary>
    /// Appends one section's lines, each line carrying its section's name in its first column.
    /// </summary>
    private static void Section(
        List<ReportRow> rows,
        string sectionKey,
        IReadOnlyList<StatementLine> lines,
        ReportText text)
    {
        foreach (StatementLine line in lines ?? [])
        {
            ReportRow value = Line(line, text);
            // The section name is put before the line's own cells, so every row across the
            // sections has the same columns as the header.
            rows.Add(new ReportRow(new[] { ReportCell.Of(text.Of(sectionKey)) }.Concat(value.Values).ToList()));
        }
    }

    /// <summary>
    /// Lays an opening or closing frame out under the same shape its lines use.
    /// </summary>
    private static ReportRow Frame(string label, Money amount, ReportText text) =>
        new([ReportCell.Empty, ReportCell.Empty, ReportCell.Of(text.Of(label)), Amount(amount, text)]);

    /// <summary>
    /// States the notice a truncated sheet carries, or none when the sheet is whole.
    /// </summary>
    private static List<string> Truncation(bool truncated, ReportText text) =>
        truncated ? [text.Of("reports.port.notice.truncated")] : [];

    private static ReportCell Amount(Money amount, ReportText text) =>
        ReportCell.Of(text.Formatter.Amount(amount), amount);

    /// <summary>
    /// States whether a statement line is the net profit subtotal, by its label key.
    /// </summary>
    private static bool IsNetProfit(StatementLine line) =>
        line.IsSubtotal && line.LabelKey == NetProfitKey;

    /// <summary>
    /// Each report id maps to one of these values through Selector, and each value has one arm in
    /// RunAsync.
    /// </summary>
    private enum FinancialProjection
    {
        ProfitAndLoss = 1,
        BalanceSheet = 2,
        CashFlow = 3,
        TrialBalance = 4,
        ExpenseSummary = 5,
        ExpenseDetail = 6,
        AccountStatement = 7,
        MoneyPosition = 8,
        MoneyOwed = 9,
        Payables = 10,
        Cash = 11,
        Cheques = 12,
    }
}

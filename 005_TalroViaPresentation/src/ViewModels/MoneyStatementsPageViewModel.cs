/*
 * Backs the money statements page, which shows one of four views of the books: profit, sales
 * against expenses, cash in and out, or owned against owed. A change of period chip or picker
 * range starts LoadAsync, which asks the matching statement service and keeps the result in one
 * field per statement kind. BuildCards then turns whatever is held for the current key into cards,
 * tiles and the big figure. The trial balance replaces the statements while trialMode is set, and
 * the drill panel lists the postings of one account line over the picker's range. Loads stamp
 * themselves with loadVersion so that only the newest one writes state.
 */
using TalroVia.Application.Finance;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The Money statements page: what the business made (profit, and what was sold against what was spent), where the
/// money went (cash in and out), and what it owns against what it owes — over the period chosen — with the trial
/// balance behind them and each account line opening the postings that make it up.
/// </summary>
[EditionFeature(Feature.MoneyStatements)]
public sealed class MoneyStatementsPageViewModel : LocalisedViewModel
{
    /// <summary>
    /// Chip keys; Key, the load switch and the card switch all branch on these same strings, so a
    /// new view needs all three changed together.
    /// </summary>
    private const string KeyProfit = "profit";
    private const string KeySalesExpenses = "sales_expenses";
    private const string KeyCash = "cash";
    private const string KeyOwn = "own";

    /// <summary>
    /// Bundles the localiser, formatter, clock, actor source and statement services; everything the
    /// page reads goes through it.
    /// </summary>
    private readonly MoneyStatementsServices services;
    private ChipOption? selected;
    /// <summary>
    /// Each statement kind keeps its own last result, so switching chips back shows the earlier
    /// read until the new load finishes or fails.
    /// </summary>
    private ProfitAndLoss? profit;
    private CashFlow? cash;
    private BalanceSheet? position;
    private TrialBalance? trial;
    /// <summary>
    /// True only after a trial balance read succeeded; while it is set, BuildCards draws the trial
    /// balance and skips the statements.
    /// </summary>
    private bool trialMode;
    private string refusal = string.Empty;
    /// <summary>
    /// Bumped at the start of each LoadAsync; a load whose stamp no longer matches after its await
    /// drops its result, so a slow earlier read cannot overwrite a newer one.
    /// </summary>
    private int loadVersion;
    /// <summary>
    /// The account line whose postings are open, or null; OpenLineAsync also compares it by
    /// reference to tell whether its result is still wanted.
    /// </summary>
    private MoneyStatementRow? drilled;
    private bool drillAscending;
    private IReadOnlyList<MoneyStatementDrillRow> drillRows = [];
    /// <summary>
    /// Customer, supplier and stock figures shown beside the balance sheet; None whenever the sheet
    /// is for a past date.
    /// </summary>
    private StatementTieReadings readings = StatementTieReadings.None;

    public MoneyStatementsPageViewModel(MoneyStatementsServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        // The picker offers five presets and starts on this month; its Selection.Range is the
        // range every statement, drill and trial request is sent with.
        Picker = new DurationPickerViewModel(services.Localiser, services.Formatter, services.Today, services.FirstDayOfWeek, null,
            [ReportPreset.ThisMonth, ReportPreset.PreviousMonth, ReportPreset.ThisQuarter, ReportPreset.ThisYear, ReportPreset.LastYear],
            ReportPreset.ThisMonth, null, null, null);
        // The page reloads whichever view is on show: the trial balance while in trial mode,
        // otherwise the current statement. The task is discarded, so the handler returns at once.
        Picker.Applied += (_, _) => _ = trialMode ? OpenTrialBalanceAsync() : LoadAsync();
        // Resolve must run before the next line, because Periods is empty until it builds the chip
        // list.
        Resolve();
        selected = Periods[0];
    }

    private ILocaliser Localiser => services.Localiser;

    /// <summary>The statements on offer.</summary>
    public IReadOnlyList<ChipOption> Periods { get; private set; } = [];

    /// <summary>The statement on show; choosing another reads it.</summary>
    public ChipOption? SelectedPeriod
    {
        get => selected;
        set
        {
            // A null choice or the chip already on show does nothing, so rebinding the same chip
            // does not start a second load.
            if (value is null || value.Key == selected?.Key) return;
            // The stored chip is taken from Periods where one has the same key, so the selection
            // stays an item of the bound list.
            selected = Periods.FirstOrDefault(chip => chip.Key == value.Key) ?? value;
            // The open drill belongs to a line of the old statement, so it is closed before the
            // new one loads.
            CloseDrill();
            _ = LoadAsync();
        }
    }

    public string StatementsAutomationName { get; private set; } = string.Empty;

    /// <summary>The period the statements cover.</summary>
    public DurationPickerViewModel Picker { get; }

    /// <summary>
    /// With nothing selected, the page behaves as the profit view.
    /// </summary>
    private string Key => selected?.Key ?? KeyProfit;

    /// <summary>
    /// The cash view is laid out with the profit and loss cards, so it counts here alongside the
    /// two profit keys.
    /// </summary>
    public bool IsProfitLoss => !trialMode && Key is KeyProfit or KeySalesExpenses or KeyCash;
    public bool IsPositionReport => !trialMode && Key == KeyOwn;
    public bool IsAllTime => false;
    public object? LineRowsAvailable => null;
    public bool ShowPeriodChips => !trialMode;
    /// <summary>
    /// Hides the profit numbers whenever the last read left a refusal message.
    /// </summary>
    public bool PLNumbersVisible => IsProfitLoss && refusal.Length == 0;

    public MoneyStatementCard? ProfitCard { get; private set; }
    public MoneyStatementCard? PositionCard { get; private set; }
    public bool ShowPositionCard => PositionCard is not null;
    /// <summary>
    /// The profit card spans both columns when it stands alone and one column when a second card
    /// sits beside it.
    /// </summary>
    public int ProfitSpanColumns => ShowPositionCard ? 1 : 2;

    public IReadOnlyList<MoneyStatementTile> SummaryCards { get; private set; } = [];
    /// <summary>
    /// Summary tiles are hidden in trial mode even though the last statement's tiles are cleared
    /// only by BuildCards.
    /// </summary>
    public bool ShowSummaryCards => SummaryCards.Count > 0 && !trialMode;

    public string BigFigure { get; private set; } = string.Empty;
    public string BigFigureCaption { get; private set; } = string.Empty;
    public bool BigFigureIsLoss { get; private set; }
    public bool ShowBigFigure => BigFigure.Length > 0 && !trialMode;

    public string BalanceAsOf { get; private set; } = string.Empty;
    public IReadOnlyList<MoneyStatementCard> PositionBars { get; private set; } = [];
    public IReadOnlyList<MoneyStatementTie> PositionTies { get; private set; } = [];
    public bool HasPositionTies => PositionTies.Count > 0 && IsPositionReport;

    /// <summary>Why the statements could not be read, or empty.</summary>
    public string Refusal => refusal;
    public string EmptySectionText { get; private set; } = string.Empty;

    // ---- Trial balance ----

    public bool IsDemoMode => trialMode;
    public bool ShowDemoStrip => trialMode;
    public bool DemoModeLinkVisible => !trialMode;
    public string DemoModeLinkLabel { get; private set; } = string.Empty;
    public string DemoBackChipLabel { get; private set; } = string.Empty;
    public string DemoPeriodLabel { get; private set; } = string.Empty;
    public string DemoStatusLabel { get; private set; } = string.Empty;
    public string DemoStatusTitle { get; private set; } = string.Empty;
    public string DemoStatusDetail { get; private set; } = string.Empty;
    public bool HasDemoStatus => trialMode && DemoStatusTitle.Length > 0;
    public string DemoModeLinkMessage => string.Empty;
    public bool DemoModeLinkMessageVisible => false;
    public IReadOnlyList<MoneyStatementCard> DemoSummaryCards { get; private set; } = [];

    // ---- Drill ----

    public bool IsDrillOpen => drilled is not null;
    public bool IsDrillVisible => IsDrillOpen;
    public string DrillTitle => drilled?.Label ?? string.Empty;
    public string DetailTitle => DrillTitle;
    public string DetailSubtitle => drilled is null ? string.Empty : Picker.Dates;
    public string DrillCaption => string.Empty;
    public bool HasDrillCaption => false;
    public string CloseDetailLabel { get; private set; } = string.Empty;
    public bool DetailHasHeader => drillRows.Count > 0;
    public string DrillDateHeader { get; private set; } = string.Empty;
    public string DrillMemoHeader { get; private set; } = string.Empty;
    public string DrillAmountHeader { get; private set; } = string.Empty;
    public bool DrillOrderAscending => drillAscending;
    public bool DrillOrderDescending => !drillAscending;
    /// <summary>
    /// Sorted afresh on each read from the unsorted drillRows, so toggling the order needs no
    /// re-query. OrderBy is stable, so postings on the same day keep the service's order.
    /// </summary>
    public IReadOnlyList<MoneyStatementDrillRow> DrillRows => drillAscending
        ? [.. drillRows.OrderBy(row => row.SortAt)]
        : [.. drillRows.OrderByDescending(row => row.SortAt)];
    public bool IsDrillEmpty => IsDrillOpen && drillRows.Count == 0;
    public string DrillEmptyText { get; private set; } = string.Empty;

    /// <summary>Reads the statement on show for the chosen period.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Captures this load's stamp; each branch checks it again after its awaits.
        int mine = ++loadVersion;
        var actor = services.Actor();
        // The request is built from the range selected now; a range change during the await starts
        // its own load with a newer stamp.
        var request = new StatementRequest(Picker.Selection.Range);
        try
        {
            switch (Key)
            {
                case KeyCash:
                    var flow = await services.Statements.CashFlow.InvokeAsync(actor, request, cancellationToken).ConfigureAwait(true);
                    if (mine != loadVersion) return;
                    cash = Read(flow.Verdict, flow.Result.Statement);
                    break;
                case KeyOwn:
                    var sheet = await services.Statements.BalanceSheet.InvokeAsync(actor, request, cancellationToken).ConfigureAwait(true);
                    // Both reads finish before the stamp is checked, so a superseded load throws
                    // away both the sheet and the ties.
                    var ties = await services.ReadTies(actor, cancellationToken).ConfigureAwait(true);
                    if (mine != loadVersion) return;
                    position = Read(sheet.Verdict, sheet.Result.Statement);
                    // The readings are taken now, so they stand beside a sheet as on today only.
                    readings = position?.AsAt < services.Today() ? StatementTieReadings.None : ties;
                    // Without a books-check reader the ties list is empty, and HasPositionTies
                    // stays false.
                    PositionTies = services.ReadBooksCheck?.Invoke() ?? [];
                    break;
                default:
                    var made = await services.Statements.ProfitAndLoss.InvokeAsync(actor, request, cancellationToken).ConfigureAwait(true);
                    if (mine != loadVersion) return;
                    profit = Read(made.Verdict, made.Result.Statement);
                    break;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // A failure in a superseded load is ignored, so it cannot put a message over a newer
            // result.
            if (mine != loadVersion) return;
            refusal = Localiser.Text(MoneyStatementsStringKeys.Unavailable);
        }
        // Also reached when a branch read a refusal; Read has already cleared the statement and
        // set the message.
        Render();
    }

    /// <summary>Opens the postings behind an account line of the statement on show.</summary>
    public async Task OpenLineAsync(MoneyStatementRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Lines that cannot be drilled, such as totals, open nothing.
        if (!row.CanDrill) return;
        // The panel opens at once with no rows, and the postings fill in when the service answers.
        drilled = row;
        drillRows = [];
        RefreshKeys();
        var outcome = await services.Statements.DrillThrough.InvokeAsync(services.Actor(),
            new DrillThroughRequest(row.AccountCode, Picker.Selection.Range), CancellationToken.None).ConfigureAwait(true);
        // Another line was opened, or the panel closed, while this read was waiting, so this
        // result is dropped.
        if (!ReferenceEquals(drilled, row)) return;
        // Each posting's amount is debit minus credit in scaled units, so debit 500 and credit 0
        // shows 500, and credit 200 shows −200. A refused read leaves the list empty, and
        // IsDrillEmpty then shows the empty text.
        drillRows = outcome.Verdict == GuardVerdict.Executed
            ? [.. outcome.Result.Postings.Select(posting => new MoneyStatementDrillRow(
                services.Formatter.BusinessDate(posting.BusinessDay),
                row.Label,
                services.Formatter.Amount(Money.FromScaledUnits(posting.Debit - posting.Credit, services.Currency)),
                new DateTimeOffset(posting.BusinessDay.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero)))]
            : [];
        RefreshKeys();
    }

    /// <summary>Shows the trial balance for the chosen period in place of the statements.</summary>
    public async Task OpenTrialBalanceAsync()
    {
        // The drill belongs to the statements view, which the trial balance replaces.
        CloseDrill();
        var outcome = await services.Statements.TrialBalance.InvokeAsync(services.Actor(),
            new StatementRequest(Picker.Selection.Range), CancellationToken.None).ConfigureAwait(true);
        // A refusal keeps the page on the statements and shows the refused text in place of the
        // numbers.
        trial = outcome.Verdict == GuardVerdict.Executed ? outcome.Result : null;
        refusal = trial is null ? Localiser.Text(MoneyStatementsStringKeys.Refused) : string.Empty;
        trialMode = trial is not null;
        Render();
    }

    /// <summary>Goes back from the trial balance to the statements.</summary>
    public Task CloseTrialBalanceAsync()
    {
        // Render runs before the reload so the statements reappear at once with their last data.
        // LoadAsync then reads them for the picker's current range, which may have changed while
        // only the trial balance was reloading.
        trialMode = false;
        Render();
        return LoadAsync();
    }

    /// <summary>Closes the postings panel.</summary>
    public void CloseDrill()
    {
        // Nothing to close means no reset and no property notifications.
        if (drilled is null) return;
        drilled = null;
        drillRows = [];
        RefreshKeys();
    }

    /// <summary>Turns the postings between oldest first and newest first.</summary>
    public void ToggleDrillOrder()
    {
        drillAscending = !drillAscending;
        // These three are computed from drillAscending, so each is notified for the view to read
        // again.
        Notify(nameof(DrillOrderAscending));
        Notify(nameof(DrillOrderDescending));
        Notify(nameof(DrillRows));
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        // Rebuilt whenever Resolve runs, so the chip captions follow the localiser's current
        // language.
        Periods =
        [
            new ChipOption(KeyProfit, Localiser.Text(MoneyStatementsStringKeys.TabProfit)),
            new ChipOption(KeySalesExpenses, Localiser.Text(MoneyStatementsStringKeys.TabSalesExpenses)),
            new ChipOption(KeyCash, Localiser.Text(MoneyStatementsStringKeys.TabCash)),
            new ChipOption(KeyOwn, Localiser.Text(MoneyStatementsStringKeys.TabOwn)),
        ];
        // Re-points the selection to the new chip with the same key, so the selected item is one
        // the rebuilt list contains. In the constructor, selected is still null and this is
        // skipped.
        if (selected is not null) selected = Periods.First(chip => chip.Key == selected.Key);
        StatementsAutomationName = Localiser.Text(MoneyStatementsStringKeys.TabsName);
        DemoModeLinkLabel = Localiser.Text(MoneyStatementsStringKeys.TrialLink);
        DemoBackChipLabel = Localiser.Text(MoneyStatementsStringKeys.TrialBack);
        DemoStatusLabel = Localiser.Text(MoneyStatementsStringKeys.TrialBadge);
        EmptySectionText = Localiser.Text(MoneyStatementsStringKeys.NothingToShow);
        DrillEmptyText = Localiser.Text(MoneyStatementsStringKeys.NothingToShow);
        CloseDetailLabel = Localiser.Text(MoneyStatementsStringKeys.TrialBack);
        DrillDateHeader = Localiser.Text(MoneyStatementsStringKeys.ColOn);
        DrillMemoHeader = Localiser.Text(MoneyStatementsStringKeys.ColAccount);
        DrillAmountHeader = Localiser.Text(MoneyStatementsStringKeys.ColChange);
        // Cards carry localised captions, so they are rebuilt along with the words.
        BuildCards();
    }

    /// <summary>A statement from an admitted read; a refused one leaves nothing and says why.</summary>
    private T? Read<T>(GuardVerdict verdict, T statement) where T : class
    {
        // A licence lock gets the back-office locked message, and any other refusal gets the
        // general refused text. Success clears the message.
        refusal = verdict == GuardVerdict.Executed ? string.Empty : Localiser.Text(verdict == GuardVerdict.LicenceLocked
            ? AccessStringKeys.LockedBackOffice : MoneyStatementsStringKeys.Refused);
        // A refused read returns null, which leaves the matching case in BuildCards unmatched, so
        // its cards stay empty.
        return verdict == GuardVerdict.Executed ? statement : null;
    }

    private void Render()
    {
        BuildCards();
        // RefreshKeys comes after BuildCards so bound properties are read only once the new cards
        // are in place.
        RefreshKeys();
    }

    private void BuildCards()
    {
        var formatter = services.Formatter;
        // Every output is cleared first. A view with no statement held, or a refused one, then
        // shows nothing instead of the previous view's cards.
        ProfitCard = null;
        PositionCard = null;
        SummaryCards = [];
        PositionBars = [];
        BigFigure = BigFigureCaption = BalanceAsOf = string.Empty;
        BigFigureIsLoss = false;
        DemoSummaryCards = [];
        DemoPeriodLabel = DemoStatusTitle = DemoStatusDetail = string.Empty;
        string period = Localiser.Text(MoneyStatementsStringKeys.Period) + " " + Picker.Dates;

        if (trialMode && trial is { } balance)
        {
            DemoPeriodLabel = Localiser.Text(MoneyStatementsStringKeys.AsAt) + " " + formatter.BusinessDate(balance.AsAt);
            // Debit balances go in the first column and credit balances, negated, in the second.
            // For example, −120.00 shows as 120.00 under credit, and a zero balance shows in
            // neither.
            var rows = balance.Lines.Select(line => new MoneyStatementRow(Label(line.LabelKey),
                string.Empty,
                line.Amount.ScaledUnits > 0 ? formatter.AmountPlain(line.Amount) : string.Empty,
                line.Amount.ScaledUnits < 0 ? formatter.AmountPlain(-line.Amount) : string.Empty,
                string.Empty, MoneyStatementRowKind.Line, line.AccountCode) { Columns = 2 }).ToList();
            // The totals row shows the balance's own debit and credit totals rather than sums of
            // the shown rows.
            rows.Add(new MoneyStatementRow(Localiser.Text(MoneyStatementsStringKeys.TrialTotals), string.Empty,
                formatter.AmountPlain(balance.TotalDebits), formatter.AmountPlain(balance.TotalCredits), string.Empty,
                MoneyStatementRowKind.Total) { Columns = 2 });
            DemoSummaryCards = [new MoneyStatementCard(Localiser.Text(MoneyStatementsStringKeys.TrialTitle), DemoPeriodLabel, rows,
                Localiser.Text(MoneyStatementsStringKeys.ColAccount), Localiser.Text(MoneyStatementsStringKeys.ColDebit),
                Localiser.Text(MoneyStatementsStringKeys.ColCredit))];
            DemoStatusTitle = Localiser.Text(balance.Balances ? MoneyStatementsStringKeys.TrialEqual : MoneyStatementsStringKeys.TrialDiffer);
            // The extra explanation appears only when some accounts are not fully classified.
            DemoStatusDetail = balance.FullyClassified ? string.Empty : Localiser.Text(MoneyStatementsStringKeys.TrialExplain);
            // Returns before the statement switch, so no statement cards are built in trial mode.
            return;
        }

        switch (Key)
        {
            // Each case also requires its statement to be held. A key whose statement is null
            // matches nothing and leaves everything cleared.
            case KeyCash when cash is { } flow:
                // Sections are concatenated in the order operating, investing, financing, between
                // an opening row placed first and a closing row placed last.
                var lines = flow.Operating.Concat(flow.Investing).Concat(flow.Financing).Select(RowOf).ToList();
                lines.Insert(0, new MoneyStatementRow(Localiser.Text(MoneyStatementsStringKeys.CfOpening), string.Empty,
                    formatter.AmountPlain(flow.OpeningCash), string.Empty, string.Empty, MoneyStatementRowKind.Subtotal));
                lines.Add(new MoneyStatementRow(Localiser.Text(MoneyStatementsStringKeys.TileEnd), string.Empty,
                    formatter.AmountPlain(flow.ClosingCash), string.Empty, string.Empty, MoneyStatementRowKind.Total));
                ProfitCard = new MoneyStatementCard(Localiser.Text(MoneyStatementsStringKeys.CameTitle), period, lines);
                SummaryCards =
                [
                    new MoneyStatementTile(Localiser.Text(MoneyStatementsStringKeys.TileStart), formatter.Amount(flow.OpeningCash), StatTone.Neutral),
                    new MoneyStatementTile(Localiser.Text(MoneyStatementsStringKeys.TileIn), formatter.Amount(flow.NetMovement), flow.NetMovement.IsNegative ? StatTone.Warn : StatTone.Neutral),
                    new MoneyStatementTile(Localiser.Text(MoneyStatementsStringKeys.TileEnd), formatter.Amount(flow.ClosingCash), StatTone.Neutral),
                ];
                break;
            case KeyOwn when position is { } sheet:
                BalanceAsOf = Localiser.Text(MoneyStatementsStringKeys.AsAt) + " " + formatter.BusinessDate(sheet.AsAt);
                var owned = sheet.Assets.Select(RowOf).Append(new MoneyStatementRow(Localiser.Text(MoneyStatementsStringKeys.OwnTitle),
                    string.Empty, formatter.AmountPlain(sheet.TotalAssets), string.Empty, string.Empty, MoneyStatementRowKind.Total)).ToList();
                // Liabilities are listed before equity, and the total is their sum, so it can be
                // read against total assets on the other card.
                var owed = sheet.Liabilities.Concat(sheet.Equity).Select(RowOf).Append(new MoneyStatementRow(Localiser.Text(MoneyStatementsStringKeys.OweTitle),
                    string.Empty, formatter.AmountPlain(sheet.TotalLiabilities + sheet.TotalEquity), string.Empty, string.Empty, MoneyStatementRowKind.Total)).ToList();
                ProfitCard = new MoneyStatementCard(Localiser.Text(MoneyStatementsStringKeys.OwnTitle), BalanceAsOf, owned);
                PositionCard = new MoneyStatementCard(Localiser.Text(MoneyStatementsStringKeys.OweTitle), BalanceAsOf, owed,
                    Note: sheet.Balances ? string.Empty : Localiser.Text(MoneyStatementsStringKeys.WarnImbalance));
                PositionBars = [ProfitCard, PositionCard];
                // What the customer and supplier books and the shelves say, beside the ledger's own lines.
                var tiles = new List<MoneyStatementTile>();
                // A tile appears only for each reading that has a value, so None produces no tiles
                // at all.
                if (readings.OwedToYou is { } owedToYou) tiles.Add(new(Localiser.Text(MoneyStatementsStringKeys.OwnReceivable), formatter.Amount(owedToYou), StatTone.Neutral));
                if (readings.OwedByYou is { } owedByYou) tiles.Add(new(Localiser.Text(MoneyStatementsStringKeys.OweSuppliers), formatter.Amount(owedByYou), StatTone.Neutral));
                if (readings.StockOnHand is { } stock) tiles.Add(new(Localiser.Text(MoneyStatementsStringKeys.OwnStock), formatter.Amount(stock), StatTone.Neutral));
                SummaryCards = tiles;
                break;
            case KeyProfit or KeySalesExpenses when profit is { } made:
                var rows = made.Lines.Select(RowOf).ToList();
                // The profit total row and the big figure appear only when the statement gives a
                // net profit. A negative net turns the figure into a loss with the loss caption.
                if (made.NetProfit is { } net)
                {
                    rows.Add(new MoneyStatementRow(Localiser.Text(MoneyStatementsStringKeys.LineProfit), string.Empty,
                        formatter.AmountPlain(net), string.Empty, string.Empty, MoneyStatementRowKind.Total));
                    BigFigure = formatter.Amount(net);
                    BigFigureIsLoss = net.IsNegative;
                    BigFigureCaption = Localiser.Text(net.IsNegative ? MoneyStatementsStringKeys.SumLoss : MoneyStatementsStringKeys.SumProfit);
                }
                SummaryCards = Key == KeyProfit
                    ?
                    [
                        new MoneyStatementTile(Localiser.Text(MoneyStatementsStringKeys.SoldTitle), formatter.Amount(made.NetRevenue + made.OtherIncome), StatTone.Neutral),
                        new MoneyStatementTile(Localiser.Text(MoneyStatementsStringKeys.SpentTitle),
                            formatter.Amount(made.OperatingExpenses + (made.CostOfGoodsSold ?? Money.Zero(made.NetRevenue.Currency))), StatTone.Neutral),
                    ]
                    : [];
                if (Key == KeyProfit)
                {
                    ProfitCard = new MoneyStatementCard(Localiser.Text(MoneyStatementsStringKeys.TabProfit), period, rows);
                    break;
                }
                // Sales and expenses: what was sold (the revenue sections) beside what was spent (the rest).
                bool IsSold(StatementLine line) => ChartOfAccounts.Find(line.AccountCode)?.Section is
                    StatementSection.SalesRevenue or StatementSection.SalesReturns or StatementSection.DiscountsGiven or StatementSection.OtherIncome;
                // Subtotal lines are left out of both cards, so no amount appears twice within a
                // card.
                var sold = made.Lines.Where(line => !line.IsSubtotal && IsSold(line)).Select(RowOf).Append(new MoneyStatementRow(
                    Localiser.Text(MoneyStatementsStringKeys.SoldTitle), string.Empty, formatter.AmountPlain(made.NetRevenue + made.OtherIncome),
                    string.Empty, string.Empty, MoneyStatementRowKind.Total)).ToList();
                // Lines with account code 0 are also kept off the spent card.
                var spentLines = made.Lines.Where(line => !line.IsSubtotal && line.AccountCode != 0 && !IsSold(line)).ToList();
                // The spent total is summed from the lines shown, starting at zero in the
                // revenue's currency, so the card's total row and the tile agree with the rows
                // above them.
                var spentTotal = spentLines.Aggregate(Money.Zero(made.NetRevenue.Currency), (sum, line) => sum + line.Amount);
                var spent = spentLines.Select(RowOf).Append(new MoneyStatementRow(Localiser.Text(MoneyStatementsStringKeys.SpentTitle),
                    string.Empty, formatter.AmountPlain(spentTotal), string.Empty, string.Empty, MoneyStatementRowKind.Total)).ToList();
                ProfitCard = new MoneyStatementCard(Localiser.Text(MoneyStatementsStringKeys.SoldTitle), period, sold);
                PositionCard = new MoneyStatementCard(Localiser.Text(MoneyStatementsStringKeys.SpentTitle), period, spent);
                SummaryCards =
                [
                    new MoneyStatementTile(Localiser.Text(MoneyStatementsStringKeys.SoldTitle), formatter.Amount(made.NetRevenue + made.OtherIncome), StatTone.Neutral),
                    new MoneyStatementTile(Localiser.Text(MoneyStatementsStringKeys.SpentTitle), formatter.Amount(spentTotal), StatTone.Neutral),
                ];
                break;
        }
    }

    /// <summary>One statement line as a card row: its account's words, its amount, a subtotal drawn as one.</summary>
    private MoneyStatementRow RowOf(StatementLine line) => new(Label(line.LabelKey), string.Empty,
        services.Formatter.AmountPlain(line.Amount), string.Empty, string.Empty,
        line.IsSubtotal ? MoneyStatementRowKind.Subtotal : MoneyStatementRowKind.Line, line.AccountCode);

    /// <summary>A line's words by its key; a cash line's key is the catalog's finance.cashflow.source. prefix and the
    /// ledger source type of the documents the money moved on, so each kind reads in its own words.</summary>
    private string Label(string key) => key.Length == 0 ? string.Empty : Localiser.Text(ResourceKey.For(key));
}

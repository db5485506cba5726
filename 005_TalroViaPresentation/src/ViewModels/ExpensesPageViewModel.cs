using System.Collections.ObjectModel;
using System.ComponentModel;
using TalroVia.Application.Finance;
using TalroVia.Application.Input;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Domain.Finance;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Money · Expenses: record and void shop expenses, browse the recent ones,
/// see what the money went on. No balances, no deletion, no editing.
/// Reads go off the UI thread once per load; the form, detail and void mutate only on
/// the UI thread.
/// </summary>
[EditionFeature(Feature.FinanceExpenses)]
public sealed partial class ExpensesPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource, IDisposable
{
    public const int PageSize = 12;

    public const int PayslipsShown = 10;

    public const int ReadLimit = 500;

    private readonly ExpensesServices services;

    private IReadOnlyList<ExpenseRecord> loaded = [];

    private ExpensePayslips? payslips;

    private HashSet<Guid> salaryCategories = [];

    private ExpenseTotals? totals;

    private bool truncated;
    private bool isFiltersOpen;
    private DateOnly? fromDate;
    private DateOnly? toDate;
    private string searchText = string.Empty;
    private string searched = string.Empty;

    private string notice = string.Empty;
    private string refusal = string.Empty;
    private string failure = string.Empty;

    private DateOnly shownFrom;
    private DateOnly shownTo;

    private int pageIndex;
    private int generation;

    private bool hasLoaded;
    private bool disposed;
    private IDisposable? leaveRegistration;

    /// <summary>
    /// Build against resolved services. The form and the open record's own model are
    /// constructed here once and reused.
    /// </summary>
    public ExpensesPageViewModel(ExpensesServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;

        DateRule = InputRules.Date(services.Formatter.Profile);
        Affix = MoneyAffix.From(services.Formatter);
        PageKeys = new PageKeys(
            services.Localiser,
            null,
            [
                SalesCommand.PageFind,
                SalesCommand.PageNew,
                SalesCommand.PageSave,
                SalesCommand.PageSaveAndAdd,
            ]);
        Form = new ExpenseFormViewModel(services);
        Detail = new ExpenseDetailViewModel(services);
        Form.Saved += OnSaved;
        Form.Closed += OnFormClosed;
        Form.PropertyChanged += OnChildChanged;
        Detail.Voided += OnVoided;
        Detail.PropertyChanged += OnChildChanged;
        LeaveQuestion = new DraftLeaveQuestion(services.Localiser, Form.Cancel);
        LeaveQuestion.PropertyChanged += (_, _) => NotifyLayer();
        Resolve();
    }

    /// <summary>The pending form's "keep editing or leave" question.</summary>
    public DraftLeaveQuestion LeaveQuestion { get; }

    /// <summary>This screen's destination.</summary>
    public NavigationDestination Destination => NavigationDestination.MoneyExpenses;

    /// <summary>A pending form awaiting its save or cancel.</summary>
    public bool IsDirty => Form.IsDirty;

    /// <summary>Ask about the unsaved form before <paramref name="proceed"/> runs.</summary>
    public void AskToLeave(Action proceed) => LeaveQuestion.Ask(proceed);

    /// <summary>Close the form through its own guard, asking first if need be.</summary>
    public void RequestCloseForm()
    {
        // A dirty form asks first; the question's own proceed path cancels the form, so the empty
        // action here adds nothing after it.
        if (Form.IsDirty)
        {
            LeaveQuestion.Ask(() => { });
            return;
        }
        Form.Cancel();
    }

    private void NotifyLayer()
    {
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(IsFormShown));
        Notify(nameof(DialogPlacement));
        Notify(nameof(DialogWidth));
        Notify(nameof(DialogAccessibleName));
    }

    private void Say(string sentence)
    {
        notice = sentence;
        // A transient "Saved · …" / "Voided · …": a toast, not a static line.
        // Empty clears rather than toasts anything.
        if (sentence.Length > 0)
        {
            services.Notifier?.Info(sentence);
        }
    }

    /// <summary>Raised when the record form closes, so the view can move focus back.</summary>
    public event EventHandler? FindFocusRequested;

    /// <summary>The current culture's value formatter.</summary>
    public IValueFormatter Formatter => services.Formatter;

    public PageKeys PageKeys { get; }

    /// <summary>The record form while it is open.</summary>
    public ExpenseFormViewModel Form { get; }

    /// <summary>The open expense's own model while it is open, and its void dialog.</summary>
    public ExpenseDetailViewModel Detail { get; }

    public string EscapeKey { get; private set; } = string.Empty;

    public string NewKey { get; private set; } = string.Empty;

    public string FindKey { get; private set; } = string.Empty;

    /// <summary>Beside the amount column and every tile.</summary>
    public TableChromeText TableChrome { get; private set; }

    /// <summary>The amount field's currency prefix or suffix, and its measured minimum width.</summary>
    public MoneyAffix Affix { get; }

    /// <summary>The date the store takes on a record's date.</summary>
    public IInputRule DateRule { get; }

    /// <summary>Named strings by wire key, for each child's loader.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>The period's staff pay paid out as expenses, for the section above the list.</summary>
    public ObservableCollection<ExpensePayslipRowViewModel> PayslipRows { get; } = [];

    public string PayslipsTitle { get; private set; } = string.Empty;

    public string PayslipsCaption { get; private set; } = string.Empty;

    public string PayslipsTotal { get; private set; } = string.Empty;

    public string PayslipsMore { get; private set; } = string.Empty;

    public string WagesNotice { get; private set; } = string.Empty;

    public string OpenPayText { get; private set; } = string.Empty;

    /// <summary>The payslips section shows — there is pay to show, and the list is the page.</summary>
    public bool ShowsPayslips => payslips is { Count: > 0 } && ShowsList;

    public bool HasPayslipsMore => PayslipsMore.Length > 0;

    public bool HasWagesNotice => WagesNotice.Length > 0 && ShowsList;

    /// <summary>Pay can run — the wages hook is wired and allows it.</summary>
    public bool CanOpenPay => services.StaffWages is { CanOpenPay: var open } && open();

    /// <summary>Open the pay screen.</summary>
    public void OpenPay() => services.StaffWages?.OpenPay();

    /// <summary>Open the payslip a pay row names, when there is one to open.</summary>
    public void OpenPayslip(ExpensePayslipRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.PayslipUid == Guid.Empty)
        {
            return;
        }
        if (services.StaffWages?.PayslipRoute is { CanOpen: var open } route && open())
        {
            route.Open(row.PayslipUid);
        }
    }

    /// <summary>The summary tiles: spent, biggest, count.</summary>
    public IReadOnlyList<SummaryTileItem> Tiles { get; private set; } = [];

    /// <summary>There are tiles to show.</summary>
    public bool HasTiles => Tiles.Count > 0;

    public BatchCollection<ExpenseListRowViewModel> Rows { get; } = new();

    public string Caption { get; private set; } = string.Empty;

    public string EmptyText { get; private set; } = string.Empty;

    public string TruncatedText { get; private set; } = string.Empty;

    /// <summary>The search box's own text until Search is pressed.</summary>
    public string SearchText
    {
        get => searchText;
        set => searchText = value ?? string.Empty;
    }

    /// <summary>The quiet "From and to" control is open — a preference, not data.</summary>
    public bool IsFiltersOpen => isFiltersOpen;

    /// <summary>The start of the range read. Empty reads from the first of this month.</summary>
    public DateOnly? FromDate
    {
        get => fromDate;
        set
        {
            // Setting the same date does nothing, so bindings that write back the value do not
            // start a reload.
            if (fromDate == value)
            {
                return;
            }
            fromDate = value;
            // A new range starts on the first page, since the old page may not exist in the new
            // rows.
            pageIndex = 0;
            Notify(nameof(FromDate));
            _ = LoadAsync();
        }
    }

    /// <summary>The end of the range read. Empty reads to today.</summary>
    public DateOnly? ToDate
    {
        get => toDate;
        set
        {
            if (toDate == value)
            {
                return;
            }
            toDate = value;
            pageIndex = 0;
            Notify(nameof(ToDate));
            _ = LoadAsync();
        }
    }

    /// <summary>The zero-based page; clamps into the held rows and never leaves the page.</summary>
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // Clamps into 0 to PageCount - 1; PageCount is at least 1, so an empty list still
            // allows page 0.
            int clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (pageIndex == clamped)
            {
                return;
            }
            pageIndex = clamped;
            RebuildRows();
            Notify(nameof(PageIndex));
            Notify(nameof(Rows));
        }
    }

    public int TotalRows => loaded.Count;

    /// <summary>
    /// Rounds up: 25 rows at 12 a page give (25 + 11) / 12 = 3 pages; 0 rows still give 1.
    /// </summary>
    public int PageCount => Math.Max(1, (TotalRows + PageSize - 1) / PageSize);

    /// <summary>The view holds the store's window of expenses, not all of them.</summary>
    public bool IsTruncated => truncated;

    public string Notice => notice;

    public bool HasNotice => notice.Length > 0;

    public string Refusal => refusal;

    public bool IsRefused => refusal.Length > 0;

    public string Failure => failure;

    public bool HasFailure => failure.Length > 0;

    public bool HasMessages => HasFailure || IsRefused;

    /// <summary>
    /// An empty shop means a finished, allowed, unfailed read with no rows and no date range or
    /// search narrowing it; otherwise an empty result is shown as an empty list instead.
    /// </summary>
    public bool IsEmptyShop => hasLoaded && loaded.Count == 0 && !IsNarrowed && !IsRefused && !HasFailure;

    /// <summary>Whether a chosen date range or an applied search narrows the read.</summary>
    private bool IsNarrowed => fromDate is not null || toDate is not null || searched.Length > 0;

    public bool ShowsList => !IsEmptyShop && !IsRefused;

    /// <summary>The open record is on screen and the list is not.</summary>
    public bool IsDetail => Detail.IsOpen;

    public bool IsList => !Detail.IsOpen;

    public bool CanRecord => services.Permissions.Has(Permissions.ExpenseCreate);

    public bool IsAnyDialogOpen => Form.IsOpen || Detail.IsVoidOpen || LeaveQuestion.IsOpen;

    public bool IsFormShown => Form.IsOpen && !LeaveQuestion.IsOpen;

    /// <summary>The form to the inline end; the void question over the quieter scrim.</summary>
    public ModalDialogPlacement DialogPlacement =>
        IsFormShown ? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;

    public double DialogWidth => IsFormShown ? 640 : 480;

    public string DialogAccessibleName =>
        LeaveQuestion.IsOpen ? LeaveQuestion.Dialog.Title :
        Form.IsOpen ? Words["form_title"] : Detail.VoidTitle;

    public void OnShown(bool firstTime)
    {
        // Registers with the leave guard only once while shown, and never after disposal.
        if (!disposed && services.DraftLeave is { } leave && leaveRegistration is null)
        {
            leaveRegistration = leave.Register(this);
        }
        // The first showing is skipped here; a later showing reloads so the list reflects changes
        // made elsewhere.
        if (!firstTime && !disposed)
        {
            _ = LoadAsync();
        }
    }

    public void OnHidden()
    {
        leaveRegistration?.Dispose();
        leaveRegistration = null;
    }

    /// <summary>
    /// Read the range off the UI thread, then the staff pay beside it. A newer load or
    /// disposal discards this one; a refusal or failure reads back as a message.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (disposed)
        {
            return;
        }
        // Each load takes a new generation number; a slower earlier read that finishes after a
        // newer one sees the mismatch below and drops its result, so the screen always shows the
        // latest range and search.
        int mine = ++generation;
        try
        {
            UserActor actor = services.Actors.BeginActionAs();
            DateOnly today = services.Today();
            // With no From date the read starts on the first of the current month, e.g. today 17
            // March reads from 1 March.
            DateOnly from = fromDate ?? new DateOnly(today.Year, today.Month, 1);
            DateOnly to = toDate ?? today;
            // The search uses the applied term, not the box's live text; typing alone never
            // reloads.
            ExpenseListRequest request = new(from, to, searched, ReadLimit);

            GuardedOutcome<ExpenseListView> outcome = await Task
                .Run(() => services.List.InvokeAsync(actor, request, cancellationToken), cancellationToken)
                .ConfigureAwait(true);

            // Checked after the await because the range, search or page may have changed, or the
            // page been disposed, while the read ran off the UI thread.
            if (disposed || mine != generation)
            {
                return;
            }
            // The shown range is recorded only once this load is known to be current, so the
            // tiles' range line matches the rows on screen.
            shownFrom = from;
            shownTo = to;

            if (outcome.Verdict == GuardVerdict.Executed
                && outcome.Result is { } view)
            {
                refusal = string.Empty;
                failure = string.Empty;
                loaded = view.Rows;
                totals = view.Totals;
                truncated = view.Truncated;
                if (services.StaffWages is { } wages)
                {
                    (ExpensePayslips? read, HashSet<Guid> salaries) = await Task
                        .Run(() => ReadWagesAsync(wages, view.Rows, from, to, cancellationToken), cancellationToken)
                        .ConfigureAwait(true);
                    if (disposed || mine != generation)
                    {
                        return;
                    }
                    payslips = read;
                    salaryCategories = salaries;
                }
                else
                {
                    payslips = null;
                    salaryCategories = [];
                }
            }
            else
            {
                // A refusal clears every held result so no earlier range's rows, totals or pay
                // stay visible under the refusal message.
                loaded = [];
                payslips = null;
                salaryCategories = [];
                totals = null;
                truncated = false;
                failure = string.Empty;
                // A lockout gets its own back-office wording; any other non-allowed verdict reads
                // as a plain refusal.
                refusal = outcome.Verdict == GuardVerdict.LicenceLocked
                    ? services.Localiser.Text(AccessStringKeys.LockedBackOffice)
                    : services.Localiser.Text(ExpensesStringKeys.Refused);
            }

            // Checked again because the wages read is a second await during which a newer load or
            // disposal can arrive.
            if (disposed || mine != generation)
            {
                return;
            }
            hasLoaded = true;
            // The page is clamped after the new rows arrive, since a shorter result can leave the
            // old index past the last page.
            pageIndex = Math.Clamp(pageIndex, 0, Math.Max(0, PageCount - 1));
            Refresh();
        }
        catch (OperationCanceledException)
        {
            // Left the page; the load discards itself.
        }
        catch (Exception loadFailure) when (loadFailure is not OutOfMemoryException)
        {
            if (!disposed && mine == generation)
            {
                // Marked as loaded so the screen leaves its first-load state and can show the
                // failure rather than the empty-shop view.
                hasLoaded = true;
                failure = services.Localiser.Text(ExpensesStringKeys.Failed);
                Refresh();
            }
        }
    }

    /// <summary>
    /// Runs off the UI thread and touches no view-model state; it only returns what the caller
    /// assigns back on the UI thread.
    /// </summary>
    private static async Task<(ExpensePayslips? Payslips, HashSet<Guid> Salaries)> ReadWagesAsync(
        ExpenseWages wages, IReadOnlyList<ExpenseRecord> rows, DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        ExpensePayslips? read = await wages.ReadPayslips(from, to, cancellationToken).ConfigureAwait(false);
        HashSet<Guid> salaries = [];
        // Salary categories are only looked up when there is pay to show; with no payslips the set
        // stays empty.
        if (read is { Count: > 0 })
        {
            // Each distinct category is asked once, however many rows share it.
            foreach (Guid uid in rows.Select(row => row.CategoryUid).Distinct())
            {
                if (wages.IsSalariesCategory(uid))
                {
                    salaries.Add(uid);
                }
            }
        }
        return (read, salaries);
    }

    /// <summary>Apply the search box.</summary>
    public Task SearchAsync()
    {
        searched = searchText.Trim();
        pageIndex = 0;
        return LoadAsync();
    }

    /// <summary>Show or hide the date-range control.</summary>
    public void ToggleFilters()
    {
        isFiltersOpen = !isFiltersOpen;
        Refresh();
    }

    /// <summary>Clear the range and the search back to the defaults.</summary>
    public Task ClearFiltersAsync()
    {
        // The fields are set directly rather than through the properties so the reset triggers a
        // single load, not one per field.
        fromDate = null;
        toDate = null;
        searchText = string.Empty;
        searched = string.Empty;
        pageIndex = 0;
        Refresh();
        return LoadAsync();
    }

    /// <summary>
    /// Open the record form, unless recording is not allowed or a record is open.
    /// </summary>
    public async Task BeginRecordAsync()
    {
        // The form never opens over an open record.
        if (!CanRecord || Detail.IsOpen)
        {
            return;
        }
        notice = string.Empty;
        await Form.BeginAsync().ConfigureAwait(true);
        Refresh();
    }

    /// <summary>Open one expense's record through its own model.</summary>
    public async Task<bool> OpenExpenseAsync(Guid expenseUid)
    {
        notice = string.Empty;
        bool open = await Detail.OpenAsync(expenseUid).ConfigureAwait(true);
        Refresh();
        return open;
    }

    /// <summary>
    /// Escape steps back up to here and no further: the question first, then a void
    /// question, the open form, the open record, and not the screen.
    /// </summary>
    public bool Escape()
    {
        // Escape closes one layer per press, innermost first, and returns false only when nothing
        // is open, leaving the screen itself to the caller.
        if (LeaveQuestion.IsOpen)
        {
            LeaveQuestion.Dismiss();
            return true;
        }
        if (Detail.IsVoidOpen)
        {
            Detail.KeepExpense();
            return true;
        }
        if (Form.IsOpen)
        {
            RequestCloseForm();
            return true;
        }
        if (Detail.IsOpen)
        {
            Detail.Close();
            return true;
        }
        return false;
    }

    public void Dispose()
    {
        disposed = true;
        // Bumping the generation makes any load still in flight fail its generation check and
        // discard itself, even if it ignores the disposed flag.
        generation++;
        leaveRegistration?.Dispose();
        leaveRegistration = null;
        Form.Saved -= OnSaved;
        Form.Closed -= OnFormClosed;
        Form.PropertyChanged -= OnChildChanged;
        Detail.Voided -= OnVoided;
        Detail.PropertyChanged -= OnChildChanged;
    }

    protected override void Resolve()
    {
        ILocaliser localiser = services.Localiser;
        IValueFormatter formatter = services.Formatter;
        // Words are rebuilt on every resolve so the children and the dialog name follow a culture
        // change.
        Words = ExpensesStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        TableChrome = TableChromeText.From(localiser, formatter);
        EscapeKey = localiser.Text(StringKeys.SalesKeyEscape);
        NewKey = PageKeys.Label(SalesCommand.PageNew);
        FindKey = PageKeys.Label(SalesCommand.PageFind);
        Form.RefreshKeys();
        Tiles = TilesOf();
        RebuildRows();
        RebuildPayslips();
        Caption = totals is { } shown
            ? localiser.Plural(ExpensesStringKeys.TableCaption, TotalRows, new Dictionary<string, string>
            {
                ["count"] = formatter.Count(TotalRows),
                ["total"] = formatter.Amount(shown.PostedTotal),
            })
            : string.Empty;
        // The empty line distinguishes a search with no hits from a range with no rows, and stays
        // blank while refused.
        EmptyText = Rows.Count > 0 || IsRefused
            ? string.Empty
            : searched.Length > 0
                ? localiser.Text(ExpensesStringKeys.EmptySearch, new Dictionary<string, string> { ["term"] = searched })
                : localiser.Text(ExpensesStringKeys.EmptyFiltered);
        TruncatedText = truncated
            ? localiser.Text(ExpensesStringKeys.Truncated, new Dictionary<string, string> { ["count"] = formatter.Count(loaded.Count) })
            : string.Empty;
    }

    private IReadOnlyList<SummaryTileItem> TilesOf()
    {
        if (totals is not { } shown)
        {
            return [];
        }
        ILocaliser localiser = services.Localiser;
        IValueFormatter formatter = services.Formatter;
        // The month wording applies only when neither date is set, that is when the default
        // current-month range was read.
        bool month = fromDate is null && toDate is null;
        string range = localiser.Text(ExpensesStringKeys.RangeFormat, new Dictionary<string, string>
        {
            ["from"] = formatter.BusinessDate(shownFrom),
            ["to"] = formatter.BusinessDate(shownTo),
        });

        // Payslips count as expenses when they are made, so the period's pay joins what was spent,
        // its count and the share, and is the biggest spend when it tops every category.
        Core.Monetary.Money spentTotal = payslips is { } pay ? shown.PostedTotal + pay.Total : shown.PostedTotal;
        int spentCount = shown.PostedCount + (payslips?.Count ?? 0);
        bool payBiggest = payslips is { } paid && paid.Total > shown.BiggestCategoryTotal;
        string biggestName = payBiggest ? localiser.Text(StaffMoneyStringKeys.ExpensesFlag) : shown.BiggestCategory;
        Core.Monetary.Money biggestTotal = payBiggest ? payslips!.Total : shown.BiggestCategoryTotal;

        SummaryTileItem spent = new(
            "spent",
            month
                ? localiser.Text(ExpensesStringKeys.TileSpentLabelMonth, new Dictionary<string, string> { ["month"] = localiser.Text(CalendarStringKeys.Month(shownFrom.Month)) })
                : localiser.Text(ExpensesStringKeys.TileSpentLabelRange, new Dictionary<string, string> { ["from"] = formatter.BusinessDate(shownFrom), ["to"] = formatter.BusinessDate(shownTo) }),
            formatter.AmountPlain(spentTotal),
            localiser.Plural(ExpensesStringKeys.TileSpentLine, spentCount, new Dictionary<string, string> { ["count"] = formatter.Count(spentCount), ["range"] = range }),
            StatTone.Neutral,
            Affix.Text,
            Affix.Before,
            false);

        // With no biggest spend or a zero spent total the tile shows its muted empty figure
        // instead of a share.
        SummaryTileItem biggest = biggestName.Length == 0 || spentTotal.IsZero
            ? new SummaryTileItem("biggest", localiser.Text(ExpensesStringKeys.TileBiggestNone), localiser.Text(ExpensesStringKeys.TileNoneFigure), string.Empty, StatTone.Muted, null, true, false)
            : new SummaryTileItem(
                "biggest",
                localiser.Text(ExpensesStringKeys.TileBiggestLabel, new Dictionary<string, string> { ["category"] = biggestName }),
                formatter.AmountPlain(biggestTotal),
                localiser.Text(ExpensesStringKeys.TileBiggestLine, new Dictionary<string, string> { ["share"] = ShareOf(biggestTotal, spentTotal) }),
                StatTone.Neutral,
                Affix.Text,
                Affix.Before,
                false);

        SummaryTileItem count = new(
            "count",
            localiser.Text(ExpensesStringKeys.TileCountLabel),
            formatter.Count(shown.PostedCount),
            shown.VoidedCount == 0
                ? localiser.Text(ExpensesStringKeys.TileCountNoneVoided)
                : localiser.Plural(ExpensesStringKeys.TileCountLine, shown.VoidedCount, new Dictionary<string, string> { ["count"] = formatter.Count(shown.VoidedCount) }),
            StatTone.Neutral,
            null,
            true,
            false);

        return [spent, biggest, count];
    }

    private string ShareOf(Core.Monetary.Money part, Core.Monetary.Money whole)
    {
        // The share is the ratio of scaled units rounded to two places, e.g. 450 of 1200 gives
        // 0.375, shown as 0.38; a zero whole gives 0.
        decimal ratio = whole.IsZero ? 0m : part.ScaledUnits / (decimal)whole.ScaledUnits;
        return services.Formatter.Percent(decimal.Round(ratio, 2, MidpointRounding.AwayFromZero));
    }

    private void RebuildPayslips()
    {
        PayslipRows.Clear();
        PayslipsTitle = PayslipsCaption = PayslipsTotal = PayslipsMore = WagesNotice = string.Empty;
        OpenPayText = services.Localiser.Text(StaffMoneyStringKeys.ExpensesPayslipsOpen);
        if (payslips is not { Count: > 0 } read)
        {
            return;
        }
        ILocaliser localiser = services.Localiser;
        IValueFormatter formatter = services.Formatter;
        // Only the ten most recent payslips are listed; the total line still counts and sums every
        // payslip read.
        foreach (ExpensePayslip payslip in read.Rows.OrderByDescending(each => each.At).Take(PayslipsShown))
        {
            PayslipRows.Add(new ExpensePayslipRowViewModel(
                payslip.Number,
                payslip.Name,
                StaffMoneyWording.Period(localiser, formatter, payslip.From, payslip.To),
                formatter.DateAndTime(payslip.At),
                formatter.AmountPlain(payslip.Net),
                payslip.Uid,
                payslip.Uid != Guid.Empty && services.StaffWages?.PayslipRoute is { CanOpen: var open } && open()));
        }
        PayslipsTitle = localiser.Text(StaffMoneyStringKeys.ExpensesPayslipsTitle);
        PayslipsCaption = localiser.Text(StaffMoneyStringKeys.ExpensesPayslipsCaption);
        PayslipsTotal = localiser.Plural(StaffMoneyStringKeys.ExpensesPayslipsTotal, read.Count, new Dictionary<string, string>
        {
            ["count"] = formatter.Count(read.Count),
            ["total"] = formatter.Amount(read.Total),
        });
        // The more line appears only when payslips were left out, e.g. 10 of 14 shown.
        PayslipsMore = read.Rows.Count > PayslipsShown
            ? localiser.Text(ExpensesStringKeys.PayslipsMore, new Dictionary<string, string>
            {
                ["shown"] = formatter.Count(PayslipsShown),
                ["count"] = formatter.Count(read.Rows.Count),
            })
            : string.Empty;
        WagesNotice = localiser.Text(StaffMoneyStringKeys.ExpensesNotice);
    }

    private void RebuildRows()
    {
        // Rows are ordered newest first before paging, so page 2 of 25 rows shows rows 13 to 24.
        Rows.ReplaceAll(loaded
            .OrderByDescending(each => each.OccurredAtUtc)
            .Skip(pageIndex * PageSize)
            .Take(PageSize)
            .Select(RowOf));
    }

    /// <summary>One bill as the list shows it, a voided one named as such rather than left out.</summary>
    private ExpenseListRowViewModel RowOf(ExpenseRecord record)
    {
        var localiser = services.Localiser;
        var formatter = services.Formatter;
        return new ExpenseListRowViewModel(
            record.Uid,
            record.DocumentNumber,
            formatter.DateAndTime(record.OccurredAtUtc),
            record.CategoryName,
            record.Note,
            record.AccountName,
            record.ByName,
            formatter.Amount(record.Amount),
            record.IsVoided,
            record.IsVoided ? localiser.Text(ExpensesStringKeys.PillVoided) : string.Empty);
    }

    private void OnSaved(object? sender, ExpenseSaved saved)
    {
        IValueFormatter formatter = services.Formatter;
        Say(services.Localiser.Text(ExpensesStringKeys.NoticeSaved, new Dictionary<string, string>
        {
            ["number"] = saved.Number,
            ["amount"] = formatter.Amount(saved.Amount),
            ["account"] = saved.AccountName,
        }));
        // A save returns to the first page, where the newest record sorts, before the reload.
        pageIndex = 0;
        Refresh();
        _ = LoadAsync();
    }

    private void OnFormClosed(object? sender, EventArgs e)
    {
        Refresh();
        FindFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnVoided(object? sender, ExpenseVoided voided)
    {
        IValueFormatter formatter = services.Formatter;
        Say(services.Localiser.Text(ExpensesStringKeys.NoticeVoided, new Dictionary<string, string>
        {
            ["number"] = voided.Number,
            ["amount"] = formatter.Amount(voided.Amount),
            ["account"] = voided.AccountName,
        }));
        Refresh();
        _ = LoadAsync();
    }

    private void OnChildChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty property name means all properties changed, so the dialog and layer values are
        // re-raised then too.
        if (e.PropertyName is nameof(Form.IsOpen) or nameof(Detail.IsVoidOpen) or "")
        {
            Notify(nameof(IsAnyDialogOpen));
            Notify(nameof(IsFormShown));
            Notify(nameof(DialogPlacement));
            Notify(nameof(DialogWidth));
            Notify(nameof(DialogAccessibleName));
            Notify(nameof(IsDetail));
            Notify(nameof(IsList));
        }
    }
}

/*
 * Drives the customer statement screen: the cashier picks a customer from a search list and a
 * period from the shared duration picker, and OpenAsync reads that customer's khata for the period
 * on a worker thread. Every statement figure, row, sentence and notice is derived from four held
 * values (customer, period, khata, figures), which only a successful OpenAsync replaces, and the
 * statement properties check readIsHeld before using them. The busy flag keeps opening, PDF saving
 * and sharing from overlapping, and each export files its record before any document is built.
 * RequestOpen stores a pending target that StartAsync consumes once, and OnShown re-reads both the
 * customer list and any open statement.
 */
using FluentIcons.Common;
using TalroVia.Application.Customers;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The "what is on this khata right now" report screen.
///
/// It looks like a statement, prints like one, and is NOT the register. Browsing records nothing,
/// yet every Save/PDF or Share the cashier actually confirms files one export record, so the back
/// office can see who took a statement out and over which period.
///
/// Everything it SHOWS, it SAVES: the grid, the "what they say" sentence and the opening and
/// closing lines are every bound row up to <see cref="LineLimit"/>. Anything past the bound is
/// said so on the screen.
///
/// The period comes from the same single Duration picker as the other reports.
/// </summary>
[EditionFeature(Feature.Customers)]
public sealed class CustomerStatementsViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDisposable
{
    /// <summary>The paging window size for the entered-entries table.</summary>
    public const int LinesPageSize = 25;

    /// <summary>The most lines one statement reads.</summary>
    public const int LineLimit = 1000;

    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly CustomerStatementSources sources;

    /// <summary>
    /// Choose while picking a customer and period, Statement once a read has succeeded; a refused
    /// or failed read puts it back to Choose.
    /// </summary>
    private StatementStage stage;
    private PickerOption? customer;
    private string customerQuery = string.Empty;
    private string errorValue = string.Empty;
    private StatementField errorAt;
    /// <summary>
    /// Cache for Rows, composed on first read; cleared whenever the statement, the sort order or
    /// the localisation resolves again, so the next read recomposes.
    /// </summary>
    private IReadOnlyList<StatementRow>? composedRows;
    /// <summary>
    /// Zero-based grid page; it can point past the last page after the rows change, so every reader
    /// clamps it against PageCount.
    /// </summary>
    private int linePage;
    /// <summary>
    /// False by default, so the grid starts newest first; the composer hands rows over oldest first
    /// and Presented reverses them when this is false.
    /// </summary>
    private bool rowsOldestFirst;
    /// <summary>
    /// Set for the whole of an open, a PDF save or a share; each of those returns at once while it
    /// is set, so they never overlap.
    /// </summary>
    private bool busy;
    private bool disposed;
    /// <summary>
    /// Bumped by every synchronous search so a slower LoadAsync that started earlier can see its
    /// results are stale and drop them.
    /// </summary>
    private int customersGeneration;
    /// <summary>
    /// Linked to the caller's token so both a newer open and Dispose can cancel the read in flight.
    /// </summary>
    private CancellationTokenSource? openingRequest;
    /// <summary>
    /// A pending customer and optional period from RequestOpen, consumed by StartAsync; a null
    /// period means use the picker's current range.
    /// </summary>
    private (Guid Customer, ReportRange? Period)? requested;
    /// <summary>
    /// The customer, period, khata and figures below are set together only on a successful read and
    /// are meaningful only while readIsHeld is true.
    /// </summary>
    private StatementCustomer? current;
    private ReportRange currentPeriod;
    private Khata currentKhata;
    private StatementFigures currentFigures;
    /// <summary>
    /// Only looked up when the period had no lines; null then means the customer has no first line
    /// at all, which EmptyMessage and OfferedPeriod treat as no account.
    /// </summary>
    private DateOnly? accountStart;
    /// <summary>
    /// Gate for every statement property: false before the first read and after a refused or failed
    /// one, so stale figures are never shown.
    /// </summary>
    private bool readIsHeld;
    private TableChromeText tableChrome;
    /// <summary>
    /// Inline notice for export outcomes; empty hides it, and a new read clears it.
    /// </summary>
    private string statementMessage = string.Empty;
    private StatementMessageTone statementMessageTone;

    public CustomerStatementsViewModel(ILocaliser localiser, IValueFormatter formatter, CustomerStatementSources sources)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(sources);
        this.localiser = localiser;
        this.formatter = formatter;
        this.sources = sources;
        // The page answers no page chord of its own: Enter shows the statement through the focused button.
        PageKeys = PageKeys.None;
        CustomerOptions = [];
        // The period picker counts days on the shop's business calendar, the same day the statement is read for.
        Duration = new DurationPickerViewModel(localiser, formatter, Today, sources.FirstDayOfWeek ?? (() => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek), null,
            [ReportPreset.ThisMonth, ReportPreset.PreviousMonth, ReportPreset.Last30Days, ReportPreset.ThisYear],
            ReportPreset.ThisMonth, null, null, null);
        // Applying a period clears the error and, if a customer is already chosen, reopens the
        // statement straight away.
        Duration.Applied += OnDurationApplied;
        tableChrome = TableChromeText.From(localiser, formatter);
        // Runs the same resolve step the base calls, leaving the row cache empty before anything
        // binds.
        Resolve();
    }

    public event EventHandler? Changed;

    public StatementStage Stage => stage;

    public bool IsStatementOpen => stage == StatementStage.Statement;

    public bool IsBusy => busy;

    public TableChromeText TableChrome => tableChrome;

    public PageKeys PageKeys { get; }

    public string Title => localiser.Text(StringKeys.NavigationCustomerStatements);

    public string Subtitle => localiser.Text(CustomerStatementsStringKeys.Subtitle);

    public string ChooserHeading => localiser.Text(CustomerStatementsStringKeys.ChooserHeading);

    public string CustomerLabel => localiser.Text(CustomerStatementsStringKeys.CustomerLabel);

    public string CustomerPlaceholder => localiser.Text(CustomerStatementsStringKeys.CustomerPlaceholder);

    public string NoMatchesText => localiser.Text(CustomerStatementsStringKeys.NoMatches);

    /// <summary>Spoken for the clear-search glyph button (it has no visible text of its own)</summary>
    public string ClearCustomerLabel => localiser.Text(CustomerStatementsStringKeys.ClearCustomer);

    public string PeriodLabel => localiser.Text(CustomerStatementsStringKeys.PeriodLabel);

    public DurationPickerViewModel Duration { get; }

    public string ShowLabel => localiser.Text(CustomerStatementsStringKeys.ShowStatement);

    public string EnterKey => localiser.Text(CustomerStatementsStringKeys.KeyEnter);

    public ObservableCollection<PickerOption> CustomerOptions { get; }

    public PickerOption? Customer
    {
        get => customer;
        set
        {
            // Options are compared by key, so picking another option for the same customer does
            // nothing.
            if (Equals(customer?.Key, value?.Key)) return;

            customer = value;
            // Going through the error property also moves any pinned field error back to the
            // general line, which then reads empty.
            error = string.Empty;

            NotifyChooser();
        }
    }

    /// <summary>What the cashier has typed in the customer search - re-reads the matching customers</summary>
    public string CustomerQuery
    {
        get => customerQuery;
        set
        {
            // A null from the binding counts as an empty search.
            var typed = value ?? string.Empty;
            if (string.Equals(customerQuery, typed, StringComparison.Ordinal)) return;

            customerQuery = typed;
            // The search runs synchronously here and bumps the generation, so a LoadAsync already
            // running will discard its older results.
            ReloadCustomers();
            Notify(nameof(CustomerQuery));
        }
    }

    /// <summary>
    /// Names the customer and the period before the cashier opens the statement - a
    /// wrong-but-plausible customer printed for the wrong month is worse than no statement at all.
    /// </summary>
    public string ChooserNotice
    {
        get
        {
            if (customer is null) return localiser.Text(CustomerStatementsStringKeys.ChooserNoticeNone);

            // A period ending after today makes the notice fall back to the no-selection text
            // rather than naming a period that cannot be opened.
            return TryReadPeriod(out var range, out _)
                ? Text(CustomerStatementsStringKeys.ChooserNotice,
                    ("name", customer.Title),
                    ("from", Composer().ShortDay(range.From)),
                    ("to", Composer().ShortDay(range.To)))
                : localiser.Text(CustomerStatementsStringKeys.ChooserNoticeNone);
        }
    }

    public string Error => error;

    public bool HasError => error.Length > 0;

    /// <summary>
    /// Shown under the customer box only while the error is pinned to that field; GeneralError
    /// shows the same text only when it is not.
    /// </summary>
    public string CustomerMessage => errorAt == StatementField.Customer ? error : string.Empty;

    public string GeneralError => errorAt == StatementField.None ? error : string.Empty;

    public bool HasGeneralError => GeneralError.Length > 0;

    public string RequiredText => localiser.Text(CommonStringKeys.Required);

    /// <summary>Setting the message puts it back on the general line; a field error is pinned after</summary>
    private string error
    {
        get => errorValue;
        set
        {
            errorValue = value;
            errorAt = StatementField.None;
        }
    }

    public string CustomerName => current?.Name ?? string.Empty;

    public string PeriodBadge => readIsHeld ? Composer().PeriodBadge(currentPeriod) : string.Empty;

    /// <summary>
    /// A fresh composer per read, so labels follow the current localisation and calendar.
    /// </summary>
    public IReadOnlyList<StatementFigureCell> Figures => readIsHeld
        ? Composer().Cells(currentFigures, currentPeriod)
        : [];

    /// <summary>
    /// Every lines row, for the statement grid, in the chosen order - composed once and held until
    /// the statement or the order changes
    /// </summary>
    public IReadOnlyList<StatementRow> Rows => composedRows ??= readIsHeld && !IsEmptyPeriod
        ? Presented(Composer().Rows(currentKhata, currentPeriod, forPaper: false))
        : [];

    /// <summary>Which lines column the printout sorts by</summary>
    public string SortColumn { get; set; } = string.Empty;

    public ListSortDirection SortDirection
    {
        // Ascending means oldest first; the setter routes through SortRows so the cache and page
        // reset happen in one place.
        get => rowsOldestFirst ? ListSortDirection.Ascending : ListSortDirection.Descending;

        set => SortRows(value);
    }

    /// <summary>
    /// Orders the lines grid by time: the rows already in hand are re-shown, not re-read, so the
    /// totals, the sentence and the receipt always agree. The grid goes back to its first page
    /// </summary>
    public void SortRows(ListSortDirection direction)
    {
        var ascending = direction == ListSortDirection.Ascending;
        // Asking for the order already shown is a no-op, so the page is not reset by a repeated
        // click.
        if (ascending == rowsOldestFirst) return;

        rowsOldestFirst = ascending;
        // Dropping the cache makes Rows recompose from the held khata on the next read rather than
        // re-reading storage.
        composedRows = null;
        linePage = 0;

        Notify(nameof(PagedRows));
        Notify(nameof(PageIndex));
        Notify(nameof(SortDirection));
    }

    /// <summary>
    /// Reverses a copy, so the composer's chronological list is not touched.
    /// </summary>
    private IReadOnlyList<StatementRow> Presented(IReadOnlyList<StatementRow> chronological) =>
        rowsOldestFirst ? chronological : [.. chronological.Reverse()];

    public int TablePageSize { get; } = LinesPageSize;

    /// <summary>
    /// With 60 rows PageCount is 3, so page index 2 skips 50 rows and shows the last 10; a page
    /// index past the end is clamped to the last page first.
    /// </summary>
    public IReadOnlyList<StatementRow> PagedRows =>
        [.. Rows.Skip(Math.Clamp(linePage, 0, PageCount - 1) * LinesPageSize).Take(LinesPageSize)];

    public int PageIndex
    {
        // Reads clamp too, so the pager never reports a page that no longer exists after the rows
        // shrink.
        get => Math.Clamp(linePage, 0, PageCount - 1);

        set
        {
            // Clamping before the comparison means asking for page 9 of 3 lands on page 2 and only
            // notifies if that is a change.
            var next = Math.Clamp(value, 0, PageCount - 1);
            if (next == linePage) return;

            linePage = next;

            Notify(nameof(PagedRows));
            Notify(nameof(PageIndex));
        }
    }

    /// <summary>At least one page, so the chrome is always consistent (the host hides it when 1)</summary>
    public int PageCount => Math.Max(1, (Rows.Count + LinesPageSize - 1) / LinesPageSize);

    /// <summary>
    /// Counts presented rows, which is zero in an empty period even though a statement is open.
    /// </summary>
    public int TotalRows => Rows.Count;

    /// <summary>
    /// Left empty when the read was cut at LineLimit, since a closing balance over a partial
    /// history would be misleading.
    /// </summary>
    public IReadOnlyList<StatementSentenceRun> SentenceRuns => readIsHeld && !IsTruncated
        ? Composer().SentenceRuns(current!.Name, currentFigures.Closing, currentPeriod)
        : [];

    /// <summary>
    /// Settled whenever nothing is held, so the closing styling has a neutral state on the chooser.
    /// </summary>
    public StatementDirection ClosingDirection => readIsHeld
        ? StatementComposer.DirectionOf(currentFigures.Closing)
        : StatementDirection.Settled;

    public StatementColumns Columns => new(
        localiser.Text(CustomerStatementsStringKeys.ColumnDate),
        localiser.Text(CustomerStatementsStringKeys.ColumnWhat),
        localiser.Text(CustomerStatementsStringKeys.ColumnDetails),
        localiser.Text(CustomerStatementsStringKeys.ColumnGave),
        localiser.Text(CustomerStatementsStringKeys.ColumnGot),
        localiser.Text(CustomerStatementsStringKeys.ColumnBalance));

    /// <summary>
    /// Adds the note about other lines in front of the immutable note only when the held khata
    /// carries any; otherwise the immutable note stands alone.
    /// </summary>
    public string ImmutableNote => !readIsHeld || currentKhata.Others.Count == 0
        ? localiser.Text(CustomerStatementsStringKeys.Immutable)
        : localiser.Text(CustomerStatementsStringKeys.OtherJoin, new Dictionary<string, string>
        {
            ["first"] = localiser.Text(CustomerStatementsStringKeys.OtherNote),
            ["second"] = localiser.Text(CustomerStatementsStringKeys.Immutable)
        });

    /// <summary>
    /// Set by the read when more than LineLimit lines fell in the period; export and the sentence
    /// are withheld while it is set.
    /// </summary>
    public bool IsTruncated => readIsHeld && currentKhata.Truncated;

    /// <summary>
    /// Names the line bound and the period's last day, so the cashier knows which lines were
    /// dropped.
    /// </summary>
    public string TruncatedNotice => IsTruncated
        ? Text(CustomerStatementsStringKeys.Truncated,
            ("count", formatter.Count(LineLimit)),
            ("date", Composer().LongDay(currentPeriod.To)))
        : string.Empty;

    /// <summary>
    /// IsEmptyPeriod and HasRows are both false while nothing is held, so neither the empty state
    /// nor the grid shows on the chooser.
    /// </summary>
    public bool IsEmptyPeriod => readIsHeld && currentFigures.IsEmpty;

    public bool HasRows => readIsHeld && !currentFigures.IsEmpty;

    public string EmptyTitle => localiser.Text(CustomerStatementsStringKeys.EmptyTitle);

    public string EmptyMessage
    {
        get
        {
            if (!IsEmptyPeriod) return string.Empty;

            var composer = Composer();
            var from = composer.LongDay(currentPeriod.From);
            var to = composer.LongDay(currentPeriod.To);

            // No first line anywhere means there is no account to describe a period of.
            if (accountStart is not { } start)
                return Text(CustomerStatementsStringKeys.EmptyNoAccount, ("name", current!.Name));

            // An account whose first line comes after the period end gets the starts-later text
            // with that first day; otherwise the balance simply did not move in the period.
            return start > currentPeriod.To
                ? Text(CustomerStatementsStringKeys.EmptyStartsLater,
                    ("name", current!.Name), ("from", from), ("to", to),
                    ("start", composer.LongDay(start)))
                : Text(CustomerStatementsStringKeys.EmptyUnchanged,
                    ("name", current!.Name), ("from", from), ("to", to));
        }
    }

    /// <summary>
    /// The customer's first line to today. null when the range is already that (nothing to offer)
    /// or when there is no account at all (the empty state says that and there is nothing to re-show)
    /// </summary>
    public ReportRange? OfferedPeriod
    {
        get
        {
            // Only offered from the empty state, and only when the customer has a first line.
            if (!IsEmptyPeriod || accountStart is not { } start) return null;

            var today = Today();
            // A first line dated after today is capped at today, so the offered range is never
            // inverted.
            var from = start > today ? today : start;
            var offered = new ReportRange(from, today);

            // If the cashier is already looking at first-line-to-today, offering the same range
            // again would change nothing.
            return offered == currentPeriod ? null : offered;
        }
    }

    public string OfferLabel => OfferedPeriod is { } offered
        ? Text(CustomerStatementsStringKeys.EmptyShowRange, ("range", Composer().PeriodBadge(offered)))
        : string.Empty;

    /// <summary>
    /// Exports need a full read; an empty period with a settled opening balance is also refused
    /// because the statement would say nothing at all.
    /// </summary>
    public bool CanExport => readIsHeld && !IsTruncated &&
        !(currentFigures.IsEmpty && StatementComposer.DirectionOf(currentFigures.Opening) == StatementDirection.Settled);

    /// <summary>
    /// Route supplied by the shell; until AttachHistory runs, CanSeeHistory stays false.
    /// </summary>
    private Func<Guid, bool>? openHistory;

    /// <summary>Wired by the shell: opens this customer's history</summary>
    public void AttachHistory(Func<Guid, bool> route)
    {
        ArgumentNullException.ThrowIfNull(route);

        openHistory = route;
        Notify(nameof(CanSeeHistory));
    }

    public bool CanSeeHistory => openHistory is not null && current is not null;

    public string SeeHistoryLabel => localiser.Text(CustomerHistoryStringKeys.SeeHistory);

    /// <summary>
    /// Asks for this statement's customer's history. False when there is nothing to ask about
    /// or the history could not open
    /// </summary>
    public bool SeeHistory()
    {
        var subject = current;
        // Reads the held customer once, so the check and the call use the same subject.
        return subject is not null && openHistory is not null && openHistory(subject.Uid);
    }

    public string ShareLabel => localiser.Text(CustomerStatementsStringKeys.Share);

    public string PdfLabel => localiser.Text(CustomerStatementsStringKeys.SavePdf);

    public string StatementMessage => statementMessage;

    public bool HasStatementMessage => statementMessage.Length > 0;

    /// <summary>Tone for the statement page's inline notice, mapped once here for the Avalonia markup</summary>
    public InlineNoticeTone StatementNoticeTone => statementMessageTone == StatementMessageTone.Info
        ? InlineNoticeTone.Info
        : InlineNoticeTone.Warning;

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Disposed screens ignore late loads.
        if (disposed) return;

        // The generation and query are captured before the await so the result can be matched
        // against what the box held when the search started.
        var mine = customersGeneration;
        var query = customerQuery;

        try
        {
            // Runs the search off the UI thread; ConfigureAwait(true) brings the continuation back
            // so FillCustomers can touch the bound collection.
            var loaded = await Task.Run(() => sources.FindCustomers(query), cancellationToken)
                .ConfigureAwait(true);

            if (disposed) return;

            // A search typed in the meantime bumped the generation, so these older results are
            // dropped rather than overwriting newer ones.
            if (mine == customersGeneration) FillCustomers(loaded);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!disposed)
            {
                error = localiser.Text(CustomerStatementsStringKeys.Failed);
                NotifyChooser();
            }
        }
    }

    /// <summary>
    /// Coming back to the page re-reads the customers and re-opens the statement on screen, so the
    /// figures shown are never a held copy
    /// </summary>
    public void OnShown(bool firstTime)
    {
        // The first showing is left alone here; only returns to the page trigger the re-read.
        if (firstTime || disposed) return;

        // Not awaited: the customer list refills in the background while the statement reopens.
        LoadAsync();

        // Reopens with the held period, not the picker's, so the same statement comes back with
        // fresh figures.
        if (stage == StatementStage.Statement && current is not null)
            OpenAsync(current.Uid, currentPeriod);
    }

    /// <summary>Browsing records nothing, so there is nothing to tell anybody it is over</summary>
    public void OnHidden()
    {
        // Nothing to say
    }

    public void RequestOpen(Guid customerUid, DateOnly? from, DateOnly? to)
    {
        // The period is kept only when both ends are given; one end alone falls back to the
        // picker's range in StartAsync.
        requested = (customerUid, from is { } f && to is { } t ? new ReportRange(f, t) : null);
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Without a pending request the screen stays on the chooser.
        if (requested is not { } request) return;

        // Cleared before the await so a second StartAsync cannot replay the same request.
        requested = null;
        await OpenAsync(request.Customer, request.Period ?? Duration.Selection.Range, cancellationToken)
            .ConfigureAwait(true);
    }

    /// <summary>The normal path: who, and over what period.</summary>
    public async Task ShowStatementAsync(CancellationToken cancellationToken = default)
    {
        // Validation runs customer first, then period, so only one message shows at a time.
        if (busy) return;

        if (customer?.Key is not Guid customerUid)
        {
            error = localiser.Text(CustomerStatementsStringKeys.ErrorCustomerRequired);
            // Must follow the assignment above, because setting error resets the field pin to the
            // general line.
            errorAt = StatementField.Customer;
            NotifyChooser();
            return;
        }

        // Rejects a period ending after today and carries the ready-made message naming today.
        if (!TryReadPeriod(out var range, out var problem))
        {
            error = problem;
            NotifyChooser();
            return;
        }

        await OpenAsync(customerUid, range, cancellationToken).ConfigureAwait(true);
    }

    public async Task OpenAsync(Guid uid, ReportRange range, CancellationToken cancellationToken = default)
    {
        // A second open while one is running is ignored rather than queued.
        if (busy || disposed) return;

        // Any earlier read still pending is cancelled and its source released before a new linked
        // source replaces it.
        openingRequest?.Cancel();
        openingRequest?.Dispose();
        openingRequest = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = openingRequest.Token;

        // A missing signed-in actor or an unknown customer fails before any read, and the stage
        // and held statement are left as they were.
        var actor = sources.Actor();
        var who = sources.Customer(uid);
        if (actor is null || who is null)
        {
            error = localiser.Text(CustomerStatementsStringKeys.Failed);
            NotifyChooser();
            return;
        }

        // Set only after the cheap checks, so those early returns never leave the screen stuck
        // busy.
        busy = true;
        Notify(nameof(IsBusy));

        try
        {
            // The period's calendar days become UTC bounds on the shop's business calendar.
            var dates = sources.Calendar().Bounds(range.From, range.To);
            // The exclusive end less one millisecond gives an inclusive upper bound, so March 1 to
            // 31 covers up to the last millisecond of the 31st; at most LineLimit lines are read.
            var query = KhataQuery.Between(uid, dates.StartUtc,
                dates.EndUtcExclusive.AddMilliseconds(-1), LineLimit);

            // The read runs on the thread pool with the linked token, then returns to the captured
            // context before any bound state is touched.
            var outcome = await Task.Run(() => sources.View(actor, query, token), token).ConfigureAwait(true);
            if (disposed) return;

            // Any verdict other than Executed is a refusal; a locked licence gets its own
            // back-office text, everything else the generic refusal.
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                error = localiser.Text(outcome.Verdict == GuardVerdict.LicenceLocked
                    ? AccessStringKeys.LockedBackOffice
                    : CustomerStatementsStringKeys.Refused);

                // A refusal drops the held statement as well, so figures from an earlier customer
                // are not left on screen.
                stage = StatementStage.Choose;
                readIsHeld = false;
                NotifyAll();
                return;
            }

            // All held values change together before readIsHeld is set, so no property reads a mix
            // of old and new.
            current = who;
            currentPeriod = range;
            currentKhata = outcome.Result;
            currentFigures = StatementFigures.From(outcome.Result, sources.Currency);
            composedRows = null;
            linePage = 0;
            // The first-line lookup is only paid for when the period is empty, the one case the
            // empty-state text needs it.
            accountStart = currentFigures.IsEmpty ? sources.FirstLineDay(uid) : null;

            readIsHeld = true;
            error = string.Empty;
            statementMessage = string.Empty;
            stage = StatementStage.Statement;

            // Written to the field, not the property, so the chooser shows the opened customer
            // without clearing the error; NotifyAll below refreshes it.
            customer = new PickerOption(who.Uid, who.Name, who.Phone);
            // Keeps the picker on the opened range, which matters when the period came from a
            // request or an offered range.
            Duration.SelectRange(range);
            NotifyAll();
        }
        catch (OperationCanceledException) { return; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            error = localiser.Text(CustomerStatementsStringKeys.Failed);
            stage = StatementStage.Choose;
            readIsHeld = false;
            NotifyAll();
        }
        finally
        {
            // Runs on every exit, including a refusal and cancellation, so busy never stays set.
            busy = false;
            Notify(nameof(IsBusy));
        }
    }

    public async Task ShowOfferedPeriodAsync(CancellationToken cancellationToken = default)
    {
        // Only acts when an offered range exists and a customer is held; both are null on the
        // chooser.
        if (OfferedPeriod is not { } offered || current is not { } who) return;

        await OpenAsync(who.Uid, offered, cancellationToken).ConfigureAwait(true);
    }

    public async Task SavePdfAsync(
        Func<string, byte[], CancellationToken, Task<string>> save,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(save);

        // Quietly does nothing while busy or when exporting is not allowed.
        if (busy || !CanExport || current is null) return;

        busy = true;
        Notify(nameof(IsBusy));

        try
        {
            // The export record is filed before the document is built; a refusal stops here and
            // nothing is written.
            if (!await RecordExportAsync(StatementExportKind.Pdf, cancellationToken).ConfigureAwait(true))
            {
                Say(localiser.Text(CustomerStatementsStringKeys.Refused), StatementMessageTone.Warning);
                return;
            }

            var document = BuildDocument();
            // The caller's save gets the file name and the PDF bytes and returns the saved path.
            var saved = await save(document.FileStem + ".pdf", sources.Output.Pdf(document), cancellationToken)
                .ConfigureAwait(true);

            // A null or empty path leaves no notice; a real path clears the inline notice and
            // reports through the shared notifier instead.
            if (saved is { Length: > 0 })
            {
                statementMessage = string.Empty;
                sources.Notifier.Info(Text(CustomerStatementsStringKeys.PdfSaved, ("file", saved)));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Say(localiser.Text(CustomerStatementsStringKeys.PdfFailed), StatementMessageTone.Warning);
        }
        finally
        {
            busy = false;
            // An empty name refreshes every binding, picking up the busy flag and the new notice
            // together.
            Notify(string.Empty);
        }
    }

    public async Task ShareAsync(CancellationToken cancellationToken = default)
    {
        // Same guard as SavePdfAsync: nothing to share while busy or when the statement cannot be
        // exported.
        if (busy || !CanExport || current is null) return;

        busy = true;
        Notify(nameof(IsBusy));

        try
        {
            // As with the PDF, the record comes first and a refusal means nothing is handed to the
            // share path.
            if (!await RecordExportAsync(StatementExportKind.Share, cancellationToken).ConfigureAwait(true))
            {
                Say(localiser.Text(CustomerStatementsStringKeys.Refused), StatementMessageTone.Warning);
                return;
            }

            var document = BuildDocument();
            // The customer's phone and a composed message go with the document to the share
            // service.
            var result = await sources.Output.ShareAsync(
                document, current.Phone, Composer().ShareMessage(document), cancellationToken).ConfigureAwait(true);

            // The branches are tried in order: not saved is a failure, pasted or copied with the
            // app open is info, and the two fallbacks without an app are warnings.
            if (!result.Saved)
            {
                Say(localiser.Text(CustomerStatementsStringKeys.ShareFailed), StatementMessageTone.Warning);
            }
            else if (result.Pasted)
            {
                Say(Text(CustomerStatementsStringKeys.SharePasted, ("file", result.FileName)),
                    StatementMessageTone.Info);
            }
            else if (result.AppOpened && result.OnClipboard)
            {
                Say(Text(CustomerStatementsStringKeys.ShareCopied, ("file", result.FileName)),
                    StatementMessageTone.Info);
            }
            else if (result.OnClipboard)
            {
                Say(Text(CustomerStatementsStringKeys.ShareCopiedNoApp, ("file", result.FileName)),
                    StatementMessageTone.Warning);
            }
            else
            {
                Say(Text(CustomerStatementsStringKeys.ShareDoneNoApp, ("file", result.FileName)),
                    StatementMessageTone.Warning);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Say(localiser.Text(CustomerStatementsStringKeys.ShareFailed), StatementMessageTone.Warning);
        }
        finally
        {
            busy = false;
            Notify(string.Empty);
        }
    }

    public void Dispose()
    {
        // Marks the screen so awaited continuations stop, then cancels any read in flight.
        disposed = true;
        openingRequest?.Cancel();
        openingRequest?.Dispose();
    }

    // ------------------------------------------------------------------ internals

    protected override void Resolve()
    {
        // Rebuilt here so table text follows a change of language.
        tableChrome = TableChromeText.From(localiser, formatter);

        // Drops the composed rows so their localised labels are rebuilt on next read.
        composedRows = null;
    }

    /// <summary>
    /// Today on the business calendar, the same day the period check and the picker use.
    /// </summary>
    private DateOnly Today() => sources.Calendar().DayOf(sources.Now());

    /// <summary>
    /// Built fresh each call from the current localiser, formatter and calendar.
    /// </summary>
    private StatementComposer Composer() => new(localiser, formatter, sources.Calendar());

    /// <summary>
    /// Named arguments become an ordinal dictionary; two arguments with the same name would make
    /// ToDictionary throw.
    /// </summary>
    private string Text(ResourceKey key, params (string Name, string Value)[] arguments) =>
        localiser.Text(key, arguments.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal));

    /// <summary>
    /// Assumes a held statement; the exports check current before calling it.
    /// </summary>
    private StatementDocument BuildDocument() =>
        Composer().Document(current!, currentPeriod, currentKhata, currentFigures, sources.Shop(), sources.Now());

    private void Say(string text, StatementMessageTone tone)
    {
        // Only stores the text and tone; the caller's finally block raises the change.
        statementMessage = text;
        statementMessageTone = tone;
    }

    /// <summary>
    /// One record per confirmed export: who took a statement of this customer out, and over which
    /// period.
    /// </summary>
    private async Task<bool> RecordExportAsync(StatementExportKind kind, CancellationToken cancellationToken)
    {
        // No signed-in actor counts as a refusal.
        var actor = sources.Actor();
        if (actor is null) return false;

        // The record names the customer, the kind of export, the held period and its line count.
        var outcome = await sources.RecordExport(
            actor,
            new StatementExportRequest(current!.Uid, kind, currentPeriod.From, currentPeriod.To, currentFigures.Lines),
            cancellationToken).ConfigureAwait(true);

        // Only an Executed verdict lets the export go ahead.
        return outcome.Verdict == GuardVerdict.Executed;
    }

    /// <summary>
    /// A period ending after today is refused; today itself stays allowed.
    /// </summary>
    private bool TryReadPeriod(out ReportRange range, out string problem)
    {
        // The range is filled even when refused, since out parameters must be set.
        problem = string.Empty;
        range = Duration.Selection.Range;

        var today = Today();
        // With today the 10th, a period ending on the 10th passes and one ending on the 11th is
        // refused.
        if (range.To > today)
        {
            problem = Text(CustomerStatementsStringKeys.ErrorAfterToday,
                ("today", formatter.BusinessDate(today)));
            return false;
        }

        return true;
    }

    private void OnPeriodApplied()
    {
        // A new period clears any earlier message, including a customer error.
        error = string.Empty;
        NotifyChooser();

        // Fire and forget: the returned task is discarded, and ShowStatementAsync itself refuses
        // while busy.
        if (customer?.Key is Guid) _ = ShowStatementAsync();
    }

    private void OnDurationApplied(object? sender, DurationSelection selection) => OnPeriodApplied();

    // ----- customer search

    private void ReloadCustomers()
    {
        // The bump comes before the search so any LoadAsync already awaiting sees it is stale.
        customersGeneration++;

        FillCustomers(sources.FindCustomers(customerQuery));
    }

    private void FillCustomers(IReadOnlyList<StatementCustomer> customers)
    {
        // Replaced wholesale; an empty result leaves the list empty, and the view shows the
        // no-matches text.
        CustomerOptions.Clear();
        foreach (var candidate in customers)
            CustomerOptions.Add(new PickerOption(candidate.Uid, candidate.Name, candidate.Phone));
    }

    private void NotifyChooser()
    {
        // Raises only the chooser's properties, leaving the statement bindings alone.
        Notify(nameof(Customer));
        Notify(nameof(ChooserNotice));
        Notify(nameof(Error));
        Notify(nameof(HasError));
        Notify(nameof(CustomerMessage));
        Notify(nameof(GeneralError));
        Notify(nameof(HasGeneralError));
    }

    private void NotifyAll()
    {
        // An empty property name tells bindings every property changed; Changed then tells the
        // host.
        Notify(string.Empty);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/*
 * Backs the stock-transfers screen by sorting transfers into three status lists (to send, on the
 * road, done) and showing one list at a time as a searchable, sorted, paged set of rows. LoadAsync
 * reads the lists, place names and user names on a background task, then stores them on the
 * caller's context. A generation counter drops any load that a newer one has overtaken. Resolve
 * rebuilds every localised text, the chips with their counts, and the visible rows from the stored
 * lists and the current chip, search, sort and page state. Opening a transfer document hides the
 * list, and closing it reloads the data. The shell's dialog flags combine the leave question with
 * the document's own dialog.
 */
using System.Collections.ObjectModel;
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The stock-transfers list: search, a three-way status filter with carrying counts, paging,
/// and the open transfer takes the whole workspace until it is done.</summary>
[EditionFeature(Feature.StockTransfers)]
public sealed class TransfersPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource
{
    /// <summary>Rows per page.</summary>
    public const int PageSize = 25;

    /// <summary>How many transfers each status category reads, before search and paging.</summary>
    private const int ReadLimit = 200;

    /// <summary>
    /// Chip keys are compared against ChipOption.Key and against the chip field to pick the pool of
    /// rows, the when-column heading and the empty-list text.
    /// </summary>
    private const string ChipToSendKey = "to-send";

    private const string ChipOnRoadKey = "on-road";

    private const string ChipDoneKey = "done";

    private readonly TransferPageContext page;

    /// <summary>
    /// Each of the three status lists is cleared and refilled on every applied load, and their
    /// counts feed the chips and the IsOneLocation and IsFirst flags.
    /// </summary>
    private readonly List<StockTransfer> toSend = [];

    private readonly List<StockTransfer> onRoad = [];

    private readonly List<StockTransfer> done = [];

    /// <summary>
    /// The chip starts on to-send, and the first load switches it to on-road if nothing is waiting
    /// to be sent but something is on the road.
    /// </summary>
    private string chip = ChipToSendKey;

    /// <summary>
    /// ReconcileChips assigns this field directly, so rebuilding the chips never goes through the
    /// setter's page reset and refresh.
    /// </summary>
    private ChipOption? selectedChip;

    /// <summary>
    /// This flag is true while Chips is cleared and refilled, so any value pushed into SelectedChip
    /// during the rebuild is ignored.
    /// </summary>
    private bool reconciling;

    /// <summary>
    /// An id missing from either name map shows as an empty name rather than failing.
    /// </summary>
    private IReadOnlyDictionary<Guid, string> placeNames = new Dictionary<Guid, string>();

    private IReadOnlyDictionary<Guid, string> userNames = new Dictionary<Guid, string>();

    private string searchText = string.Empty;

    /// <summary>
    /// Stays false until the first load is applied, which keeps the list and both empty screens
    /// hidden; only that first load may switch the chip.
    /// </summary>
    private bool loaded;

    /// <summary>
    /// Each LoadAsync takes the next number, and only the load still holding the latest number
    /// writes its result.
    /// </summary>
    private int loadGeneration;

    /// <summary>
    /// Comes from page.StockPlaces(), and fewer than two places turns off creating transfers.
    /// </summary>
    private int stockPlaceCount;

    private int pageIndex;

    /// <summary>
    /// False by default, so rows come newest first.
    /// </summary>
    private bool oldestFirst;

    /// <summary>
    /// Holds the row count after the search filter and before paging, and PageCount is derived from
    /// it.
    /// </summary>
    private int totalRows;

    /// <summary>
    /// Held while the page is shown and disposed when it is hidden.
    /// </summary>
    private IDisposable? leaveRegistration;

    /// <summary>
    /// While this is set the document replaces the list, and NewTransfer refuses to open a second
    /// one.
    /// </summary>
    private TransferDocumentViewModel? document;

    /// <summary>Initialises the page and everything it owns.</summary>
    /// <param name="page">The page's shared context.</param>
    /// <param name="approvals">Approve and reject an order awaiting permission.</param>
    public TransfersPageViewModel(
        TransferPageContext page,
        PageApprovals approvals)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(approvals);

        this.page = page;
        this.Approvals = approvals;
        // The question is given DiscardDraft, which discards the open document's draft when there
        // is one.
        LeaveQuestion = new DraftLeaveQuestion(page.Localiser, DiscardDraft);
        // Re-raises the shell-facing dialog properties whenever the question changes, so the scrim
        // and the announced heading follow it.
        LeaveQuestion.PropertyChanged += (_, _) => NotifyDialogs();
        // PageKeys has to exist before Resolve runs, because Resolve reads the find and new
        // shortcut labels from it.
        this.PageKeys = new PageKeys(page.Localiser, null, SalesCommand.PageFind, SalesCommand.PageNew, SalesCommand.PagePrint);
        this.Resolve();
    }

    /// <summary>The page's keyboard shortcuts: bare letters, since this page has no entry field.</summary>
    public PageKeys PageKeys { get; }

    /// <inheritdoc />
    public ILocaliser Localiser => page.Localiser;

    /// <summary>Approve and reject an order awaiting permission.</summary>
    public PageApprovals Approvals { get; }

    /// <summary>The leave-the-open-transfer question the shell puts over this page.</summary>
    public DraftLeaveQuestion LeaveQuestion { get; }

    /// <summary>Whether the shell must cover the screen with its scrim now.</summary>
    public bool IsAnyDialogOpen => LeaveQuestion.IsOpen || (document?.IsDialogOpen ?? false);

    /// <summary>The showing dialog's heading, announced when it opens; empty when none is.</summary>
    public string DialogName =>
        LeaveQuestion.IsOpen ? LeaveQuestion.Dialog?.Title ?? string.Empty : document?.DialogName ?? string.Empty;

    /// <inheritdoc />
    public NavigationDestination Destination => NavigationDestination.StockTransfers;

    /// <summary>Whether leaving would lose work the clerk typed — an open document with anything in it.</summary>
    public bool IsDirty => document?.NeedsLeaveQuestion ?? false;

    /// <summary>Ask whether to leave.</summary>
    public void AskToLeave(Action proceed) => LeaveQuestion.Ask(proceed);

    /// <summary>Close the open modal.</summary>
    public void DismissDialog()
    {
        // The leave question sits on top, so it alone is closed and any document dialog underneath
        // stays open.
        if (LeaveQuestion.IsOpen)
        {
            LeaveQuestion.Dismiss();
            return;
        }

        if (document?.IsDialogOpen ?? false)
        {
            document.Dismiss();
        }
    }

    private void DiscardDraft() => document?.Discard();

    private void NotifyDialogs()
    {
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(DialogName));
    }

    /// <summary>The open transfer document; null shows the list.</summary>
    public TransferDocumentViewModel? Document => document;

    /// <summary>Whether the open transfer covers this page, replacing the list.</summary>
    public bool IsDocumentOpen => document is not null;

    /// <summary>Whether the list is the thing showing.</summary>
    public bool IsListShowing => document is null && loaded && !IsOneLocation && !IsFirst;

    /// <summary>Whether there is nothing to move between — fewer than two stock places.</summary>
    public bool IsOneLocation =>
        document is null && loaded && stockPlaceCount < 2 && toSend.Count + onRoad.Count + done.Count == 0;

    /// <summary>Whether there are no transfers yet and places to move between.</summary>
    public bool IsFirst => document is null && loaded && !IsOneLocation && toSend.Count + onRoad.Count + done.Count == 0;

    /// <summary>Whether a new transfer can be raised here — permission, and two stock places to move between.</summary>
    public bool CanCreate => page.CanCreate && stockPlaceCount >= 2;

    /// <summary>The status filter, each carrying its count.</summary>
    public ObservableCollection<ChipOption> Chips { get; } = [];

    /// <summary>The rows of the page shown.</summary>
    public BatchCollection<TransferListRowViewModel> Rows { get; } = new BatchCollection<TransferListRowViewModel>();

    /// <summary>The chosen status filter.</summary>
    public ChipOption? SelectedChip
    {
        // The setter ignores null, values arriving during a chip rebuild, and the option already
        // chosen.
        get => selectedChip;
        set
        {
            if (value is null || reconciling || Equals(value, selectedChip))
            {
                return;
            }

            selectedChip = value;
            chip = value.Key;
            // A new filter always starts on the first page.
            pageIndex = 0;
            Refresh();
        }
    }

    /// <summary>Zero-based page shown.</summary>
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // The value is clamped to the page range from the last row rebuild: with 60 rows,
            // PageCount is 3, so 7 becomes 2 and -1 becomes 0.
            var clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            // An unchanged page skips the refresh.
            if (clamped == pageIndex)
            {
                return;
            }

            pageIndex = clamped;
            Refresh();
        }
    }

    /// <summary>Orders the list by the when column, newest first or oldest first.</summary>
    /// <param name="newestFirst">Whether the newest transfer comes first.</param>
    public void SortByWhen(bool newestFirst)
    {
        // Rows are always sorted newest first and then reversed when this flag is set.
        oldestFirst = !newestFirst;
        pageIndex = 0;
        Refresh();
    }

    /// <summary>Transfers matching the search, before paging.</summary>
    public int TotalRows => totalRows;

    /// <summary>How many pages there are.</summary>
    public int PageCount => Math.Max(1, (totalRows + PageSize - 1) / PageSize);

    /// <summary>Transfers matching this text against the number, the routes, the lines, and the reference.</summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            // Null is treated as empty, and every assignment goes back to the first page and
            // refreshes, even if the text is the same.
            searchText = value ?? string.Empty;
            pageIndex = 0;
            Refresh();
        }
    }

    /// <summary>
    /// This and the following text properties are filled by Resolve, which the constructor runs and
    /// which rebuilds them whenever it runs again.
    /// </summary>
    public string SearchPlaceholder { get; private set; } = string.Empty;

    public string SearchName { get; private set; } = string.Empty;

    public string SearchClearLabel { get; private set; } = string.Empty;

    public string FindKey { get; private set; } = string.Empty;

    public string NewLabel { get; private set; } = string.Empty;

    public string NewKey { get; private set; } = string.Empty;

    public string ChipsName { get; private set; } = string.Empty;

    public string ColumnNumber { get; private set; } = string.Empty;

    public string ColumnRoute { get; private set; } = string.Empty;

    public string ColumnLines { get; private set; } = string.Empty;

    public string ColumnStatus { get; private set; } = string.Empty;

    /// <summary>
    /// Its heading depends on the chip: on-road and finished for those chips, raised for to-send.
    /// </summary>
    public string ColumnWhen { get; private set; } = string.Empty;

    public string ColumnWho { get; private set; } = string.Empty;

    /// <summary>The shared table texts.</summary>
    public TableChromeText TableChrome { get; private set; } = null!;

    /// <summary>
    /// Set by ReconcileRows rather than from a fixed resource, and empty whenever the page has
    /// rows.
    /// </summary>
    public string EmptyText { get; private set; } = string.Empty;

    public string OneLocationHeading { get; private set; } = string.Empty;

    public string OneLocationText { get; private set; } = string.Empty;

    public string FirstHeading { get; private set; } = string.Empty;

    public string FirstText { get; private set; } = string.Empty;

    /// <summary>The empty screen's action, the new transfer — empty when nothing can be raised.</summary>
    public string FirstActionText => CanCreate ? NewLabel : string.Empty;

    /// <summary>The text telling when a transfer left: sent today, or how many days it has been on the road.</summary>
    /// <param name="page">The page's shared context.</param>
    /// <param name="left">When the transfer was dispatched.</param>
    /// <returns>The text shown.</returns>
    public static string OnRoadText(TransferPageContext page, DateTimeOffset left)
    {
        ArgumentNullException.ThrowIfNull(page);

        // Whole-day difference: dispatched on day 100 with today day 103 gives 3, which uses the
        // plural days-on-road text; a later dispatch day is floored to 0.
        var day = page.Reads.DayOf(left);
        var days = Math.Max(0, page.Reads.Today().DayNumber - day.DayNumber);
        var date = page.Formatter.BusinessDate(day);
        // Zero days uses the sent-today text, and both texts carry the formatted dispatch date.
        if (days != 0)
        {
            return page.Localiser.Plural(
                TransferStringKeys.DaysOnRoad,
                days,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["date"] = date,
                    ["count"] = page.Formatter.Count(days),
                });
        }

        return page.Text(TransferStringKeys.SentToday, ("date", date));
    }

    /// <summary>Loads the open transfers and the stock places.</summary>
    /// <param name="cancellationToken">Cancels the load.</param>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Numbers this load so that a slower, older load finishing later cannot overwrite it.
        var mine = ++loadGeneration;
        // The actor is taken on the calling thread, before the work moves to the background task.
        var actor = page.Actors.BeginActionAs();
        // ConfigureAwait(true) brings the continuation back to the caller's context, where the
        // lists and rows are changed. A cancellation or failure throws here and leaves the stored
        // lists untouched.
        var read = await Task.Run(() => ReadAsync(actor, cancellationToken), cancellationToken).ConfigureAwait(true);
        // A newer load has started, so this result is dropped.
        if (mine != loadGeneration)
        {
            return;
        }

        toSend.Clear();
        onRoad.Clear();
        done.Clear();
        toSend.AddRange(read.ToSend);
        onRoad.AddRange(read.OnRoad);
        done.AddRange(read.Done);
        stockPlaceCount = read.StockPlaceCount;
        placeNames = read.PlaceNames;
        userNames = read.UserNames;
        // Only on the first load, and only when nothing is waiting to be sent while something is
        // on the road.
        if (!loaded && toSend.Count == 0 && onRoad.Count > 0)
        {
            chip = ChipOnRoadKey;
        }

        // Set before Refresh so the visibility flags see the data as loaded.
        loaded = true;
        Refresh();
    }

    void IPageLifecycle.OnShown(bool firstTime)
    {
        // Registers only once per showing. If DraftLeave is null the field stays null and
        // registering is tried again on the next show.
        leaveRegistration ??= page.DraftLeave?.Register(this);

        if (!firstTime)
        {
            // Later showings reload through KeptPageRefresh, and this call is not awaited.
            _ = KeptPageRefresh.RunAsync(() => LoadAsync());
        }
    }

    void IPageLifecycle.OnHidden()
    {
        // Clearing the field lets the next OnShown register again.
        leaveRegistration?.Dispose();
        leaveRegistration = null;
    }

    /// <summary>Opens a new transfer for raising.</summary>
    public void NewTransfer()
    {
        // Refuses when creating is not allowed, there are fewer than two places, or a document is
        // already open.
        if (!CanCreate || document is not null)
        {
            return;
        }

        // A null transfer makes the document a new, unraised one.
        Open(new TransferDocumentViewModel(page, null));
    }

    /// <summary>Opens a transfer from the list.</summary>
    /// <param name="uid">The transfer opened.</param>
    /// <returns>Whether the transfer was found in the list.</returns>
    public bool OpenTransfer(Guid uid)
    {
        // Only the transfers from the last applied load are searched, so one outside the read
        // limit or filtered out of every list gives false.
        var transfer = toSend.Concat(onRoad).Concat(done).FirstOrDefault(candidate => candidate.Uid == uid);
        if (transfer is null)
        {
            return false;
        }

        Open(new TransferDocumentViewModel(page, transfer));
        return true;
    }

    /// <summary>Loads the page, then opens the transfer an intent names, if it names one.</summary>
    /// <param name="intent">The stock intent being taken.</param>
    /// <param name="cancellationToken">Cancels the load.</param>
    public async Task TakeAsync(StockIntent? intent, CancellationToken cancellationToken = default)
    {
        // Loads first so that the named transfer is in the lists before the lookup.
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        // Only a ShowTransfer intent that carries a document uid opens anything, and a miss is
        // ignored.
        if (intent is { Kind: StockIntentKind.ShowTransfer, DocumentUid: { } uid })
        {
            OpenTransfer(uid);
        }
    }

    /// <summary>Re-reads every piece of resource-backed text.</summary>
    protected override void Resolve()
    {
        var localiser = page.Localiser;
        this.TableChrome = TableChromeText.From(localiser, page.Formatter);
        SearchPlaceholder = localiser.Text(TransferStringKeys.SearchPlaceholder);
        SearchName = localiser.Text(TransferStringKeys.SearchName);
        SearchClearLabel = localiser.Text(TransferStringKeys.SearchClear);
        FindKey = PageKeys.Label(SalesCommand.PageFind);
        NewLabel = localiser.Text(TransferStringKeys.NewTransfer);
        NewKey = PageKeys.Label(SalesCommand.PageNew);

        // The open document's shortcut labels are refreshed along with the page's own.
        document?.RefreshKeys();
        ChipsName = localiser.Text(TransferStringKeys.ChipsName);
        ColumnNumber = localiser.Text(TransferStringKeys.ColumnNumber);
        ColumnRoute = localiser.Text(TransferStringKeys.ColumnRoute);
        ColumnLines = localiser.Text(TransferStringKeys.ColumnLines);
        ColumnStatus = localiser.Text(TransferStringKeys.ColumnStatus);
        ColumnWho = localiser.Text(TransferStringKeys.ColumnWho);
        OneLocationHeading = localiser.Text(TransferStringKeys.OneLocationHeading);
        OneLocationText = localiser.Text(TransferStringKeys.OneLocationText);
        FirstHeading = localiser.Text(TransferStringKeys.FirstHeading);
        FirstText = localiser.Text(TransferStringKeys.FirstText);
        // The when-column heading follows the current chip, so a chip change needs Resolve to run
        // again.
        ColumnWhen = chip switch
        {
            ChipOnRoadKey => localiser.Text(TransferStringKeys.ColumnOnRoad),
            ChipDoneKey => localiser.Text(TransferStringKeys.ColumnFinished),
            _ => localiser.Text(TransferStringKeys.ColumnRaised),
        };
        // Chips and rows are rebuilt last, after the texts they use have been re-read.
        ReconcileChips();
        ReconcileRows();
    }

    /// <summary>
    /// Only an Executed verdict with a result counts, so any other verdict or a null result reads
    /// as an empty list.
    /// </summary>
    private static IReadOnlyList<StockTransfer> Read(GuardedOutcome<IReadOnlyList<StockTransfer>> outcome) =>
        outcome.Verdict == GuardVerdict.Executed ? outcome.Result ?? Array.Empty<StockTransfer>() : Array.Empty<StockTransfer>();

    /// <summary>
    /// Runs three list reads one after another, each capped at ReadLimit, then gathers the place
    /// names and the names of every user the transfers mention.
    /// </summary>
    private async Task<TransfersRead> ReadAsync(UserActor actor, CancellationToken cancellationToken)
    {
        // The Pending scope fills the to-send list unchanged.
        var awaitingApproval = await page.Operations.List(
                actor,
                new TransferListRequest(TransferListScope.Pending, ReadLimit),
                cancellationToken)
            .ConfigureAwait(false);
        var pending = await page.Operations.List(
                actor,
                new TransferListRequest(TransferListScope.Open, ReadLimit),
                cancellationToken)
            .ConfigureAwait(false);
        // The All scope is capped at ReadLimit before filtering, so done holds only the received
        // or cancelled transfers among those at most 200 read.
        var complete = await page.Operations.List(
                actor,
                new TransferListRequest(TransferListScope.All, ReadLimit),
                cancellationToken)
            .ConfigureAwait(false);
        var sending = Read(awaitingApproval);

        // Only what can still be received shows on the road.
        IReadOnlyList<StockTransfer> onTheRoad = Read(pending).Where(transfer => TransferLifecycle.CanReceive(transfer.Status)).ToArray();
        IReadOnlyList<StockTransfer> finished =
            Read(complete).Where(transfer => transfer.Status is TransferStatus.Received or TransferStatus.Cancelled).ToArray();

        // Place names come from Reads.Places(), and a repeated uid keeps the last name.
        var places = new Dictionary<Guid, string>();
        foreach (var place in page.Reads.Places())
        {
            places[place.Uid] = place.Name;
        }

        var people = new Dictionary<Guid, string>();
        foreach (var transfer in sending.Concat(onTheRoad).Concat(finished))
        {
            foreach (var uid in new Guid?[]
                         {
                             transfer.RequestedByUid, transfer.ApproverUid, transfer.DispatchedByUid,
                             transfer.ReceivedByUid, transfer.CancelledByUid,
                         })
            {
                // Null ids are skipped, and each distinct user is looked up only once however many
                // roles or transfers name them.
                if (uid is { } id && !people.ContainsKey(id))
                {
                    people[id] = page.Reads.NameOf(id);
                }
            }
        }

        // The place count comes from page.StockPlaces(), separately from the places used for
        // names.
        return new TransfersRead(sending, onTheRoad, finished, page.StockPlaces().Count, places, people);
    }

    private string PlaceNameOf(Guid uid) => placeNames.GetValueOrDefault(uid, string.Empty);

    private string UserNameOf(Guid uid) => userNames.GetValueOrDefault(uid, string.Empty);

    private void Open(TransferDocumentViewModel opened)
    {
        // The document is set before Refresh so the list-versus-document flags switch together.
        document = opened;
        // On close the list returns at once with the old data, dialog flags are re-raised, and
        // then a full reload runs.
        opened.Closed += async (_, _) =>
        {
            document = null;
            Refresh();
            NotifyDialogs();
            await LoadAsync().ConfigureAwait(true);
        };
        opened.PropertyChanged += (_, change) =>
        {
            // A null or empty property name means every property may have changed, so the dialog
            // flags are re-raised.
            if (string.IsNullOrEmpty(change.PropertyName) || change.PropertyName == nameof(TransferDocumentViewModel.IsDialogOpen))
            {
                NotifyDialogs();
            }
        };
        // The document's leave request asks the question with an empty continuation.
        opened.LeaveRequested += (_, _) => LeaveQuestion.Ask(() => { });
        Refresh();
    }

    private void ReconcileChips()
    {
        reconciling = true;
        try
        {
            Chips.Clear();
            // Chips are always built in the order to-send, on-road, done, each showing its list's
            // formatted count, with on-road in the warning tone.
            Chips.Add(new ChipOption(ChipToSendKey, page.Localiser.Text(TransferStringKeys.ChipToSend), page.Formatter.Count(toSend.Count), StatTone.Neutral));
            Chips.Add(new ChipOption(ChipOnRoadKey, page.Localiser.Text(TransferStringKeys.ChipOnTheRoad), page.Formatter.Count(onRoad.Count), StatTone.Warn));
            Chips.Add(new ChipOption(ChipDoneKey, page.Localiser.Text(TransferStringKeys.ChipDone), page.Formatter.Count(done.Count), StatTone.Neutral));
            // First never misses, because chip only ever holds one of the three keys built above.
            selectedChip = Chips.First(each => each.Key == chip);
        }
        finally
        {
            // Cleared in finally so that a failure during the rebuild cannot leave the setter
            // permanently ignoring input.
            reconciling = false;
        }

        // Raised after the flag clears, so bindings reading back the new option are not ignored.
        Notify(nameof(SelectedChip));
    }

    private void ReconcileRows()
    {
        var pool = chip switch
        {
            ChipOnRoadKey => onRoad,
            ChipDoneKey => done,
            _ => toSend,
        };
        // A term made only of spaces counts as no search.
        var term = searchText.Trim();
        var matching = new List<TransferListRowViewModel>();
        foreach (var transfer in pool)
        {
            var row = RowOf(transfer);
            // Case-insensitive substring match on the row's search text, which joins the number,
            // both place names, the reference and every product name with spaces.
            if (term.Length == 0 || row.Search.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                matching.Add(row);
            }
        }

        // Rows are sorted by each row's moment, newest first. Reversing for oldest-first also
        // reverses the order of equal moments.
        matching = matching.OrderByDescending(row => row.At).ToList();
        if (oldestFirst)
        {
            matching.Reverse();
        }

        totalRows = matching.Count;
        // The page is re-clamped to the new row count: with 60 matches PageCount is 3, so page 5
        // becomes 2 and shows rows 50 to 59.
        pageIndex = Math.Clamp(pageIndex, 0, Math.Max(0, PageCount - 1));
        var pageRows = matching.Skip(pageIndex * PageSize).Take(PageSize).ToList();

        KeptPageRefresh.Replace(Rows, pageRows);
        // The empty text names the search term when there is one, otherwise it gives the chip's
        // own empty message.
        EmptyText = Rows.Count > 0
            ? string.Empty
            : term.Length > 0
                ? page.Text(TransferStringKeys.EmptySearch, ("term", term))
                : page.Localiser.Text(chip switch
                {
                    ChipOnRoadKey => TransferStringKeys.EmptyOnTheRoad,
                    ChipDoneKey => TransferStringKeys.EmptyDone,
                    _ => TransferStringKeys.EmptyToSend,
                });
    }

    private TransferListRowViewModel RowOf(StockTransfer transfer)
    {
        var source = PlaceNameOf(transfer.SourceLocationUid);
        var destination = PlaceNameOf(transfer.DestinationLocationUid);
        // Status text and tone both come from the page context's mapping.
        var (statusText, statusTone) = page.StatusOf(transfer.Status);
        return new TransferListRowViewModel(
            transfer.Uid,
            transfer.DocumentNumber,
            page.Text(TransferStringKeys.Route, ("from", source), ("to", destination)),
            page.Formatter.Count(transfer.Lines.Count),
            statusText,
            statusTone,
            WhenOf(transfer),
            WhoOf(transfer),
            string.Join(' ', new[] { transfer.DocumentNumber, source, destination, transfer.Reference }
                .Concat(transfer.Lines.Select(line => line.ProductName))),
            MomentOf(transfer));
    }

    /// <summary>
    /// The sort moment is the cancel time for a cancelled transfer and the receive time for a
    /// received one, otherwise dispatch, then request. With none of them it is the default value,
    /// which sorts last when newest comes first.
    /// </summary>
    private static DateTimeOffset MomentOf(StockTransfer transfer) =>
        transfer.Status == TransferStatus.Cancelled && transfer.CancelledAt is { } cancelled
            ? cancelled
            : transfer.Status == TransferStatus.Received && transfer.ReceivedAt is { } received
                ? received
                : transfer.DispatchedAt ?? transfer.RequestedAt ?? default;

    /// <summary>
    /// Uses the same precedence as MomentOf, but a dispatched transfer shows on-road wording
    /// instead of a plain date.
    /// </summary>
    private string WhenOf(StockTransfer transfer)
    {
        if (transfer.Status == TransferStatus.Cancelled && transfer.CancelledAt is { } cancelled)
        {
            return page.Text(TransferStringKeys.FinishedCancelled, ("date", page.Formatter.DateAndTime(cancelled)));
        }

        if (transfer.Status == TransferStatus.Received && transfer.ReceivedAt is { } received)
        {
            return page.Text(TransferStringKeys.FinishedReceived, ("date", page.Formatter.DateAndTime(received)));
        }

        if (transfer.DispatchedAt is { } dispatched)
        {
            return OnRoadText(page, dispatched);
        }

        return transfer.RequestedAt is { } requested ? page.Formatter.DateAndTime(requested) : string.Empty;
    }

    private string WhoOf(StockTransfer transfer)
    {
        // A missing uid gives an empty cell, while an unknown uid still gives the text with an
        // empty name.
        string Named(ResourceKey key, Guid? uid) =>
            uid is { } id ? page.Text(key, ("name", UserNameOf(id))) : string.Empty;
        // Each status names the person of its latest step, and any status not listed falls back to
        // whoever asked for the transfer.
        return transfer.Status switch
        {
            TransferStatus.Cancelled => Named(TransferStringKeys.WhoCancelled, transfer.CancelledByUid),
            TransferStatus.Received => Named(TransferStringKeys.WhoReceived, transfer.ReceivedByUid),
            TransferStatus.InTransit or TransferStatus.PartiallyReceived =>
                Named(TransferStringKeys.WhoSent, transfer.DispatchedByUid),
            TransferStatus.Approved =>
                Named(TransferStringKeys.WhoApproved, transfer.ApproverUid),
            _ => Named(TransferStringKeys.WhoAsked, transfer.RequestedByUid),
        };
    }

    /// <summary>
    /// Carries one background read back to the calling context in a single value, so the result is
    /// applied as a whole or dropped.
    /// </summary>
    private sealed record TransfersRead(
        IReadOnlyList<StockTransfer> ToSend,
        IReadOnlyList<StockTransfer> OnRoad,
        IReadOnlyList<StockTransfer> Done,
        int StockPlaceCount,
        IReadOnlyDictionary<Guid, string> PlaceNames,
        IReadOnlyDictionary<Guid, string> UserNames);
}

/*
 * Keeps a paged, expandable list of one customer's documents for a single tab of the customer
 * screen, with derived tabs supplying the reads and the texts. LoadAsync runs the read off-thread
 * and hands its answer to Apply, which stores the page, resets the texts and calls Redraw to
 * rebuild Rows. ToggleAsync caches each document's lines and Redraw splices them under the one
 * expanded row. The version and itemsVersion counters, bumped by each new request, Reset and
 * Cancel, make any late answer change nothing.
 */
namespace TalroVia.Presentation.ViewModels;

using Localisation;
using Status;
using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Views;

/// <summary>One tab on the customer screen: a paged answer read for one customer, the words its
/// columns use, and which document row is expanded. Derived tabs supply the reads and the
/// texts.</summary>
public abstract partial class CustomerHistoryTab : LocalisedViewModel, IDisposable
{
    public const int PageSize = 25;
    public CustomerHistoryTabs Kind { get; }
    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }
    protected INotifier Notifier { get; }

    public abstract string SearchPlaceholder { get; }
    public abstract string Title { get; }

    /// <summary>
    /// Runs inside Task.Run; the returned function is invoked back on the awaiting context, and a
    /// null result is treated as a failed read.
    /// </summary>
    protected abstract Task<Func<CustomerHistoryPageData>?> ReadAsync(UserActor actor, CustomerHistoryContext context,
        int page, CancellationToken cancellationToken);

    /// <summary>
    /// A null result makes ToggleAsync show the lines-failed warning instead of expanding.
    /// </summary>
    protected abstract Task<Func<IReadOnlyList<CustomerHistoryRow>>?> ReadItemsAsync(UserActor actor,
        CustomerHistoryRow document, CancellationToken cancellationToken);

    protected abstract bool OpenDocument(Guid documentUid);

    protected abstract void ResolveWords(Dictionary<string, string> words);

    /// <summary>
    /// Receives the total row count of the whole answer, not the size of the current page.
    /// </summary>
    protected abstract string CaptionFor(int total);

    /// <summary>
    /// Receives the customer's name and yields the heading and body shown when the unfiltered
    /// answer is empty.
    /// </summary>
    protected abstract (string Heading, string Body) EmptyStateFor(string name);

    private static readonly TimeSpan SkeletonAfter = TimeSpan.FromMilliseconds(400);
    private readonly IActorSource actors;
    /// <summary>
    /// The current page's document rows as read, without any expanded lines; Redraw derives Rows
    /// from these.
    /// </summary>
    private readonly List<CustomerHistoryRow> documents = new();
    /// <summary>
    /// Lines already read per document, kept across pages and re-reads of the same customer so
    /// re-expanding needs no read.
    /// </summary>
    private readonly Dictionary<Guid, IReadOnlyList<CustomerHistoryRow>> openedItems = new();
    /// <summary>
    /// Context of the last applied answer; lastAsked is the last one requested, which may still be
    /// in flight or have failed.
    /// </summary>
    private CustomerHistoryContext? loadedFor;
    private CustomerHistoryContext? lastAsked;
    private CancellationTokenSource? reading;
    private CancellationTokenSource? opening;
    /// <summary>
    /// Generation numbers: each request captures its own value and drops its answer if the field
    /// has moved on since.
    /// </summary>
    private int version;
    private int itemsVersion;
    private int pageIndex;
    private int totalRows;
    private bool hasAnswer;
    private bool isSkeleton;
    private Guid? expanded;
    private bool disposed;

    protected CustomerHistoryTab(CustomerHistoryTabs kind, ILocaliser localiser, IValueFormatter formatter,
        IActorSource actors, INotifier notifier)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(notifier);
        Kind = kind;
        Localiser = localiser;
        Formatter = formatter;
        this.actors = actors;
        Notifier = notifier;
    }

    public event EventHandler? PageRequested;

    public BatchCollection<CustomerHistoryRow> Rows { get; } = new();
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();
    public TableChromeText TableChrome { get; private set; } = null!;
    public string Caption { get; private set; } = string.Empty;
    public string EmptyText { get; private set; } = string.Empty;
    public string Footnote { get; protected set; } = string.Empty;
    public string TryAgainLabel { get; private set; } = string.Empty;
    public string LoadingText { get; private set; } = string.Empty;
    public string EmptyHeading { get; private set; } = string.Empty;
    public string EmptyBody { get; private set; } = string.Empty;

    /// <summary>Zero-based; clamped at zero. A change raises <see cref="PageRequested"/>.</summary>
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // Negative pages become zero, so setting -3 on page 0 is a no-op and raises no event.
            int clamped = Math.Max(0, value);
            if (clamped == pageIndex)
            {
                return;
            }
            pageIndex = clamped;
            Notify(nameof(PageIndex));
            PageRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Never below one: 0 rows gives 1 page, 51 rows give ceil(51 / 25) = 3.
    /// </summary>
    public int PageCount => Math.Max(1, (int)Math.Ceiling(totalRows / (double)PageSize));
    public int TotalRows => totalRows;
    public string Notice => notice;
    public bool HasNotice => notice.Length > 0;
    public bool HasFailure => failure.Length > 0;
    public string Failure => failure;
    public bool IsSkeleton => isSkeleton;
    /// <summary>
    /// A failed read keeps hasAnswer, so the previous table stays visible next to the failure text.
    /// </summary>
    public bool ShowsTable => hasAnswer && !ShowsEmptyState;

    /// <summary>The unfiltered answer is empty, so the tab shows its empty state; a filtered
    /// answer with no rows shows the table with <see cref="EmptyText"/> instead.</summary>
    public bool ShowsEmptyState
    => hasAnswer && !HasFailure && totalRows == 0 && loadedFor is { IsFiltered: false };

    private string failure = string.Empty;
    private string notice = string.Empty;

    /// <summary>Whether the tab holds a successful answer read for exactly this context.</summary>
    public bool HoldsAnswerFor(CustomerHistoryContext context)
    => hasAnswer && failure.Length == 0 && Equals(loadedFor, context);

    /// <summary>Invalidates every pending read and opening and clears the answer.</summary>
    public void Reset()
    {
        // Bumping both counters makes any read or opening still in flight return without touching
        // state when it completes.
        version++;
        itemsVersion++;
        reading?.Cancel();
        opening?.Cancel();
        loadedFor = null;
        lastAsked = null;
        hasAnswer = false;
        isSkeleton = false;
        failure = string.Empty;
        notice = string.Empty;
        expanded = null;
        totalRows = 0;
        pageIndex = 0;
        documents.Clear();
        openedItems.Clear();
        Rows.ReplaceAll(Array.Empty<CustomerHistoryRow>());
        NotifyAll();
    }

    /// <summary>Back to the first page without raising <see cref="PageRequested"/>; the caller
    /// owns the request. Notifies only when the page actually changed.</summary>
    public void ResetPage()
    {
        if (pageIndex != 0)
        {
            pageIndex = 0;
            Notify(nameof(PageIndex));
        }
    }

    /// <summary>Reads page <see cref="PageIndex"/> for <paramref name="context"/>. With no answer
    /// yet for this customer the skeleton appears after 400 ms. A superseded answer changes
    /// nothing; a failed one sets <see cref="Failure"/>.</summary>
    public async Task LoadAsync(CustomerHistoryContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (disposed)
        {
            return;
        }
        // Claims this request's generation before cancelling the previous read, so that read's
        // late completion is ignored.
        int mine = ++version;
        reading?.Cancel();
        reading?.Dispose();
        reading = new CancellationTokenSource();
        var token = reading.Token;
        // The page is captured now, so a later PageIndex change cannot mix into this request;
        // Apply writes it back without raising PageRequested.
        int page = pageIndex;
        lastAsked = context;
        var actor = actors.BeginActionAs();
        // Paging or re-filtering the same customer keeps showing the old rows, so the skeleton is
        // only for a first answer or a different customer.
        bool awaitingFirstAnswer = !hasAnswer || !Equals(loadedFor?.CustomerUid, context.CustomerUid);

        try
        {
            Task<Func<CustomerHistoryPageData>?> read = Task.Run(() => ReadAsync(actor, context, page, token), token);
            // With a failure on screen the skeleton is skipped, leaving the failure visible while
            // the retry runs.
            if (awaitingFirstAnswer && failure.Length == 0)
            {
                Task delay = Task.Delay(SkeletonAfter, token);
                // If the read finishes within 400 ms no skeleton appears; if it takes 900 ms the
                // skeleton shows from 400 ms until the answer. A cancelled delay also wins the
                // race, hence the token check.
                if (await Task.WhenAny(read, delay).ConfigureAwait(true) != read
                    && mine == version && !token.IsCancellationRequested)
                {
                    isSkeleton = true;
                    Notify(nameof(IsSkeleton));
                }
            }
            Func<CustomerHistoryPageData>? finish = await read.ConfigureAwait(true);
            // Checked after the await because Reset, Cancel, another load or Dispose may have
            // happened meanwhile.
            if (mine != version || disposed)
            {
                return;
            }
            isSkeleton = false;
            if (finish is null)
            {
                Fail();
                return;
            }
            // finish() runs here, on the awaiting context, so the page data is built where the
            // rows are bound.
            Apply(context, page, finish());
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        {
            if (mine == version && !disposed)
            {
                isSkeleton = false;
                Fail();
            }
        }
    }

    /// <summary>Re-reads for the context last asked for; nothing asked yet, nothing to re-read.</summary>
    public Task ReloadAsync() => lastAsked is { } asked ? LoadAsync(asked) : Task.CompletedTask;

    /// <summary>Expands or collapses a document row. Collapsing and re-opening already read lines
    /// are synchronous; a first open reads the lines off-thread, and a failed read leaves the
    /// answer untouched and shows a warning.</summary>
    public async Task ToggleAsync(CustomerHistoryRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (!row.IsDocument || !row.IsExpandable || disposed)
        {
            return;
        }
        // Bumped even when collapsing, so a first open still reading for another row is abandoned
        // and cannot expand afterwards.
        int mine = ++itemsVersion;
        opening?.Cancel();
        // Only one row is expanded at a time; toggling the expanded row collapses it.
        if (expanded == row.Uid)
        {
            expanded = null;
            Redraw();
            return;
        }
        // Lines read before are reused, so re-opening expands at once with no read.
        if (!openedItems.ContainsKey(row.Uid))
        {
            opening?.Dispose();
            opening = new CancellationTokenSource();
            var token = opening.Token;
            var actor = actors.BeginActionAs();
            try
            {
                Func<IReadOnlyList<CustomerHistoryRow>?>? finish = await Task
                    .Run(() => ReadItemsAsync(actor, row, token), token)
                    .ConfigureAwait(true);
                if (mine != itemsVersion || disposed)
                {
                    return;
                }
                if (finish is null)
                {
                    Notifier.Warning(Localiser.Text(CustomerHistoryStringKeys.LinesFailed));
                    return;
                }
                openedItems[row.Uid] = finish()!;
            }
            catch (OperationCanceledException)
            {
                // A cancelled opening is superseded by a newer toggle, Reset or Cancel, so no
                // warning is shown.
                return;
            }
            catch (Exception caught) when (caught is not OutOfMemoryException)
            {
                if (mine == itemsVersion && !disposed)
                {
                    Notifier.Warning(Localiser.Text(CustomerHistoryStringKeys.LinesFailed));
                }
                return;
            }
        }
        expanded = row.Uid;
        Redraw();
    }

    /// <summary>Opens the row's document; false when the row cannot be opened or opening
    /// failed.</summary>
    public bool Open(CustomerHistoryRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Short-circuits: OpenDocument is only asked for rows that allow opening and are
        // documents.
        return row.CanOpen && row.IsDocument && OpenDocument(row.Uid);
    }

    /// <summary>Abandons the tab's pending reads and hides the skeleton.</summary>
    public void Cancel()
    {
        // Unlike Reset this keeps the current answer and rows; it only makes pending answers be
        // ignored.
        version++;
        itemsVersion++;
        reading?.Cancel();
        opening?.Cancel();
        if (isSkeleton)
        {
            isSkeleton = false;
            Notify(nameof(IsSkeleton));
        }
    }

    /// <summary>Stops pending reads; later answers are ignored.</summary>
    public void Dispose()
    {
        // Set first so LoadAsync and ToggleAsync continuations that resume later drop their
        // answers.
        disposed = true;
        reading?.Cancel();
        reading?.Dispose();
        reading = null;
        opening?.Cancel();
        opening?.Dispose();
        opening = null;
        GC.SuppressFinalize(this);
    }

    protected string OpenWord(Func<Guid, bool>? link)
    {
        // Without a link the open column shows no label.
        if (link is null)
        {
            return string.Empty;
        }
        return Localiser.Text(CustomerHistoryStringKeys.Open);
    }

    /// <summary>
    /// Rebuilds every text from the localiser; derived tabs can add or replace column words in
    /// ResolveWords before they are published.
    /// </summary>
    protected override void Resolve()
    {
        TableChrome = TableChromeText.From(Localiser, Formatter);
        TryAgainLabel = Localiser.Text(CustomerHistoryStringKeys.TryAgain);
        var words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["date"] = Localiser.Text(CustomerHistoryStringKeys.ColumnDate),
            ["items"] = Localiser.Text(CustomerHistoryStringKeys.ColumnItems),
            ["total"] = Localiser.Text(CustomerHistoryStringKeys.ColumnTotal),
            ["status"] = Localiser.Text(CustomerHistoryStringKeys.ColumnStatus),
            ["open"] = Localiser.Text(CustomerHistoryStringKeys.Open),
        };
        ResolveWords(words);
        Words = words;
        // Falls back from the applied context to the requested one, so the loading text can name a
        // customer whose first answer has not arrived yet.
        string name = loadedFor?.Name ?? lastAsked?.Name ?? string.Empty;
        LoadingText = Localiser.Text(CustomerHistoryStringKeys.Loading, new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = name });
        // No caption until an answer arrives, since totalRows means nothing before then.
        Caption = hasAnswer ? CaptionFor(totalRows) : string.Empty;
        (EmptyHeading, EmptyBody) = EmptyStateFor(name);
        var tabContext = loadedFor;
        EmptyText = tabContext is { IsFiltered: true } ? FilteredEmptyText(tabContext) : string.Empty;
    }

    /// <summary>Why a narrowed read came back empty: by its search, by its period, or by both.</summary>
    private string FilteredEmptyText(CustomerHistoryContext context)
    {
        // Whitespace-only search text counts as no search.
        bool searched = context.Text.Trim().Length > 0;
        // Search alone picks the search text, a period alone the period text; both, or neither,
        // pick the general filtered text.
        var key = searched && !context.IsDated ? CustomerHistoryStringKeys.EmptyFilteredSearch
            : context.IsDated && !searched ? CustomerHistoryStringKeys.EmptyFilteredPeriod
            : CustomerHistoryStringKeys.EmptyFiltered;
        return Localiser.Text(key);
    }

    /// <summary>Re-reading the same customer keeps the lines already opened; a changed customer
    /// starts with none.</summary>
    private void Apply(CustomerHistoryContext context, int page, CustomerHistoryPageData data)
    {
        // A different customer's cached lines are dropped; paging the same customer keeps them.
        if (!Equals(loadedFor?.CustomerUid, context.CustomerUid))
        {
            openedItems.Clear();
        }
        loadedFor = context;
        hasAnswer = true;
        failure = string.Empty;
        notice = data.Notice;
        totalRows = data.Total;
        pageIndex = page;
        // Every fresh page arrives collapsed, though its cached lines remain for re-expanding.
        expanded = null;
        documents.Clear();
        documents.AddRange(data.Rows);
        Caption = CaptionFor(totalRows);
        (EmptyHeading, EmptyBody) = EmptyStateFor(context.Name);
        EmptyText = context.IsFiltered ? FilteredEmptyText(context) : string.Empty;
        LoadingText = Localiser.Text(CustomerHistoryStringKeys.Loading, new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = context.Name });
        Redraw();
    }

    private void Fail()
    {
        // Only sets the failure text; the previous documents and Rows stay as they were.
        failure = Localiser.Text(CustomerHistoryStringKeys.Failed);
        NotifyAll();
    }

    private void Redraw()
    {
        // Each row is copied with the with expression, so the rows in documents keep their read
        // state and only Rows carries the expander label.
        var redrawn = new List<CustomerHistoryRow>(documents.Count + 8);
        foreach (CustomerHistoryRow document in documents)
        {
            // A row expands only when it is the expanded one and its lines are cached; its lines
            // follow it directly in Rows.
            if (expanded == document.Uid && openedItems.TryGetValue(document.Uid, out var items))
            {
                redrawn.Add(document with
                {
                    IsExpanded = true,
                    ExpanderName = Localiser.Text(CustomerHistoryStringKeys.Collapse),
                });
                redrawn.AddRange(items);
            }
            else
            {
                redrawn.Add(document with
                {
                    IsExpanded = false,
                    ExpanderName = Localiser.Text(CustomerHistoryStringKeys.Expand),
                });
            }
        }
        Rows.ReplaceAll(redrawn);
        NotifyAll();
    }

    /// <summary>Announces a change of every property at once.</summary>
    private void NotifyAll() => Notify(string.Empty);
}

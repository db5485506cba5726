using System.Collections.ObjectModel;
using System.ComponentModel;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One product and its three levels being worked out in that product's working unit. The products are the
/// ones the cashier picked to work out, so the product is fixed and the three levels are what changes.
/// </summary>
[EditionFeature(Feature.ReorderingAndSuppliers)]
public sealed class ReorderLevelsRowViewModel : INotifyPropertyChanged
{
    private readonly Action changed;
    private readonly IValueFormatter formatter;
    private readonly ILocaliser localiser;
    private readonly PackStockLabels? packs;
    private string minimum;
    private string reorderPoint;
    private string reorderQuantity;
    private string result = string.Empty;
    private bool isRefused;
    private IInputRule? rule;
    private string? onHandText;
    private string? onHandPacks;
    private string? noneYetText;
    private string? hintText;
    private string? removeName;
    private string? minimumName;
    private string? reorderPointName;
    private string? reorderQuantityName;

    /// <summary>Initialises a row with the levels the product already has, if any.</summary>
    /// <param name="seed">What the page knows of the product when it opens for it.</param>
    /// <param name="formatter">Formats the levels and the stock on hand.</param>
    /// <param name="localiser">Supplies the row's texts.</param>
    /// <param name="changed">Told the page moved so it can lose a refusal it still stands on.</param>
    /// <param name="packs">Shows the stock in a larger unit, when there is one.</param>
    internal ReorderLevelsRowViewModel(
        ReorderLevelsSeed seed,
        IValueFormatter formatter,
        ILocaliser localiser,
        Action changed,
        PackStockLabels? packs = null)
    {
        Seed = seed;
        this.changed = changed;
        this.formatter = formatter;
        this.localiser = localiser;
        this.packs = packs;
        minimum = seed.Levels is null ? string.Empty : formatter.Editable(seed.Levels.Minimum);
        reorderPoint = seed.Levels is null ? string.Empty : formatter.Editable(seed.Levels.ReorderPoint);
        // An order quantity of zero opens as an empty box. Minimum and reorder point still show a
        // stored zero, so only this level treats zero as not set.
        reorderQuantity = seed.Levels is null || seed.Levels.ReorderQuantity.IsZero
            ? string.Empty
            : formatter.Editable(seed.Levels.ReorderQuantity);
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>What the page already knew of the product when it opened for it.</summary>
    public ReorderLevelsSeed Seed { get; }

    /// <summary>The product being worked out.</summary>
    public Guid ProductUid => Seed.ProductUid;

    /// <summary>The product's name, fixed; the row is about the product, not about whether it has one.</summary>
    public string Name => Seed.Name;

    /// <summary>What a type-as-you-go box keeps, in the unit being worked out; shared by the three boxes.</summary>
    public IInputRule Rule => rule ??= NumericRule.Quantity(formatter.Profile, Seed.Unit, false, true);

    /// <summary>The unit the three levels are worked out in, beside each box.</summary>
    public string UnitText => Seed.Unit.Code;

    /// <summary>How much of the product is on hand, or empty when that is not known.</summary>
    public string OnHandText => onHandText ??= Seed.OnHand is { } quantity
        ? localiser.Text(ReorderPageStringKeys.LevelsOnHand, Named("quantity", formatter.Quantity(quantity)))
        : string.Empty;

    /// <summary>The same stock in a larger unit the company sells it in, or empty when there is none to translate to.</summary>
    public string OnHandPacks => onHandPacks ??= Seed.OnHand is { } amount && packs is not null
        ? packs.SecondaryOf(Seed.ProductUid, amount)
        : string.Empty;

    /// <summary>Whether there is a larger unit to show the stock in, so the view can leave the line out otherwise.</summary>
    public bool HasOnHandPacks => OnHandPacks.Length > 0;

    /// <summary>What the hint says when the product had no levels worked out yet; empty otherwise.</summary>
    public string NoneYetText => noneYetText ??= Seed.Levels is null ? localiser.Text(ReorderPageStringKeys.LevelsNoneYet) : string.Empty;

    /// <summary>Whether the row reports that its product had no levels worked out before this sitting.</summary>
    public bool HasNoneYet => NoneYetText.Length > 0 && !HasResult;

    /// <summary>The hint lines under the product: the stock on hand, the same in packs, and whether no levels exist yet.</summary>
    public string HintText => hintText ??= JoinHint();

    /// <summary>What a remove button on this row is announced as to a screen reader: which product its button is.</summary>
    public string RemoveName => removeName ??= localiser.Text(ReorderPageStringKeys.LevelsRemove, Named("product", Seed.Name));

    /// <summary>What the minimum box on this row is announced as: its column header and whose row it sits on.</summary>
    public string MinimumName => minimumName ??= BoxName(localiser, ReorderPageStringKeys.ColumnMinimum, Seed.Name);

    /// <summary>What the reorder-point box on this row is announced as; see <see cref="MinimumName"/>.</summary>
    public string ReorderPointName => reorderPointName ??= BoxName(localiser, ReorderPageStringKeys.ColumnReorderPoint, Seed.Name);

    /// <summary>What the order-quantity box on this row is announced as; see <see cref="MinimumName"/>.</summary>
    public string ReorderQuantityName => reorderQuantityName ??= BoxName(localiser, ReorderPageStringKeys.ColumnReorderQuantity, Seed.Name);

    /// <summary>The minimum level as typed, in the unit being worked out.</summary>
    public string Minimum
    {
        get => minimum;
        // A null from a binding is stored as empty text, so the fields are never null.
        set => Set(ref minimum, value ?? string.Empty, nameof(Minimum));
    }

    /// <summary>The reorder point as typed, in the unit being worked out.</summary>
    public string ReorderPoint
    {
        get => reorderPoint;
        set => Set(ref reorderPoint, value ?? string.Empty, nameof(ReorderPoint));
    }

    /// <summary>The order quantity as typed, in the unit being worked out.</summary>
    public string ReorderQuantity
    {
        get => reorderQuantity;
        set => Set(ref reorderQuantity, value ?? string.Empty, nameof(ReorderQuantity));
    }

    /// <summary>What the company said about this row at the last save, or nothing while it is still a draft.</summary>
    public string Result => result;

    /// <summary>Whether the row reports what the company did or refused with it, so the view can switch its hint off and its result on.</summary>
    public bool HasResult => result.Length > 0;

    /// <summary>Whether what the company said about this row is that something stopped; the view colours on this.</summary>
    public bool IsRefused => isRefused;

    /// <summary>Whether the row reports a saved result.</summary>
    public bool IsSaved => HasResult && !isRefused;

    internal void SetResult(string text, bool refused)
    {
        result = text;
        isRefused = refused;
        // The hint is cached. Clearing it here lets the next read rebuild it without the none-yet
        // line, because HasNoneYet turns false once a result is shown.
        hintText = null;
        Raise(nameof(Result));
        Raise(nameof(HasResult));
        Raise(nameof(IsRefused));
        Raise(nameof(IsSaved));
        Raise(nameof(HasNoneYet));
        Raise(nameof(HintText));
    }

    private string JoinHint()
    {
        List<string> lines = [];
        if (OnHandText.Length > 0)
        {
            lines.Add(OnHandText);
        }

        if (HasOnHandPacks)
        {
            lines.Add(OnHandPacks);
        }

        if (HasNoneYet)
        {
            lines.Add(NoneYetText);
        }

        // The hint lines are joined in a fixed order: stock on hand, the same in packs, then
        // none-yet. Any line that is empty is left out.
        return string.Join(localiser.Text(ReorderPageStringKeys.LevelsHintSeparator), lines);
    }

    private static string BoxName(ILocaliser localiser, ResourceKey field, string product) =>
        localiser.Text(ReorderPageStringKeys.LevelsBoxName, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["field"] = localiser.Text(field),
            ["product"] = product,
        });

    private static Dictionary<string, string> Named(string key, string value) =>
        new(StringComparer.Ordinal) { [key] = value };

    /// <summary>
    /// The ordinal comparison means setting the same text again does not report a change. Without
    /// it, a binding that writes back an unchanged value would mark the page dirty and clear its
    /// notice.
    /// </summary>
    private void Set(ref string field, string value, string name)
    {
        if (string.Equals(field, value, StringComparison.Ordinal))
        {
            return;
        }

        field = value;
        // The page hears of the edit before the view does. Its notice is therefore already gone
        // when the box's own change is raised.
        changed();
        Raise(name);
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>The rows being worked out, in the order they came in and without a product twice.</summary>
[EditionFeature(Feature.ReorderingAndSuppliers)]
public sealed class ReorderLevelsRowCollection : ObservableCollection<ReorderLevelsRowViewModel>
{
    /// <summary>
    /// The property name that indexer bindings listen for, raised alongside Count whenever the
    /// contents are swapped.
    /// </summary>
    private const string IndexerName = "Item[]";

    /// <summary>Puts a whole set down, one notification for the replace rather than one for each row.</summary>
    internal void ReplaceAll(IReadOnlyList<ReorderLevelsRowViewModel> next)
    {
        ArgumentNullException.ThrowIfNull(next);
        // Throws if a CollectionChanged handler is changing the collection from inside another
        // change. The shortcut through Items must not slip past that rule.
        CheckReentrancy();
        // Writing through Items raises nothing per row. The Count, indexer and Reset notifications
        // below stand in for all of them, so listeners redraw once.
        Items.Clear();
        foreach (ReorderLevelsRowViewModel item in next)
        {
            Items.Add(item);
        }

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs(IndexerName));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}

/// <summary>The set-the-levels page: a cashier works out a grid of a chosen group's three levels by hand.</summary>
[EditionFeature(Feature.ReorderingAndSuppliers)]
public sealed partial class ReorderLevelsViewModel : LocalisedViewModel
{
    /// <summary>The most products one search pulls up; the rest are found by typing more of the name.</summary>
    public const int FoundLimit = 8;

    /// <summary>How long a pause in typing has to be before the search runs by itself.</summary>
    private const int LiveSearchDelayMs = 200;

    private readonly SetLevelsInBulkOperation bulk;
    private readonly ViewStockListOperation search;
    private readonly IActorSource actors;
    private readonly IWriteOwnershipQuery? writeOwnership;
    private readonly PageKeys keys;
    private readonly ScanEntryFilter scanFilter;
    /// <summary>
    /// Starts empty so that a search before Begin finds no earlier levels.
    /// </summary>
    private IReadOnlyDictionary<Guid, ReorderListRow> known = new Dictionary<Guid, ReorderListRow>();
    private Guid locationUid;
    private PackStockLabels? packLabels;
    private string addText = string.Empty;
    private string addNotice = string.Empty;
    private string notice = string.Empty;
    private bool isOpen;
    private bool isDirty;
    private bool noticeIsRefusal;
    private CancellationTokenSource? pending;
    private int searchVersion;

    /// <summary>Initialises a page bound to the bulk-levels and stock-search operations and a scan filter over the shared input rules.</summary>
    public ReorderLevelsViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        SetLevelsInBulkOperation bulk,
        ViewStockListOperation search,
        IActorSource actors,
        IWriteOwnershipQuery? writeOwnership = null,
        ScanInputSettings? scanInput = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(bulk);
        ArgumentNullException.ThrowIfNull(search);
        ArgumentNullException.ThrowIfNull(actors);
        Localiser = localiser;
        Formatter = formatter;
        this.bulk = bulk;
        this.search = search;
        this.actors = actors;
        this.writeOwnership = writeOwnership;
        scanFilter = new ScanEntryFilter(scanInput ?? new ScanInputSettings());
        keys = new PageKeys(localiser, null, SalesCommand.PageSave);
        // Every add, remove, replace or clear passes through here. This keeps the counted subtitle
        // and save label in step with the rows.
        Rows.CollectionChanged += (_, _) => Refresh();
        // Fills the texts at once, so the first binding never sees the empty defaults.
        Resolve();
    }

    /// <summary>Raised each time the page saves, with how many levels the company saved, so the host can say what is now safe.</summary>
    public event EventHandler<int>? Saved;

    /// <summary>Raised when the page closes, taking the host back to the page that opened it.</summary>
    public event EventHandler? Closed;

    /// <summary>Raised when there are rows worked out and not saved and the cashier asks to leave, so the page asks first.</summary>
    public event EventHandler? LeaveRequested;

    /// <summary>Turns the page's texts into the cashier's language.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>Formats counts and quantities for the page.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>The permission that opens this page; the products menu and the reorder page's tile ask the same question.</summary>
    public static PermissionKey Permission => SetLevelsInBulkOperation.GatePermission;

    /// <summary>The rows being worked out.</summary>
    public ReorderLevelsRowCollection Rows { get; } = new ReorderLevelsRowCollection();

    /// <summary>The row that first came back refused, or null when the last save did not refuse any; the view ducks into it.</summary>
    public ReorderLevelsRowViewModel? FirstRefusedRow { get; private set; }

    /// <summary>Which of that row's three levels refused, counted from the first.</summary>
    public int FirstRefusedBox { get; private set; }

    /// <summary>Whether the page is the whole screen, over the page that opened it.</summary>
    public bool IsOpen => isOpen;

    /// <summary>Whether a type of the three levels has been made since the page opened and nothing has been saved that type away.</summary>
    public bool IsDirty => isDirty;

    /// <summary>The page's title.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>The line under the title, counting the rows.</summary>
    public string Subtitle { get; private set; } = string.Empty;

    /// <summary>The lead text explaining the page.</summary>
    public string Lead { get; private set; } = string.Empty;

    /// <summary>The close button's text.</summary>
    public string CloseLabel { get; private set; } = string.Empty;

    /// <summary>The key that closes the page, in words.</summary>
    public string EscapeKey { get; private set; } = string.Empty;

    /// <summary>The add box's label.</summary>
    public string AddLabel { get; private set; } = string.Empty;

    /// <summary>The add box's placeholder.</summary>
    public string AddPlaceholder { get; private set; } = string.Empty;

    /// <summary>The text on the button that adds one found product.</summary>
    public string AddOneLabel { get; private set; } = string.Empty;

    /// <summary>The text on the button that clears the add box.</summary>
    public string AddClearLabel { get; private set; } = string.Empty;

    /// <summary>What shows while there are no rows.</summary>
    public string EmptyText { get; private set; } = string.Empty;

    /// <summary>The product column's header.</summary>
    public string ColumnProduct { get; private set; } = string.Empty;

    /// <summary>The minimum column's header.</summary>
    public string ColumnMinimum { get; private set; } = string.Empty;

    /// <summary>The reorder-point column's header.</summary>
    public string ColumnReorderPoint { get; private set; } = string.Empty;

    /// <summary>The order-quantity column's header.</summary>
    public string ColumnReorderQuantity { get; private set; } = string.Empty;

    /// <summary>The cancel button's text.</summary>
    public string CancelLabel { get; private set; } = string.Empty;

    /// <summary>The save button's text, counting the rows.</summary>
    public string SaveLabel { get; private set; } = string.Empty;

    /// <summary>What is typed to bring in another product; each keystroke searches, so the match is on screen before RETURN is knocked.</summary>
    public string AddText
    {
        get => addText;
        set
        {
            var next = value ?? string.Empty;
            if (string.Equals(addText, next, StringComparison.Ordinal))
            {
                return;
            }

            addText = next;
            // Every keystroke is fed to the scan filter, including the one that empties the box.
            // This lets it judge whether the text arrived as a scan run.
            scanFilter.Observe(next);
            if (next.Trim().Length == 0)
            {
                CancelPending();
                // Bumping the version makes any search still on its way drop its answer. An
                // emptied box then cannot be refilled by a late reply.
                searchVersion++;
                Found.Clear();
                addNotice = string.Empty;
                Refresh();
                return;
            }

            // Starts the search without awaiting it. LiveSearchAsync absorbs its own cancellation.
            _ = LiveSearchAsync();
        }
    }

    /// <summary>Products a search brought up that are not already worked on, at the most <see cref="FoundLimit"/>.</summary>
    public ObservableCollection<ReorderFoundProduct> Found { get; } = [];

    /// <summary>What the page has to say about the last search, or nothing while there is nothing to heed.</summary>
    public string AddNotice => addNotice;

    /// <summary>Whether the page has something to say about the add box, so the view can put that account above the results.</summary>
    public bool HasAddNotice => addNotice.Length > 0;

    /// <summary>Whether a search brought up something to tap, so the view can put the results against the box.</summary>
    public bool HasFound => Found.Count > 0;

    /// <summary>What the page has to say about the whole set being saved; empty while nothing has been heard.</summary>
    public string Notice => notice;

    /// <summary>Whether the last save did not go through, so the page and the clerk know nothing was saved.</summary>
    public bool HasRefusal => notice.Length > 0 && noticeIsRefusal;

    /// <summary>Whether the last save went through for some products and not for others.</summary>
    public bool HasPartial => notice.Length > 0 && !noticeIsRefusal;

    /// <summary>Whether nothing is being worked out; the result panel says so, since the table would otherwise look waiting on a load.</summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>Whether there is a set to put away, so the save button is pressed into service only when there is something there to press it on.</summary>
    public bool CanSave => Rows.Count > 0;

    /// <summary>The key the save button is pressed with, in words.</summary>
    public string SaveKey => keys.Label(SalesCommand.PageSave);

    /// <summary>Opens the page over a set of rows already found to work out, each with what the company has the product at.</summary>
    public void Begin(
        Guid location,
        IEnumerable<ReorderLevelsSeed> seeds,
        IReadOnlyDictionary<Guid, ReorderListRow> levels,
        PackStockLabels? packs = null)
    {
        ArgumentNullException.ThrowIfNull(seeds);
        ArgumentNullException.ThrowIfNull(levels);
        locationUid = location;
        known = levels;
        // Must come before the rows are built, because RowFor hands each row the current pack
        // labels.
        packLabels = packs;
        CancelPending();
        searchVersion++;
        Found.Clear();
        addText = string.Empty;
        addNotice = string.Empty;
        notice = string.Empty;
        FirstRefusedRow = null;
        // When two seeds name the same product, only the first is kept. This holds the
        // one-row-per-product rule from the start. ReplaceAll raises a Reset, which refreshes the
        // page through the handler set in the constructor.
        Rows.ReplaceAll(seeds.DistinctBy(seed => seed.ProductUid).Select(RowFor).ToList());
        // Seeding the grid is not an edit, so the page opens clean even though building rows
        // touched it.
        isDirty = false;
        isOpen = true;
        Refresh();
    }

    /// <summary>Searches at once for what is typed in the add box, putting aside a search still waiting on its pause.</summary>
    /// <param name="cancellationToken">Stops a search the page no longer wants an answer to.</param>
    public Task SearchAsync(CancellationToken cancellationToken = default)
    {
        CancelPending();
        return FindAsync(addText.Trim(), cancellationToken);
    }

    /// <summary>Brings in the products the text names, and adds the one a scanned barcode met.</summary>
    /// <param name="cancellationToken">Stops a search the page no longer wants an answer to.</param>
    /// <remarks>
    /// Only a scanned barcode adds on its own. A word that turned up a single line adds nothing and waits
    /// to be tapped like any other.
    /// </remarks>
    public async Task CommitAddAsync(CancellationToken cancellationToken = default)
    {
        CancelPending();
        // Read before the text is stripped or written back below. Writing addText directly
        // bypasses the setter, so the filter is not fed again and no live search starts.
        var scanned = scanFilter.IsScanRun;
        var term = scanFilter.Strip(addText).Trim();
        if (!string.Equals(term, addText, StringComparison.Ordinal))
        {
            addText = term;
            Notify(nameof(AddText));
        }

        await FindAsync(term, cancellationToken).ConfigureAwait(true);
        // Only a scan that lands on exactly one product adds it without a tap. A typed word never
        // adds on its own, even with a single match.
        if (scanned && Found.Count == 1)
        {
            Add(Found[0]);
            addText = string.Empty;
            addNotice = string.Empty;
            Notify(nameof(AddText));
            Refresh();
        }
        else if (scanned && term.Length > 0)
        {
            scanFilter.ReportUnresolved(scanned);
        }
    }

    /// <summary>Searches once typing has paused for <see cref="LiveSearchDelayMs"/>; a later keystroke puts an earlier wait aside.</summary>
    private async Task LiveSearchAsync()
    {
        CancelPending();
        var source = new CancellationTokenSource();
        // Kept so that the next keystroke, SearchAsync, CommitAddAsync or Close can cancel this
        // wait before it searches.
        pending = source;
        try
        {
            await Task.Delay(LiveSearchDelayMs, source.Token).ConfigureAwait(true);
            // The text is read after the pause, not when the key was struck. Only the latest text
            // is searched.
            await FindAsync(addText.Trim(), source.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A key knocked a later search out, or the page closed: the answer it asked for is no longer wanted.
        }
    }

    /// <summary>Puts the live search aside: there is a pause standing for its answer, or the search is being walked away from.</summary>
    private void CancelPending()
    {
        pending?.Cancel();
        pending = null;
    }

    private async Task FindAsync(string term, CancellationToken cancellationToken)
    {
        // The version is taken before the await. SearchAsync's token is not cancelled by later
        // keystrokes, so this number is what keeps an older answer from overwriting a newer one.
        var version = ++searchVersion;
        if (term.Length == 0)
        {
            Found.Clear();
            addNotice = string.Empty;
            Refresh();
            return;
        }

        var listed = await search.InvokeAsync(
            actors.BeginActionAs(),
            new StockListRequest { LocationUid = locationUid, Search = term, PageSize = FoundLimit },
            cancellationToken);
        // A newer search, an emptied box, Begin or Close has moved on since this one started, so
        // its answer is dropped.
        if (version != searchVersion)
        {
            return;
        }

        Found.Clear();
        addNotice = string.Empty;
        // A verdict other than completed, or a completed one with no page, both end up as a
        // refusal line with no results.
        if (listed is not { Verdict: GuardVerdict.Executed, Result: { } page })
        {
            addNotice = Refusal(listed.Verdict);
            Refresh();
            return;
        }

        // Products already on a row and archived products are left out. A search can therefore
        // show fewer than FoundLimit, or none, even when the store matched more.
        HashSet<Guid> inGrid = [.. Rows.Select(held => held.ProductUid)];
        foreach (var found in page.Rows.Where(row => !row.IsArchived && !inGrid.Contains(row.ProductUid)))
        {
            var seed = new ReorderLevelsSeed(
                found.ProductUid,
                found.Name,
                found.OnHand.Unit,
                found.OnHand,
                known.GetValueOrDefault(found.ProductUid));
            var onHand = Localiser.Text(ReorderPageStringKeys.LevelsOnHand, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["quantity"] = Formatter.Quantity(found.OnHand),
            });
            Found.Add(new ReorderFoundProduct(seed, onHand, AddOneLabel));
        }

        if (Found.Count == 0)
        {
            addNotice = Localiser.Text(ReorderPageStringKeys.LevelsAddNone, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["term"] = term,
            });
        }

        Refresh();
    }

    /// <summary>Brings a found product in as a row of its own, with its levels drawn from what the company already has them at, and forgets it from the results.</summary>
    /// <param name="found">What the cashier chose; offering one already in the grid does nothing, so a product is worked out on one row.</param>
    public void Add(ReorderFoundProduct found)
    {
        ArgumentNullException.ThrowIfNull(found);
        // A product already on a row is ignored without marking the page dirty. This can happen
        // when a found line is tapped twice.
        if (Rows.Any(row => row.ProductUid == found.Seed.ProductUid))
        {
            return;
        }

        Rows.Add(RowFor(found.Seed));
        Found.Remove(found);
        // An added row counts as an edit and clears any notice from the last save.
        MarkDirty();
    }

    /// <summary>Takes a row out of the grid.</summary>
    /// <param name="row">The row the cashier took.</param>
    public void Remove(ReorderLevelsRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (Rows.Remove(row))
        {
            MarkDirty();
        }
    }

    /// <summary>Puts the whole set away, marks the company's answer in each row, and closes when it has nothing to say against any of it.</summary>
    /// <param name="cancellationToken">The caller's cancellation.</param>
    /// <returns>Whether every row went away without anything refused, so the host can turn the results on.</returns>
    public async Task<bool> SaveAsync(CancellationToken cancellationToken = default)
    {
        // Nothing is sent and nothing is reported when there are no rows.
        if (Rows.Count == 0)
        {
            return false;
        }

        List<BulkLevelsLine> lines = [];
        var unreadable = false;
        FirstRefusedRow = null;
        foreach (var row in Rows)
        {
            // Each row's earlier result is cleared before its boxes are read. SetResult does not
            // call the row's change action, so this does not mark the page dirty.
            row.SetResult(string.Empty, refused: false);
            // The short-circuit stops at the first box that cannot be read. The numbers 0, 1 and 2
            // are the minimum, reorder point and order quantity in column order.
            if (!Read(row, row.Minimum, 0, out var minimum)
                || !Read(row, row.ReorderPoint, 1, out var reorderPoint)
                || !Read(row, row.ReorderQuantity, 2, out var reorderQuantity))
            {
                unreadable = true;
                // Carries on to the remaining rows, so every unreadable row is met in this one
                // pass rather than only the first.
                continue;
            }

            lines.Add(new BulkLevelsLine(row.ProductUid, minimum, reorderPoint, reorderQuantity));
        }

        // All or nothing: if any row cannot be read, no line is sent, even for the rows that could
        // be.
        if (unreadable)
        {
            SetNotice(Localiser.Text(ReorderPageStringKeys.LevelsNothingSaved), refusal: true);
            return false;
        }

        var saved = await bulk.InvokeAsync(
            actors.BeginActionAs(),
            new BulkLevels(locationUid, lines),
            cancellationToken);
        if (saved is not { Verdict: GuardVerdict.Executed, Result: { } outcome })
        {
            SetNotice(
                saved.Verdict == GuardVerdict.PermissionDenied
                    ? Localiser.Text(ReorderPageStringKeys.LevelsNotPermitted)
                    : Refusal(saved.Verdict),
                refusal: true);
            return false;
        }

        // Products the company did not recognise are the only rows marked refused. Every other row
        // is marked saved.
        HashSet<Guid> unknown = [.. outcome.UnknownProducts];
        foreach (var row in Rows)
        {
            row.SetResult(
                Localiser.Text(unknown.Contains(row.ProductUid) ? ReorderPageStringKeys.LevelsRowUnknown : ReorderPageStringKeys.LevelsRowSaved),
                refused: unknown.Contains(row.ProductUid));
        }

        if (unknown.Count > 0)
        {
            // The recognised rows are stored, so leaving loses nothing already put away. The page
            // stays open with the refused rows on show and reports a partial save.
            isDirty = false;
            SetNotice(Counted(ReorderPageStringKeys.LevelsPartly, outcome.Saved), refusal: false);
            // The host hears the saved count even on a partial save. The method still returns
            // false because not every row went through.
            Saved?.Invoke(this, outcome.Saved);
            return false;
        }

        // Raised before Close, which clears the rows and raises Closed.
        Saved?.Invoke(this, outcome.Saved);
        Close();
        return true;
    }

    /// <summary>Reads one of a row's three level boxes in the row's unit. A box that does not read marks the row
    /// refused, naming the text, and the first such box is the one the view ducks into.</summary>
    /// <param name="box">0, 1 or 2: the minimum, reorder point or order quantity.</param>
    private bool Read(ReorderLevelsRowViewModel row, string text, int box, out Quantity level)
    {
        level = default;
        // An empty box keeps the level the product already has here, as the subtitle says.
        if (text.Trim().Length == 0 && row.Seed.Levels is { } stored)
        {
            level = box switch { 0 => stored.Minimum, 1 => stored.ReorderPoint, _ => stored.ReorderQuantity };
            return true;
        }

        if (row.Rule is NumericRule numeric && numeric.TryRead(text.Trim(), out decimal value))
        {
            try
            {
                level = Quantity.FromDecimal(value, row.Seed.Unit);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                // Out of the unit's range: refused below like any unreadable text.
            }
        }

        row.SetResult(
            Localiser.Text(ReorderPageStringKeys.LevelsUnreadable, new Dictionary<string, string>(StringComparer.Ordinal) { ["text"] = text }),
            refused: true);
        if (FirstRefusedRow is null)
        {
            FirstRefusedRow = row;
            FirstRefusedBox = box;
        }

        return false;
    }

    /// <summary>Closes when there is no work to lose, otherwise asks first.</summary>
    public void RequestClose()
    {
        if (isDirty)
        {
            LeaveRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        Close();
    }

    /// <summary>Goes on without keeping what was worked out.</summary>
    public void Discard() => Close();

    /// <inheritdoc />
    protected override void Resolve()
    {
        Title = Localiser.Text(ReorderPageStringKeys.LevelsTitle);
        Subtitle = Counted(ReorderPageStringKeys.LevelsSubtitle, Rows.Count);
        Lead = Localiser.Text(ReorderPageStringKeys.LevelsLead);
        CloseLabel = Localiser.Text(ReorderPageStringKeys.LevelsClose);
        EscapeKey = Localiser.Text(ReorderPageStringKeys.KeyEscape);
        AddLabel = Localiser.Text(ReorderPageStringKeys.LevelsAdd);
        AddPlaceholder = Localiser.Text(ReorderPageStringKeys.LevelsAddPlaceholder);
        AddOneLabel = Localiser.Text(ReorderPageStringKeys.LevelsAddOne);
        AddClearLabel = Localiser.Text(ReorderPageStringKeys.SearchClear);
        EmptyText = Localiser.Text(ReorderPageStringKeys.LevelsEmpty);
        ColumnProduct = Localiser.Text(ReorderPageStringKeys.ColumnProduct);
        ColumnMinimum = Localiser.Text(ReorderPageStringKeys.ColumnMinimum);
        ColumnReorderPoint = Localiser.Text(ReorderPageStringKeys.ColumnReorderPoint);
        ColumnReorderQuantity = Localiser.Text(ReorderPageStringKeys.ColumnReorderQuantity);
        CancelLabel = Localiser.Text(ReorderPageStringKeys.Cancel);
        SaveLabel = Counted(ReorderPageStringKeys.LevelsSave, Rows.Count);
    }

    private ReorderLevelsRowViewModel RowFor(ReorderLevelsSeed seed) =>
        new(seed, Formatter, Localiser, MarkDirty, packLabels);

    private string Refusal(GuardVerdict verdict) => verdict switch
    {
        GuardVerdict.NotCoordinator => CoordinatorSentence.For(writeOwnership?.Read() ?? CoordinatorStanding.Solo, Localiser),
        GuardVerdict.LicenceLocked => Localiser.Text(AccessStringKeys.LockedBackOffice),
        _ => Localiser.Text(ReorderPageStringKeys.NotPermitted),
    };

    private string Counted(ResourceKey key, int count) =>
        Localiser.Plural(
            key,
            count,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(count) });

    private void SetNotice(string text, bool refusal)
    {
        notice = text;
        noticeIsRefusal = refusal;
        Refresh();
    }

    private void MarkDirty()
    {
        // IsDirty is only raised on the change from clean to dirty, not on every keystroke.
        if (!isDirty)
        {
            isDirty = true;
            Notify(nameof(IsDirty));
        }

        // A notice describes the last save. Any edit after that makes it stale, so it is dropped
        // together with its two flags.
        if (notice.Length > 0)
        {
            notice = string.Empty;
            Notify(nameof(Notice));
            Notify(nameof(HasRefusal));
            Notify(nameof(HasPartial));
        }
    }

    private void Close()
    {
        // The dirty flag is cleared before anything else, so a close never asks about work that is
        // being thrown away.
        isOpen = false;
        isDirty = false;
        Rows.Clear();
        // The pending wait is cancelled and the version bumped, so a search still running cannot
        // fill Found on a closed page.
        CancelPending();
        searchVersion++;
        Found.Clear();
        notice = string.Empty;
        Refresh();
        // Raised last, once the page is already empty and shut, so the host sees it in its closed
        // state.
        Closed?.Invoke(this, EventArgs.Empty);
    }
}

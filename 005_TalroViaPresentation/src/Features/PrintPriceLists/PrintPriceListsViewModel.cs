using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Threading;
using TalroVia.Application.Catalog;
using TalroVia.Application.Network;
using TalroVia.Application.PriceLists;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.PrintPriceLists;

/// <summary>The screen's behaviour, fully independent of any view.</summary>
/// <remarks>
/// <para>
/// Every query runs away from the caller's thread and the caller gets a task
/// it can hold to. A reload waits for the opening load to finish first, so the
/// two cannot apply their results out of order.
/// </para>
/// <para>
/// <b>Only the latest answer survives.</b> Each preview request and each pick
/// keeps a sequence number and throws its own answer away when a newer request
/// has overtaken it.
/// </para>
/// </remarks>
[EditionFeature(Feature.Printing)]
public sealed partial class PrintPriceListsViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle
{
    /// <summary>How many rows the choose list shows at a time.</summary>
    public const int ChoosePageSize = 25;

    /// <summary>
    /// How long a finished title typing waits before the preview is redrawn.
    /// <see cref="OnHidden"/> stops the wait, so it cannot outlive the screen.
    /// </summary>
    private static readonly TimeSpan TitleDebounce = TimeSpan.FromMilliseconds(350);

    /// <summary>
    /// How long a finished search idles before it is asked of the pick
    /// service, so a name the cashier is still typing asks once rather than
    /// once per letter. <see cref="OnHidden"/> stops the wait, so it
    /// cannot outlive the screen.
    /// </summary>
    private static readonly TimeSpan SearchPause = TimeSpan.FromMilliseconds(250);

    private readonly PriceListPrinting printing;
    private readonly PriceListRead<CategoryTree> readCategories;
    private readonly PriceListRead<BrandPage> readBrands;
    private readonly PriceListRead<IReadOnlyList<GroupPriceSummary>> readGroups;
    private readonly IActorSource actors;
    private readonly IPermissionSet permissions;
    private readonly IPriceListFiles files;
    private readonly IPriceListSetups setups;
    private readonly Func<string> shopName;
    private readonly Func<DateTimeOffset> now;

    /// <summary>
    /// Explains a read-only refusal by the terminal's coordinator standing.
    /// </summary>
    /// <remarks>
    /// Null for a terminal that never had a coordinator, which then reads as solo.
    /// </remarks>
    private readonly IWriteOwnershipQuery? ownership;

    private TableSelection? chooseSelection;
    private ListSelection? categorySelection;

    /// <summary>Shop name read during the last load, used for the preview.</summary>
    /// <remarks>
    /// Falls back to the injected delegate before the first load returns, and
    /// a created file always reads the delegate afresh.
    /// </remarks>
    private string? previewShopName;

    private PriceListTile? selectedTile;

    /// <summary>Product picker used by the filter's pause-then-pick search.</summary>
    private readonly IProductPicking? picking;
    private PriceListBrandOption? selectedBrand;
    private PriceListOutcome? outcome;
    private PriceListDialog dialog;
    private bool includeArchived;
    private bool titleEdited;
    private bool busy;

    /// <summary>
    /// True while the category rows mirror the tick set into the UI.
    /// </summary>
    private bool applying;
    private int pageIndex;

    /// <summary>Sequence number for the preview, against an older answer in flight.</summary>
    private int sequence;

    private DispatcherTimer? titleTimer;

    /// <summary>
    /// The opening load, kept as the task it returns so a reload can wait on it.
    /// Null until then: a reload with nothing first in flight has nothing to wait on.
    /// </summary>
    private Task? firstLoad;

    /// <summary>The product uids the pick service found for the filter search.</summary>
    /// <remarks>
    /// Null when there is no search or the pick could not answer; the document
    /// then falls back to its own name match.
    /// </remarks>
    private IReadOnlySet<Guid>? searchMatches;

    /// <summary>The Choose dialog's own pick, kept apart from the preview's
    /// search so closing the dialog without Done can drop it.</summary>
    private IReadOnlySet<Guid>? chooseMatches;

    /// <summary>The pause behind the filter search.</summary>
    private CancellationTokenSource? searchPause;

    /// <summary>As above, for the Choose dialog's own filter.</summary>
    private CancellationTokenSource? choosePause;

    /// <summary>Sequence number for the pick, against an older answer in flight.</summary>
    private int searchAnswer;

    private int chooseAnswer;

    private int choosePageIndex;

    public ObservableCollection<PriceListTile> Tiles { get; } = new();
    public ObservableCollection<PriceListTickRow> Categories { get; } = new();

    /// <summary>Checkbox rows for the chosen tile's sub-categories.</summary>
    public ObservableCollection<PriceListTickRow> SubRows { get; } = new();
    public ObservableCollection<PriceListBrandOption> Brands { get; } = new();
    public ObservableCollection<PriceListSetupRow> Setups { get; } = new();
    public BatchCollection<PriceListTickRow> ChooseRows { get; } = new();

    /// <summary>The categories the cashier left ticked. Starts full, so an untouched screen prints the whole group.</summary>
    private readonly HashSet<Guid> ticked = [];

    /// <summary>Products the cashier chose to leave off, per product, so it survives filtering.</summary>
    private readonly HashSet<Guid> leftOut = [];

    /// <summary>Dialog drafts, discarded unless Done runs.</summary>
    private readonly HashSet<Guid> draftLeftOut = [];
    private readonly HashSet<Guid> draftTicked = [];

    /// <summary>
    /// Every uid in each category's subtree, built once at load.
    /// </summary>
    /// <remarks>
    /// Ticking a category ticks its whole subtree, so the print scope always
    /// names every descendant of a ticked category.
    /// </remarks>
    private readonly Dictionary<Guid, IReadOnlyList<Guid>> subtree = new();

    /// <summary>Roots, in the order of their rows, so counts can line up with them.</summary>
    private readonly List<CategoryTreeNode> roots = new();

    private bool includeUncategorised = true;
    private bool onlyInStock = true;
    private bool byCategory = true;
    private bool showDate = true;
    private string searchText = "";
    private string searched = "";
    private string title = "";
    private string notice = "";
    private string refusal = "";
    private string unsupportedText = "";
    private Guid[] unsupportedProducts = [];

    public PrintPriceListsViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        PriceListPrinting printing,
        PriceListRead<CategoryTree> readCategories,
        PriceListRead<BrandPage> readBrands,
        PriceListRead<IReadOnlyList<GroupPriceSummary>> readGroups,
        IActorSource actors,
        IPermissionSet permissions,
        IPriceListFiles files,
        IPriceListSetups setups,
        Func<string> shopName,
        Func<DateTimeOffset> now,
        IWriteOwnershipQuery? ownership = null,
        IProductPicking? picking = null
    )
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(printing);
        ArgumentNullException.ThrowIfNull(readCategories);
        ArgumentNullException.ThrowIfNull(readBrands);
        ArgumentNullException.ThrowIfNull(readGroups);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(setups);
        ArgumentNullException.ThrowIfNull(shopName);
        ArgumentNullException.ThrowIfNull(now);

        Localiser = localiser;
        Formatter = formatter;
        this.printing = printing;
        this.readCategories = readCategories;
        this.readBrands = readBrands;
        this.readGroups = readGroups;
        this.actors = actors;
        this.permissions = permissions;
        this.files = files;
        this.setups = setups;
        this.shopName = shopName;
        this.now = now;
        this.ownership = ownership;
        this.picking = picking;
        PageKeys = new PageKeys(localiser, null, SalesCommand.PagePrint);
        Resolve();
    }

    public PageKeys PageKeys { get; }

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    /// <summary>"1", the first of the screen's three step numbers, in the formatter's digits.</summary>
    public string Step1Number => Formatter.Count(1);

    /// <summary>"2". See <see cref="Step1Number"/>.</summary>
    public string Step2Number => Formatter.Count(2);

    /// <summary>"3". See <see cref="Step1Number"/>.</summary>
    public string Step3Number => Formatter.Count(3);

    public string Step1 { get; private set; } = "";
    public string Step2 { get; private set; } = "";
    public string Step3 { get; private set; } = "";
    public string SavedSetupsLabel { get; private set; } = "";
    public string SaveSetupLabel { get; private set; } = "";
    public string NoSetupsText { get; private set; } = "";
    public bool HasNoSetups => Setups.Count == 0;
    public string TilesName { get; private set; } = "";
    public string SubcategoriesLabel { get; private set; } = "";
    public string CategoriesName { get; private set; } = "";
    public IListSelection CategorySelection => categorySelection ??= new ListSelection(
        count: () => Categories.Count(row => row.IsChecked),
        canSelect: null,
        selectAll: () => ViewTasks.Observe(TickAllAsync()),
        deselect: () => ViewTasks.Observe(TickNoneAsync())
    );


    /// <summary>Wording for the Select all / Select none pair under the category list.</summary>
    public ListSelectionText SelectionText { get; private set; }

    /// <summary>Whether the left-out line has anything to say.</summary>
    public bool HasLeftOut => ResultLeftOut.Length > 0;

    /// <summary>"No price" warning shown beneath the <see cref="ResultLeftOut"/> line, or empty when every product has a price.</summary>
    public string NoPriceText { get; private set; } = "";

    /// <summary>Whether to show the no-price line.</summary>
    public bool HasNoPrice => NoPriceText.Length > 0;

    public string SearchPlaceholder { get; private set; } = "";
    public string SearchName { get; private set; } = "";
    public string SearchClearLabel { get; private set; } = "";
    public string BrandName { get; private set; } = "";
    public string OnlyInStockLabel { get; private set; } = "";
    public string IncludeArchivedLabel { get; private set; } = "";

    /// <summary>Whether the caller may print customer group prices.</summary>
    public bool CanPrintGroups => permissions.Has(Permissions.PricingManage);
    public string ResultProducts { get; private set; } = "";
    public string ResultLeftOut { get; private set; } = "";
    public string ChooseLabel { get; private set; } = "";
    public string TitleLabel { get; private set; } = "";
    public string ByCategoryLabel { get; private set; } = "";
    public string ShowDateLabel { get; private set; } = "";
    public string PreviewHeading { get; private set; } = "";
    public string PreviewPageLine { get; private set; } = "";
    public string PreviousLabel { get; private set; } = "";
    public string NextLabel { get; private set; } = "";
    public string CreateSummary { get; private set; } = "";
    public string CreateLabel { get; private set; } = "";
    public string CreateKey { get; private set; } = "";
    public string EmptyText { get; private set; } = "";
    public string LeaveOutLabel { get; private set; } = "";
    public string NotPermittedText { get; private set; } = "";
    public string ChooseTitle { get; private set; } = "";
    public string ChooseSearchPlaceholder { get; private set; } = "";
    public string ChooseMatches { get; private set; } = "";
    public string ColumnProduct { get; private set; } = "";
    public string ColumnCategory { get; private set; } = "";
    public string ColumnUnit { get; private set; } = "";
    public string ColumnPrice { get; private set; } = "";
    public string ChooseFoot { get; private set; } = "";
    public string DoneLabel { get; private set; } = "";
    public string CancelLabel { get; private set; } = "";
    public string EnterKey { get; private set; } = "";
    public string EscapeKey { get; private set; } = "";
    public string SubTitle { get; private set; } = "";
    public string SubLead { get; private set; } = "";
    public string SubNoneText { get; private set; } = "";
    public string UncategorisedLabel { get; private set; } = "";

    /// <summary>The "+ Uncategorised" toggle sits apart from the tickboxes because it names no category.</summary>
    public bool IncludeUncategorised
    {
        get => includeUncategorised;
        set => SetSwitch(ref includeUncategorised, value, nameof(IncludeUncategorised));
    }


    /// <summary>How many uncategorised products the group holds, for the toggle's row.</summary>
    public string UncategorisedCountText => Formatter.Count(uncategorisedCount);


    private int uncategorisedCount;
    public TableChromeText TableChrome { get; private set; }

    /// <summary>The brand the list is narrowed to; the first option means any brand.</summary>
    public PriceListBrandOption? SelectedBrand
    {
        get => selectedBrand;
        set
        {
            // A null from the view, such as a cleared combo box, is ignored, and the brand stays
            // as it was.
            if (value is null || value == selectedBrand)
            {
                return;
            }
            selectedBrand = value;
            _ = RefreshAsync();
        }
    }

    /// <summary>True when the caller may print neither retail nor group prices, so the screen says so.</summary>
    public bool IsNotPermitted => !CanPrintRetail && !CanPrintGroups;

    /// <summary>
    /// Whether the caller may print retail prices.
    /// </summary>
    public bool CanPrintRetail => permissions.Has(Permissions.ProductEdit);

    /// <summary>
    /// The tile whose prices the document is drawn from.
    /// </summary>
    public PriceListTile? SelectedTile
    {
        get => selectedTile;
        set
        {
            if (value is null || value == selectedTile)
            {
                return;
            }

            selectedTile = value;

            // An untouched title follows the tile, so switching groups and
            // printing does not head the document with the one just left.
            if (!titleEdited)
            {
                title = DefaultTitleFor(value);
            }

            Notify(nameof(SelectedTile));
            Notify(nameof(Title));

            _ = RefreshAsync();
        }
    }


    /// <summary>What the filter searches for, asked of the pick service after a pause.</summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            // A null from the view is stored as empty text, which PauseThen runs without waiting.
            searchText = value ?? "";
            PauseThen(ref searchPause, searchText, () => SearchAsync());
        }
    }

    /// <summary>Whether only products in stock print.</summary>
    public bool OnlyInStock
    {
        get => onlyInStock;
        set => SetSwitch(ref onlyInStock, value, nameof(OnlyInStock));
    }


    /// <summary>Whether retired products print as well.</summary>
    public bool IncludeArchived
    {
        get => includeArchived;
        set => SetSwitch(ref includeArchived, value, nameof(IncludeArchived));
    }

    /// <summary>Sub-category break versus one alphabetical list.</summary>
    public bool ByCategory
    {
        get => byCategory;
        set => SetSwitch(ref byCategory, value, nameof(ByCategory));
    }

    /// <summary>Whether the date line prints at all.</summary>
    public bool ShowDate
    {
        get => showDate;
        set => SetSwitch(ref showDate, value, nameof(ShowDate));
    }

    /// <summary>The heading the document is printed under.</summary>
    /// <remarks>
    /// The preview is redrawn once the typing stops rather than on every key.
    /// </remarks>
    public string Title
    {
        get => title;
        set
        {
            var text = value ?? "";
            if (text == title)
            {
                return;
            }
            title = text;
            // Any real edit pins the title, so later tile changes no longer replace it.
            titleEdited = true;
            DebounceRefresh();
        }
    }

    /// <summary>Schedules one redraw, waiting out fast typing.</summary>
    /// <remarks>
    /// <see cref="OnHidden"/> stops the wait, so the redraw cannot fire into a window
    /// this screen has already left.
    /// </remarks>
    private void DebounceRefresh()
    {
        if (titleTimer is null)
        {
            titleTimer = new DispatcherTimer { Interval = TitleDebounce };
            // The tick stops the timer, so each restart gives exactly one redraw.
            titleTimer.Tick += (_, _) =>
            {
                titleTimer.Stop();
                _ = RefreshAsync();
            };
        }

        // Stop followed by Start restarts the full interval on every keystroke.
        titleTimer.Stop();
        titleTimer.Start();
    }

    /// <summary>Idles before running, restarting on every change to <paramref name="text"/>.</summary>
    /// <remarks>
    /// One helper for both the filter search and the choose list's, so the two
    /// cannot drift apart. Empty text runs without waiting.
    /// </remarks>
    private static void PauseThen(ref CancellationTokenSource? pause, string text, Func<Task> run)
    {
        // Cancelling the previous pause stops its delayed run, so only the latest text is asked.
        pause?.Cancel();
        pause?.Dispose();
        pause = null;

        var trimmed = text.Trim();

        // A value the search modes cannot preview is not asked at all.
        if (trimmed.Length > 0 && !ProductSearchModes.IsPreviewable(trimmed))
        {
            return;
        }

        var token = new CancellationTokenSource();
        pause = token;
        // Empty text runs at once, so clearing the search takes effect without the pause. For
        // example, typing "ab" waits 250 ms from the last key.
        _ = RunAfterPauseAsync(trimmed.Length == 0 ? TimeSpan.Zero : SearchPause, run, token.Token);
    }

    private static async Task RunAfterPauseAsync(TimeSpan wait, Func<Task> run, CancellationToken token)
    {
        try
        {
            // A zero wait skips Task.Delay, so a token cancelled before the run still lets an
            // empty-text run start.
            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait, token).ConfigureAwait(true);
            }
            // ConfigureAwait(true) keeps the run on the caller's context, which the collections
            // and notifications it touches rely on.
            await run().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A newer value arrived within the pause, or the screen left.
        }
    }

    /// <summary>Resolves the product uids a search selects, or nothing when it must fall back.</summary>
    private async Task<IReadOnlySet<Guid>?> PickAsync(string text, CancellationToken cancellationToken)
    {
        if (picking is null || text.Length == 0)
        {
            return null;
        }

        try
        {
            var found = await picking.SearchAsync(
                text,
                new ProductPickScope(ProductSearchScope.All, true, false, 50, null, false),
                cancellationToken
            ).ConfigureAwait(true);

            return found.Picks.Select(pick => pick.Uid).ToHashSet();
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            // A failed search falls back to the name match over the loaded products.
            return null;
        }
    }

    /// <summary>
    /// The task is kept so ReloadAsync can wait on it.
    /// </summary>
    public Task LoadAsync(CancellationToken cancellationToken = default) =>
        firstLoad = LoadCoreAsync(keepChoices: false, cancellationToken);

    public void OnShown(bool firstTime)
    {
        if (!firstTime)
        {
            // The first showing is left to LoadAsync; every later showing reloads.
            _ = ReloadAsync();
        }
    }

    public void OnHidden()
    {
        // Ends the pending waits so they cannot fire after the screen has left.
        titleTimer?.Stop();
        searchPause?.Cancel();
        choosePause?.Cancel();
    }

    /// <summary>Reloads the screen, keeping the cashier's tile, categories and brand.</summary>
    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        // Wait for the opening load to have applied its results before starting
        // another, so the two cannot land out of order.
        var opening = firstLoad;
        if (opening is not null && !opening.IsCompleted)
        {
            // Task.WhenAny is used rather than awaiting the opening load directly, so a failed or
            // cancelled opening load is not rethrown here and the reload still runs.
            await Task.WhenAny(opening).ConfigureAwait(true);
        }
        await LoadCoreAsync(keepChoices: true, cancellationToken).ConfigureAwait(true);
    }

    private async Task LoadCoreAsync(bool keepChoices, CancellationToken cancellationToken)
    {
        var tiles = new List<PriceListTile>();

        // A reload prefers the tile that was set, and replaces the tiles
        // rather than duplicating them.
        var chosenGroup = keepChoices ? selectedTile?.GroupUid : null;
        // A first load fills Tiles as it goes. A reload builds the list aside and swaps it in only
        // after the group read, so the visible tiles are not emptied while that read is awaited.
        if (!keepChoices)
        {
            Tiles.Clear();
        }

        var number = 1;

        // Retail first, so the shop's own prices are the default; the group
        // tiles follow in the order the read returns them.
        if (CanPrintRetail)
        {
            var retail = new PriceListTile(
                    Guid.Empty,
                    Localiser.Text(PrintPriceListsStringKeys.Retail),
                    Localiser.Text(PrintPriceListsStringKeys.RetailLine),
                    (number++).ToString(System.Globalization.CultureInfo.InvariantCulture)
                );
            tiles.Add(retail);
            if (!keepChoices)
            {
                Tiles.Add(retail);
            }
        }

        // The group read is guarded rather than assumed to succeed.
        if (CanPrintGroups)
        {
            var who = actors.BeginActionAs();
            // The read runs on the thread pool; the await returns to the caller's context before
            // Tiles is touched.
            var groups = await Task.Run(() => readGroups(who, cancellationToken), cancellationToken)
                .ConfigureAwait(true);

            if (groups.Verdict == GuardVerdict.Executed && groups.Result is { } summaries)
            {
                // Archived groups get no tile.
                foreach (var group in summaries.Where(group => !group.IsArchived))
                {
                    // A scaled percentage of zero gets the no-discount wording rather than "0%".
                    var line = group.DiscountScaledPercentage is 0
                        ? Localiser.Text(PrintPriceListsStringKeys.GroupLineNone)
                        : Localiser.Text(
                            PrintPriceListsStringKeys.GroupLine,
                            new Dictionary<string, string>(StringComparer.Ordinal)
                            {
                                ["percent"] = Formatter.Percent(
                                    group.DiscountScaledPercentage / 1_000_000m
                                ),
                            }
                        );
                    var tile = new PriceListTile(
                            group.GroupUid,
                            group.Name,
                            line,
                            (number++).ToString(System.Globalization.CultureInfo.InvariantCulture)
                        );
                    tiles.Add(tile);
                    if (!keepChoices)
                    {
                        Tiles.Add(tile);
                    }
                }
            }
        }

        if (keepChoices)
        {
            Tiles.Clear();
            foreach (var tile in tiles)
            {
                Tiles.Add(tile);
            }
        }

        if (CanPrintRetail || CanPrintGroups)
        {
            await LoadCategoriesAsync(keepChoices, cancellationToken);
            await LoadBrandsAsync(keepChoices, cancellationToken);
        }

        // The setups and the shop name are read off the caller's thread together.
        var (saved, shop) = await Task.Run(() => (setups.Read(), shopName()), cancellationToken)
            .ConfigureAwait(true);
        previewShopName = shop;

        ApplySetups(saved);

        // A reload keeps the previous tile only if a tile with the same group uid still exists;
        // otherwise the first tile is chosen, with retail first when it is allowed.
        var chosen = chosenGroup is null
            ? null
            : Tiles.FirstOrDefault(tile => tile.GroupUid == chosenGroup);
        // The field is set directly, bypassing the SelectedTile setter, so that no RefreshAsync
        // starts here. A single refresh runs at the end of this method instead.
        selectedTile = chosen ?? Tiles.FirstOrDefault();

        if (chosen is null || !titleEdited)
        {
            // An edited title survives only while its tile does; the title is
            // cleared when there is nothing to print with at all.
            titleEdited = titleEdited && chosen is not null;
            title = selectedTile is null ? "" : DefaultTitleFor(selectedTile);
        }

        Refresh();
        Notify(nameof(SelectedTile));
        Notify(nameof(Title));

        if (selectedTile is not null)
        {
            // No preview is asked for when no tile exists, which happens when the caller may print
            // neither retail nor group prices.
            await RefreshAsync(cancellationToken);
        }
    }

    /// <summary>Reads the category tree and builds a row for each root, plus the uncategorised row.</summary>
    /// <remarks>
    /// Only roots show as rows; each root carries every uid beneath it, so
    /// ticking one still prints its whole subtree.
    /// </remarks>
    private async Task LoadCategoriesAsync(bool keepChoices, CancellationToken cancellationToken)
    {
        var who = actors.BeginActionAs();
        var answer = await Task.Run(() => readCategories(who, cancellationToken), cancellationToken)
            .ConfigureAwait(true);

        // A reload keeps the cashier's ticks; categories new since the last
        // load start ticked.
        var wasTicked = keepChoices ? ticked.ToHashSet() : [];
        // Every uid the last load knew about. A category missing from this set is new since then
        // and starts ticked; a known one keeps its tick only if it was ticked before.
        var wasLeftOut = keepChoices ? subtree.Values.SelectMany(uids => uids).ToHashSet() : [];
        var wasUncategorised = includeUncategorised;

        roots.Clear();
        subtree.Clear();
        ticked.Clear();
        Categories.Clear();

        if (answer.Verdict != GuardVerdict.Executed || answer.Result is not { } tree)
        {
            return;
        }

        foreach (var root in tree.Roots)
        {
            roots.Add(root);
            Index(root);
            // This relies on Index having filled subtree for this root on the line above.
            foreach (var uid in subtree[root.Category.Uid])
            {
                // A uid is ticked on a first load, when it is new since the last load, or when the
                // cashier had it ticked.
                if (!keepChoices || !wasLeftOut.Contains(uid) || wasTicked.Contains(uid))
                {
                    ticked.Add(uid);
                }
            }
            // The count column starts blank; MirrorCategories fills it once a preview outcome
            // exists.
            Categories.Add(new PriceListTickRow(root.Category.Uid, root.Category.Name, "", "", "", root.Category.Name,
                ticked.Contains(root.Category.Uid), OnCategoryToggled));
        }

        // On a first load this starts true; a reload keeps the cashier's choice.
        includeUncategorised = !keepChoices || wasUncategorised;

        // Uncategorised products are still products, so the cashier can ask for
        // them without inventing a category to hang them under.
        Categories.Add(new PriceListTickRow(Guid.Empty, Localiser.Text(PrintPriceListsStringKeys.Uncategorised), "", "", "",
            Localiser.Text(PrintPriceListsStringKeys.Uncategorised), includeUncategorised, OnCategoryToggled));
    }

    /// <summary>Walks one subtree once, mapping each node to every uid in its own subtree.</summary>
    private void Index(CategoryTreeNode node)
    {
        // The walk is post-order: children are indexed before their parent reads them. For a root
        // A with child B and grandchild C, the result is A → [A, B, C], B → [B, C] and C → [C].
        var uids = new List<Guid> { node.Category.Uid };
        foreach (var child in node.Children)
        {
            Index(child);
            uids.AddRange(subtree[child.Category.Uid]);
        }
        subtree[node.Category.Uid] = uids;
    }

    /// <summary>Loads the brands after an "Any brand" entry and selects the kept brand, or "Any brand".</summary>
    private async Task LoadBrandsAsync(bool keepChoices, CancellationToken cancellationToken)
    {
        if (!keepChoices)
        {
            Brands.Clear();
            Brands.Add(new PriceListBrandOption(null, Localiser.Text(PrintPriceListsStringKeys.AnyBrand)));
        }

        var who = actors.BeginActionAs();
        var answer = await Task.Run(() => readBrands(who, cancellationToken), cancellationToken)
            .ConfigureAwait(true);

        var chosenBrand = keepChoices ? selectedBrand?.Uid : null;
        if (keepChoices)
        {
            Brands.Clear();
            Brands.Add(new PriceListBrandOption(null, Localiser.Text(PrintPriceListsStringKeys.AnyBrand)));
        }

        if (answer.Verdict == GuardVerdict.Executed && answer.Result is { } page)
        {
            foreach (var row in page.Rows)
            {
                Brands.Add(new PriceListBrandOption(row.Brand.Uid, row.Brand.Name));
            }
        }

        var brand = chosenBrand is null
            ? Brands[0]
            : Brands.FirstOrDefault(option => option.Uid == chosenBrand) ?? Brands[0];

        selectedBrand = brand;
        Notify(nameof(SelectedBrand));
    }

    /// <summary>How many products a category's subtree holds, read off the preview counts without a second query.</summary>
    private int CountOf(CategoryTreeNode node)
    {
        var counts = outcome?.CategoryCounts ?? new Dictionary<Guid, int>();
        return subtree.TryGetValue(node.Category.Uid, out var uids)
            ? uids.Sum(uid => counts.GetValueOrDefault(uid))
            : 0;
    }

    /// <summary>Mirrors the tick set into the list rows' ticks and counts, without writing back.</summary>
    private void MirrorCategories()
    {
        // row.Set raises OnCategoryToggled; the flag makes that handler return early, so mirroring
        // neither writes back into the tick set nor starts a refresh.
        applying = true;
        try
        {
            foreach (var row in Categories)
            {
                row.Set(row.Uid == Guid.Empty ? includeUncategorised : ticked.Contains(row.Uid));
            }
        }
        finally
        {
            applying = false;
        }
        categorySelection?.Changed();

        // Rows at index i line up with roots at index i, because both were filled in the same
        // loop. The uncategorised row is the extra last row.
        for (var i = 0; i < Categories.Count && i < roots.Count; i++)
        {
            Categories[i].Detail = Formatter.Count(CountOf(roots[i]));
        }

        // The uncategorised row exists only when the category read succeeded, so Categories then
        // has one more row than roots.
        if (Categories.Count > roots.Count)
        {
            Categories[^1].Detail = Formatter.Count(uncategorisedCount);
        }

        Notify(nameof(IncludeUncategorised));
        Notify(nameof(UncategorisedCountText));
    }

    private void OnCategoryToggled(PriceListTickRow row, bool value)
    {
        if (applying)
        {
            return;
        }
        categorySelection?.Changed();

        // The Guid.Empty row is the uncategorised toggle, not a category.
        if (row.Uid == Guid.Empty)
        {
            includeUncategorised = value;
        }
        else if (subtree.TryGetValue(row.Uid, out var uids))
        {
            // Toggling a root row ticks or unticks its whole subtree, descendants included.
            foreach (var uid in uids)
            {
                if (value)
                {
                    ticked.Add(uid);
                }
                else
                {
                    ticked.Remove(uid);
                }
            }
        }


        _ = RefreshAsync();
    }

    /// <summary>
    /// Only the child's own uid changes in the draft; its descendants keep their draft state.
    /// </summary>
    private void OnSubToggled(PriceListTickRow row, bool value)
    {
        if (value)
        {
            draftTicked.Add(row.Uid);
            return;
        }
        draftTicked.Remove(row.Uid);
    }

    /// <summary>
    /// Ticks every category down to its leaves, and the uncategorised row.
    /// </summary>
    public Task TickAllAsync()
    {
        ticked.Clear();
        foreach (var root in roots)
        {
            foreach (var uid in subtree[root.Category.Uid])
            {
                ticked.Add(uid);
            }
        }
        includeUncategorised = true;
        MirrorCategories();
        return RefreshAsync();
    }

    public Task TickNoneAsync()
    {
        ticked.Clear();
        includeUncategorised = false;
        MirrorCategories();
        return RefreshAsync();
    }

    /// <summary>
    /// Applies a finished filter search by asking it of the pick service.
    /// </summary>
    /// <remarks>
    /// A pick that fails leaves the document's own name match in charge.
    /// </remarks>
    public async Task SearchAsync(CancellationToken cancellationToken = default)
    {
        searched = searchText.Trim();
        // Any newer search bumps the number while this pick is awaited, and this answer is then
        // dropped.
        var answer = ++searchAnswer;
        var matches = await PickAsync(searched, cancellationToken).ConfigureAwait(true);
        if (answer != searchAnswer)
        {
            return;
        }

        // matches may be null (no picker, empty text, or a failed pick); the request then relies
        // on the name match alone.
        searchMatches = matches;
        await RefreshAsync(cancellationToken).ConfigureAwait(true);
    }

    public void PreviousPage() => PageIndex--;

    public void NextPage() => PageIndex++;

    /// <summary>Reloads the preview for the chosen scope, sequenced against any newer request.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (selectedTile is not { } tile)
        {
            return;
        }

        // Each call takes a new number. Only the call still holding the latest number may write
        // results or clear busy, so an overtaken call leaves IsBusy to the newer one.
        var answer = ++sequence;
        busy = true;
        Notify(nameof(IsBusy));

        var who = actors.BeginActionAs();
        var request = RequestFor(tile, PriceListAction.Preview);

        GuardedOutcome<PriceListOutcome> guarded;
        try
        {
            guarded = await Task.Run(() => printing.RunAsync(who, request, cancellationToken), cancellationToken)
                .ConfigureAwait(true);
        }
        catch
        {
            // Only the latest request may clear busy, as on the normal path.
            if (answer == sequence)
            {
                busy = false;
                Refresh();
            }
            throw;
        }

        // Only the latest request is honoured.
        if (answer != sequence)
        {
            return;
        }

        busy = false;

        if (guarded.Verdict != GuardVerdict.Executed || guarded.Result is null)
        {
            outcome = null;
            refusal = RefusalFor(guarded.Verdict);
            Refresh();
            return;
        }

        switch (guarded.Result.Verdict)
        {
            case PriceListVerdict.GroupUnavailable:
            case PriceListVerdict.WrongList:
                outcome = null;
                refusal = Localiser.Text(guarded.Result.Verdict == PriceListVerdict.GroupUnavailable
                    ? PrintPriceListsStringKeys.GroupUnavailable
                    : PrintPriceListsStringKeys.NotPermitted);
                Refresh();
                return;
        }

        refusal = "";
        outcome = guarded.Result;
        uncategorisedCount = guarded.Result.UncategorisedCount;

        // A shorter document must not strand the view on a page that no longer exists.
        pageIndex = Math.Clamp(pageIndex, 0, Math.Max(0, PageCount - 1));

        if (guarded.Result.Unsupported.Count > 0)
        {
            ShowUnsupported(guarded.Result);
        }
        else
        {
            ClearUnsupported();
        }

        MirrorCategories();
        Refresh();
    }

    /// <summary>Builds the document, lets the cashier save it and opens the saved file.</summary>
    public async Task CreateAsync(CancellationToken cancellationToken = default)
    {
        if (!CanCreate || selectedTile is not { } tile)
        {
            return;
        }

        busy = true;
        notice = "";
        refusal = "";
        ClearUnsupported();
        Refresh();

        SavedPriceListFile? saved = null;
        var suggested = SuggestedName();

        var request = RequestFor(tile, PriceListAction.Create) with
        {
            Save = async (bytes, token) =>
            {
                // The callback records the saved file for the switch below; a null result means
                // nothing was saved, and the callback reports false.
                saved = await files.SaveAsync(
                    suggested,
                    Localiser.Text(PrintPriceListsStringKeys.FileType),
                    bytes,
                    token
                );
                return saved is not null;
            },
        };

        GuardedOutcome<PriceListOutcome> guarded;
        try
        {
            // The request goes through the caller's context rather than Task.Run, so the Save
            // callback and the awaits after it run there.
            guarded = await printing.RunAsync(actors.BeginActionAs(), request, cancellationToken);
        }
        finally
        {
            // Cleared whatever happened, so the button cannot stay disabled
            // behind an exception.
            busy = false;
        }

        if (guarded.Verdict != GuardVerdict.Executed || guarded.Result is null)
        {
            refusal = RefusalFor(guarded.Verdict);
            Refresh();
            return;
        }

        switch (guarded.Result.Verdict)
        {
            // A Created verdict counts only when the save callback recorded a file. Otherwise it
            // falls to the default branch.
            case PriceListVerdict.Created when saved is not null:
                var file = saved;
                var opened = await files.OpenAsync(file);
                notice = SavedSentence(file, opened);
                break;

            case PriceListVerdict.RefusedFile:
                refusal = Localiser.Text(PrintPriceListsStringKeys.RefusedFile);
                break;

            case PriceListVerdict.Unsupported:
                ShowUnsupported(guarded.Result);
                break;

            case PriceListVerdict.NothingToPrint:
                refusal = Localiser.Text(PrintPriceListsStringKeys.RefusedNothing);
                break;

            case PriceListVerdict.GroupUnavailable:
                refusal = Localiser.Text(PrintPriceListsStringKeys.GroupUnavailable);
                break;

            // A cancelled create shows no notice and no refusal.
            case PriceListVerdict.Cancelled:
                break;

            default:
                refusal = Localiser.Text(PrintPriceListsStringKeys.NotPermitted);
                break;
        }

        Refresh();
    }

    /// <summary>Marks the currently flagged products as left out.</summary>
    public Task LeaveOutUnsupportedAsync()
    {
        foreach (var uid in unsupportedProducts)
        {
            leftOut.Add(uid);
        }
        ClearUnsupported();
        return RefreshAsync();
    }

    public void OpenChoose()
    {
        // Without a preview there are no matching products to list.
        if (outcome is null)
        {
            return;
        }

        draftLeftOut.Clear();
        // The draft starts as a copy of the committed leave-outs, so Dismiss loses nothing.
        draftLeftOut.UnionWith(leftOut);
        chooseSearch = "";
        chooseMatches = null;
        // Bumping the number discards any choose search still in flight from an earlier opening.
        ++chooseAnswer;
        choosePageIndex = 0;
        ApplyChooseFilter();
        SetDialog(PriceListDialog.Choose);
    }

    public async Task ChooseSearchAsync()
    {
        var answer = ++chooseAnswer;
        var matches = await PickAsync(chooseSearch.Trim(), CancellationToken.None).ConfigureAwait(true);
        if (answer != chooseAnswer)
        {
            // A newer keystroke owns the list now.
            return;
        }

        chooseMatches = matches;
        choosePageIndex = 0;
        ApplyChooseFilter();
        Refresh();
    }

    /// <summary>
    /// The count is matching products not left out in the draft, across all pages, not only the
    /// filtered ones.
    /// </summary>
    public ITableSelection ChooseSelection => chooseSelection ??= new TableSelection(
        () => outcome?.Matching.Count(entry => !draftLeftOut.Contains(entry.ProductUid)) ?? 0,
        null,
        ChooseSelectPage,
        ChooseSelectAll,
        ChooseClear
    );

    public void ChooseSelectPage()
    {
        // Only the rows on the current page are brought back in. For example, page index 1 covers
        // entries 25 to 49.
        foreach (var entry in chooseFiltered.Skip(choosePageIndex * ChoosePageSize).Take(ChoosePageSize))
        {
            draftLeftOut.Remove(entry.ProductUid);
        }
        FillChooseRows();
        Refresh();
    }

    public void ChooseSelectAll()
    {
        foreach (var entry in chooseFiltered)
        {
            draftLeftOut.Remove(entry.ProductUid);
        }
        FillChooseRows();
        Refresh();
    }

    /// <summary>Records that a row's leave-out flag changed and refreshes the dependent wording.</summary>
    private void OnChooseToggled(PriceListTickRow row, bool value)
    {
        if (value)
        {
            draftLeftOut.Remove(row.Uid);
        }
        else
        {
            draftLeftOut.Add(row.Uid);
        }
        // Resolve rebuilds every wording, including the match and foot counts below.
        Resolve();
        Notify(nameof(ChooseMatches));
        Notify(nameof(ChooseFoot));
        chooseSelection?.Changed();
    }

    public void ChooseClear()
    {
        // Clear leaves out every matching product, not only the filtered ones.
        if (outcome is not null)
        {
            foreach (var entry in outcome.Matching)
            {
                draftLeftOut.Add(entry.ProductUid);
            }
        }
        FillChooseRows();
        Refresh();
    }

    public void OpenSubcategories()
    {
        // Sub-categories are editable drafts committed only on Done.
        draftTicked.Clear();
        draftTicked.UnionWith(ticked);

        // Each root's direct children, labelled with the root they sit under.
        SubRows.Clear();
        foreach (var root in roots)
        {
            foreach (var child in root.Children)
            {
                SubRows.Add(new PriceListTickRow(
                    child.Category.Uid,
                    $"{root.Category.Name} › {child.Category.Name}",
                    Formatter.Count(CountOf(child)),
                    "", "",
                    child.Category.Name,
                    draftTicked.Contains(child.Category.Uid),
                    OnSubToggled
                ));
            }
        }
        SetDialog(PriceListDialog.Subcategories);
        Notify(nameof(HasSubRows));
        Notify(nameof(HasNoSubRows));
    }

    public Task DoneAsync()
    {
        if (dialog == PriceListDialog.Choose)
        {
            // Only Done commits the draft; Dismiss keeps the committed set as it was.
            leftOut.Clear();
            leftOut.UnionWith(draftLeftOut);
        }
        else if (dialog == PriceListDialog.Subcategories)
        {
            // The draft replaces the tick set as a whole; a root stays ticked only if its own uid
            // is in the draft.
            ticked.Clear();
            ticked.UnionWith(draftTicked);
            MirrorCategories();
        }

        SetDialog(PriceListDialog.None);
        return RefreshAsync();
    }

    public void Dismiss() => SetDialog(PriceListDialog.None);

    public void SaveSetup()
    {
        if (selectedTile is not { } tile)
        {
            return;
        }

        // Only roots whose own uid is ticked are named; a root with just some children ticked is
        // not.
        var categoryNames = string.Join(
            ", ",
            roots.Where(root => ticked.Contains(root.Category.Uid)).Select(root => root.Category.Name)
        );
        // With no roots, All is true, so an empty tree with uncategorised on reads as everything.
        var everything =
            roots.All(root => ticked.Contains(root.Category.Uid))
            && includeUncategorised;
        // The name is the setup's key: saving under an existing name replaces that setup.
        var name = everything || categoryNames.Length == 0
            ? Localiser.Text(PrintPriceListsStringKeys.SetupNameAll, Args(("group", tile.Name)))
            : Localiser.Text(PrintPriceListsStringKeys.SetupName, Args(("group", tile.Name), ("categories", categoryNames)));

        var setup = new PriceListSetup(
            name,
            tile.GroupUid,
            ticked.ToArray(),
            includeUncategorised,
            onlyInStock,
            includeArchived,
            byCategory,
            showDate
        );

        // A setup of the same name is replaced, and only the twelve newest are kept.
        var saved = setups.Read().Where(existing => existing.Name != name).ToList();
        saved.Add(setup);
        // The new setup is appended last, so TakeLast(12) drops the oldest. For example, 12 stored
        // plus 1 new keeps entries 2 to 13.
        if (setups.Write([.. saved.TakeLast(12)]))
        {
            ReloadSetups();
            notice = Localiser.Text(PrintPriceListsStringKeys.SetupSaved, Args(("name", name)));
            Refresh();
        }
    }

    /// <summary>Applies a saved setup: tile, categories and switches.</summary>
    public Task ApplySetupAsync(PriceListSetupRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var record = row.Setup;

        // Retail's tile has GroupUid Guid.Empty. A setup whose group no longer has a tile keeps
        // the current tile.
        var tile = Tiles.FirstOrDefault(tile => tile.GroupUid == record.GroupUid);
        if (tile is not null && tile != selectedTile)
        {
            selectedTile = tile;

            if (!titleEdited)
            {
                title = DefaultTitleFor(tile);
            }

            Notify(nameof(SelectedTile));
            Notify(nameof(Title));
        }

        // Fields are set directly, not through the setters, so applying a setup starts one refresh
        // rather than one per switch.
        ticked.Clear();
        ticked.UnionWith(record.Categories);
        includeUncategorised = record.IncludeUncategorised;
        onlyInStock = record.OnlyInStock;
        includeArchived = record.IncludeArchived;
        byCategory = record.ByCategory;
        showDate = record.ShowDate;

        // A setup's intent is the whole scope, not the leave-outs the cashier
        // added after saving it.
        leftOut.Clear();
        notice = Localiser.Text(PrintPriceListsStringKeys.SetupApplied, Args(("name", record.Name)));
        MirrorCategories();
        Refresh();

        return RefreshAsync();
    }

    public void RemoveSetup(PriceListSetupRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // Setups are matched by name, so every setup with this name is removed.
        var remaining = setups.Read().Where(existing => existing.Name != row.Setup.Name).ToList();
        if (setups.Write(remaining))
        {
            ReloadSetups();
            Refresh();
        }
    }

    protected override void Resolve()
    {
        Step1 = Upper(Localiser.Text(PrintPriceListsStringKeys.Step1));
        Step2 = Upper(Localiser.Text(PrintPriceListsStringKeys.Step2));
        Step3 = Upper(Localiser.Text(PrintPriceListsStringKeys.Step3));
        SavedSetupsLabel = Localiser.Text(PrintPriceListsStringKeys.SavedSetups);
        SaveSetupLabel = Localiser.Text(PrintPriceListsStringKeys.SaveSetup);
        NoSetupsText = Localiser.Text(PrintPriceListsStringKeys.NoSetups);
        TilesName = Localiser.Text(PrintPriceListsStringKeys.TilesName);
        SelectionText = ListSelectionText.From(Localiser, Formatter);
        SubcategoriesLabel = Localiser.Text(PrintPriceListsStringKeys.Subcategories);
        CategoriesName = Localiser.Text(PrintPriceListsStringKeys.CategoriesName);
        UncategorisedLabel = Localiser.Text(PrintPriceListsStringKeys.Uncategorised);
        SearchPlaceholder = Localiser.Text(PrintPriceListsStringKeys.Search);
        SearchName = Localiser.Text(PrintPriceListsStringKeys.SearchName);
        SearchClearLabel = Localiser.Text(PrintPriceListsStringKeys.SearchClear);
        BrandName = Localiser.Text(PrintPriceListsStringKeys.BrandName);
        OnlyInStockLabel = Localiser.Text(PrintPriceListsStringKeys.OnlyInStock);
        IncludeArchivedLabel = Localiser.Text(PrintPriceListsStringKeys.IncludeArchived);
        ChooseLabel = Localiser.Text(PrintPriceListsStringKeys.ChooseIndividually);
        TitleLabel = Localiser.Text(PrintPriceListsStringKeys.TitleField);
        ByCategoryLabel = Localiser.Text(PrintPriceListsStringKeys.ByCategory);
        ShowDateLabel = Localiser.Text(PrintPriceListsStringKeys.ShowDate);
        PreviewHeading = Upper(Localiser.Text(PrintPriceListsStringKeys.PreviewHeading));
        PreviousLabel = Localiser.Text(PrintPriceListsStringKeys.PreviewPrevious);
        NextLabel = Localiser.Text(PrintPriceListsStringKeys.PreviewNext);
        CreateLabel = Localiser.Text(PrintPriceListsStringKeys.Create);
        CreateKey = PageKeys.Label(SalesCommand.PagePrint);
        LeaveOutLabel = Localiser.Text(PrintPriceListsStringKeys.LeaveOut);
        NotPermittedText = Localiser.Text(PrintPriceListsStringKeys.NotPermitted);
        ChooseTitle = Localiser.Text(PrintPriceListsStringKeys.ChooseTitle);
        ChooseSearchPlaceholder = Localiser.Text(PrintPriceListsStringKeys.ChooseSearch);
        ColumnProduct = Localiser.Text(PrintPriceListsStringKeys.ColumnProduct);
        ColumnCategory = Localiser.Text(PrintPriceListsStringKeys.ColumnCategory);
        ColumnUnit = Localiser.Text(PrintPriceListsStringKeys.ColumnUnit);
        // The price column names the tile chosen when Resolve last ran.
        ColumnPrice = Localiser.Text(PrintPriceListsStringKeys.ColumnPrice, Args(("group", selectedTile?.Name ?? "")));
        DoneLabel = Localiser.Text(PrintPriceListsStringKeys.Done);
        CancelLabel = Localiser.Text(PrintPriceListsStringKeys.Cancel);
        EnterKey = Localiser.Text(PrintPriceListsStringKeys.KeyEnter);
        EscapeKey = Localiser.Text(PrintPriceListsStringKeys.KeyEscape);
        SubTitle = Localiser.Text(PrintPriceListsStringKeys.SubTitle);
        SubLead = Localiser.Text(PrintPriceListsStringKeys.SubLead);
        SubNoneText = Localiser.Text(PrintPriceListsStringKeys.SubNone);

        TableChrome = TableChromeText.From(Localiser, Formatter);

        var included = outcome?.Included ?? 0;
        var leavingOut = outcome?.LeftOut ?? 0;
        var withoutPrice = outcome?.WithoutPrice ?? 0;
        var pageCount = outcome?.Document?.Pages.Count ?? 0;

        ResultProducts = Localiser.Plural(PrintPriceListsStringKeys.ResultProducts, included,
            Args(("count", Formatter.Count(included))));
        ResultLeftOut = leavingOut > 0
            ? Localiser.Text(PrintPriceListsStringKeys.ResultLeftOut, Args(("count", Formatter.Count(leavingOut))))
            : "";
        NoPriceText = withoutPrice > 0
            ? Localiser.Plural(PrintPriceListsStringKeys.ResultNoPrice, withoutPrice,
                Args(("count", Formatter.Count(withoutPrice))))
            : "";
        // The page line shows at least "of 1", even for an empty document.
        PreviewPageLine = Localiser.Plural(PrintPriceListsStringKeys.PreviewPageOf, included, Args(
            ("page", Formatter.Count(pageIndex + 1)),
            ("pages", Formatter.Count(Math.Max(1, pageCount))),
            ("count", Formatter.Count(included))
        ));
        // For example, three pages give "3"; an empty or missing document still counts as one
        // page.
        CreateSummary = Localiser.Plural(PrintPriceListsStringKeys.CreateSummary, Math.Max(1, pageCount), Args(
            ("count", Formatter.Count(Math.Max(1, pageCount)))
        ));
        EmptyText = outcome is not null && outcome.Included == 0
            ? Localiser.Text(PrintPriceListsStringKeys.Empty)
            : "";
        var queryMatched = outcome?.Matching.Count ?? 0;
        ChooseMatches = Localiser.Plural(
            PrintPriceListsStringKeys.ChooseMatches,
            chooseFiltered.Count,
            Args(
                ("count", Formatter.Count(chooseFiltered.Count)),
                ("left", Formatter.Count(draftLeftOut.Count(uid =>
                    chooseFiltered.Any(entry => entry.ProductUid == uid))))
            )
        );
        // For example, 40 matching products with 5 left out in the draft show 35; the result never
        // drops below zero.
        var chooseVisible = Math.Max(0, queryMatched - draftLeftOut.Count(IsMatching));
        ChooseFoot = Localiser.Plural(
            PrintPriceListsStringKeys.ChooseFoot,
            chooseVisible,
            Args(("count", Formatter.Count(chooseVisible)))
        );
    }

    // -----------------------------------------------------------------
    // state

    /// <summary>
    /// The request for the chosen tile and scope. A preview uses the shop name
    /// read at load; a created file reads it afresh.
    /// </summary>
    private PriceListRequest RequestFor(PriceListTile tile, PriceListAction action) =>
        new(
            tile.GroupUid,
            new PriceListScope
            {
                Categories = new HashSet<Guid>(ticked),
                IncludeUncategorised = includeUncategorised,
                Search = searched,
                SearchMatches = searched.Length == 0 ? null : searchMatches,
                Brand = selectedBrand?.Uid,
                OnlyInStock = onlyInStock,
                IncludeArchived = includeArchived,
                LeftOut = new HashSet<Guid>(leftOut)
            },
            byCategory,
            new PriceListWords(
                action == PriceListAction.Preview && previewShopName is not null ? previewShopName : shopName(),
                title.Trim(),
                Localiser.Text(
                    PrintPriceListsStringKeys.NoteIncludesTax,
                    Args(("currency", Formatter.Profile.Currency.Code))
                ),
                Localiser.Text(
                    PrintPriceListsStringKeys.NoteSomeExcludeTax,
                    Args(("currency", Formatter.Profile.Currency.Code))
                ),
                ShowDate
                    ? Localiser.Text(PrintPriceListsStringKeys.DocDate, Args(("date", Formatter.DateOf(now()))))
                    : "",
                Localiser.Text(PrintPriceListsStringKeys.DocPageOf),
                Localiser.Text(PrintPriceListsStringKeys.DocPerUnit),
                Localiser.Text(PrintPriceListsStringKeys.DocNoCategory)
            ),
            Formatter,
            action
        );

    private void ApplySetups(IReadOnlyList<PriceListSetup> saved)
    {
        Setups.Clear();
        foreach (var setup in saved)
        {
            Setups.Add(new PriceListSetupRow(setup, Localiser.Text(
                PrintPriceListsStringKeys.RemoveSetup,
                Args(("name", setup.Name))
            )));
        }

        Notify(nameof(HasNoSetups));
    }

    /// <summary>Reloads the saved setups list.</summary>
    private void ReloadSetups() => ApplySetups(setups.Read());

    /// <summary>An untouched title names the document for its tile.</summary>
    private string DefaultTitleFor(PriceListTile tile) => Localiser.Text(PrintPriceListsStringKeys.DefaultTitle, Args(
        ("group", tile.Name)
    ));

    /// <summary>The file's name for the save dialog: the title and the date it was printed.</summary>
    private string SuggestedName()
    {
        var stem = Localiser.Text(PrintPriceListsStringKeys.FileName, Args(
            ("title", title.Trim()),
            ("date", Formatter.DateOf(now()))
        ));

        // Characters the platform rejects are swapped for a dash rather than
        // removed, so they do not weld two words together.
        foreach (var bad in Path.GetInvalidFileNameChars())
        {
            // For example, a "/" in the title becomes "-".
            stem = stem.Replace(bad, '-');
        }
        return stem.Trim();
    }

    /// <summary>Where the printed file went, and whether it was put in front of the cashier.</summary>
    private string SavedSentence(SavedPriceListFile file, bool opened)
    {
        if (opened)
        {
            return Localiser.Text(PrintPriceListsStringKeys.SavedOpened, Args(("file", file.Name)));
        }

        return file.Folder.Length > 0
            ? Localiser.Text(PrintPriceListsStringKeys.SavedNoViewer, Args(("file", file.Name), ("folder", file.Folder)))
            : Localiser.Text(PrintPriceListsStringKeys.SavedNoViewerNoFolder, Args(("file", file.Name)));
    }

    /// <summary>
    /// Only a read-only lock is explained by coordinator standing. A terminal without an ownership
    /// query reads as solo.
    /// </summary>
    private string RefusalFor(GuardVerdict verdict) => verdict switch
    {
        GuardVerdict.NotCoordinator => CoordinatorSentence.For(
            ownership?.Read() ?? CoordinatorStanding.Solo,
            Localiser),
        GuardVerdict.LicenceLocked => Localiser.Text(AccessStringKeys.LockedBackOffice),
        _ => Localiser.Text(PrintPriceListsStringKeys.NotPermitted),
    };

    /// <summary>Shows the notice for the products the document cannot print.</summary>
    private void ShowUnsupported(PriceListOutcome result)
    {
        // Entries without a product uid cannot be left out, so only uids feed the leave-out
        // button.
        var products = result.Unsupported
            .Where(item => item.ProductUid is not null)
            .Select(item => item.ProductUid!.Value)
            .Distinct()
            .ToArray();
        unsupportedProducts = products;

        var names = result.Unsupported
            .Where(item => item.ProductUid is not null)
            .Select(item => item.Text)
            .Distinct()
            .Take(3)
            .ToArray();
        var noProduct = result.Unsupported.FirstOrDefault(item => item.ProductUid is null);

        // Without any product, the notice carries the entry's own text instead.
        unsupportedText = products.Length > 0
            ? Localiser.Plural(PrintPriceListsStringKeys.UnsupportedProducts, products.Length, Args(
                ("count", Formatter.Count(products.Length)),
                ("names", string.Join(", ", names))
            ))
            : Localiser.Text(PrintPriceListsStringKeys.UnsupportedHeader, Args(("text", noProduct?.Text ?? "")));
        Notify(nameof(UnsupportedNotice));
        Notify(nameof(HasUnsupported));
        Notify(nameof(CanLeaveOut));
    }

    private void ClearUnsupported()
    {
        unsupportedText = "";
        unsupportedProducts = [];
    }

    /// <summary>Section heads are shown in capitals.</summary>
    private static string Upper(string text) => text.ToUpperInvariant();

    private static Dictionary<string, string> Args(params ReadOnlySpan<(string Token, string Text)> pairs)
    {
        var args = new Dictionary<string, string>(pairs.Length, StringComparer.Ordinal);
        foreach (var pair in pairs)
        {
            args[pair.Token] = pair.Text;
        }

        return args;
    }

    // -----------------------------------------------------------------
    // choose list

    private void ApplyChooseFilter()
    {
        var search = chooseSearch.Trim();

        // A product shows when the printing service's name match, the dialog's
        // own pick, or a plain name comparison finds it.
        var found = search.Length == 0 ? null : printing.NameMatches(search);
        chooseFiltered = outcome is null
            ? []
            : [.. outcome.Matching.Where(entry =>
                search.Length == 0
                || (found is not null && found.ContainsKey(entry.ProductUid))
                || (chooseMatches is not null && chooseMatches.Contains(entry.ProductUid))
                || entry.Name.Contains(search, StringComparison.OrdinalIgnoreCase))];
        FillChooseRows();
    }

    /// <summary>Rebuilds the choose list's rows for the current page.</summary>
    private void FillChooseRows()
    {
        ChooseRows.ReplaceAll(
            chooseFiltered
                .Skip(choosePageIndex * ChoosePageSize)
                .Take(ChoosePageSize)
                .Select(entry => new PriceListTickRow(
                    entry.ProductUid,
                    entry.Name,
                    entry.Category,
                    entry.UnitShort,
                    entry.Price,
                    Localiser.Text(PrintPriceListsStringKeys.ChooseTick, Args(("name", entry.Name))),
                    !draftLeftOut.Contains(entry.ProductUid),
                    OnChooseToggled
                ))
        );

        Notify(nameof(ChoosePageCount));
        Notify(nameof(ChooseTotal));
        Notify(nameof(ChooseEmptyText));
        chooseSelection?.Changed();
    }

    // -----------------------------------------------------------------
    // indicator

    public int ChoosePageIndex
    {
        get => choosePageIndex;
        set
        {
            // For example, 30 filtered rows make two pages, so asking for page 5 lands on index 1.
            var next = Math.Clamp(value, 0, Math.Max(0, ChoosePageCount - 1));
            if (next == choosePageIndex)
            {
                return;
            }

            choosePageIndex = next;
            FillChooseRows();
            Notify(nameof(ChoosePageIndex));
        }
    }

    /// <summary>The Choose dialog's filter text, asked of the pick service after a pause.</summary>
    public string ChooseSearch
    {
        get => chooseSearch;
        set
        {
            chooseSearch = value ?? "";
            PauseThen(ref choosePause, chooseSearch, ChooseSearchAsync);
        }
    }

    /// <summary>
    /// For example, 51 rows at 25 a page give 3 pages, and none give 0.
    /// </summary>
    public int ChoosePageCount => (int)Math.Ceiling(chooseFiltered.Count / (double)ChoosePageSize);
    public int ChooseTotal => chooseFiltered.Count;

    public string ChooseEmptyText => chooseFiltered.Count == 0
        ? Localiser.Text(PrintPriceListsStringKeys.Empty)
        : "";

    public string Notice
    {
        get => notice;
    }

    public bool HasNotice => notice.Length > 0;

    /// <summary>The refusal line, shown without leaving the page.</summary>
    public string Refusal
    {
        get => refusal;
    }

    public bool HasRefusal => refusal.Length > 0;

    /// <summary>The unsupported-products warning, empty unless the last preview found any.</summary>
    public string UnsupportedNotice
    {
        get => unsupportedText;
    }

    public bool HasUnsupported => unsupportedText.Length > 0;

    /// <summary>Whether the unsupported products can be left out of the sheet right away.</summary>
    public bool CanLeaveOut => unsupportedProducts.Length > 0;

    /// <summary>The dialog on screen, or <c>None</c>.</summary>
    public PriceListDialog OpenDialog => dialog;

    /// <summary>Whether any dialog is open.</summary>
    public bool IsAnyDialogOpen => dialog != PriceListDialog.None;

    public bool IsChoosing => dialog == PriceListDialog.Choose;
    public bool IsChoosingSub => dialog == PriceListDialog.Subcategories;

    /// <summary>Whether the sub-categories dialog has any rows.</summary>
    public bool HasSubRows => SubRows.Count > 0;

    /// <summary>The sub-categories dialog's empty state, driven off the sub-rows count.</summary>
    public bool HasNoSubRows => SubRows.Count == 0;

    /// <summary>What the choose list's filter holds.</summary>
    private string chooseSearch = "";
    private IReadOnlyList<PriceListEntry> chooseFiltered = [];

    /// <summary>Whether the product is among those the last read's query matched.</summary>
    private bool IsMatching(Guid productUid) => outcome?.Matching.Any(entry => entry.ProductUid == productUid) ?? false;

    private void SetDialog(PriceListDialog next)
    {
        dialog = next;
        Notify(nameof(OpenDialog));
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(IsChoosing));
        Notify(nameof(IsChoosingSub));
        Notify(nameof(CanCreate));
        Refresh();
    }

    private void SetSwitch(ref bool field, bool value, string name)
    {
        if (field == value)
        {
            return;
        }

        field = value;
        Notify(name);

        // These are scope inputs, so the preview is asked again.
        _ = RefreshAsync();
    }

    /// <summary>True when a tile is chosen, something is included, no dialog is open and nothing is running.</summary>
    public bool CanCreate => !busy
        && dialog == PriceListDialog.None
        && Included > 0
        && selectedTile is not null;

    public bool IsBusy => busy;
    public PriceListDocument? Document => outcome?.Document;

    /// <summary>Which printed page the preview is showing, zero-based and clamped to <see cref="PageCount"/>.</summary>
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            var next = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (next == pageIndex)
            {
                return;
            }

            pageIndex = next;
            Refresh();
        }
    }

    public int PageCount => outcome?.Document?.Pages.Count ?? 0;
    public bool CanPrevious => pageIndex > 0;
    /// <summary>
    /// With zero pages this is 0 &lt; -1, so Next stays off.
    /// </summary>
    public bool CanNext => pageIndex < PageCount - 1;
    public int Included => outcome?.Included ?? 0;
}

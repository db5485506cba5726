/*
 * View model of the Catalogue Library page: loading and page state, filters, paged search,
 * keyboard handling, the add-all dialog, the add report and barcode scans. LoadAsync checks for
 * the main computer, refreshes the library, reads the sources and runs the first search. After
 * that, the filter setters call RequestSearch, and RunSearchAsync cancels the previous search and
 * drops any result whose version is no longer the latest. ApplyPage installs the rows, totals,
 * choices and caption with applying set, so setters it triggers do not search again. Awaits resume
 * on the captured context.
 */
using System.Collections.ObjectModel;
using Avalonia.Input;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Search;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.Library;

/// <summary>The Catalogue → Catalogue Library page.</summary>
/// <remarks>
/// An empty library is said plainly in the content and never refuses to open. Adding products
/// needs Add Product.
/// </remarks>
[EditionFeature(Feature.CatalogueLibrary)]
public sealed partial class CatalogueLibraryPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDisposable
{
    /// <summary>Each search waits this long, so typing sends one search rather than one per letter.</summary>
    public static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(100);

    /// <summary>Rows to a page.</summary>
    public const int PageSize = 25;

    /// <summary>Families whose options are read in one trip while selecting.</summary>
    public const int SelectBatch = 500;

    /// <summary>
    /// Shared empty map, used until Resolve fills words.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoWords = new Dictionary<string, string>(StringComparer.Ordinal);

    private readonly LibraryPageServices services;
    /// <summary>
    /// Cancelled only by Dispose. Every linked token source on the page includes it, so disposing
    /// ends all running work.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Non-null exactly while an add runs. It is set at the start of RunAddAsync and cleared in its
    /// finally.
    /// </summary>
    private CancellationTokenSource? addStop;
    private bool addStopped;
    /// <summary>
    /// True when the last selected add left picks behind. ApplyAddedAsync turns it into the "more
    /// ticked" note.
    /// </summary>
    private bool addLeavesTicked;
    private AddLibraryProgress addProgress;
    private int addTotal;
    /// <summary>
    /// Key of the selected add. It is kept until an add reaches the backend or the selection
    /// changes.
    /// </summary>
    private Guid? attemptKey;
    private Guid? resultRecord;
    private bool resultCanEdit;
    private bool isAddAllOpen;
    private bool addAllAcknowledged;
    private bool warmingAddAll;
    private int addAllCount;
    private int addAllProductsAfter;
    /// <summary>
    /// Key of the add-all. It is reused while addAllKeyFilter still matches FilterKey, and cleared
    /// once an add-all reaches the backend.
    /// </summary>
    private Guid? addAllKey;
    private bool isChangesOpen;
    private int changeCount;
    private LibraryPageState state;
    private CancellationTokenSource? searchSource;
    /// <summary>
    /// Incremented for each search. A result is applied only while its version is still the latest.
    /// </summary>
    private int searchVersion;
    private bool loaded;
    /// <summary>
    /// True while code writes several filter values at once. Setters that see it skip their own
    /// searches.
    /// </summary>
    private bool applying;
    private bool disposed;
    /// <summary>
    /// Whether the page is on screen. ApplyAddedAsync opens bulk edit only while it is.
    /// </summary>
    private bool onShow;

    private IReadOnlyList<LibrarySource> sources = [];
    private LibrarySourceChoice? selectedSource;
    private string searchText = string.Empty;
    private string scanText = string.Empty;
    private int pageIndex;
    private int totalRows;
    private IReadOnlyList<string> chosenCategories = [];
    private IReadOnlyList<string> chosenBrands = [];
    private IReadOnlyList<ChipOption> chips = [];
    private string chipKey = "all";
    /// <summary>
    /// How many matches are already in the shop, shown on the in-shop chip.
    /// </summary>
    private int inShopTotal;
    private int allTotal;
    private string rowsCaption = string.Empty;
    private IReadOnlyDictionary<string, string> words = NoWords;
    private bool isDeleteOpen;
    private bool deleteAcknowledged;
    private bool deleteBusy;
    private bool warmingDelete;
    private int deleteCount;
    private int deleteOptions;
    private Guid? deleteKey;
    private IReadOnlyList<Guid> deleteUids = [];
    private LibraryRowViewModel? highlighted;
    private ChoiceIndex categoryIndex = ChoiceIndex.Empty;
    private ChoiceIndex brandIndex = ChoiceIndex.Empty;
    private IReadOnlyList<PickerOption> sourceOptions = [];
    private IReadOnlyList<PickerOption> categoryOptions = [];
    private IReadOnlyList<PickerOption> brandOptions = [];
    private string categoryQuery = string.Empty;
    private string brandQuery = string.Empty;
    /// <summary>
    /// Held picks, by item uid. A family entry carries its ticked option uids.
    /// </summary>
    private readonly Dictionary<Guid, LibrarySelectedItem> selection = [];
    /// <summary>
    /// Family options by family uid. They are cleared whenever the library is refreshed.
    /// </summary>
    private readonly Dictionary<Guid, IReadOnlyList<LibraryOptionFacts>> familyFacts = [];
    private TableSelection? rowSelection;
    private bool selecting;
    private int selectingDone;
    private int selectingTotal;
    private int selectableTotal;
    private int selectedProducts;
    /// <summary>
    /// Source of each held item's Sequence. It only grows, so later picks always sort after earlier
    /// ones.
    /// </summary>
    private long selectionSequence;

    private string resultText = string.Empty;
    /// <summary>
    /// The FilterKey value that addAllKey was created for.
    /// </summary>
    private string addAllKeyFilter = string.Empty;

    public CatalogueLibraryPageViewModel(LibraryPageServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        PageKeys = new PageKeys(services.Localiser, "catalogue-library",
            [SalesCommand.PageFind, SalesCommand.PageNew, SalesCommand.PageSave, SalesCommand.LibraryScan]);
        SourceChoices = [];
        CategoryChoices = [];
        BrandChoices = [];
        Rows = new BatchCollection<LibraryRowViewModel>();
        // Run once here, so the words table and every text exist before the first binding reads
        // them.
        Resolve();
    }

    // ------------------------------------------------------------------ keys, words, editions

    public PageKeys PageKeys { get; }
    public IReadOnlyDictionary<string, string> Words => words;
    public TableChromeText TableChrome { get; private set; } = null!;
    public string FindKey { get; private set; } = string.Empty;
    public string NewKey { get; private set; } = string.Empty;
    public string SaveKey { get; private set; } = string.Empty;
    public string ScanKey { get; private set; } = string.Empty;
    public string PriceHeading { get; private set; } = string.Empty;
    public string MrpHeading { get; private set; } = string.Empty;

    /// <summary>
    /// Rebuilds every localised text. The words table is rebuilt first because ResolveChips and
    /// ApplySources read Words.
    /// </summary>
    protected override void Resolve()
    {
        var localiser = services.Localiser;
        words = CatalogueLibraryPageStringKeys.Table.ToDictionary(entry => entry.Item1, entry => localiser.Text(entry.Item2), StringComparer.Ordinal);
        TableChrome = TableChromeText.From(localiser, services.Formatter);
        FindKey = PageKeys.Label(SalesCommand.PageFind);
        NewKey = PageKeys.Label(SalesCommand.PageNew);
        SaveKey = PageKeys.Label(SalesCommand.PageSave);
        ScanKey = PageKeys.Label(SalesCommand.LibraryScan);
        // Both price column headings carry the currency affix from the formatter.
        var replacements = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["currency"] = MoneyAffix.From(services.Formatter).Text,
        };
        PriceHeading = localiser.Text(CatalogueLibraryPageStringKeys.ColPrice, replacements);
        MrpHeading = localiser.Text(CatalogueLibraryPageStringKeys.ColMrp, replacements);
        ResolveChips();
        ResolveSelection();
        ResolveAddAll();
        ResolveDelete();
        ResolveChanges();
        ResolveChoices();
    }

    // ------------------------------------------------------------------ loading

    public void OnShown(bool firstTime)
    {
        // Only later showings reload here, and the reload runs without waiting.
        onShow = true;
        if (!firstTime)
        {
            KeptPageRefresh.RunAsync(() => LoadAsync());
        }
    }

    public void OnHidden() => onShow = false;

    /// <summary>
    /// The Loading state is shown only before the first success, so a reload keeps the current
    /// content on screen. Order: the main-computer check, the library refresh, clearing the option
    /// cache, reading the sources, then the first search and the price changes.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (disposed)
        {
            return;
        }
        if (!loaded)
        {
            SetState(LibraryPageState.Loading);
        }
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
            var isMain = await Task.Run(services.IsMainComputer, linked.Token).ConfigureAwait(true);
            // On a client computer nothing else is read, and the page shows the client note.
            if (!isMain)
            {
                SetState(LibraryPageState.ClientComputer);
                return;
            }

            // The library is brought up to date before its sources are read.
            await Task.Run(services.RefreshLibrary, linked.Token).ConfigureAwait(true);
            familyFacts.Clear();

            var sourced = await Task.Run(() => services.Sources(linked.Token), linked.Token).ConfigureAwait(true);
            // A refused sources read fails the page, even on a reload.
            if (sourced.Verdict != GuardVerdict.Executed || sourced.Result is null)
            {
                SetState(LibraryPageState.Failed);
                return;
            }

            sources = sourced.Result;
            ApplySources();
            // Set before SetState so that searches requested from here on are not ignored.
            loaded = true;
            SetState(sources.Count == 0 ? LibraryPageState.Empty : LibraryPageState.Ready);
            if (sources.Count > 0)
            {
                await SearchNowAsync(linked.Token).ConfigureAwait(true);
                await LoadChangesAsync(linked.Token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // Left while loading, or the computer was closing.
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A failing reload after a success keeps the page as it was.
            if (!loaded)
            {
                SetState(LibraryPageState.Failed);
            }
        }
    }

    // ------------------------------------------------------------------ states

    public LibraryPageState State => state;
    public bool IsLoading => state == LibraryPageState.Loading;
    public bool HasFailure => state == LibraryPageState.Failed;
    public bool ShowsClientNote => state == LibraryPageState.ClientComputer;
    public string ClientNote => services.Localiser.Text(CatalogueLibraryStringKeys.NotMainComputer);
    public bool ShowsEmpty => state == LibraryPageState.Empty;
    public bool IsReady => state == LibraryPageState.Ready;
    public bool ShowsSearch => IsReady;
    public bool CanAddCatalogue => services.CanOpenImport();

    public void AddCatalogue()
    {
        if (CanAddCatalogue)
        {
            services.OpenImport();
        }
    }

    private void SetState(LibraryPageState next)
    {
        // Announces only on a real change, and then announces every property derived from the
        // state.
        if (state == next)
        {
            return;
        }
        state = next;
        Notify(nameof(State));
        Notify(nameof(IsLoading));
        Notify(nameof(HasFailure));
        Notify(nameof(ShowsClientNote));
        Notify(nameof(ShowsEmpty));
        Notify(nameof(IsReady));
        Notify(nameof(ShowsSearch));
    }

    // ------------------------------------------------------------------ filters

    public ObservableCollection<LibrarySourceChoice> SourceChoices { get; }
    public ObservableCollection<LibraryChoice> CategoryChoices { get; }
    public ObservableCollection<LibraryChoice> BrandChoices { get; }
    public IReadOnlyList<ChipOption> Chips => chips;

    /// <summary>What was typed into the search box.</summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            // Null is treated as empty text.
            var next = value ?? string.Empty;
            if (string.Equals(searchText, next, StringComparison.Ordinal))
            {
                return;
            }
            searchText = next;
            Notify(nameof(SearchText));
            // A new search clears the highlight, goes back to the first page and is debounced, so
            // typing sends one search.
            SetHighlight(null);
            pageIndex = 0;
            Notify(nameof(PageIndex));
            RequestSearch(debounce: true);
        }
    }

    /// <summary>What the barcode scanner last typed into the box; taken and cleared by <see cref="ScanAsync"/>.</summary>
    public string ScanText
    {
        get => scanText;
        set
        {
            var next = value ?? string.Empty;
            if (string.Equals(scanText, next, StringComparison.Ordinal))
            {
                return;
            }
            scanText = next;
            Notify(nameof(ScanText));
        }
    }

    /// <summary>Which source's catalogue is searched.</summary>
    public LibrarySourceChoice? SelectedSource
    {
        get => selectedSource;
        set
        {
            if (Equals(selectedSource, value))
            {
                return;
            }
            selectedSource = value;
            Notify(nameof(SelectedSource));
            Notify(nameof(SelectedSourceOption));
            // ApplySources and ResetFilters set the source with applying true, so rebuilding the
            // choices neither searches nor reloads the price changes.
            if (!applying)
            {
                FilterChanged();
                // The price changes are read against the shown source too.
                KeptPageRefresh.RunAsync(() => LoadChangesAsync(lifetime.Token));
            }
        }
    }

    public IReadOnlyList<string> ChosenCategories => chosenCategories;
    public IReadOnlyList<string> ChosenBrands => chosenBrands;

    /// <summary>The chip behind <see cref="Chips"/>.</summary>
    public ChipOption SelectedChip
    {
        get => chips.FirstOrDefault(chip => string.Equals(chip.Key, chipKey, StringComparison.Ordinal))!;
        set
        {
            // Null falls back to the "all" chip.
            var next = value?.Key ?? "all";
            if (string.Equals(chipKey, next, StringComparison.Ordinal))
            {
                return;
            }
            chipKey = next;
            Notify(nameof(SelectedChip));
            if (!applying)
            {
                FilterChanged();
            }
        }
    }

    /// <summary>
    /// Any other key, including "all", searches without an in-shop filter.
    /// </summary>
    private LibraryInShopFilter InShopFilter => chipKey switch
    {
        "not" => LibraryInShopFilter.NotInShop,
        "in" => LibraryInShopFilter.InShop,
        _ => LibraryInShopFilter.All,
    };

    private void FilterChanged()
    {
        // Any filter change restarts from the first page and searches at once, without the
        // debounce.
        pageIndex = 0;
        Notify(nameof(PageIndex));
        RequestSearch(debounce: false);
    }

    private void ResolveChips()
    {
        // The in-shop chip shows its count only when the count is above zero.
        chips =
        [
            new ChipOption("all", Words["chip_all"], string.Empty),
            new ChipOption("not", Words["chip_not_in_shop"], string.Empty),
            new ChipOption(
                "in", Words["chip_in_shop"], inShopTotal > 0 ? services.Formatter.Count(inShopTotal) : string.Empty),
        ];
        Notify(nameof(Chips));
        Notify(nameof(SelectedChip));
    }

    private void ResolveChoices()
    {
        // Before the first load there are no sources, so there are no choices to relabel.
        if (sources.Count > 0)
        {
            ApplySources();
        }
    }

    /// <summary>
    /// Rebuilds the source choices, putting an all-sources choice first when there is more than one
    /// source. The previous choice is kept by uid while it still exists, otherwise the first choice
    /// is taken. Example: sources A and B with B selected give All, A, B, and B stays selected. If
    /// B disappears, All is chosen. applying stops the setter from searching.
    /// </summary>
    private void ApplySources()
    {
        applying = true;
        try
        {
            var keep = selectedSource?.Uid;
            var rebuilt = new List<LibrarySourceChoice>();
            if (sources.Count > 1)
            {
                rebuilt.Add(new LibrarySourceChoice(null, Words["filter_source_all"]));
            }
            foreach (var source in sources)
            {
                // A source moved over from the shop is named as such.
                var name = source.IsMovedFromShop ? Words["filter_source_moved"] : source.Name;
                rebuilt.Add(new LibrarySourceChoice(source.Uid,
                    services.Localiser.Text(CatalogueLibraryPageStringKeys.FilterSourceItem, new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["name"] = name,
                        ["version"] = source.Version,
                        ["count"] = services.Formatter.Count(source.ItemCount),
                    })));
            }
            SourceChoices.Clear();
            foreach (var choice in rebuilt)
            {
                SourceChoices.Add(choice);
            }
            // A null keep matches the all-sources choice, whose Uid is also null.
            selectedSource = rebuilt.FirstOrDefault(choice => choice.Uid == keep) ?? rebuilt.FirstOrDefault();
            RebuildSourceOptions();
            Notify(nameof(SelectedSource));
        }
        finally
        {
            applying = false;
        }
    }

    private IReadOnlyList<string> ApplyChoices(ObservableCollection<LibraryChoice> target, IReadOnlyList<string> values,
        IReadOnlyList<string> chosen, bool categories)
    {
        // The first entry is always the "any" choice with an empty value.
        var choices = new List<LibraryChoice> { new(string.Empty, Words["filter_any"]) };
        choices.AddRange(values.Select(value => new LibraryChoice(value, value)));

        // The list is rebuilt only when it differs item by item, using LibraryChoice equality, so
        // an unchanged list is left alone.
        var replaced = target.Count != choices.Count;
        for (var index = 0; !replaced && index < choices.Count; index++)
        {
            replaced = target[index] != choices[index];
        }
        if (replaced)
        {
            target.Clear();
            foreach (var choice in choices)
            {
                target.Add(choice);
            }
            RebuildChoiceOptions(categories);
        }

        // A value no longer on offer is set aside, so a box never points at a row it cannot show.
        var kept = chosen.Where(value => values.Contains(value, StringComparer.Ordinal)).ToArray();
        // Returns the same list instance when every chosen value is still offered, so ApplyPage
        // can tell by reference whether anything changed.
        return kept.Length == chosen.Count ? chosen : kept;
    }

    // ------------------------------------------------------------------ rows

    public BatchCollection<LibraryRowViewModel> Rows { get; }

    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // Negative pages clamp to 0. While applying is set the page only moves and no search
            // runs.
            var next = Math.Max(0, value);
            if (pageIndex == next)
            {
                return;
            }
            pageIndex = next;
            Notify(nameof(PageIndex));
            if (!applying)
            {
                RequestSearch(debounce: false);
            }
        }
    }

    /// <summary>
    /// Example: 51 rows give ceil(51 / 25) = 3 pages. 0 rows still give 1 page.
    /// </summary>
    public int PageCount => Math.Max(1, (int)Math.Ceiling(totalRows / (double)PageSize));
    public int TotalRows => totalRows;
    public string RowsCaption => rowsCaption;
    /// <summary>
    /// Distinguishes "no matches" from the page not being loaded yet.
    /// </summary>
    public bool HasNoRows => IsReady && loaded && totalRows == 0;
    public int InShopTotal => inShopTotal;

    /// <summary>
    /// The single Category and Brand values are always sent empty, and the chosen lists carry those
    /// filters. A given filter overrides the chip.
    /// </summary>
    private LibrarySearchRequest BuildRequest(int skip, int take,
        LibraryInShopFilter? filter = null) => new(
            Query: searchText.Trim(),
            SourceUid: selectedSource?.Uid,
            Category: string.Empty,
            Brand: string.Empty,
            InShop: filter ?? InShopFilter,
            Skip: skip,
            Take: take,
            Categories: chosenCategories,
            Brands: chosenBrands);

    /// <summary>Run the search now, returning once the rows are shown.</summary>
    public Task SearchNowAsync(CancellationToken cancellationToken = default) => RunSearchAsync(debounce: false, cancellationToken);

    private void RequestSearch(bool debounce)
    {
        // Ignored before the first load, after Dispose and outside Ready. LoadAsync and
        // RefreshAfterChangeAsync run their own search instead.
        if (!loaded || disposed || state != LibraryPageState.Ready)
        {
            return;
        }
        KeptPageRefresh.RunAsync(() => RunSearchAsync(debounce, lifetime.Token));
    }

    private async Task RunSearchAsync(bool debounce, CancellationToken cancellationToken)
    {
        // Each run takes a new version and replaces searchSource, cancelling and disposing the
        // previous search's source. Normally only the latest search reaches the screen.
        var version = Interlocked.Increment(ref searchVersion);
        var source = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
        var previous = Interlocked.Exchange(ref searchSource, source);
        if (previous is not null)
        {
            await previous.CancelAsync().ConfigureAwait(true);
            previous.Dispose();
        }
        try
        {
            if (debounce)
            {
                // The next search cancels this delay, and this run then ends through
                // OperationCanceledException.
                await Task.Delay(SearchDebounce, source.Token).ConfigureAwait(true);
            }

            var request = BuildRequest(pageIndex * PageSize, PageSize);
            // Kept before the trip to the engine: the page may have moved on by the time it lands.
            var query = request.Query;
            var result = await Task.Run(() => services.Search(request, source.Token), source.Token).ConfigureAwait(true);

            // A newer search started during the trip, or the page was disposed, so this result is
            // dropped.
            if (version != Volatile.Read(in searchVersion) || disposed)
            {
                return;
            }
            if (result.Verdict != GuardVerdict.Executed || result.Result is null)
            {
                return;
            }

            var page = result.Result;
            // The row view models are built on a worker, and the version is checked again before
            // anything is shown.
            var rows = await Task.Run(() => page.Result.Rows
                .Select(row => new LibraryRowViewModel(row, page.Facts.TryGetValue(row.Item.Uid, out var facts) ? facts : LibraryItemFacts.None,
                    query, services.Localiser, services.Formatter, services.Currency, OnRowTicked))
                .ToArray(), source.Token).ConfigureAwait(true);

            if (version != Volatile.Read(in searchVersion) || disposed)
            {
                return;
            }
            ApplyPage(page.Result, rows, query);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ApplyPage(LibrarySearchResult result, LibraryRowViewModel[] built, string query)
    {
        // applying stops the setters reached from here, such as PageIndex and the choice lists,
        // from starting another search.
        applying = true;
        try
        {
            totalRows = result.Total;
            allTotal = result.Total;
            // How many of the matches could be added, kept for the caption of Add ALL matching.
            selectableTotal = result.Selectable;
            // The chips are rebuilt only when the in-shop count changed.
            var chipsChanged = inShopTotal != result.InShopTotal;
            inShopTotal = result.InShopTotal;

            // Whatever is ticked survives the page changing, so the ticks are put back on the rows
            // just built from it.
            foreach (var row in built)
            {
                row.SetTicked(selection.ContainsKey(row.Item.Uid));
            }
            SetHighlight(null);
            Rows.ReplaceAll(built);

            // Chosen values no longer offered by the new result are dropped, and only a real
            // change is announced.
            var categories = ApplyChoices(CategoryChoices, result.Categories, chosenCategories, categories: true);
            var brands = ApplyChoices(BrandChoices, result.Brands, chosenBrands, categories: false);
            if (!ReferenceEquals(categories, chosenCategories))
            {
                chosenCategories = categories;
                Notify(nameof(ChosenCategories));
                Notify(nameof(SelectedCategoryOptions));
            }
            if (!ReferenceEquals(brands, chosenBrands))
            {
                chosenBrands = brands;
                Notify(nameof(ChosenBrands));
                Notify(nameof(SelectedBrandOptions));
            }
            if (chipsChanged)
            {
                ResolveChips();
            }

            // Example: the second page (index 1) with 25 rows reads 26 to 50. An empty first page
            // reads 0 to 0.
            var from = built.Length == 0 ? 0 : (pageIndex * PageSize) + 1;
            var to = (pageIndex * PageSize) + built.Length;
            var replacements = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["from"] = services.Formatter.Count(from),
                ["to"] = services.Formatter.Count(to),
                ["total"] = services.Formatter.Count(result.Total),
                ["inshop"] = services.Formatter.Count(result.InShopTotal),
                ["all"] = services.Formatter.Count(ItemsInScope()),
                ["query"] = query,
            };
            // The caption with the query is used only when a query was typed.
            rowsCaption = services.Localiser.Text(
                query.Length > 0 ? CatalogueLibraryPageStringKeys.RowsCaptionQuery : CatalogueLibraryPageStringKeys.RowsCaption, replacements);

            Notify(nameof(TotalRows));
            Notify(nameof(PageCount));
            Notify(nameof(PageIndex));
            Notify(nameof(RowsCaption));
            Notify(nameof(HasNoRows));
            Notify(nameof(InShopTotal));
            NotifySelectAll();
        }
        finally
        {
            applying = false;
        }
    }

    /// <summary>
    /// The count behind the caption's "all" figure: the selected source's item count, or the sum
    /// over all sources for the all-sources choice. If the selected uid is no longer among the
    /// sources, the search total is used instead.
    /// </summary>
    private int ItemsInScope()
    {
        if (selectedSource is { Uid: { } shown })
        {
            return sources.FirstOrDefault(source => source.Uid == shown)?.ItemCount ?? allTotal;
        }
        return sources.Sum(source => source.ItemCount);
    }

    // ------------------------------------------------------------------ highlight and keys

    public event EventHandler? HighlightChanged;

    /// <summary>The row picked by click or arrow key; <see langword="null"/> when none is.</summary>
    public LibraryRowViewModel? Highlighted => highlighted;

    /// <summary>Whether a row is highlighted.</summary>
    public bool IsListMode => highlighted is not null;

    public void SetHighlight(LibraryRowViewModel? row)
    {
        // Fires HighlightChanged only on a real change, compared by reference.
        if (ReferenceEquals(highlighted, row))
        {
            return;
        }
        highlighted = row;
        HighlightChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Highlight one row and toggle its tick.</summary>
    public void ToggleRow(LibraryRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        SetHighlight(row);
        // The highlight moves even when the tick cannot change.
        if (!IsReady || IsAnyDialogOpen || IsAddRunning || !row.CanTick)
        {
            return;
        }
        row.IsTicked = !row.IsTicked;
    }

    /// <summary>The library page's own keys.</summary>
    public bool HandleKey(Key key, KeyModifiers modifiers, bool otherTextFocused = false)
    {
        // Escape stops a running add before any other check, even while a dialog is open.
        if (IsAddRunning && key == Key.Escape && modifiers == KeyModifiers.None)
        {
            StopAdd();
            return true;
        }
        // On the empty page, the new key opens the import.
        if (ShowsEmpty && !IsAnyDialogOpen && PageKeys.Matches(SalesCommand.PageNew, key, modifiers))
        {
            AddCatalogue();
            return true;
        }
        if (!IsReady || IsAnyDialogOpen)
        {
            return false;
        }
        // The save key is taken even when nothing can be added, so it does nothing else on this
        // page.
        if (PageKeys.Matches(SalesCommand.PageSave, key, modifiers))
        {
            if (CanAddSelected)
            {
                KeptPageRefresh.RunAsync(() => AddSelectedAsync(lifetime.Token));
            }
            return true;
        }
        if (PageKeys.Matches(SalesCommand.PageFind, key, modifiers))
        {
            FocusSearchRequested?.Invoke(this, EventArgs.Empty);
            return true;
        }
        if (PageKeys.Matches(SalesCommand.LibraryScan, key, modifiers))
        {
            FocusScanRequested?.Invoke(this, EventArgs.Empty);
            return true;
        }
        if (PageKeys.Matches(SalesCommand.PageNew, key, modifiers))
        {
            AddCatalogue();
            return true;
        }
        return false;
    }

    public event EventHandler? FocusSearchRequested;
    public event EventHandler? FocusScanRequested;

    /// <summary>Up, Down, Space and Escape while the search box or the results have focus.</summary>
    /// <remarks>
    /// Nothing is taken while a dialog is open. <paramref name="controlTakesSpace"/> leaves Space to the
    /// focused control.
    /// </remarks>
    public bool HandleResultsKey(Key key, KeyModifiers modifiers, bool searchFocused, bool resultsFocused, bool controlTakesSpace)
    {
        if (IsAddRunning && key == Key.Escape && modifiers == KeyModifiers.None)
        {
            StopAdd();
            return true;
        }
        // Keys with modifiers, keys pressed while focus is elsewhere, and keys pressed while a
        // dialog is open are left to others.
        if (!IsReady || IsAnyDialogOpen || modifiers != KeyModifiers.None || (!searchFocused && !resultsFocused))
        {
            return false;
        }
        if (key == Key.Down)
        {
            return MoveHighlight(forward: true);
        }
        if (key == Key.Up)
        {
            return MoveHighlight(forward: false);
        }
        if (key == Key.Space)
        {
            if (highlighted is null || controlTakesSpace)
            {
                return false;
            }
            ToggleRow(highlighted);
            return true;
        }
        if (key == Key.Escape)
        {
            // Escape in the results with a search typed clears the search and moves focus to the
            // box. Otherwise it clears the highlight and still leaves the key to others.
            if (searchText.Length > 0 && !searchFocused)
            {
                SearchText = string.Empty;
                FocusSearchRequested?.Invoke(this, EventArgs.Empty);
                return true;
            }
            SetHighlight(null);
            return false;
        }
        return false;
    }

    /// <summary>The next or previous result row.</summary>
    private bool MoveHighlight(bool forward)
    {
        // Only result rows are landed on.
        var at = highlighted is null ? -1 : Rows.IndexOf(highlighted);
        // Moves to the next row whose IsResult is true. From no highlight, the search starts at
        // the first row.
        if (forward)
        {
            for (var index = at + 1; index < Rows.Count; index++)
            {
                if (Rows[index].IsResult)
                {
                    SetHighlight(Rows[index]);
                    return true;
                }
            }
            // At the end, the key is taken only while a row is highlighted.
            return Rows.Count > 0 && highlighted is not null;
        }

        if (highlighted is null)
        {
            // Nothing highlighted: the key is not taken.
            return false;
        }
        // Up past the first result clears the highlight and still takes the key.
        for (var index = at - 1; index >= 0; index--)
        {
            if (Rows[index].IsResult)
            {
                SetHighlight(Rows[index]);
                return true;
            }
        }
        SetHighlight(null);
        return true;
    }

    // ------------------------------------------------------------------ filter pickers

    public IReadOnlyList<PickerOption> SourceOptions => sourceOptions;
    public IReadOnlyList<PickerOption> CategoryOptions => categoryOptions;
    public IReadOnlyList<PickerOption> BrandOptions => brandOptions;

    /// <summary>The category search box; narrows <see cref="CategoryOptions"/>.</summary>
    public string CategoryQuery
    {
        get => categoryQuery;
        set
        {
            var next = value ?? string.Empty;
            if (string.Equals(categoryQuery, next, StringComparison.Ordinal))
            {
                return;
            }
            categoryQuery = next;
            Notify(nameof(CategoryQuery));
            categoryOptions = categoryIndex.Narrow(next);
            Notify(nameof(CategoryOptions));
        }
    }

    /// <summary>The brand search box; narrows <see cref="BrandOptions"/>.</summary>
    public string BrandQuery
    {
        get => brandQuery;
        set
        {
            var next = value ?? string.Empty;
            if (string.Equals(brandQuery, next, StringComparison.Ordinal))
            {
                return;
            }
            brandQuery = next;
            Notify(nameof(BrandQuery));
            brandOptions = brandIndex.Narrow(next);
            Notify(nameof(BrandOptions));
        }
    }

    /// <summary>The selected source, as an option.</summary>
    public PickerOption? SelectedSourceOption
    {
        // Matches the option by reference first, then by Equals.
        get => selectedSource is null ? null : sourceOptions.FirstOrDefault(option => option.Key == (object)selectedSource || Equals(option.Key, selectedSource));
        // A null option, or one whose key is not a source choice, falls back to the first choice.
        set => SelectedSource = value?.Key as LibrarySourceChoice ?? SourceChoices.FirstOrDefault();
    }

    /// <summary>The chosen categories, as options.</summary>
    public IReadOnlyList<PickerOption> SelectedCategoryOptions
    {
        get => OptionsOf(categoryIndex, chosenCategories);
        set
        {
            // The list is compared in order, so a reordered selection counts as a change and
            // searches again.
            var next = ValuesOf(value);
            if (!next.SequenceEqual(chosenCategories, StringComparer.Ordinal))
            {
                chosenCategories = next;
                Notify(nameof(ChosenCategories));
                if (!applying)
                {
                    FilterChanged();
                }
            }
        }
    }

    /// <summary>The chosen brands, as options.</summary>
    public IReadOnlyList<PickerOption> SelectedBrandOptions
    {
        get => OptionsOf(brandIndex, chosenBrands);
        set
        {
            var next = ValuesOf(value);
            if (!next.SequenceEqual(chosenBrands, StringComparer.Ordinal))
            {
                chosenBrands = next;
                Notify(nameof(ChosenBrands));
                if (!applying)
                {
                    FilterChanged();
                }
            }
        }
    }

    private static IReadOnlyList<string> ValuesOf(IReadOnlyList<PickerOption>? options)
    {
        // Keys that are not strings, and empty keys, are dropped, and duplicates are removed.
        return options is null ? [] : options.Select(option => option.Key as string ?? string.Empty).Where(value => value.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
    }

    private static IReadOnlyList<PickerOption> OptionsOf(ChoiceIndex index, IReadOnlyList<string> values)
    {
        // Values no longer in the index are left out.
        return values.Count == 0 ? [] : values.Select(index.Find).OfType<PickerOption>().ToArray();
    }

    private void RebuildSourceOptions()
    {
        // Each option's key is the choice itself, which SelectedSourceOption compares against.
        sourceOptions = SourceChoices.Select<LibrarySourceChoice, PickerOption>(choice => new PickerOption(choice, choice.Label)).ToArray();
        Notify(nameof(SourceOptions));
        Notify(nameof(SelectedSourceOption));
    }

    private void RebuildChoiceOptions(bool categories)
    {
        if (categories)
        {
            // Re-narrows with the current query, so an open picker keeps its filter after the list
            // is rebuilt.
            categoryIndex = ChoiceIndex.From(CategoryChoices);
            categoryOptions = categoryIndex.Narrow(categoryQuery);
            Notify(nameof(CategoryOptions));
        }
        else
        {
            brandIndex = ChoiceIndex.From(BrandChoices);
            brandOptions = brandIndex.Narrow(brandQuery);
            Notify(nameof(BrandOptions));
        }
    }

    // ------------------------------------------------------------------ dialogs

    public bool IsAnyDialogOpen => isAddAllOpen || isDeleteOpen;

    public string DialogAccessibleName
    {
        get
        {
            // The add-all dialog is checked first. The delete title is used only when add-all is
            // not open.
            if (isAddAllOpen)
            {
                return AddAllTitle;
            }
            if (isDeleteOpen)
            {
                return DeleteTitle;
            }
            return string.Empty;
        }
    }
    public bool IsAddAllOpen => isAddAllOpen;

    public bool ShowsAddAllDialog => isAddAllOpen || warmingAddAll;

    public bool BeginWarmAddAll()
    {
        // Returns false when the dialog is already open or warming, so only the caller that
        // started a warm-up ends it.
        if (isAddAllOpen || warmingAddAll)
        {
            return false;
        }
        warmingAddAll = true;
        Notify(nameof(ShowsAddAllDialog));
        return true;
    }

    public void EndWarmAddAll()
    {
        if (!warmingAddAll)
        {
            return;
        }
        warmingAddAll = false;
        Notify(nameof(ShowsAddAllDialog));
    }

    public bool IsAddAllAcknowledged
    {
        get => addAllAcknowledged;
        set
        {
            if (addAllAcknowledged == value)
            {
                return;
            }
            addAllAcknowledged = value;
            Notify(nameof(IsAddAllAcknowledged));
            Notify(nameof(CanConfirmAddAll));
        }
    }

    /// <summary>
    /// Example: acknowledged, with 300 matches and no add running, gives true.
    /// </summary>
    public bool CanConfirmAddAll => addAllAcknowledged && !IsAddRunning && addAllCount > 0;

    /// <summary>
    /// More than 1000 matches switch every dialog text to its "first 1000 of" form.
    /// </summary>
    private bool AddAllIsCapped => addAllCount > 1000;

    private Dictionary<string, string> CappedArgs() => new(StringComparer.Ordinal)
    {
        ["limit"] = services.Formatter.Count(1000),
        ["count"] = services.Formatter.Count(addAllCount),
    };

    public string AddAllTitle => AddAllIsCapped
        ? services.Localiser.Text(CatalogueLibraryPageStringKeys.AddallTitleFirst, CappedArgs())
        : services.Localiser.Text(CatalogueLibraryPageStringKeys.AddallTitle, CountArgs(addAllCount));

    public string AddAllIntro => AddAllIsCapped
        ? services.Localiser.Text(CatalogueLibraryPageStringKeys.AddallIntroFirst, CappedArgs())
        : services.Localiser.Text(CatalogueLibraryPageStringKeys.AddallIntro, CountArgs(addAllCount));

    public string AddAllLongLists => services.Localiser.Text(CatalogueLibraryPageStringKeys.AddallLongLists,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["total"] = services.Formatter.Count(addAllProductsAfter) });

    public string AddAllConfirm => AddAllIsCapped
        ? services.Localiser.Text(CatalogueLibraryPageStringKeys.AddallConfirmFirst, CappedArgs())
        : services.Localiser.Text(CatalogueLibraryPageStringKeys.AddallConfirm, CountArgs(addAllCount));

    private Dictionary<string, string> CountArgs(int value) => new(StringComparer.Ordinal)
    {
        ["count"] = services.Formatter.Count(value),
    };

    private void ResolveAddAll()
    {
        Notify(nameof(AddAllTitle));
        Notify(nameof(AddAllIntro));
        Notify(nameof(AddAllLongLists));
        Notify(nameof(AddAllConfirm));
    }

    private void NotifyDialogs()
    {
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(DialogAccessibleName));
    }

    /// <summary>Close whichever dialog is open without doing anything.</summary>
    public void DismissDialogs()
    {
        // Delete is closed first. CancelAddAll does nothing when add-all is not open.
        if (isDeleteOpen)
        {
            CancelDelete();
            return;
        }
        CancelAddAll();
    }

    public async Task OpenAddAllAsync(CancellationToken cancellationToken = default)
    {
        // Only one dialog at a time, nothing running, at least one match that can be added, and
        // permission to create products.
        if (!IsReady || isAddAllOpen || isDeleteOpen || selecting || IsAddRunning || selectableTotal == 0 || !CanCreateProducts)
        {
            return;
        }
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
            // Reads the shop's product count to show the total afterwards: the existing count plus
            // at most 1000. Example: 4000 existing products and 1500 matches give 5000.
            var existing = await Task.Run(() => services.ShopProductCount(linked.Token), linked.Token).ConfigureAwait(true);
            addAllCount = selectableTotal;
            addAllProductsAfter = existing + Math.Min(selectableTotal, 1000);

            // The same matches re-ticked is the same request, so the same key serves and an attempt
            // that did not finish finishes rather than doubling. A changed filter or a
            // changed source is another thing: a new key.
            var filter = FilterKey();
            // A new key when there is none or when the filters differ from the ones the key was
            // made for.
            if (!addAllKey.HasValue || !string.Equals(addAllKeyFilter, filter, StringComparison.Ordinal))
            {
                addAllKey = Guid.NewGuid();
                addAllKeyFilter = filter;
            }

            // Each opening needs a fresh acknowledgement.
            addAllAcknowledged = false;
            isAddAllOpen = true;
            Notify(nameof(IsAddAllAcknowledged));
            Notify(nameof(CanConfirmAddAll));
            ResolveAddAll();
            Notify(nameof(IsAddAllOpen));
            Notify(nameof(ShowsAddAllDialog));
            NotifyDialogs();
        }
        catch (OperationCanceledException)
        {
            // Left the page while the count was being read.
        }
    }

    public void CancelAddAll()
    {
        if (!isAddAllOpen)
        {
            return;
        }
        isAddAllOpen = false;
        Notify(nameof(IsAddAllOpen));
        Notify(nameof(ShowsAddAllDialog));
        NotifyDialogs();
    }

    public Task ConfirmAddAllAsync(CancellationToken cancellationToken = default)
    {
        // The key exists once OpenAddAllAsync has run, and it is cleared only after an add-all
        // reaches the backend.
        if (!CanConfirmAddAll || addAllKey is not { } key)
        {
            return Task.CompletedTask;
        }
        // The expected count for the bar: the matches, capped at 1000.
        var limit = Math.Min(addAllCount, 1000);
        // The dialog closes before the run starts, so it cannot be confirmed twice.
        CancelAddAll();

        // Add-all takes its picks from the filters, not from the selection, so no picks are
        // reported as left ticked.
        addLeavesTicked = false;
        var request = new AddAllFromLibraryRequest(
            BuildRequest(0, 200, LibraryInShopFilter.NotInShop), key, null, null, null);
        return RunAddAllAsync(request, limit, cancellationToken);
    }

    /// <summary>
    /// A permission refusal and a licence lock have their own texts. Any other verdict reads as not
    /// done.
    /// </summary>
    private string RefusalOf(GuardVerdict verdict) => verdict switch
    {
        GuardVerdict.PermissionDenied => Words["result_denied"],
        GuardVerdict.LicenceLocked => services.Localiser.Text(AccessStringKeys.LockedBackOffice),
        _ => Words["result_not_done"],
    };

    /// <summary>
    /// Turns an add outcome into the result banner and the toast. It spends the selection on what
    /// was made, may open the record in bulk edit, then refreshes the page.
    /// </summary>
    private async Task ApplyAddedAsync(AddFromLibraryOutcome outcome, CancellationToken cancellationToken)
    {
        // Example: 8 added, 2 restored and ProductsAdded 6 give made 10, appeared 6, and alsoAdded
        // 4 for the variants note. With ProductsAdded 0, appeared falls back to made and alsoAdded
        // is 0.
        var made = outcome.Added + outcome.Restored;
        var appeared = outcome.ProductsAdded > 0 ? outcome.ProductsAdded : made;
        // What was made beyond the products that appeared.
        var alsoAdded = Math.Max(0, made - appeared);
        var stopped = outcome.Stopped;
        // renamed needs a record, at least one product that appeared, and the bulk-edit
        // permission. It chooses between the bulk-edit texts and the no-edit text.
        var renamed = outcome.Record is not null && appeared > 0 && services.CanEditInBulk();
        var failedNames = FailedNames(outcome);

        // The selection is spent on what it made, by uid, so a refusal left beside it still reads the
        // row it came from.
        var made2 = new HashSet<Guid>(outcome.Products.Select(product => product.ItemUid));
        // Picks are removed by the uids of the products made, so refused picks stay ticked.
        RemoveMade(made2);
        NewAttempt();

        // Counted after RemoveMade, and only for a selected add that left picks behind.
        var untickedShown = addLeavesTicked ? selectedProducts : 0;
        // What the matches hold past the cap, which the message below counts.
        var pastCap = outcome.PastLimit;
        var stoppedOnward = untickedShown > 0 || pastCap > 0;
        // The record opens for bulk editing on the way out only while the page is shown and nothing
        // else is left to do first.
        var openRecord = renamed && onShow && !stoppedOnward;

        var replacements = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = services.Formatter.Count(appeared),
            ["skipped"] = services.Formatter.Count(outcome.Skipped),
            ["failed"] = services.Formatter.Count(outcome.Failed),
            ["names"] = failedNames,
            ["record"] = outcome.Record?.Number ?? string.Empty,
        };
        // Three texts: the record opens now, it can be opened later, or there is no editing.
        var key = openRecord
            ? CatalogueLibraryPageStringKeys.ResultAddedBulk
            : renamed ? CatalogueLibraryPageStringKeys.ResultAddedLater : CatalogueLibraryPageStringKeys.ResultAddedNoEdit;

        var parts = new List<string> { services.Localiser.Plural(key, appeared, replacements) };
        if (alsoAdded > 0)
        {
            parts.Add(services.Localiser.Plural(CatalogueLibraryPageStringKeys.ResultVariantsNote, alsoAdded,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["variants"] = services.Formatter.Count(alsoAdded) }));
        }
        if (outcome.Skipped > 0)
        {
            parts.Add(services.Localiser.Text(CatalogueLibraryPageStringKeys.ResultSkippedNote, replacements));
        }
        if (outcome.Failed > 0)
        {
            parts.Add(services.Localiser.Text(failedNames.Length > 0 ? CatalogueLibraryPageStringKeys.ResultFailedNames : CatalogueLibraryPageStringKeys.ResultFailedNote, replacements));
        }
        if (stopped)
        {
            parts.Add(Words["result_stopped_note"]);
        }
        if (untickedShown > 0)
        {
            parts.Add(services.Localiser.Plural(CatalogueLibraryPageStringKeys.ResultMoreTicked, untickedShown,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["remaining"] = services.Formatter.Count(untickedShown),
                    ["next"] = services.Formatter.Count(Math.Min(untickedShown, 1000)),
                }));
        }
        if (pastCap > 0)
        {
            parts.Add(services.Localiser.Plural(CatalogueLibraryPageStringKeys.ResultMoreMatches, pastCap,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["remaining"] = services.Formatter.Count(pastCap),
                    ["next"] = services.Formatter.Count(1000),
                }));
        }

        // The parts are joined by spaces in a fixed order: the main text, then the variants,
        // skipped, failed, stopped, more-ticked and more-matches notes.
        resultText = string.Join(' ', parts);
        resultRecord = outcome.Record?.Uid;
        resultCanEdit = renamed;
        NotifyResult();

        // Any failure, or a stop, makes the toast a warning.
        if (outcome.Failed > 0 || stopped)
        {
            services.Notifier.Warning(resultText);
        }
        else
        {
            services.Notifier.Info(resultText);
        }

        if (openRecord && outcome.Record is { } created)
        {
            services.OpenBulkEdit(created.Uid);
        }
        // Filters are kept only when matches remain past the cap. Otherwise every filter is reset.
        await RefreshAfterChangeAsync(cancellationToken, keepFilters: pastCap > 0).ConfigureAwait(true);
    }

    /// <summary>At most three failing products' names, distinct in the order written, for the outcome.</summary>
    private string FailedNames(AddFromLibraryOutcome outcome)
    {
        // Names come from the selection first, then from the shown result rows. Refusals found in
        // neither place are skipped.
        var names = new List<string>(3);
        foreach (var refusal in outcome.Refusals)
        {
            var name = selection.TryGetValue(refusal.ItemUid, out var held) ? held.Item.Name
                : Rows.FirstOrDefault(row => row.IsResult && row.Item.Uid == refusal.ItemUid)?.Name;
            if (!string.IsNullOrEmpty(name) && !names.Contains(name, StringComparer.Ordinal))
            {
                names.Add(name);
            }
            if (names.Count == 3)
            {
                break;
            }
        }
        return string.Join(", ", names);
    }

    // ------------------------------------------------------------------ scan

    /// <summary>Take what the scanner typed, and use it the way the Shop uses a scan: the one product it names, tried at once.</summary>
    public async Task ScanAsync(CancellationToken cancellationToken = default)
    {
        // The box is cleared before the checks, so an empty or ignored scan still empties it.
        var code = scanText.Trim();
        ScanText = string.Empty;
        if (code.Length == 0 || !IsReady)
        {
            return;
        }
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
            // Searches all sources and every shop state, and takes only the first row.
            var request = new LibrarySearchRequest(
                Query: code,
                SourceUid: null,
                Category: string.Empty,
                Brand: string.Empty,
                InShop: LibraryInShopFilter.All,
                Skip: 0,
                Take: 1,
                Categories: null,
                Brands: null);
            var delivered = await Task.Run(() => services.Search(request, linked.Token), linked.Token).ConfigureAwait(true);
            var found = delivered.Result is { Result.Rows.Count: > 0 } page ? page.Result.Rows[0] : null;
            // A search matches within a word, so "23" finds "12345": the row is used only when its
            // code is exactly what was scanned.
            if (found is null || !(string.Equals(found.Item.Barcode, code, StringComparison.Ordinal)
                || string.Equals(found.Item.Sku, code, StringComparison.OrdinalIgnoreCase) || found.Item.IsFamily))
            {
                // Heard, and not taken: the same sound a box that cannot take a barcode makes.
                services.Sound?.ReportIfScanned(ProductEntryOutcome.Unresolved);
                services.Notifier.Warning(services.Localiser.Text(CatalogueLibraryPageStringKeys.ScanNotFound, new Dictionary<string, string>(StringComparer.Ordinal) { ["code"] = code }));
                return;
            }
            // Items already in the shop and discontinued items are not ticked, and the user is
            // told.
            if (found.InShop || found.Item.Discontinued)
            {
                services.Notifier.Info(services.Localiser.Text(CatalogueLibraryPageStringKeys.ScanInShop, new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = found.Item.Name }));
                return;
            }
            // Already held: nothing happens and no message is shown.
            if (selection.ContainsKey(found.Item.Uid))
            {
                return;
            }
            if (found.Item.IsFamily)
            {
                // A family found by a scan is held with every available option ticked, in the same
                // way as ticking its row.
                var options = await OptionsOfAsync(found.Item.Uid, linked.Token).ConfigureAwait(true);
                var held = new LibrarySelectedItem(found.Item, options);
                held.Ticked.UnionWith(options.Where(option => option.Available).Select(option => option.ItemUid));
                if (held.Ticked.Count == 0)
                {
                    services.Notifier.Info(services.Localiser.Text(CatalogueLibraryPageStringKeys.ScanInShop, new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = found.Item.Name }));
                    return;
                }
                Keep(held);
            }
            else
            {
                Keep(new LibrarySelectedItem(found.Item, []));
            }
            // Row ticks are updated because the scanned item may be on the current page.
            MarkAllRows();
            SelectionChanged();
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        // A second call returns early. Cancelling before disposing ends every linked wait with a
        // cancellation.
        if (disposed)
        {
            return;
        }
        disposed = true;
        lifetime.Cancel();
        addStop?.Dispose();
        searchSource?.Dispose();
        lifetime.Dispose();
    }

    /// <summary>The options of a category or brand picker, narrowed by what is typed.</summary>
    private sealed class ChoiceIndex
    {
        private readonly PickerOption[] options;
        /// <summary>
        /// Normalised labels, in the same order as options.
        /// </summary>
        private readonly string[] text;
        /// <summary>
        /// Each normalised label split into words, for the typo check.
        /// </summary>
        private readonly string[][] words;
        /// <summary>
        /// Options by value, used to show chosen values as options.
        /// </summary>
        private readonly Dictionary<string, PickerOption> byValue;

        private ChoiceIndex(PickerOption[] options, string[] text, string[][] words, Dictionary<string, PickerOption> byValue)
        {
            this.options = options;
            this.text = text;
            this.words = words;
            this.byValue = byValue;
        }

        public static ChoiceIndex Empty { get; } = new([], [], [], new Dictionary<string, PickerOption>(StringComparer.Ordinal));

        /// <summary>
        /// The "any" entry, with its empty value, is left out. If a value repeats, byValue keeps
        /// the last option while options keeps both.
        /// </summary>
        public static ChoiceIndex From(IReadOnlyList<LibraryChoice> choices)
        {
            var kept = choices.Where(choice => choice.Value.Length > 0).ToArray();
            var options = kept.Select(choice => new PickerOption(choice.Value, choice.Label)).ToArray();
            var text = kept.Select(choice => SearchNormaliser.Normalise(choice.Label)).ToArray();
            var words = text.Select(each => each.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray();
            var byValue = new Dictionary<string, PickerOption>(StringComparer.Ordinal);
            foreach (var option in options)
            {
                byValue[(string)option.Key] = option;
            }
            return new ChoiceIndex(options, text, words, byValue);
        }

        public PickerOption? Find(string value) => byValue.TryGetValue(value, out var option) ? option : null;

        /// <summary>Options reached by every typed term, those starting with the first term first.</summary>
        public IReadOnlyList<PickerOption> Narrow(string query)
        {
            // An empty query returns every option in list order.
            var terms = SearchNormaliser.Normalise(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (terms.Length == 0)
            {
                return options;
            }
            var leading = new List<PickerOption>();
            var rest = new List<PickerOption>();
            for (var index = 0; index < options.Length; index++)
            {
                var at = index;
                // An option is kept only when every term reaches it. Example: if the normalised
                // labels are "green tea" and "tea grey", the query "gr te" reaches both, and
                // "green tea" comes first because it starts with "gr".
                if (terms.All(term => Reaches(at, term)))
                {
                    (text[at].StartsWith(terms[0], StringComparison.Ordinal) ? leading : rest).Add(options[at]);
                }
            }
            leading.AddRange(rest);
            return leading;
        }

        /// <summary>
        /// A term reaches an option when it appears anywhere in the normalised label, or when
        /// WordTypoMatch.Forgives accepts it against one of the label's words.
        /// </summary>
        private bool Reaches(int index, string term)
        {
            if (text[index].Contains(term, StringComparison.Ordinal))
            {
                return true;
            }
            foreach (var word in words[index])
            {
                if (WordTypoMatch.Forgives(term, word))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

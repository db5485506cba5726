/*
 * Drives the purchase orders page, which switches between three modes: the list, the editor for a
 * draft, and one order's own screen. Filters, chips, search and paging all lead to LoadListAsync,
 * which numbers each load and reads the page, every status count and the late orders' longest wait
 * off the caller's thread. It then drops results a newer load has overtaken, and rebuilds rows,
 * chips and tiles. OpenOrderAsync reads an order and either starts an editor or holds it through
 * SetDetail for the order screen. Printing and sharing both compose a PDF through PdfOfAsync;
 * sharing takes two presses, with pending fields holding the composed paper between
 * PrepareShareAsync and ConfirmShareAsync. isWorking keeps print, share and reopen from
 * overlapping, and reconciling keeps picker setters from starting loads while code rewrites their
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Input;
using TalroVia.Application.Procurement;
using TalroVia.Application.PurchaseDocuments;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.Views;
using CommonStringKeys = TalroVia.Presentation.Localisation.CommonStringKeys;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Orders from the supplier side.</summary>
/// <remarks>
/// The list, a draft's editor and an order's own screen share this page.
/// </remarks>
public sealed partial class PurchaseOrdersPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource
{
    /// <summary>
    /// The order here is the index order of the counts array filled in ReadListAsync and of the
    /// status chips built in LoadListAsync; the two are paired by index.
    /// </summary>
    static readonly PurchaseOrderStatus[] ChipStatuses =
    [
        PurchaseOrderStatus.Draft, PurchaseOrderStatus.Sent, PurchaseOrderStatus.PartReceived,
        PurchaseOrderStatus.Received, PurchaseOrderStatus.Closed, PurchaseOrderStatus.Cancelled,
    ];

    /// <summary>
    /// Offsets are pageIndex times this size, so the third page (index 2) reads from row 50.
    /// </summary>
    public const int PageSize = 25;

    /// <summary>The identifiers the page's own chips carry — not statuses, because two of them are not.</summary>
    const string ChipAllKey = "all", ChipDemandKey = "demand", ChipUnpricedKey = "unpriced";
    /// <summary>
    /// These keys go onto the reason choices; the supplier key is also used as a placeholder name
    /// in the share hint built in PrepareShareAsync.
    /// </summary>
    const string ReasonSupplierKey = "supplier", ReasonNotNeededKey = "not-needed", ReasonMistakeKey = "mistake";

    readonly PurchaseOrderPageServices services;
    readonly INotifier notifier;
    /// <summary>
    /// The request the page was opened with, read once in LoadAsync to preselect a chip, start a
    /// new order or open one.
    /// </summary>
    readonly PurchasesIntent? intent;
    readonly DraftLeaveGuard? draftLeave;
    /// <summary>
    /// Held while the page is shown and disposed when it is hidden, so the page is registered as a
    /// draft source only while visible.
    /// </summary>
    IDisposable? draftRegistration;

    PurchaseOrdersPageMode mode;
    /// <summary>
    /// At most one of share, close or cancel is open at a time; the leave question and the supplier
    /// panel keep their own open state beside it.
    /// </summary>
    PurchaseOrdersDialog dialog;

    public PurchaseOrdersPageViewModel(
        PurchaseOrderPageServices services,
        ILocaliser localiser,
        IValueFormatter formatter,
        INotifier notifier,
        PageApprovals approvals,
        SupplierEditorViewModel? supplierPanel = null,
        PurchasesIntent? intent = null,
        DraftLeaveGuard? draftLeave = null)
    {
        // The five required services throw on null; the supplier panel, intent and leave guard are
        // optional.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(approvals);
        this.services = services;
        this.notifier = notifier;
        this.intent = intent;
        this.draftLeave = draftLeave;
        Localiser = localiser;
        Formatter = formatter;
        Approvals = approvals;
        DateRule = InputRules.Date(formatter.Profile);
        PageKeys = new PageKeys(localiser, null, SalesCommand.PageFind, SalesCommand.PageNew, SalesCommand.PageSave);
        LeaveQuestion = new DraftLeaveQuestion(localiser, DropDraft);
        // Any change in the leave question triggers Refresh, so IsAnyDialogOpen and the overlay's
        // name and size follow it.
        LeaveQuestion.PropertyChanged += (_, _) => Refresh();
        Rows = new BatchCollection<PurchaseOrderListRowViewModel>();
        Chips = [];
        SupplierFilters = [];
        Locations = [];
        LocationFilters = [];
        // The week starts on Monday when the services supply no first day.
        Duration = PurchaseDateFilter.Create(localiser, formatter, services.Today, services.FirstDayOfWeek ?? (() => DayOfWeek.Monday));
        // A new period is a new set of rows, read from the first page.
        Duration.Applied += (_, _) =>
        {
            // A new date range always reads from the first page again.
            pageIndex = 0;
            _ = LoadListAsync();
        };
        // The two total bounds take money input and affect the list only once
        // ApplyValueFiltersAsync accepts them.
        MinimumTotal = new InputField(InputRules.Money(formatter.Profile), localiser);
        MaximumTotal = new InputField(InputRules.Money(formatter.Profile), localiser);
        EmptyGlyph = FluentIcons.Common.Symbol.Clipboard;
        DetailPaging = new PagedRows<PurchaseOrderDetailLineViewModel>();
        BulkEdit = new DocumentBulkEditLink();
        // Runs before Resolve and before any load, because LoadListAsync and StartEditor use the
        // supplierQuickAdd this creates.
        AttachSupplierPanel(supplierPanel);
        Resolve();
    }

    /// <summary>What the shop holds — chips, filters, search, page.</summary>
    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }
    public PageKeys PageKeys { get; }
    public PageApprovals Approvals { get; }
    public IInputRule DateRule { get; }

    public PurchaseOrdersPageMode Mode => mode;
    public bool IsList => mode == PurchaseOrdersPageMode.List;
    public bool IsEditor => mode == PurchaseOrdersPageMode.Editor;
    public bool IsOrder => mode == PurchaseOrdersPageMode.Order;

    /// <summary>Set while a draft's screen is open; the editor keeps its own form.</summary>
    public PurchaseOrderEditorViewModel? Editor { get; private set; }

    /// <summary>
    /// Both permissions are read on every access, never cached.
    /// </summary>
    public bool CanWrite => services.Permissions.Has(Permissions.PurchaseOrderCreate);
    public bool ShowsCost => services.Permissions.Has(Permissions.ProductViewCost);

    public PurchaseOrdersDialog Dialog => dialog;
    /// <summary>
    /// Any one of the three sources counts as an open overlay; BeginAddSupplier refuses while any
    /// is open.
    /// </summary>
    public bool IsAnyDialogOpen => dialog != PurchaseOrdersDialog.None || LeaveQuestion.IsOpen || IsSupplierOpen;
    public bool IsShareOpen => dialog == PurchaseOrdersDialog.Share;
    public bool IsCloseOpen => dialog == PurchaseOrdersDialog.Close;
    public bool IsCancelOpen => dialog == PurchaseOrdersDialog.Cancel;

    /// <summary>The unsaved-work prompt — its own state, not one of <see cref="dialog"/>.</summary>
    public DraftLeaveQuestion LeaveQuestion { get; }
    public bool IsLeaveOpen => LeaveQuestion.IsOpen;

    public string RequiredText => Localiser.Text(CommonStringKeys.Required);
    public MoneyAffix Mark => MoneyAffix.From(Formatter);

    /// <summary>
    /// 640 for the supplier panel, 600 for sharing, 520 for the reason and leave prompts.
    /// </summary>
    public double DialogWidth => IsSupplierOpen ? 640
        : dialog == PurchaseOrdersDialog.Share ? 600 : 520;
    public ModalDialogPlacement DialogPlacement =>
        IsSupplierOpen ? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;
    /// <summary>What the overlay should say — the supplier's own title while that dialog is up.</summary>
    public string DialogName
    {
        get
        {
            // IsSupplierOpen is true only when a panel exists, so the panel is present here.
            if (IsSupplierOpen) return SupplierPanel!.Title;
            // The leave question's title, or empty, covers the case with no page dialog open.
            return dialog switch
            {
                PurchaseOrdersDialog.Share => ShareTitle,
                PurchaseOrdersDialog.Close or PurchaseOrdersDialog.Cancel => ReasonTitle,
                _ => LeaveQuestion.Dialog?.Title ?? string.Empty,
            };
        }
    }

    public BatchCollection<PurchaseOrderListRowViewModel> Rows { get; }
    /// <summary>
    /// Replaced as a whole list on each successful load, and emptied when the list is refused.
    /// </summary>
    IReadOnlyList<SummaryTileItem> tiles = Array.Empty<SummaryTileItem>();
    public IReadOnlyList<SummaryTileItem> Tiles => tiles;

    public System.Collections.ObjectModel.ObservableCollection<ChipOption> Chips { get; }
    ChipOption? selectedChip;
    /// <summary>
    /// While set, the picker setters store their value without resetting the page or starting a
    /// load.
    /// </summary>
    bool reconciling;
    public ChipOption? SelectedChip
    {
        get => selectedChip;
        set
        {
            // Null and the already-selected chip are ignored, so rebinding the same chip starts no
            // load.
            if (value is null || Equals(selectedChip, value))
                return;

            selectedChip = value;
            if (reconciling)
                return;
            // A new status is a new set of rows; the page they asked for is not where it came from.
            pageIndex = 0;
            _ = LoadListAsync();
        }
    }

    string searchText = string.Empty;
    /// <summary>
    /// A null value is stored as empty; typing starts no load, which waits for ApplySearchAsync.
    /// </summary>
    public string SearchText { get => searchText; set => searchText = value ?? string.Empty; }

    /// <summary>One box, by number or by supplier's name — one service behind it.</summary>
    public Task ApplySearchAsync()
    {
        // A new search always reads from the first page.
        pageIndex = 0;
        return LoadListAsync();
    }

    /// <summary>The value bounds apply once the press they describe says so.</summary>
    string appliedValueKey = "|";

    /// <summary>
    /// The initial key equals that of two empty boxes, so applying with both boxes empty on a fresh
    /// page does nothing; entering 10 and nothing gives "10|", which differs and loads.
    /// </summary>
    public Task ApplyValueFiltersAsync()
    {
        // The boxes are trimmed, so adding or removing spaces alone does not reload.
        var key = MinimumTotal.Text.Trim() + "|" + MaximumTotal.Text.Trim();
        if (string.Equals(key, appliedValueKey, StringComparison.Ordinal))
            return Task.CompletedTask;
        appliedValueKey = key;

        pageIndex = 0;
        return LoadListAsync();
    }

    public void ToggleFilters()
    {
        filtersOpen = !filtersOpen;
        Notify(nameof(FiltersOpen));
    }

    public Task ClearFiltersAsync()
    {
        // The fields are written directly, so no setter starts a load of its own; the single load
        // comes at the end.
        reconciling = true;
        try
        {
            supplierFilter = SupplierFilters.FirstOrDefault();
            locationFilter = LocationFilters.FirstOrDefault();
            Duration.Reset();
            MinimumTotal.Clear();
            MaximumTotal.Clear();
            appliedValueKey = "|";
            searchText = string.Empty;
            // Before the first load there is no "all" chip, and the current chip is kept.
            selectedChip = Chips.FirstOrDefault(chip => chip.Key == ChipAllKey) ?? selectedChip;
        }
        finally { reconciling = false; }

        pageIndex = 0;
        Refresh();
        return LoadListAsync();
    }

    int pageIndex;
    int listGeneration;
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // The page is clamped into range; with 60 rows there are 3 pages, so asking for page 5
            // lands on index 2, and a value equal to the current page does nothing.
            var clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (clamped == pageIndex)
                return;
            pageIndex = clamped;
            _ = LoadListAsync();
        }
    }

    /// <summary>
    /// Ceiling division with at least one page: 0 rows gives 1, 25 gives 1, 26 gives 2.
    /// </summary>
    public int PageCount => Math.Max(1, (totalRows + PageSize - 1) / PageSize);
    int totalRows;
    public int TotalRows => totalRows;

    public System.Collections.ObjectModel.ObservableCollection<CategoryChoiceViewModel> SupplierFilters { get; }
    CategoryChoiceViewModel? supplierFilter;
    public CategoryChoiceViewModel? SupplierFilter
    {
        get => supplierFilter;
        set
        {
            // Same rules as SelectedChip: null and the same choice are ignored, and reconciling
            // stores without loading.
            if (value is null || Equals(supplierFilter, value))
                return;
            supplierFilter = value;

            if (reconciling) return;
            pageIndex = 0;
            _ = LoadListAsync();
        }
    }

    /// <summary>
    /// The places with stock — what the locations filter offers, and what empty adds.
    /// The filter shows once the shop has a second place.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<PurchaseLocationChoice> Locations { get; }
    public System.Collections.ObjectModel.ObservableCollection<PurchaseLocationChoice> LocationFilters { get; }
    /// <summary>
    /// The location filter shows only when more than one place is offered.
    /// </summary>
    public bool ShowsLocations => Locations.Count > 1;

    PurchaseLocationChoice? locationFilter;
    public PurchaseLocationChoice? LocationFilter
    {
        get => locationFilter;
        set
        {
            // Same rules as the supplier filter.
            if (value is null || Equals(locationFilter, value))
                return;
            locationFilter = value;

            if (reconciling) return;
            pageIndex = 0;
            _ = LoadListAsync();
        }
    }

    public DurationPickerViewModel Duration { get; }
    /// <summary>
    /// Both dates are null while the duration is set to any date, leaving the query without a date
    /// bound.
    /// </summary>
    DateOnly? FromDate => Duration.IsAnyDate ? null : Duration.Selection.Range.From;
    DateOnly? ToDate => Duration.IsAnyDate ? null : Duration.Selection.Range.To;

    public InputField MinimumTotal { get; }
    public InputField MaximumTotal { get; }

    bool filtersOpen;
    public bool FiltersOpen => filtersOpen;
    /// <summary>
    /// A supplier choice counts only with a supplier id, and a location only when its id is not
    /// empty; the totals are judged on their typed text, not on what was applied, and the chip
    /// never counts.
    /// </summary>
    public bool FiltersActive =>
        supplierFilter?.Uid is not null || locationFilter is { } location && location.Uid != Guid.Empty
        || !Duration.IsAnyDate || MinimumTotal.Text.Trim().Length > 0 || MaximumTotal.Text.Trim().Length > 0
        || searchText.Trim().Length > 0;

    string listRefusal = string.Empty;
    public string ListRefusal => listRefusal;
    public bool IsListRefused => listRefusal.Length > 0;

    bool hasAnyOrder;
    public FluentIcons.Common.Symbol EmptyGlyph { get; }
    /// <summary>
    /// hasAnyOrder comes from per-status counts that ignore the filters, so this is true only when
    /// the shop has no orders at all and nothing is filtered.
    /// </summary>
    public bool IsEmptyShop => listRefusal.Length == 0 && !hasAnyOrder && !FiltersActive;
    public bool ShowsTable => listRefusal.Length == 0 && !IsEmptyShop;

    public TableChromeText TableChrome { get; private set; } = null!;
    public string SearchPlaceholder { get; private set; } = string.Empty;
    /// <summary>The box's accessible name — the placeholder is an example, and a screen reader won't read <see cref="SearchPlaceholder"/>.</summary>
    public string SearchName { get; private set; } = string.Empty;
    public string SearchClearLabel { get; private set; } = string.Empty;
    public string FindKey { get; private set; } = string.Empty;
    public string NewKey { get; private set; } = string.Empty;
    public string SaveKey { get; private set; } = string.Empty;
    public string CancelLabel { get; private set; } = string.Empty;
    public string EscapeKey { get; private set; } = string.Empty;
    public string NewLabel { get; private set; } = string.Empty;
    public string NewDemandLabel { get; private set; } = string.Empty;
    public string FiltersLabel { get; private set; } = string.Empty;
    public string FiltersClearLabel { get; private set; } = string.Empty;
    public string FilterSupplierLabel { get; private set; } = string.Empty;
    public string FilterLocationLabel { get; private set; } = string.Empty;
    /// <summary>The date filter's own name.</summary>
    public string DateFilterLabel { get; private set; } = string.Empty;
    public string CalendarLabel { get; private set; } = string.Empty;
    public string AtLeastLabel { get; private set; } = string.Empty;
    public string AtMostLabel { get; private set; } = string.Empty;
    public string ChipsName { get; private set; } = string.Empty;
    public string TableName { get; private set; } = string.Empty;
    public string ColumnOrder { get; private set; } = string.Empty;
    public string ColumnSupplier { get; private set; } = string.Empty;
    public string ColumnLines { get; private set; } = string.Empty;
    public string ColumnTotal { get; private set; } = string.Empty;
    public string ColumnExpected { get; private set; } = string.Empty;
    public string ColumnStatus { get; private set; } = string.Empty;
    public string SharedLabel { get; private set; } = string.Empty;
    public string EmptyHeading { get; private set; } = string.Empty;
    public string EmptyText { get; private set; } = string.Empty;
    public string FilteredEmpty { get; private set; } = string.Empty;

    /// <inheritdoc/>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The preselected Sent chip has empty label and count; LoadListAsync swaps it for the real
        // chip with the same key.
        if (intent?.Kind == PurchasesIntentKind.OrdersToReceive)
            selectedChip = new ChipOption(ChipKey(PurchaseOrderStatus.Sent), string.Empty, string.Empty, StatTone.Neutral);

        // The list loads before the intent acts, so opening an order or a new draft shows over a
        // filled list.
        await LoadListAsync(cancellationToken);

        switch (intent?.Kind)
        {
            // A new-order intent is ignored for a user who cannot write; a show-order intent
            // without a document id does nothing.
            case PurchasesIntentKind.NewOrder when CanWrite:
                BeginNew(intent.SupplierUid);
                break;
            case PurchasesIntentKind.ShowOrder when intent.DocumentUid is { } uid:
                await OpenOrderAsync(uid, cancellationToken);
                break;
        }
    }

    public Task LoadListAsync(CancellationToken cancellationToken = default) => LoadListAsync(refreshPickers: false, cancellationToken);

    /// <summary>Reloads the list with its pickers, and the order this page might be looking at.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Continuations stay on the caller's context, since the rows and pickers are bound
        // collections.
        await LoadListAsync(refreshPickers: true, cancellationToken).ConfigureAwait(true);
        // The order is read again only on its own screen with no dialog open, so an open share or
        // reason prompt keeps the order it was built for.
        if (mode == PurchaseOrdersPageMode.Order && dialog == PurchaseOrdersDialog.None && detail is { } order)
            await OpenOrderAsync(order.OrderUid, cancellationToken).ConfigureAwait(true);
    }

    protected override void Resolve()
    {
        TableChrome = TableChromeText.From(Localiser, Formatter);
        SearchPlaceholder = Localiser.Text(PurchaseOrdersStringKeys.Search);
        SearchName = Localiser.Text(PurchaseOrdersStringKeys.SearchName);
        SearchClearLabel = Localiser.Text(PurchaseOrdersStringKeys.SearchClear);
        FindKey = PageKeys.Label(SalesCommand.PageFind);
        NewKey = PageKeys.Label(SalesCommand.PageNew);
        SaveKey = PageKeys.Label(SalesCommand.PageSave);
        CancelLabel = Localiser.Text(PurchaseOrdersStringKeys.EditorCancel);
        EscapeKey = Localiser.Text(PurchaseOrdersStringKeys.KeyEscape);
        NewLabel = Localiser.Text(PurchaseOrdersStringKeys.New);
        NewDemandLabel = Localiser.Text(PurchaseOrdersStringKeys.NewDemand);
        FiltersLabel = Localiser.Text(PurchaseOrdersStringKeys.Filters);
        FiltersClearLabel = Localiser.Text(PurchaseOrdersStringKeys.FiltersClear);
        FilterSupplierLabel = Localiser.Text(PurchaseOrdersStringKeys.FilterSupplier);
        FilterLocationLabel = Localiser.Text(PurchaseOrdersStringKeys.FilterLocation);
        DateFilterLabel = Localiser.Text(PurchaseOrdersStringKeys.FilterDate);
        CalendarLabel = Localiser.Text(PurchaseOrdersStringKeys.Calendar);
        AtLeastLabel = Localiser.Text(PurchaseOrdersStringKeys.FilterAtLeast);
        AtMostLabel = Localiser.Text(PurchaseOrdersStringKeys.FilterAtMost);
        ChipsName = Localiser.Text(PurchaseOrdersStringKeys.Chips);
        TableName = Localiser.Text(PurchaseOrdersStringKeys.TableName);
        ColumnOrder = Localiser.Text(PurchaseOrdersStringKeys.ColumnOrder);
        ColumnSupplier = Localiser.Text(PurchaseOrdersStringKeys.ColumnSupplier);
        ColumnLines = Localiser.Text(PurchaseOrdersStringKeys.ColumnLines);
        ColumnTotal = Localiser.Text(PurchaseOrdersStringKeys.ColumnTotal);
        ColumnExpected = Localiser.Text(PurchaseOrdersStringKeys.ColumnExpected);
        ColumnStatus = Localiser.Text(PurchaseOrdersStringKeys.ColumnStatus);
        SharedLabel = Localiser.Text(PurchaseOrdersStringKeys.StatusShared);
        EmptyHeading = Localiser.Text(PurchaseOrdersStringKeys.EmptyHeading);
        EmptyText = Localiser.Text(PurchaseOrdersStringKeys.EmptyText);
        FilteredEmpty = Localiser.Text(PurchaseOrdersStringKeys.EmptyFiltered);
        // The order and dialog words come last; ResolveOrderWords may rebuild the held order's
        // lines in the new language.
        ResolveOrderWords();
        ResolveDialogWords();
    }

    async Task LoadListAsync(bool refreshPickers, CancellationToken cancellationToken)
    {
        // Each load takes a new number; a load finding a different number after its read has been
        // overtaken.
        var generation = ++listGeneration;
        var actor = services.Actors.BeginActionAs();
        // Pickers are read when asked, and on the first load while the supplier filter list is
        // still empty.
        var needPickers = refreshPickers || SupplierFilters.Count == 0;
        // The query is built before any await, so it reflects the filters at the moment of the
        // call.
        var listQuery = QueryFor(StatusesOf(selectedChip?.Key), pageIndex * PageSize, PageSize);

        // The quick-add refresh runs alongside the list read and is awaited after it.
        var standingRead = needPickers ? supplierQuickAdd.RefreshAsync(cancellationToken) : Task.CompletedTask;
        // The read runs on a worker thread, and the continuation returns to the caller's context
        // to touch bound state.
        var read = await Task.Run(() => ReadListAsync(actor, listQuery, needPickers, cancellationToken), cancellationToken).ConfigureAwait(true);

        await standingRead.ConfigureAwait(true);
        // Runs once the quick-add refresh has finished, even for a load that is then dropped.
        Editor?.RefreshSupplierAction();

        // A stale load discards everything it read, pickers included; the newer load sets the
        // page.
        if (generation != listGeneration) return;

        var (answer, counts, oldestLate, suppliers, places) = read;
        // Locations are filled here only the first time; later changes go through
        // ReconcilePickers.
        if (places is not null && Locations.Count == 0)
            foreach (var place in places) Locations.Add(place);

        FillFilters(suppliers);
        if (refreshPickers)
            ReconcilePickers(suppliers, places);

        // A refused read empties the rows, tiles and total and keeps the refusal text for the page
        // to show.
        if (answer.Verdict != GuardVerdict.Executed || answer.Result is not { } page)
        {
            listRefusal = PurchaseOrdersText.GuardRefusal(Localiser, answer.Verdict);
            Rows.Clear();
            tiles = Array.Empty<SummaryTileItem>(); totalRows = 0;
            Refresh();
            return;
        }

        listRefusal = string.Empty;
        totalRows = page.TotalCount;
        // The rows are replaced by this page's items, each drawn through RowOf.
        KeptPageRefresh.Replace(Rows, [.. page.Items.Select(RowOf)]);

        var total = 0;
        // The "all" chip sums the six status counts; for example 3 drafts, 5 sent and 2 closed
        // give 10, written into it with a record copy once the loop ends.
        var fresh = new List<ChipOption> { new(ChipAllKey, Localiser.Text(PurchaseOrdersStringKeys.ChipAll), string.Empty, StatTone.Neutral) };
        for (var i = 0; i < ChipStatuses.Length; i++)
        {
            var status = ChipStatuses[i];
            var count = counts[i];
            total += count;
            fresh.Add(new ChipOption(ChipKey(status), PurchaseOrdersText.StatusWord(Localiser, status), Formatter.Count(count), StatTone.Neutral));
        }
        fresh[0] = fresh[0] with { Count = Formatter.Count(total) };
        // Any order in any status means the shop is not empty.
        hasAnyOrder = total > 0;

        // The demand and unpriced chips show only while their tile count is above zero or while
        // they are the selected chip, so a selected chip never disappears.
        if (page.Tiles.DemandLists > 0 || selectedChip?.Key == ChipDemandKey)
            fresh.Add(new ChipOption(ChipDemandKey, Localiser.Text(PurchaseOrdersStringKeys.ChipDemand), Formatter.Count(page.Tiles.DemandLists), StatTone.Neutral));
        if (page.Tiles.CostsToConfirm > 0 || selectedChip?.Key == ChipUnpricedKey)
            fresh.Add(new ChipOption(ChipUnpricedKey, Localiser.Text(PurchaseOrdersStringKeys.ChipUnpriced), Formatter.Count(page.Tiles.CostsToConfirm), StatTone.Neutral));

        // Status chips are always added and the other two stay while selected, so the held key,
        // defaulting to "all", is always among the new chips.
        var key = selectedChip?.Key ?? ChipAllKey;
        // reconciling keeps the chip setter from starting another load while the collection is
        // rebuilt.
        reconciling = true;
        try
        {
            Chips.Clear();
            foreach (var chip in fresh) Chips.Add(chip);
            selectedChip = Chips.First(chip => chip.Key == key);
        }
        finally { reconciling = false; }

        tiles = TilesOf(page.Tiles, oldestLate);
        Refresh();
        // The chip field was written directly, so its change notice is raised here.
        Notify(nameof(SelectedChip));
    }

    /// <summary>
    /// The list's read: the page, every chip's count, and the late orders' longest wait — only
    /// when there is one to name.
    /// </summary>
    async Task<OrdersRead> ReadListAsync(
        TalroVia.Application.Security.UserActor actor,
        PurchaseOrderQuery listQuery,
        bool needPickers,
        CancellationToken cancellationToken)
    {
        // Runs on the worker thread before the reads, when the services provide it.
        services.RefreshUnitNames?.Invoke();

        // Up to 500 active suppliers, and only when the pickers are wanted.
        var suppliers = needPickers ? services.Suppliers.List(SupplierQuery.Active(500)) : Array.Empty<Domain.Procurement.Supplier>();
        var places = needPickers ? services.Locations() : null;

        var answer = await services.Purchasing.Orders.InvokeAsync(actor, listQuery, cancellationToken).ConfigureAwait(false);
        // One count per entry of ChipStatuses, at the same index.
        var counts = new int[ChipStatuses.Length];
        var oldestLate = 0;
        // The counts and the late wait are read only after the page read succeeds; otherwise they
        // stay zero.
        if (answer.Verdict == GuardVerdict.Executed
            && answer.Result is not null)
        {
            // One query per status, in turn; each asks for a single row, since only the total
            // count is used.
            for (var index = 0; index < ChipStatuses.Length; index++)
                counts[index] = await CountAsync(actor, ChipStatuses[index], cancellationToken).ConfigureAwait(false);

            // The extra late read happens only when the tiles report late orders, and covers at
            // most 500 of them.
            if (answer.Result.Tiles.Late > 0)
            {
                var lateOrder = await services.Purchasing.Orders.InvokeAsync(actor, new PurchaseOrderQuery
                {
                    Today = services.Today(), LateOnly = true, Limit = 500
                }, cancellationToken).ConfigureAwait(false);
                if (lateOrder.Verdict == GuardVerdict.Executed && lateOrder.Result is { } lateRows)
                    oldestLate = lateRows.Items.Select(row => row.DaysLate).DefaultIfEmpty(0).Max();
            }
        }

        return new OrdersRead(answer, counts, oldestLate, suppliers, places);
    }

    /// <summary>What one read brings back: the list, every chip's count, the waiting-longest day, and the pickers only a full load ever fetches.</summary>
    sealed record OrdersRead(
        GuardedOutcome<PurchaseOrderListPage> Answer,
        int[] Counts,
        int OldestLate,
        IReadOnlyList<Domain.Procurement.Supplier> Suppliers,
        IReadOnlyList<PurchaseLocationChoice>? Places);

    /// <summary>The filter lists are filled once.</summary>
    void FillFilters(IReadOnlyList<Domain.Procurement.Supplier> suppliers)
    {
        // Runs on the first successful load only; later changes go through ReconcilePickers.
        if (SupplierFilters.Count > 0) return;
        SupplierFilters.Add(new CategoryChoiceViewModel(null, Localiser.Text(PurchaseOrdersStringKeys.FilterAnySupplier)));
        foreach (var supplier in suppliers)
            SupplierFilters.Add(new CategoryChoiceViewModel(supplier.Uid, supplier.DisplayName));

        // The empty id stands for any place; QueryFor sends no location filter for it.
        LocationFilters.Add(new PurchaseLocationChoice(Guid.Empty, Localiser.Text(PurchaseOrdersStringKeys.FilterAnyLocation)));
        foreach (var place in Locations) LocationFilters.Add(place);

        supplierFilter = SupplierFilters[0];
        locationFilter = LocationFilters[0];
    }

    /// <summary>
    /// What a refresh brings back reconciles into the pickers already open. What was selected
    /// stays selected while it is still offered.
    /// </summary>
    void ReconcilePickers(IReadOnlyList<Domain.Procurement.Supplier> suppliers, IReadOnlyList<PurchaseLocationChoice>? places)
    {
        // Nothing is reconciled before the first fill.
        if (SupplierFilters.Count == 0)
            return;

        reconciling = true;
        try
        {
            // The "any supplier" choice at index 0 is kept, followed by the suppliers just read.
            CategoryChoiceViewModel[] choices =
                [SupplierFilters[0], .. suppliers.Select(supplier => new CategoryChoiceViewModel(supplier.Uid, supplier.DisplayName))];

            // The list is rebuilt only when its contents differ, and the chosen supplier stays
            // chosen while it is still offered, else it returns to "any".
            if (!SupplierFilters.SequenceEqual(choices))
            {
                SupplierFilters.Clear();
                foreach (var choice in choices) SupplierFilters.Add(choice);
                supplierFilter = SupplierFilters.Contains(supplierFilter.GetValueOrDefault()) ? supplierFilter : SupplierFilters[0];
                Notify(nameof(SupplierFilter));
            }

            // places is null when pickers were not read, and then locations are left as they are.
            if (places is not null && !Locations.SequenceEqual(places))
            {
                Locations.Clear();
                foreach (var place in places) Locations.Add(place);

                // The existing "any" choice is reused; a new one is made only when the list is
                // empty.
                var any = LocationFilters.Count > 0 ? LocationFilters[0]
                    : new PurchaseLocationChoice(Guid.Empty, Localiser.Text(PurchaseOrdersStringKeys.FilterAnyLocation));
                // Held across the clear: a reload must not pull the list's filter back to "any".
                var held = locationFilter;
                LocationFilters.Clear();
                LocationFilters.Add(any);
                foreach (var place in Locations) LocationFilters.Add(place);
                // The held choice survives when still offered; otherwise the filter falls back to
                // "any".
                locationFilter = held is not null && LocationFilters.Contains(held) ? held : any;

                Notify(nameof(LocationFilter));
                // Adding or removing places can show or hide the location filter.
                Notify(nameof(ShowsLocations));
            }
        }
        finally { reconciling = false; }
    }

    /// <summary>The list's question as the page stands: the chip's statuses (or its demand lists, or its orders with
    /// costs to confirm), the supplier and place filters, the dates, the total range and the search text, for one page
    /// of rows from <paramref name="offset"/>.</summary>
    PurchaseOrderQuery QueryFor(IReadOnlyList<PurchaseOrderStatus> statuses, int offset, int limit) => new()
    {
        Today = services.Today(),
        Statuses = statuses,
        SupplierUid = supplierFilter?.Uid,
        LocationUid = locationFilter is { } place && place.Uid != Guid.Empty ? place.Uid : null,
        From = FromDate,
        To = ToDate,
        MinimumTotal = MinimumTotal.TryGetMoney(services.Currency, out var least) ? least : null,
        MaximumTotal = MaximumTotal.TryGetMoney(services.Currency, out var most) ? most : null,
        DemandListsOnly = selectedChip?.Key == ChipDemandKey,
        CostsToConfirmOnly = selectedChip?.Key == ChipUnpricedKey,
        Search = searchText.Trim(),
        Offset = offset,
        Limit = limit,
    };

    /// <summary>One order as the list draws it: a demand list names no supplier yet, a late order says by how many
    /// days, and a total that leaves out unpriced lines says how many.</summary>
    PurchaseOrderListRowViewModel RowOf(PurchaseOrderRow row) => new(
        row.OrderUid,
        row.DocumentNumber,
        Formatter.BusinessDate(row.OrderDate),
        row.IsDemandList ? Localiser.Text(PurchaseOrdersStringKeys.NoSupplierYet) : row.SupplierName,
        Localiser.Plural(PurchaseOrdersStringKeys.RowLines, row.LineCount,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(row.LineCount) }),
        Formatter.AmountPlain(row.Total),
        row.ExpectedDate is { } expected ? Formatter.BusinessDate(expected) : string.Empty,
        row.DaysLate > 0,
        row.DaysLate > 0
            ? Localiser.Text(PurchaseOrdersStringKeys.DaysLate, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(row.DaysLate) })
            : string.Empty,
        PurchaseOrdersText.StatusWord(Localiser, row.Status),
        PurchaseOrdersText.ToneOf(row.Status),
        row.SharedAtUtc is not null,
        row.UnpricedLines > 0
            ? Localiser.Plural(PurchaseOrdersStringKeys.TotalExcludes, row.UnpricedLines,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(row.UnpricedLines) })
            : string.Empty,
        row.IsDemandList);

    /// <summary>The one status a chip names, if it names one at all — the demand lists' own chip has no status key.</summary>
    static PurchaseOrderStatus[] StatusesOf(string? key) =>
        ChipStatuses.Where(status => ChipKey(status) == key).ToArray();

    /// <summary>
    /// StatusesOf compares chip keys against these; "all", the demand and unpriced keys, and null
    /// match none, giving an empty status list. Any status not listed maps to "cancelled".
    /// </summary>
    static string ChipKey(PurchaseOrderStatus status) => status switch
    {
        PurchaseOrderStatus.Draft => "draft",
        PurchaseOrderStatus.Sent => "sent",
        PurchaseOrderStatus.PartReceived => "part",
        PurchaseOrderStatus.Received => "received",
        PurchaseOrderStatus.Closed => "closed",
        _ => "cancelled",
    };

    async Task<int> CountAsync(TalroVia.Application.Security.UserActor actor, PurchaseOrderStatus status, CancellationToken cancellationToken)
    {
        var answer = await services.Purchasing.Orders.InvokeAsync(actor, new PurchaseOrderQuery
        {
            Today = services.Today(), Statuses = [status], Limit = 1,
        }, cancellationToken);

        // A refused count reads as zero.
        return answer.Verdict == GuardVerdict.Executed && answer.Result is { } page ? page.TotalCount : 0;
    }

    /// <summary>
    /// Three tiles: waiting, late and drafts. The late tile's line names the longest wait passed
    /// in, and turns to warning tone when any order is late; drafts turn to info tone when there is
    /// any draft. Amount lines switch to their "excludes" plural when unpriced lines leave value
    /// out.
    /// </summary>
    IReadOnlyList<SummaryTileItem> TilesOf(PurchaseOrderTiles read, int oldest) =>
    [
        new("waiting", Localiser.Text(PurchaseOrdersStringKeys.TileWaiting),
            Formatter.Count(read.Waiting),
            read.StillToArriveUnpriced > 0
                ? Localiser.Plural(PurchaseOrdersStringKeys.TileWaitingLineExcludes, read.StillToArriveUnpriced,
                    AmountAndCountValues(read.StillToArrive, read.StillToArriveUnpriced))
                : Localiser.Text(PurchaseOrdersStringKeys.TileWaitingLine, AmountValues(read.StillToArrive))),

        new("late", Localiser.Text(PurchaseOrdersStringKeys.TileLate),
            Formatter.Count(read.Late),
            read.Late == 0
                ? Localiser.Text(PurchaseOrdersStringKeys.TileLateNone)
                : Localiser.Plural(PurchaseOrdersStringKeys.TileLateLine, oldest,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["days"] = Formatter.Count(oldest) }),
            read.Late == 0 ? StatTone.Neutral : StatTone.Warning),

        new("drafts", Localiser.Text(PurchaseOrdersStringKeys.TileDrafts),
            Formatter.Count(read.Drafts),
            read.DraftUnpriced > 0
                ? Localiser.Plural(PurchaseOrdersStringKeys.TileDraftsLineExcludes, read.DraftUnpriced,
                    AmountAndCountValues(read.DraftValue, read.DraftUnpriced))
                : Localiser.Text(PurchaseOrdersStringKeys.TileDraftsLine, AmountValues(read.DraftValue)),
            read.Drafts == 0 ? StatTone.Neutral : StatTone.Info),
    ];

    static string DashText => "—";

    Dictionary<string, string> AmountValues(TalroVia.Core.Monetary.Money amount) =>
        new(StringComparer.Ordinal) { ["amount"] = Formatter.Amount(amount) };

    Dictionary<string, string> AmountAndCountValues(TalroVia.Core.Monetary.Money amount, int count) => new(StringComparer.Ordinal)
    {
        ["amount"] = Formatter.Amount(amount),
        ["count"] = Formatter.Count(count),
    };

    void SetNotice(string sentence)
    {
        // An empty sentence posts nothing.
        if (sentence.Length == 0) return;

        notifier.Info(sentence);
    }

    public string ShareTitle { get; private set; } = string.Empty;
    public string ShareToLabel { get; private set; } = string.Empty;
    public string ShareTo { get; private set; } = string.Empty;
    public string ShareNumberLabel { get; private set; } = string.Empty;

    /// <summary>The number the share goes to.</summary>
    string sharePhone = string.Empty;
    public string SharePhone
    {
        get => sharePhone;
        set
        {
            // Setting the same text raises no notice; null is stored as empty.
            if (string.Equals(sharePhone, value, StringComparison.Ordinal))
                return;
            sharePhone = value ?? string.Empty;
            Notify(nameof(SharePhone));
        }
    }
    /// <summary>
    /// The supplier's own numbers to choose among — only when there is more than one; one number
    /// is nothing to choose (<see cref="HasSharePhones"/>).
    /// </summary>
    public IReadOnlyList<string> SharePhones { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// True only with two or more numbers, since PrepareShareAsync leaves SharePhones empty
    /// otherwise.
    /// </summary>
    public bool HasSharePhones => SharePhones.Count > 0;
    public string ShareNumberHint { get; private set; } = string.Empty;
    public string ShareMessage => pendingMessage;
    public string SharePdfLine { get; private set; } = string.Empty;
    public string ShareNote { get; private set; } = string.Empty;
    public string ShareCancelLabel { get; private set; } = string.Empty;
    public string SharePrintInsteadLabel { get; private set; } = string.Empty;
    public string ShareOpenLabel { get; private set; } = string.Empty;

    /// <summary>Held between the two presses: what to share, what to reach for, and whose order it was.</summary>
    PurchasePdfResult? pendingPdf;
    string pendingMessage = string.Empty, pendingPhone = string.Empty, pendingSupplier = string.Empty;
    Guid pendingOrder;

    public string EnterKey { get; private set; } = string.Empty;

    public bool IsReasonOpen => dialog is PurchaseOrdersDialog.Close or PurchaseOrdersDialog.Cancel;
    public string ReasonTitle { get; private set; } = string.Empty;
    public string ReasonQuestion { get; private set; } = string.Empty;
    public string ReasonConsequence { get; private set; } = string.Empty;
    public string ReasonKeep { get; private set; } = string.Empty;
    public string ReasonHint { get; private set; } = string.Empty;
    public IReadOnlyList<ReasonChoice> Reasons { get; private set; } = Array.Empty<ReasonChoice>();

    /// <summary>Escape: the overlay first.</summary>
    public void Dismiss()
    {
        // Escape closes the leave question first, then the supplier panel, then the page's own
        // dialog.
        if (LeaveQuestion.IsOpen) { LeaveQuestion.Dismiss(); return; }
        if (IsSupplierOpen) { SupplierPanel!.RequestClose(); return; }
        if (dialog == PurchaseOrdersDialog.None) return;

        dialog = PurchaseOrdersDialog.None;
        pendingPdf = null;    // A share left unsent leaves nothing half-built behind
        Refresh();
    }

    /// <summary>A draft is saved first, then printed.</summary>
    public async Task PrintFromEditorAsync(CancellationToken cancellationToken = default)
    {
        if (Editor is not { } editor || isWorking) return;

        // A draft that fails to save returns null and nothing is printed.
        if (await editor.SaveDraftAsync(cancellationToken) is { } saved)
            await PrintAsync(saved.OrderUid, cancellationToken);
    }

    public Task PrintFromOrderAsync(CancellationToken cancellationToken = default)
    {
        // Nothing to print without an order, or while another action runs.
        if (detail is null || isWorking)
            return Task.CompletedTask;

        return PrintAsync(detail.OrderUid, cancellationToken);
    }

    /// <summary>The share dialog's other way out: it closes, and the same order prints.</summary>
    public async Task PrintInsteadAsync(CancellationToken cancellationToken = default)
    {
        // The pending order is read before Dismiss; it stays empty when no share was ever
        // prepared, and then nothing prints.
        var uid = pendingOrder;
        Dismiss();

        if (uid != Guid.Empty)
            await PrintAsync(uid, cancellationToken);
    }

    bool isWorking;

    string pendingNumber = string.Empty;

    /// <summary>
    /// Save first, then share — so what is shared is the order on the screen.
    /// </summary>
    public async Task ShareFromEditorAsync(CancellationToken cancellationToken = default)
    {
        // Same rule as printing: a failed save shares nothing.
        if (Editor is not { } editor || isWorking) return;

        if (await editor.SaveDraftAsync(cancellationToken) is { } saved)
            await PrepareShareAsync(saved.OrderUid, cancellationToken);
    }

    public Task ShareFromOrderAsync(CancellationToken cancellationToken = default)
    {
        // Sharing needs CanShareOrder: write permission, a draft, sent or part-received status,
        // and not a demand list.
        if (detail is null || !CanShareOrder || isWorking) return Task.CompletedTask;
        return PrepareShareAsync(detail.OrderUid, cancellationToken);
    }

    /// <summary>Composes the paper, files it, and opens it.</summary>
    async Task PrintAsync(Guid orderUid, CancellationToken cancellationToken)
    {
        // The finally block clears isWorking on every path, including the early return.
        isWorking = true;
        try
        {
            // Null means PdfOfAsync already reported why the paper could not be made.
            var composed = await PdfOfAsync(orderUid, cancellationToken);
            if (composed is null)
                return;

            // The file opens only when it was saved; the message then says either where it went or
            // that filing failed.
            var saved = await services.Files.SaveAsync(composed.Value.Result, cancellationToken);
            if (saved.Saved)
                await services.Files.OpenAsync(saved.Path, cancellationToken);

            Say(saved.Saved
                ? Localiser.Text(PurchaseOrdersStringKeys.PrintedDone, FileValues(saved))
                : Localiser.Text(PurchaseOrdersStringKeys.FileFailed));
        }
        finally { isWorking = false; }
    }

    /// <summary>
    /// The two-step part: compose the paper and its message, find what can be reached, and open
    /// the dialog. The second press (<see cref="ConfirmShareAsync"/>) hands it over.
    /// </summary>
    async Task PrepareShareAsync(Guid orderUid, CancellationToken cancellationToken)
    {
        // Nothing is shown until the paper is composed; a refusal from PdfOfAsync leaves the
        // dialog closed.
        isWorking = true;
        try
        {
            var composed = await PdfOfAsync(orderUid, cancellationToken);
            if (composed is null)
                return;
            var (input, result, phones) = composed.Value;

            // Held for ConfirmShareAsync: the paper, its message, the supplier's number and name,
            // the order and its number.
            pendingPdf = result;
            pendingMessage = services.Pdf.OrderShareMessage(input);
            pendingPhone = input.Supplier.Phone;
            pendingSupplier = input.Supplier.Name;
            pendingOrder = orderUid;
            pendingNumber = input.Number;

            ShareTitle = Localiser.Text(PurchaseOrdersStringKeys.ShareTitle, new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = pendingNumber });
            ShareTo = pendingSupplier;
            // Opens with the number the supplier's paper already carries.
            sharePhone = pendingPhone;
            // Empty entries are dropped and repeats collapsed, keeping the primary-first order
            // from PdfOfAsync; for example A, empty, A, B gives A and B, two numbers, so the list
            // is offered.
            IReadOnlyList<string> numbers = [.. phones.Where(phone => phone.Length > 0).Distinct(StringComparer.Ordinal)];
            SharePhones = numbers.Count > 1 ? numbers : Array.Empty<string>();
            // The hint changes when the supplier has no number on file, and then names the
            // supplier.
            ShareNumberHint = pendingPhone.Length > 0
                ? Localiser.Text(PurchaseOrdersStringKeys.ShareNumberHint)
                : Localiser.Text(PurchaseOrdersStringKeys.ShareNoNumber, new Dictionary<string, string>(StringComparer.Ordinal) { [ReasonSupplierKey] = pendingSupplier });
            Notify(nameof(SharePhone)); Notify(nameof(SharePhones)); Notify(nameof(HasSharePhones));
            Notify(nameof(ShareTo)); Notify(nameof(ShareNumberHint));
            // The PDF line is pluralised on the page count and names the file as its stem with
            // ".pdf".
            SharePdfLine = Localiser.Plural(PurchaseOrdersStringKeys.SharePdf, result.Pages,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["file"] = $"{result.FileStem}.pdf", ["pages"] = Formatter.Count(result.Pages) });

            // The dialog opens only after every text it shows is set.
            dialog = PurchaseOrdersDialog.Share;
            Refresh();
            Notify(nameof(ShareMessage));
        }
        finally { isWorking = false; }
    }

    /// <summary>An order line as the paper says it: in the pack it was written in, else in the product's own unit (a
    /// kilogram, a dozen), with the cost of one of that, so the quantity times the cost gives the amount.</summary>
    PurchaseDocumentLine PaperLine(PurchaseOrderLineView line)
    {
        // A pack line uses a unit derived from the pack's factor on the ordered quantity's base
        // unit. Otherwise the product's own unit is used when its factor is above one and the
        // ordered base amount divides by it exactly: with factor 12, 36 base units qualifies but
        // 30 does not. Any other line is left as ordered.
        var unit = line.Pack is { IsPack: true } pack
            ? TalroVia.Core.Quantities.Unit.CreateDerived(pack.UnitCode, 0, line.Ordered.Unit.BaseUnit, pack.Factor)
            : services.Products.Find(line.ProductUid)?.ProductUnit is { FactorToBase: > 1 } own
                && line.Ordered.ToBase().ScaledUnits % own.FactorToBase == 0 ? own : null;
        // With no unit, the line goes to paper exactly as stored.
        if (unit is null) return new PurchaseDocumentLine(line.ProductName, line.Ordered, line.UnitCost, line.LineTotal);
        // The count is the base amount divided by the unit's factor, so 36 base units with factor
        // 12 print as 3.
        var counted = TalroVia.Core.Quantities.Quantity.FromScaledUnits(line.Ordered.ToBase().ScaledUnits / unit.FactorToBase, unit);
        // The printed cost is the line total over the printed count, rounded half up, so 90.00
        // over 3 gives 30.00; with no total, or a zero count, the stored unit cost stays.
        return new PurchaseDocumentLine(line.ProductName, counted,
            line.LineTotal is { } total && !counted.IsZero ? total.Divide(counted.ToDecimal(), TalroVia.Core.Monetary.RoundingMode.HalfUp) : line.UnitCost, line.LineTotal);
    }

    /// <summary>Reads the order and composes its paper, with the supplier's numbers — or says why not.</summary>
    async Task<(PurchaseOrderPdfInput Input, PurchasePdfResult Result, IReadOnlyList<string> Phones)?> PdfOfAsync(
        Guid orderUid, CancellationToken cancellationToken)
    {
        var actor = services.Actors.BeginActionAs();
        var answer = await services.Purchasing.Order.InvokeAsync(actor, new(orderUid), cancellationToken);
        // A refused read reports the guard's reason and composes nothing.
        if (answer.Verdict != GuardVerdict.Executed || answer.Result is not { } order)
        {
            Refuse(PurchaseOrdersText.GuardRefusal(Localiser, answer.Verdict));
            return null;
        }
        // A demand list has no supplier, so no paper is made for it.
        if (order.IsDemandList)
        {
            Refuse(Localiser.Text(PurchaseOrdersStringKeys.DemandNoPaper));
            return null;
        }

        // An unknown supplier leaves the paper's phone and address empty.
        var supplier = services.Suppliers.Find(order.SupplierUid);
        var input = new PurchaseOrderPdfInput
        {
            Business = services.Business(),
            Number = order.DocumentNumber,
            Date = order.OrderDate,
            ExpectedOn = order.ExpectedDate,
            Supplier = new PurchaseDocumentParty(order.SupplierName, supplier?.PrimaryPhone.Typed ?? string.Empty, supplier?.Address ?? string.Empty),
            Lines = [.. order.Lines.Select(PaperLine)],
            Subtotal = order.Total,
            Total = order.Total,
            UnpricedLines = order.UnpricedLines,
            SupplierNote = order.Note,
            IsDraft = order.Status == PurchaseOrderStatus.Draft,
            PreparedBy = order.Created.Name,
            PreparedAt = order.Created.AtUtc,
            PrintedAt = services.Now(),
        };

        var result = services.Pdf.RenderOrder(input);
        // When the renderer finds text it cannot draw, the first such text is named and nothing is
        // filed.
        if (result.Unsupported.Count > 0)
        {
            Refuse(Localiser.Text(PurchaseOrdersStringKeys.Unsupported, new Dictionary<string, string>(StringComparer.Ordinal) { ["text"] = result.Unsupported[0].Text }));
            return null;
        }
        if (!result.IsRendered)
        {
            Refuse(Localiser.Text(PurchaseOrdersStringKeys.FileFailed));
            return null;
        }

        // The primary number first.
        IReadOnlyList<string> phones = [.. (supplier?.Phones ?? []).OrderByDescending(phone => phone.IsPrimary).Select(phone => phone.Typed)];
        // The numbers list puts the primary phone first, for the share dialog to offer.
        return (input, result, phones);
    }

    /// <summary>
    /// The share dialog's second press: hands the composed paper and its message to the chosen number, records
    /// the order as shared, and says how it went; the order on screen is read again.
    /// </summary>
    public async Task ConfirmShareAsync(CancellationToken cancellationToken = default)
    {
        // Acts only while the share dialog is open with a prepared paper and no other action
        // running.
        if (dialog != PurchaseOrdersDialog.Share || pendingPdf is not { } pdf || isWorking) return;
        // The pending values are copied out before being cleared, and the dialog closes before the
        // handover starts.
        var orderUid = pendingOrder;
        var phone = sharePhone.Trim();
        var message = pendingMessage;
        dialog = PurchaseOrdersDialog.None;
        pendingPdf = null;
        isWorking = true;
        try
        {
            var sent = await services.Files.ShareAsync(pdf, phone, message, cancellationToken);
            // When the paper could not be saved for sharing, the order is not recorded as shared.
            if (!sent.Saved)
            {
                Refuse(Localiser.Text(PurchaseOrdersStringKeys.FileFailed));
                return;
            }
            // The order counts as shared once its paper is on its way, whether or not the app opened.
            await services.Purchasing.Share.InvokeAsync(services.Actors.BeginActionAs(), new PurchaseOrderReference(orderUid), cancellationToken);
            // The message depends on whether the sharing app opened.
            Say(Localiser.Text(sent.AppOpened ? PurchaseOrdersStringKeys.SharedDone : PurchaseOrdersStringKeys.SharedNotOpened,
                FileValues(sent)));
            await ReloadOrderAsync(orderUid, cancellationToken);
        }
        finally
        {
            // Refresh runs on every path, so the closed dialog leaves the screen even after a
            // failure.
            isWorking = false;
            Refresh();
        }
    }

    /// <summary>
    /// A failed read leaves the held order and screen unchanged, without any message.
    /// </summary>
    async Task ReloadOrderAsync(Guid orderUid, CancellationToken cancellationToken)
    {
        var answer = await services.Purchasing.Order.InvokeAsync(
            services.Actors.BeginActionAs(), new PurchaseOrderReference(orderUid), cancellationToken);
        if (answer.Verdict == GuardVerdict.Executed && answer.Result is { } order)
        {
            SetDetail(order);
            Refresh();
        }
    }

    /// <summary>
    /// In the editor, messages go to the editor's own notice area; elsewhere they go to the page's
    /// notifier.
    /// </summary>
    void Say(string sentence)
    {
        if (mode == PurchaseOrdersPageMode.Editor)
        {
            Editor?.SayNotice(sentence);
            return;
        }
        SetNotice(sentence);
    }
    /// <summary>
    /// Same routing as Say, for failures.
    /// </summary>
    void Refuse(string sentence)
    {
        if (mode == PurchaseOrdersPageMode.Editor)
        {
            Editor?.SayRefusal(sentence);
            return;
        }
        notifier.Danger(sentence);
    }

    static Dictionary<string, string> FileValues(PurchaseDocumentFileResult file) => new(StringComparer.Ordinal)
    {
        ["file"] = file.FileName, ["folder"] = file.Folder,
    };

    PurchaseOrderDetail? detail;
    /// <summary>
    /// The language SetDetail built the lines in, compared by ResolveOrderWords.
    /// </summary>
    string detailLanguage = string.Empty;
    /// <summary>
    /// Assigned in the constructor by AttachSupplierPanel before anything reads it.
    /// </summary>
    SupplierQuickAdd supplierQuickAdd = null!;

    public PurchaseOrderDetail? Detail => detail;

    public string OrderNumber => detail?.DocumentNumber ?? string.Empty;
    public string OrderStatus => detail is { } order ? PurchaseOrdersText.StatusWord(Localiser, order.Status) : string.Empty;
    public StatusTone OrderTone => detail is { } order ? PurchaseOrdersText.ToneOf(order.Status) : StatusTone.Neutral;
    public bool IsOrderShared => detail?.Shared is not null;
    public bool CanPrintOrder => detail is not null;

    public bool CanShareOrder => CanWrite
        && detail is { } order
        && order.Status is PurchaseOrderStatus.Draft or PurchaseOrderStatus.Sent or PurchaseOrderStatus.PartReceived
        && !order.IsDemandList;

    /// <summary>
    /// Receiving needs a sent or part-received order, the receive permission, and the receipts page
    /// being openable.
    /// </summary>
    public bool CanReceive =>
        detail is { Status: PurchaseOrderStatus.Sent or PurchaseOrderStatus.PartReceived }
        && services.Permissions.Has(Permissions.PurchaseReceive)
        && services.CanOpen(NavigationDestination.PurchasesReceipts);

    /// <summary>
    /// Once any line has received something, the button offers to receive the rest.
    /// </summary>
    public string ReceiveLabel => Localiser.Text(
        detail is { } order && order.Lines.Any(line => !line.Received.IsZero)
            ? PurchaseOrdersStringKeys.ReceiveRest
            : PurchaseOrdersStringKeys.ReceiveGoods);

    public bool CanClose => CanWrite && detail is { Status: PurchaseOrderStatus.PartReceived };

    /// <summary>
    /// Only a sent order with no receipt left unvoided can be cancelled; editing uses the same rule
    /// below.
    /// </summary>
    public bool CanCancel => CanWrite
        && detail is { Status: PurchaseOrderStatus.Sent } order
        && !order.Receipts.Any(receipt => !receipt.IsVoided);

    public bool CanEditOrder => CanCancel;

    /// <summary>
    /// Rebuilt on every read from the held order.
    /// </summary>
    public IReadOnlyList<IdentityCell> Facts => detail is { } order ? FactsOf(order) : new List<IdentityCell>();

    public IReadOnlyList<PurchaseOrderDeliveryViewModel> Deliveries
    {
        get
        {
            // Deliveries are hidden when the receipts page cannot be opened, since each links
            // there.
            if (detail is not { } order || !services.CanOpen(NavigationDestination.PurchasesReceipts))
                return Array.Empty<PurchaseOrderDeliveryViewModel>();

            return [.. order.Receipts.Select(receipt => new PurchaseOrderDeliveryViewModel(receipt.ReceiptUid,
                Localiser.Text(receipt.IsVoided ? PurchaseOrdersStringKeys.DeliveryVoided : PurchaseOrdersStringKeys.DeliveryLink,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["number"] = receipt.DocumentNumber,
                        ["date"] = Formatter.DateAndTime(receipt.ReceivedAtUtc),
                    })))];
        }
    }

    /// <summary>
    /// Builds the delivery list again to count it.
    /// </summary>
    public bool HasDeliveries => Deliveries.Count > 0;

    public System.Collections.ObjectModel.ObservableCollection<PurchaseOrderDetailLineViewModel> DetailLines => DetailPaging.Page;
    public PagedRows<PurchaseOrderDetailLineViewModel> DetailPaging { get; }

    public string ArrivedCaption => detail is { } order
        ? Localiser.Plural(PurchaseOrdersStringKeys.RowLines, order.Lines.Count,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(order.Lines.Count) })
        : string.Empty;

    public string OrderedTotalText => detail is { } order ? Formatter.Amount(order.Total) : string.Empty;

    /// <summary>
    /// The note shows only when some lines are unpriced, pluralised on their count.
    /// </summary>
    public string OrderUnpricedNote => detail is { UnpricedLines: > 0 } order
        ? Localiser.Plural(PurchaseOrdersStringKeys.TotalExcludes, order.UnpricedLines,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(order.UnpricedLines) })
        : string.Empty;

    public bool HasOrderUnpricedNote => OrderUnpricedNote.Length > 0;
    public string ArrivedTotalText => detail is { } order ? Formatter.Amount(order.Arrived) : string.Empty;
    public string ToComeTotalText => detail is { } order ? Formatter.Amount(order.StillToCome) : string.Empty;

    /// <summary>
    /// The footer's wording depends on whether the services show amounts owed.
    /// </summary>
    public string FooterNote => Localiser.Text(services.ShowsOwed
        ? PurchaseOrdersStringKeys.FooterNoteOwed
        : PurchaseOrdersStringKeys.FooterNoteLite);

    public string? BackLabel { get; private set; }
    public string? PrintLabel { get; private set; }
    public string? ShareLabel { get; private set; }
    public string? CloseOrderLabel { get; private set; }
    public string? CancelOrderLabel { get; private set; }
    public string? EditOrderLabel { get; private set; }
    public string? DetailsHeading { get; private set; }
    public string? DeliveriesHeading { get; private set; }
    public string? ArrivedHeading { get; private set; }
    public string? ColumnProduct { get; private set; }
    public string? ColumnOrdered { get; private set; }
    public string? ColumnArrived { get; private set; }
    public string? ColumnStillToCome { get; private set; }
    public string? ColumnCost { get; private set; }
    public string? FooterOrdered { get; private set; }
    public string? FooterArrived { get; private set; }
    public string? FooterToCome { get; private set; }

    public void BeginNew(Guid? supplierUid = null)
    {
        if (!CanWrite)
            return;

        // Each new order gets a fresh editor with its handlers attached; the supplier passed in,
        // if any, is preselected.
        StartEditor().BeginNew(supplierUid, false);
        mode = PurchaseOrdersPageMode.Editor;
        Refresh();
    }

    public void BeginNewDemand()
    {
        if (!CanWrite)
            return;

        // A demand list starts with no supplier and the demand flag set.
        StartEditor().BeginNew(null, true);
        mode = PurchaseOrdersPageMode.Editor;
        Refresh();
    }

    /// <summary>A draft opens in the editor for whoever may write; any other order opens on its own screen.</summary>
    public async Task OpenOrderAsync(Guid orderUid, CancellationToken cancellationToken = default)
    {
        var answer = await services.Purchasing.Order.InvokeAsync(
            services.Actors.BeginActionAs(), new PurchaseOrderReference(orderUid), cancellationToken);
        // A refused read warns and leaves the mode as it was.
        if (answer.Verdict != GuardVerdict.Executed || answer.Result is not { } order)
        {
            notifier.Warning(PurchaseOrdersText.GuardRefusal(Localiser, answer.Verdict));
            return;
        }

        // A draft opens in the editor only for a writer; a user who cannot write sees a draft on
        // the order screen. The detail is held either way.
        if (order.Status == PurchaseOrderStatus.Draft && CanWrite)
        {
            SetDetail(order);
            await StartEditor().BeginEditAsync(order);
            mode = PurchaseOrdersPageMode.Editor;
        }
        else
        {
            SetDetail(order);
            // Leaving the editor drops it, so a later draft starts with a fresh one.
            Editor = null;
            mode = PurchaseOrdersPageMode.Order;
        }
        Refresh();
    }

    /// <summary>A sent order leaves the editor: it is said, and opens on its own screen, which also refreshes what the list
    /// holds of it.</summary>
    private void OnEditorSent(object? sender, (Guid OrderUid, string Number) sent)
    {
        // An approval given on the way is answered: its prompt leaves the page.
        Approvals.Gate.Close();
        notifier.Info(Localiser.Text(PurchaseOrdersStringKeys.Sent, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["number"] = sent.Number,
        }));
        // The open is started and not awaited, so the handler returns at once.
        _ = OpenOrderAsync(sent.OrderUid);
    }

    public Task OpenAsync(PurchaseOrderListRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return OpenOrderAsync(row.Uid);
    }

    public async Task BackToListAsync()
    {
        // The list is reloaded after dropping, so it shows any change the draft made.
        DropDraft();
        await LoadListAsync();
    }

    public Task RequestLeaveAsync()
    {
        // An editor with unsaved work asks first; the action handed over reloads the list.
        if (Editor is { HasWork: true })
        {
            LeaveQuestion.Ask(() => _ = LoadListAsync());
            return Task.CompletedTask;
        }

        return BackToListAsync();
    }

    void DropDraft()
    {
        mode = PurchaseOrdersPageMode.List;
        SetDetail(null);
        Editor = null;
        Refresh();
    }

    /// <summary>
    /// False without an order, without receiving rights, or when the route is not taken.
    /// </summary>
    public bool ReceiveTheRest() =>
        detail is { } order && CanReceive
        && services.Route(PurchasesIntent.NewReceipt(order.SupplierUid, order.OrderUid));

    public bool OpenDelivery(PurchaseOrderDeliveryViewModel delivery)
    {
        ArgumentNullException.ThrowIfNull(delivery);
        return services.Route(PurchasesIntent.Receipt(delivery.ReceiptUid));
    }

    PurchaseOrderEditorViewModel StartEditor()
    {
        // Every editor shares the page's supplier quick-add.
        var editor = new PurchaseOrderEditorViewModel(Localiser, Formatter, services, notifier, supplierQuickAdd);
        editor.Sent += OnEditorSent;
        editor.AddSupplierRequested += (_, typed) => BeginAddSupplier(typed);
        Editor = editor;
        return editor;
    }

    /// <summary>Only while a draft is open, and nothing else is over it.</summary>
    public bool BeginAddSupplier(string? typed = null)
    {
        // Refused outside the editor, while any overlay is open, while another action runs, or
        // when the quick-add itself declines.
        if (Editor is null || mode != PurchaseOrdersPageMode.Editor || IsAnyDialogOpen || isWorking
            || !supplierQuickAdd.Begin(typed)) return false;
        Refresh();
        return true;
    }

    void IPageLifecycle.OnShown(bool firstTime)
    {
        // Registers once while shown; OnHidden disposes the registration so the next show
        // registers again.
        draftRegistration ??= draftLeave?.Register(this);
        // The first show is left to LoadAsync; later shows refresh the list and the held order.
        if (!firstTime)
            _ = KeptPageRefresh.RunAsync(() => RefreshAsync());
    }
    void IPageLifecycle.OnHidden()
    {
        draftRegistration?.Dispose();
        draftRegistration = null;
    }

    /// <inheritdoc/>
    NavigationDestination IDraftSource.Destination => NavigationDestination.PurchasesOrders;

    /// <inheritdoc/>
    bool IDraftSource.IsDirty =>
        mode == PurchaseOrdersPageMode.Editor && Editor is { HasWork: true } || SupplierPanel?.IsDirty == true;

    /// <inheritdoc/>
    void IDraftSource.AskToLeave(Action proceed)
    {
        // A dirty supplier panel asks its own question first; once that is answered, an editor
        // with work asks the draft question, and otherwise leaving goes ahead.
        if (SupplierPanel?.IsDirty == true)
        {
            SupplierPanel.AskToLeave(() =>
            {
                if (mode == PurchaseOrdersPageMode.Editor && Editor is { HasWork: true })
                    LeaveQuestion.Ask(proceed);
                else
                    proceed();
            });
            return;
        }

        LeaveQuestion.Ask(proceed);
    }

    public DocumentBulkEditLink BulkEdit { get; }
    public string EditInBulkLabel => BulkEdit.Label;
    /// <summary>Whether the bulk-edit link is offered: only on an order, and only where a route to the grid is attached.</summary>
    public bool CanEditInBulk => detail is not null && BulkEdit.IsAttached;
    /// <summary>
    /// False without an order or when the bulk-edit link does not open.
    /// </summary>
    public bool EditInBulk() => detail?.OrderUid is { } uid && BulkEdit.Open(uid);

    void SetDetail(PurchaseOrderDetail? next)
    {
        detail = next;
        // The current language is recorded with each new detail, null included, so
        // ResolveOrderWords rebuilds only on a real change.
        detailLanguage = Localiser.Language.ToString();
        var paged = DetailPaging;
        // No order gives an empty line list; otherwise every line goes through LineOf.
        IReadOnlyList<PurchaseOrderDetailLineViewModel> lines = next is null
            ? Array.Empty<PurchaseOrderDetailLineViewModel>()
            : [.. next.Lines.Select(LineOf)];
        paged.Replace(lines);
    }
}

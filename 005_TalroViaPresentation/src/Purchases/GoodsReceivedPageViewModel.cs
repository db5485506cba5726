namespace TalroVia.Presentation.Purchases;

using System.Collections.ObjectModel;
using System.Linq;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

/// <summary>
/// Goods received, one window in three parts that never show at once: the receipts
/// already posted, the receiving of a fresh one, or one posted receipt on its own.
/// The tiles are this month's receipts and what sits waiting a bill, with a
/// shortcut to the orders still to come in.
/// </summary>
public sealed partial class GoodsReceivedPageViewModel(
    GoodsReceivedServices services,
    ILocaliser localiser,
    IValueFormatter formatter,
    INotifier notifier,
    PurchasesIntent intent = null,
    PageKeys pageKeys = null,
    DraftLeaveGuard draftLeave = null) : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource
    {
    /// <summary>The page with its supplier quick-add panel, its period and its dialogs watched.</summary>
    public GoodsReceivedPageViewModel(
        GoodsReceivedServices services,
        ILocaliser localiser,
        IValueFormatter formatter,
        INotifier notifier,
        SupplierEditorViewModel supplierPanel,
        PurchasesIntent intent = null,
        DraftLeaveGuard draftLeave = null)
        : this(services, localiser, formatter, notifier, intent, null, draftLeave)
    {
        AttachSupplierPanel(supplierPanel);
        if (supplierPanel is not null) supplierPanel.PropertyChanged += OnSupplierChanged;
        Duration.Applied += OnDurationChanged;
        LeaveQuestion.PropertyChanged += OnPopupChanged;
        Resolve();
    }

    public const int PageSize = 15;

    private const string ChipAllKey = "all";
    private const string ChipWaitingKey = "waiting";
    private const string TileMonthKey = "month";
    private const string TileWaitingKey = "waiting";
    private const string TileOrdersKey = "orders";

    /// <summary>The most one month of receipts is read for the month tiles. The cost
    /// sum is left out when the read comes back shorter than the count.</summary>
    private const int MonthReadLimit = 500;

    /// <summary>Where the page's wording is read from.</summary>
    public ILocaliser Localiser { get; } = localiser;

    /// <summary>The wording, read once per language.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>"Required", read once.</summary>
    public string RequiredText => Localiser.Text(CommonStringKeys.Required);

    /// <summary>Reads the purchase date with the standard date rule.</summary>
    public IInputRule DateRule { get; } = new TalroVia.Core.Input.DateRule(formatter.Profile);

    private IDisposable draftRegistration;

    private DateOnly today = services.Today();
    private GoodsReceivedMode mode = GoodsReceivedMode.List;
    private ChipOption selectedChip;
    private ReceiptFilterChoice selectedSupplierFilter;
    private ReceiptFilterChoice selectedPlaceFilter;
    private string searchText = string.Empty;
    private string searched = string.Empty;
    private int pageIndex;
    private int totalRows;
    private int waitingCount;
    private bool canReceive;
    private bool canVoid;
    private bool showsCost;
    private bool filtersOpen;
    private bool filtersActive;
    private bool reconciling;
    private int listGeneration;
    private int tilesGeneration;
    private string listRefusal = string.Empty;
    private string documentRefusal = string.Empty;
    private GoodsReceiptDetail document;
    private VoidReasonDialogViewModel voidPrompt;
    private IReadOnlyList<SummaryTileItem> tiles = [];
    private SupplierQuickAdd supplierQuickAdd;
    private bool canCreateSupplier;

    /// <summary>The page's keys.</summary>
    public PageKeys PageKeys { get; } = pageKeys ?? Keys(localiser);

    /// <summary>The page's own keys: scan, find, new and save.</summary>
    internal static PageKeys Keys(ILocaliser localiser) => new(
        localiser, "goods-received",
        SalesCommand.ReceiveScan, SalesCommand.PageFind, SalesCommand.PageNew, SalesCommand.PageSave);

    /// <summary>Whether this is the receipts list.</summary>
    public bool IsList => mode == GoodsReceivedMode.List;

    /// <summary>Whether this is the receiving of a fresh receipt.</summary>
    public bool IsEditor => mode == GoodsReceivedMode.Editor;

    /// <summary>Whether this is a posted receipt on its own.</summary>
    public bool IsDocument => mode == GoodsReceivedMode.Document;

    /// <summary>The window this page is showing.</summary>
    public GoodsReceivedMode Mode => mode;

    /// <summary>The open receiving of one fresh receipt.</summary>
    public ReceiveGoodsEditorViewModel Editor { get; private set; }

    /// <summary>Whether the current user may receive goods.</summary>
    public bool CanReceive => canReceive;

    /// <summary>Whether the cashier may receive against an order already placed.</summary>
    public bool CanReceiveFromOrder => canReceive && services.CanOpen(NavigationDestination.PurchasesOrders);

    /// <summary>Opens the supplier's orders already waiting, to receive against one of them.</summary>
    public bool ReceiveFromOrder() => CanReceiveFromOrder
        && services.Route(PurchasesIntent.OrdersToReceive());

    /// <summary>Whether any bill is recorded at all, so the chip narrowing by it is worth having.</summary>
    public bool BillsExist => services.BillsExist;

    /// <summary>Whether a row can show what a receipt is worth.</summary>
    public bool ShowsCost => showsCost;

    /// <summary>The receipts to show, one page of them.</summary>
    public BatchCollection<GoodsReceivedRowViewModel> Rows { get; } = [];

    /// <summary>The tiles above the table.</summary>
    public IReadOnlyList<SummaryTileItem> Tiles => tiles;

    /// <summary>The quick filters.</summary>
    public ObservableCollection<ChipOption> Chips { get; } = [];

    /// <summary>Whether the quick filters show.</summary>
    public bool ShowsChips => services.BillsExist;

    /// <summary>The chip in force.</summary>
    public ChipOption SelectedChip
    {
        get => selectedChip;
        set
        {
            if (Equals(selectedChip, value) || value is null) return;
            selectedChip = value;
            // Setting the selection while the chips are rebuilt or reset must not start a list
            // load. The code that set reconciling does its own load, or none.
            if (reconciling) return;
            pageIndex = 0;
            _ = LoadListAsync();
        }
    }

    /// <summary>The suppliers to choose to show.</summary>
    public ObservableCollection<ReceiptFilterChoice> SupplierFilters { get; } = [];

    /// <summary>Only the receipts one supplier opened.</summary>
    public ReceiptFilterChoice SelectedSupplierFilter
    {
        get => selectedSupplierFilter;
        set
        {
            if (Equals(selectedSupplierFilter, value) || value is null) return;
            selectedSupplierFilter = value;
            if (reconciling) return;
            pageIndex = 0;
            _ = LoadListAsync();
        }
    }

    /// <summary>The sites to choose to show.</summary>
    public ObservableCollection<ReceiptFilterChoice> PlaceFilters { get; } = [];

    /// <summary>Only the receipts one site took.</summary>
    public ReceiptFilterChoice SelectedPlaceFilter
    {
        get => selectedPlaceFilter;
        set
        {
            if (Equals(selectedPlaceFilter, value) || value is null) return;
            selectedPlaceFilter = value;
            if (reconciling) return;
            pageIndex = 0;
            _ = LoadListAsync();
        }
    }

    /// <summary>Whether the site filter shows at all; a single-site shop has nothing to narrow to.</summary>
    public bool ShowsPlaceFilter => PlaceFilters.Count > 2;

    /// <summary>The date span narrowing the receipts.</summary>
    public DurationPickerViewModel Duration { get; } = PurchaseDateFilter.Create(localiser, formatter, services.Today,
        services.FirstDayOfWeek ?? (() => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek));

    private DateOnly? FromDate => Duration.IsAnyDate ? null : Duration.Selection.Range.From;

    private DateOnly? ToDate => Duration.IsAnyDate ? null : Duration.Selection.Range.To;

    /// <summary>What the cashier has typed to search.</summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            searchText = value ?? string.Empty;
            Notify();
        }
    }

    /// <summary>Whether the date filter is open.</summary>
    public bool FiltersOpen => filtersOpen;

    /// <summary>Where the listing stands, in pages from the start.</summary>
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // Keeps the page inside 0 to PageCount - 1. For example, with 31 rows PageCount is 3,
            // so 5 becomes 2 and -1 becomes 0. Setting the page it already shows starts no load.
            int clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (clamped == pageIndex) return;
            pageIndex = clamped;
            _ = LoadListAsync();
        }
    }

    /// <summary>How many pages the listing has, never less than one.</summary>
    public int PageCount => Math.Max(1, (totalRows + PageSize - 1) / PageSize);

    /// <summary>How many receipts the search found, so the paging reads "1 of N".</summary>
    public int TotalRows => totalRows;

    /// <summary>The glyph above the first-run empty message: the receipt, not the page's own box.</summary>
    public FluentIcons.Common.Symbol EmptyGlyph { get; } = FluentIcons.Common.Symbol.ReceiptSearch;

    /// <summary>Whether the shop has never received goods, so there is nothing to show.</summary>
    public bool IsEmptyShop => listRefusal.Length == 0 && totalRows == 0 && !filtersActive && searched.Length == 0;

    /// <summary>Whether the listing tables its rows; hidden while refused or while the empty message shows, which carries its own full width.</summary>
    public bool ShowsTable => listRefusal.Length == 0 && !IsEmptyShop;

    /// <summary>Why the receipts list could not be read, or nothing.</summary>
    public string ListRefusal => listRefusal;

    /// <summary>Whether the receipts list could not be read.</summary>
    public bool IsListRefused => listRefusal.Length > 0;

    /// <summary>The message and action for an empty listing, for a user who may not receive saying so rather than pointing at a window they may not open.</summary>
    public string EmptyText => Words["empty_text_readonly"].Length > 0 && !canReceive ? Words["empty_text_readonly"] : Words["empty_text"];

    /// <summary>What opens a fresh receipt.</summary>
    public string EmptyAction => canReceive ? Words["receive"] : string.Empty;

    /// <summary>The banner and footer words of the table, read once per language.</summary>
    public TableChromeText TableChrome { get; private set; }

    /// <summary>Which window the posted receipt stands in.</summary>
    public string DocumentNumber => document?.DocumentNumber ?? string.Empty;

    /// <summary>Whether any line of the open receipt carries an expiry, so its expiry column shows.</summary>
    public bool DocumentHasExpiry => services.ExpiryInBuild && document?.Lines.Any(line => line.ExpiresOn is not null) == true;

    /// <summary>The posted-or-voided word over it.</summary>
    public string DocumentStatus => document?.Voided is null ? Localiser.Text(GoodsReceivedStringKeys.StatusPosted) : Localiser.Text(GoodsReceivedStringKeys.StatusVoided);

    /// <summary>How the status badge is toned.</summary>
    public StatusTone DocumentStatusTone => document?.Voided is null ? StatusTone.Positive : StatusTone.Danger;

    /// <summary>The one line about what this window already is.</summary>
    public string DocumentAside
    {
        get
        {
            GoodsReceiptDetail detail = document;
            return detail is null
                ? string.Empty
                : GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.AsidePosted,
                    ("name", detail.Received.Name), ("when", formatter.DateAndTime(detail.ReceivedAtUtc)));
        }
    }

    /// <summary>How this receipt came in, shown in reading order.</summary>
    public ObservableCollection<IdentityCell> DocumentFacts { get; } = [];

    /// <summary>What was received, one page of the lines.</summary>
    public ObservableCollection<ReceiptDocumentLineViewModel> DocumentLines => DocumentPaging.Page;

    /// <summary>The one displayed page of the lines with its number box.</summary>
    public PagedRows<ReceiptDocumentLineViewModel> DocumentPaging { get; } = new();

    /// <summary>What the table of lines is a table of.</summary>
    public string DocumentLinesCaption { get; private set; } = string.Empty;

    /// <summary>The footer line naming who acted, and how, and when.</summary>
    public string FooterText { get; private set; } = string.Empty;

    /// <summary>What the footer adds about the action; empty when nothing is added.</summary>
    public string FooterNote { get; private set; } = string.Empty;

    /// <summary>Whether the window shows a posted receipt that has been voided.</summary>
    public bool DocumentIsVoided => document?.Voided is not null;

    /// <summary>Whether a bill could be entered for this receipt.</summary>
    public bool CanEnterBill => document is { Voided: null }
        && services.BillsExist
        && !document.NoBillExpected
        && document.BillNumber.Length == 0
        && services.CanOpen(NavigationDestination.PurchasesBills);

    /// <summary>Whether this receipt may be voided.</summary>
    public bool CanVoid => canVoid && document is { Voided: null };

    /// <summary>Whether this receipt keeps a link to the order it came against.</summary>
    public bool CanOpenOrder => document?.OrderUid is not null && services.CanOpen(NavigationDestination.PurchasesOrders);

    /// <summary>The order number, shown where the link is.</summary>
    public string OrderLinkText => document?.OrderNumber ?? string.Empty;

    /// <summary>Opening that order, named whole to the reader after it is read.</summary>
    public string OrderLinkName => GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.OpenOrder, ("order", OrderLinkText));

    /// <summary>Whether this receipt's bill could be opened in its own window.</summary>
    public bool CanOpenBill => document is { BillUid: not null } && services.BillsExist
        && services.CanOpen(NavigationDestination.PurchasesBills);

    /// <summary>The route out to the bulk editor for this receipt's lines.</summary>
    public DocumentBulkEditLink BulkEdit { get; } = new();

    /// <summary>The caption of the bulk editing action.</summary>
    public string EditInBulkLabel => BulkEdit.Label;

    /// <summary>Whether the bulk-edit link is offered: only where a route to the grid is attached.</summary>
    public bool CanEditInBulk => BulkEdit.IsAttached;

    /// <summary>Opens this document for editing in the bulk editor.</summary>
    /// <returns>Whether the route was handed off.</returns>
    public bool EditInBulk()
    {
        return document?.ReceiptUid is { } uid && BulkEdit.Open(uid);
    }

    /// <summary>The bill's number, shown where the link is.</summary>
    public string BillLinkText => GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.BillLink, ("bill", document?.BillNumber ?? string.Empty));

    /// <summary>Opening that bill, named whole to the reader after it is read.</summary>
    public string BillLinkName => GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.OpenBill, ("bill", document?.BillNumber ?? string.Empty));

    /// <summary>Why the last action on the posted receipt was refused, or nothing.</summary>
    public string DocumentRefusal => documentRefusal;

    /// <summary>Whether there is such a refusal to show.</summary>
    public bool HasDocumentRefusal => documentRefusal.Length > 0;

    /// <summary>Whether the reason-for-void prompt is open.</summary>
    public bool IsVoidOpen => voidPrompt is not null;

    /// <summary>The reason prompt open over the posted receipt, or none.</summary>
    public VoidReasonDialogViewModel VoidPrompt => voidPrompt;

    /// <summary>The check before leaving the fresh receipt with goods already written into it.</summary>
    public DraftLeaveQuestion LeaveQuestion => field ??= new(localiser, DropDraft);

    /// <summary>Whether that check is open.</summary>
    public bool IsLeaveOpen => LeaveQuestion.IsOpen;

    /// <summary>Whether the cost prompt is open.</summary>
    public bool IsCostOpen => Editor?.IsCostDialogOpen ?? false;

    /// <summary>The in-window device-capture panel, shared with the app shell; its Escape stands before cost prompt, reason prompt, and back step.</summary>
    public IDeviceCapturePanel DeviceCapture => services.DeviceCapture;

    /// <summary>Whether the panel is open for scanning a receipt into the editor's grid.</summary>
    public bool IsDevicesOpen => services.DeviceCapture is { IsOpen: true };

    /// <summary>Whether anything asking something of the cashier is open, so the key scan does not reach behind it.</summary>
    public bool IsAnyDialogOpen => IsVoidOpen || LeaveQuestion.IsOpen || IsCostOpen || IsDevicesOpen || IsSupplierOpen;

    /// <summary>How wide the modal chrome sits.</summary>
    public double DialogWidth => IsDevicesOpen || IsCostOpen || IsSupplierOpen ? 640d : 520d;

    /// <summary>Where the modal chrome sits; the device panel slides in from the inline end edge rather than being centred.</summary>
    public ModalDialogPlacement DialogPlacement => IsDevicesOpen || IsSupplierOpen ? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;

    /// <summary>The dialog currently shown in the modal's accessible name, or empty when none is open.</summary>
    public string DialogAccessibleName => IsSupplierOpen ? SupplierPanel.Title
        : IsDevicesOpen ? services.DeviceCapture.Title
        : IsCostOpen ? Editor.CostTitle
        : IsVoidOpen ? VoidQuestion
        : LeaveQuestion.Dialog?.Title ?? string.Empty;

    /// <summary>What the reason prompt asks.</summary>
    public string VoidQuestion => GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.VoidQuestion, ("number", DocumentNumber));

    /// <summary>What voiding it means: the record stays, marked voided.</summary>
    public string VoidConsequence
    {
        get
        {
            GoodsReceiptDetail detail = document;
            // The device sentence is added only when the receipt carries devices, with the count
            // put into the plural form.
            return detail is not { DeviceCount: > 0 }
                ? Localiser.Text(GoodsReceivedStringKeys.VoidConsequence)
                : Localiser.Text(GoodsReceivedStringKeys.VoidConsequence) + " " + Localiser.Plural(
                    GoodsReceivedStringKeys.VoidConsequenceDevices, detail.DeviceCount,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = formatter.Count(detail.DeviceCount) });
        }
    }

    /// <summary>The word that keeps the receipt as it is.</summary>
    public string VoidKeep => Localiser.Text(GoodsReceivedStringKeys.VoidKeep);

    /// <summary>The reasons a receipt is sometimes voided, recorded with it.</summary>
    public IReadOnlyList<ReasonChoice> VoidReasons =>
    [
        new("mistake", Localiser.Text(GoodsReceivedStringKeys.VoidReasonMistake), ""),
        new("wrong", Localiser.Text(GoodsReceivedStringKeys.VoidReasonWrong), ""),
        new("missing", Localiser.Text(GoodsReceivedStringKeys.VoidReasonMissing), ""),
    ];

    /// <summary>Backing off one step.</summary>
    public string CostBack => Localiser.Text(GoodsReceivedStringKeys.CostBack);

    /// <summary>Keeping purchase prices as they are.</summary>
    public string CostKeep => Localiser.Text(GoodsReceivedStringKeys.CostKeep);

    /// <summary>Reads the window for this visit.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Permissions are read before the list, because RowOf uses showsCost while the rows are
        // built.
        UserActor actor = services.Actors.BeginActionAs();
        canReceive = actor.Permissions.Has(Permissions.PurchaseReceive);
        canVoid = actor.Permissions.Has(Permissions.PurchaseBillVoid);
        showsCost = actor.Permissions.Has(Permissions.ProductViewCost);
        await ReadFiltersAsync(false, cancellationToken);
        await LoadListAsync(cancellationToken);
        await LoadTilesAsync(cancellationToken);
        await RefreshSupplierActionAsync(cancellationToken);
        // The intent is applied only on the first load; RefreshAsync never reopens it. A new
        // receipt is begun only when the user may receive.
        if (intent?.Kind == PurchasesIntentKind.NewReceipt && canReceive) await BeginNewAsync(intent.SupplierUid, intent.OrderUid, cancellationToken);
        else if (intent?.Kind == PurchasesIntentKind.ShowReceipt && intent.DocumentUid is { } uid) await OpenDocumentAsync(uid, cancellationToken);
    }

    /// <summary>Re-reads the permissions, the filters, the receipts and the tiles, keeping the filters already chosen.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // today is renewed so the month tiles move with the date across midnight.
        today = services.Today();
        UserActor actor = services.Actors.BeginActionAs();
        canReceive = actor.Permissions.Has(Permissions.PurchaseReceive);
        canVoid = actor.Permissions.Has(Permissions.PurchaseBillVoid);
        showsCost = actor.Permissions.Has(Permissions.ProductViewCost);
        // true keeps the supplier and site already chosen when they are still offered.
        await ReadFiltersAsync(true, cancellationToken);
        await LoadListAsync(cancellationToken);
        await LoadTilesAsync(cancellationToken);
        await RefreshSupplierActionAsync(cancellationToken);
    }

    NavigationDestination IDraftSource.Destination => NavigationDestination.PurchasesReceipts;

    /// <summary>
    /// &amp;&amp; binds tighter than ||. A dirty supplier panel therefore counts as a draft in any
    /// mode, while editor lines count only in the editor.
    /// </summary>
    bool IDraftSource.IsDirty => mode == GoodsReceivedMode.Editor && (Editor?.HasLines ?? false) || (SupplierPanel?.IsDirty ?? false);

    /// <summary>
    /// The supplier panel asks first. The leave question follows only if the editor still holds
    /// lines, so the cashier is never asked twice about the same leave.
    /// </summary>
    void IDraftSource.AskToLeave(Action proceed)
    {
        if (SupplierPanel?.IsDirty == true)
        {
            SupplierPanel.AskToLeave(() =>
            {
                if (mode == GoodsReceivedMode.Editor && (Editor?.HasLines ?? false)) LeaveQuestion.Ask(proceed);
                else proceed();
            });
            return;
        }

        // Reached when only the editor's lines make the page dirty.
        LeaveQuestion.Ask(proceed);
    }

    void IPageLifecycle.OnShown(bool firstTime)
    {
        // The ??= registers only once per showing. OnHidden disposes the registration and clears
        // it, so the next showing registers again.
        draftRegistration ??= draftLeave?.Register(this);
        // The first showing is read by LoadAsync, so only later showings refresh.
        if (firstTime) return;
        _ = KeptPageRefresh.RunAsync(() => RefreshAsync());
    }

    void IPageLifecycle.OnHidden()
    {
        draftRegistration?.Dispose();
        draftRegistration = null;
        // The device capture panel is shared with the shell, so leaving the page releases it.
        services.DeviceCapture?.Release();
    }

    /// <summary>Re-reads the receipts with the search, the date span, the suppliers and the quick filter applied.</summary>
    public async Task LoadListAsync(CancellationToken cancellationToken = default)
    {
        // The waiting-for-bill filter applies only while bills exist, even if the chip was left on
        // "waiting".
        bool waiting = selectedChip?.Key == ChipWaitingKey && services.BillsExist;
        // The trimmed search is kept, so IsEmptyShop can tell a search that found nothing from a
        // shop that has no receipts.
        searched = searchText.Trim();
        filtersActive = waiting
            || selectedSupplierFilter?.Uid is not null
            || selectedPlaceFilter?.Uid is not null
            || !Duration.IsAnyDate;
        // The number is taken before any await, so each call holds its own generation and a later
        // call always carries a higher one.
        int generation = ++listGeneration;
        UserActor listActor = services.Actors.BeginActionAs();
        var query = new GoodsReceiptQuery
        {
            SupplierUid = selectedSupplierFilter?.Uid,
            LocationUid = selectedPlaceFilter?.Uid,
            From = FromDate,
            To = ToDate,
            WaitingForBillOnly = waiting,
            Search = searched,
            Offset = pageIndex * PageSize,
            Limit = PageSize,
        };
        // The read runs off the UI thread. The await has no ConfigureAwait(false), so the code
        // after it returns to the captured context before touching Rows.
        GuardedOutcome<GoodsReceiptListPage> outcome = await Task.Run(
            () => services.Purchasing.Receipts.InvokeAsync(listActor, query, cancellationToken),
            cancellationToken);
        // Another list load started while this one was reading. Its result is dropped here so an
        // older, slower read can never overwrite the rows, count or refusal of a newer one.
        if (generation != listGeneration) return;

        // An allowed verdict with no result is treated as a refusal too, and it falls to the
        // generic guard wording.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } page)
        {
            Rows.Clear();
            listRefusal = outcome.Verdict switch
            {
                GuardVerdict.PermissionDenied => Localiser.Text(GoodsReceivedStringKeys.ListDenied),
                GuardVerdict.LicenceLocked => Localiser.Text(AccessStringKeys.LockedBackOffice),
                _ => GoodsReceivedText.Guard(Localiser, outcome.Verdict),
            };
            // With the refusal set and no rows, ShowsTable and IsEmptyShop both turn false.
            totalRows = 0;
            Refresh();
            return;
        }

        listRefusal = string.Empty;
        totalRows = page.TotalCount;
        waitingCount = page.WaitingForBill;
        // ReconcileChips runs after waitingCount is updated, so the waiting chip shows the new
        // count.
        KeptPageRefresh.Replace(Rows, page.Items.Select(RowOf).ToList());
        ReconcileChips();
        Refresh();
    }

    /// <summary>Re-reads the tiles: this month's receipts, what waits a bill, and the orders still owed.</summary>
    public async Task LoadTilesAsync(CancellationToken cancellationToken = default)
    {
        // The first day of the current month; the month read runs from here to today.
        DateOnly first = new(today.Year, today.Month, 1);
        UserActor actor = services.Actors.BeginActionAs();
        var built = new List<SummaryTileItem>();

        // Tiles keep their own generation, apart from the list's, so a list load never cancels a
        // tile read.
        int generation = ++tilesGeneration;
        (GuardedOutcome<GoodsReceiptListPage> monthRead, GuardedOutcome<PurchaseOrderListPage> orders) =
            await Task.Run(async () =>
            {
                GuardedOutcome<GoodsReceiptListPage> monthRead = await services.Purchasing.Receipts.InvokeAsync(
                    actor, new GoodsReceiptQuery { From = first, To = today, Limit = MonthReadLimit }, cancellationToken)
                    .ConfigureAwait(false);
                GuardedOutcome<PurchaseOrderListPage> orders = await services.Purchasing.Orders.InvokeAsync(
                    actor, new PurchaseOrderQuery { Today = today, Limit = 1 }, cancellationToken)
                    .ConfigureAwait(false);
                return (monthRead, orders);
            }, cancellationToken);
        // A newer tile read has begun since this one started. The built tiles are thrown away
        // rather than replacing fresher ones.
        if (generation != tilesGeneration) return;

        if (monthRead.Verdict == GuardVerdict.Executed && monthRead.Result is { } month)
        {
            string month_Aside = GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.TileMonthSince,
                ("date", formatter.BusinessDate(first)));
            // The worth is summed only when the read holds every receipt of the month. For
            // example, 500 rows read of 620 counted would understate it, so the plain "since"
            // wording stays instead.
            if (showsCost && month.Items.Count == month.TotalCount)
            {
                // Voided receipts are left out of both the worth and the count below. The count
                // can therefore be lower than TotalCount.
                Money worth = month.Items.Where(row => !row.IsVoided).Aggregate(Money.Zero(services.Currency), (sum, row) => sum + row.Total);
                month_Aside = GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.TileMonthWorth,
                    ("amount", formatter.Amount(worth)));
            }
            built.Add(new SummaryTileItem(
                TileMonthKey,
                Localiser.Text(GoodsReceivedStringKeys.TileMonth),
                formatter.Count(month.Items.Count(row => !row.IsVoided)),
                month_Aside,
                StatTone.Neutral));

            if (services.BillsExist)
            {
                // The waiting count is taken from the month read here. A list load also sets it
                // from its own page, so the chip shows whichever figure was read last.
                waitingCount = month.WaitingForBill;
                built.Add(new SummaryTileItem(
                    TileWaitingKey,
                    Localiser.Text(GoodsReceivedStringKeys.TileWaiting),
                    formatter.Count(month.WaitingForBill),
                    showsCost && month.WaitingForBill > 0
                        ? GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.TileWaitingWorth, ("amount", formatter.Amount(month.WaitingForBillValue)))
                        : Localiser.Text(GoodsReceivedStringKeys.TileWaitingNone),
                    month.WaitingForBill > 0 ? StatTone.Warning : StatTone.Neutral,
                    IsInteractive: false));
            }
        }

        if (orders.Verdict == GuardVerdict.Executed && orders.Result is { } ousPage)
        {
            PurchaseOrderTiles ous = ousPage.Tiles;
            built.Add(new SummaryTileItem(
                TileOrdersKey,
                Localiser.Text(GoodsReceivedStringKeys.TileOrders),
                formatter.Count(ous.Waiting),
                ous.Late > 0
                    ? GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.TileOrdersLate, ("count", formatter.Count(ous.Late)))
                    : Localiser.Text(GoodsReceivedStringKeys.TileOrdersNoneLate),
                ous.Late > 0 ? StatTone.Danger : StatTone.Neutral,
                IsInteractive: services.CanOpen(NavigationDestination.PurchasesOrders)));
        }

        tiles = built;
        ReconcileChips();
        Refresh();
    }

    /// <summary>Lets a tile be clicked through: giving waiting a filter, or going to the orders waiting to be received.</summary>
    public Task InvokeTileAsync(string key)
    {
        // The waiting tile and the waiting chip share the key "waiting", so a tile click finds its
        // chip. It does nothing when bills do not exist, because then there is no chip.
        if (key == ChipWaitingKey && Chips.FirstOrDefault(chip => chip.Key == ChipWaitingKey) is { } waiting)
        {
            SelectedChip = waiting;
            // SelectedChip's setter raises no change itself, so the view is told here.
            Notify(nameof(SelectedChip));
        }
        else if (key == TileOrdersKey)
        {
            services.Route(PurchasesIntent.Page(NavigationDestination.PurchasesOrders));
        }
        return Task.CompletedTask;
    }

    /// <summary>Runs the search the cashier has typed.</summary>
    public Task CommitSearchAsync()
    {
        pageIndex = 0;
        return LoadListAsync();
    }

    /// <summary>Shows or hides the date filter.</summary>
    public void ToggleFilters()
    {
        filtersOpen = !filtersOpen;
        Refresh();
    }

    /// <summary>Empties the search, the dates, the suppliers and the quick filter, and reads the receipts again unnarrowed.</summary>
    public Task ClearFiltersAsync()
    {
        // The reconciling flag stops each reset below from starting its own load through the
        // setters. A single load runs after the flag is cleared.
        reconciling = true;
        searchText = string.Empty;
        selectedChip = Chips.FirstOrDefault();
        selectedSupplierFilter = SupplierFilters.FirstOrDefault();
        selectedPlaceFilter = PlaceFilters.FirstOrDefault();
        Duration.Reset();
        reconciling = false;
        pageIndex = 0;
        return LoadListAsync();
    }

    /// <summary>Opens a fresh receipt under a supplier, against an order, or with only what the cashier picks.</summary>
    public async Task<ReceiveGoodsEditorViewModel> BeginNewAsync(Guid? supplierUid = null, Guid? orderUid = null, CancellationToken cancellationToken = default)
    {
        // The editor takes the quick-add as it is now; it can be null until a panel is attached.
        var editor = new ReceiveGoodsEditorViewModel(Localiser, formatter, services, notifier, OnSavedAsync, supplierQuickAdd);
        editor.DialogChanged += OnEditorDialogChanged;
        editor.AddSupplierRequested += (_, typed) => _ = BeginAddSupplier(typed);
        Editor = editor;
        documentRefusal = string.Empty;
        // The mode is switched and shown before PrepareAsync, so the editor appears while its
        // supplier or order is read.
        mode = GoodsReceivedMode.Editor;
        Refresh();
        await editor.PrepareAsync(supplierUid, orderUid, cancellationToken);
        Refresh();
        return editor;
    }

    /// <summary>Opens one posted receipt on its own; false when nothing here can show it, with the word already in <see cref="ListRefusal"/>.</summary>
    public async Task<bool> OpenDocumentAsync(Guid uid, CancellationToken cancellationToken = default)
    {
        GuardedOutcome<GoodsReceiptDetail> outcome = await services.Purchasing.Receipt.InvokeAsync(
            services.Actors.BeginActionAs(), new GoodsReceiptReference(uid), cancellationToken);
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } detail)
        {
            // Allowed with no result means the receipt was not found. Either way the message goes
            // to the list refusal, since the page falls back to the list.
            listRefusal = outcome.Verdict == GuardVerdict.Executed ? Localiser.Text(GoodsReceivedStringKeys.NotFound) : GoodsReceivedText.Guard(Localiser, outcome.Verdict);
            mode = GoodsReceivedMode.List;
            Refresh();
            return false;
        }

        document = detail;
        documentRefusal = string.Empty;
        mode = GoodsReceivedMode.Document;
        // Opening a posted receipt drops any fresh receipt being received.
        Editor = null;
        DocumentPaging.Replace(detail.Lines.Select(LineOf).ToList(), false);
        Refresh();
        return true;
    }

    /// <summary>Closes the posted receipt, reads the window again, and goes back to the tiles over the table.</summary>
    public async Task BackToListAsync()
    {
        // Clears the editor, the document and the void prompt before the list is read again.
        DropDraft();
        await LoadListAsync();
        await LoadTilesAsync();
    }

    /// <summary>Backs out of the fresh receipt: empty, it just closes; with goods already written into it, it asks first.</summary>
    public Task LeaveEditorAsync()
    {
        // An empty editor closes at once. With lines, the list is read only once the cashier
        // confirms leaving.
        if (Editor is { HasLines: true })
        {
            LeaveQuestion.Ask(() => _ = ReadListAfterLeaveAsync());
            return Task.CompletedTask;
        }

        return BackToListAsync();
    }

    private async Task ReadListAfterLeaveAsync()
    {
        await LoadListAsync();
        await LoadTilesAsync();
    }

    private void DropDraft()
    {
        mode = GoodsReceivedMode.List;
        Editor = null;
        document = null;
        voidPrompt = null;
        DocumentPaging.Clear();
        Refresh();
    }

    /// <summary>Closes whatever the cashier opened, outermost first.</summary>
    public bool Escape()
    {
        // Escape closes the outermost layer first: device panel, supplier panel, cost prompt,
        // leave question, void prompt, and then the window itself. The device panel counts only
        // when Dismiss accepts the close.
        if (services.DeviceCapture is { IsOpen: true } devices && devices.Dismiss())
        {
            return true;
        }

        if (IsSupplierOpen)
        {
            SupplierPanel.RequestClose();
            return true;
        }

        if (IsCostOpen)
        {
            Editor.CancelCost();
            Refresh();
            return true;
        }

        if (LeaveQuestion.IsOpen)
        {
            LeaveQuestion.Dismiss();
            return true;
        }

        if (IsVoidOpen)
        {
            CancelVoid();
            return true;
        }

        if (IsEditor)
        {
            _ = LeaveEditorAsync();
            return true;
        }

        if (IsDocument)
        {
            _ = BackToListAsync();
            return true;
        }

        // False lets the key go on to whoever handles Escape next.
        return false;
    }

    /// <summary>Asks what the void is for.</summary>
    public void BeginVoid()
    {
        // Does nothing unless the user may void and the receipt is not already voided.
        if (!CanVoid) return;
        // An earlier refusal is cleared, so it does not stand beside the new prompt.
        documentRefusal = string.Empty;
        voidPrompt = new VoidReasonDialogViewModel(
            VoidQuestion, VoidConsequence,
            Words["void"], VoidKeep,
            Localiser.Text(PurchasesStringKeys.VoidReasonLabel),
            Localiser.Text(PurchasesStringKeys.VoidNeedsReason),
            Localiser.Text(SetupPartsStringKeys.ConsequenceFailed),
            VoidReasons,
            reason => VoidAsync(reason.Title),
            CancelVoid);
        Refresh();
    }

    /// <summary>Closes the prompt with the receipt as it is.</summary>
    public void CancelVoid()
    {
        voidPrompt = null;
        Refresh();
    }

    /// <summary>Voids the posted receipt, keeping its record marked voided. Everything the void removes back is worked out and checked in one procedure, and says what it removed; a device already sold back withholds the whole void with the number of the bill it sits on.</summary>
    public async Task VoidAsync(string reason, CancellationToken cancellationToken = default)
    {
        // The receipt is taken before the await, so the void and its notice stay with this receipt
        // even if the window changes while the call runs.
        GoodsReceiptDetail voiding = document;
        if (voiding is null) return;
        GuardedOutcome<GoodsReceiptVoidOutcome> outcome = await services.Purchasing.VoidReceipt.InvokeAsync(
            services.Actors.BeginActionAs(), new VoidGoodsReceipt(voiding.ReceiptUid, reason), cancellationToken);
        // The prompt closes whatever the outcome. A refusal then shows in the document refusal,
        // not in the prompt.
        voidPrompt = null;
        Refresh();
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            SetDocumentRefusal(GoodsReceivedText.Guard(Localiser, outcome.Verdict));
            return;
        }

        // The call was allowed, but the void itself was withheld. The blocking bill number goes
        // into the sentence.
        if (!outcome.Result.Applied)
        {
            SetDocumentRefusal(GoodsReceivedText.Void(Localiser, outcome.Result.Verdict, outcome.Result.BlockingBillNumber));
            return;
        }

        // The notice is worded before the receipt is read again.
        string voided = GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.VoidedNotice, ("number", voiding.DocumentNumber));
        // Reading the receipt again shows its voided state, footer and reason.
        await OpenDocumentAsync(voiding.ReceiptUid, cancellationToken);
        notifier.Info(voided);
    }

    /// <summary>Hands off to the bills window to enter this receipt's bill; false when there is nothing to turn to.</summary>
    public bool EnterBill()
    {
        if (CanEnterBill && document is { } detail)
            return services.Route(PurchasesIntent.EnterBill(detail.ReceiptUid));
        return false;
    }

    /// <summary>Hands off back to the order this receipt came against; false when the order is no longer open here, so the word already stands.</summary>
    public bool OpenOrder()
    {
        if (document?.OrderUid is { } orderUid && CanOpenOrder)
            return services.Route(PurchasesIntent.Order(orderUid));
        return false;
    }

    /// <summary>Hands off to the bills window with this receipt's bill already opened.</summary>
    public bool OpenBill()
    {
        if (document?.BillUid is { } billUid && CanOpenBill)
            return services.Route(PurchasesIntent.Bill(billUid));
        return false;
    }

    /// <summary>Hands off to the bills window with this row's receipt bill already opened.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="row"/> is null.</exception>
    public bool OpenBill(GoodsReceivedRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.BillLinkUid is { } uid && services.BillsExist && services.CanOpen(NavigationDestination.PurchasesBills))
            return services.Route(PurchasesIntent.Bill(uid));
        return false;
    }

    /// <inheritdoc/>
    protected override void Resolve()
    {
        // Words are read first, because the chips, filters and document facts below use the
        // localiser wording in the new language.
        Words = GoodsReceivedText.Words(Localiser, PageKeys);
        TableChrome = TableChromeText.From(Localiser, formatter);
        ReconcileChips();
        ReconcileFilters();
        ResolveDocument();
        // The editor rewords itself after the page has done so.
        Editor?.Refresh();
    }

    private async Task ReadFiltersAsync(bool keepChoices, CancellationToken cancellationToken)
    {
        (IReadOnlyList<ReceiptSupplierChoice> suppliers, IReadOnlyList<ReceiptPlaceChoice> places) = await Task.Run(() =>
        {
            services.Sources.RefreshUnitNames();
            return (services.Sources.Suppliers(), services.Sources.Places());
        }, cancellationToken);
        reconciling = true;
        SupplierFilters.Clear();
        SupplierFilters.Add(new ReceiptFilterChoice(null, Localiser.Text(GoodsReceivedStringKeys.FilterAllSuppliers)));
        foreach (ReceiptSupplierChoice supplier in suppliers) SupplierFilters.Add(new ReceiptFilterChoice(supplier.Uid, supplier.Name));

        PlaceFilters.Clear();
        PlaceFilters.Add(new ReceiptFilterChoice(null, Localiser.Text(GoodsReceivedStringKeys.FilterAllPlaces)));
        foreach (ReceiptPlaceChoice place in places) PlaceFilters.Add(new ReceiptFilterChoice(place.Uid, place.Name));

        // The choice is matched by Uid, because the lists were rebuilt with new entries. A
        // supplier that is no longer offered gives null and falls back to "all" below.
        selectedSupplierFilter = keepChoices
            ? SupplierFilters.FirstOrDefault(choice => choice.Uid == selectedSupplierFilter?.Uid)
            : null;
        selectedSupplierFilter ??= SupplierFilters[0];
        selectedPlaceFilter = keepChoices
            ? PlaceFilters.FirstOrDefault(choice => choice.Uid == selectedPlaceFilter?.Uid)
            : null;
        selectedPlaceFilter ??= PlaceFilters[0];
        reconciling = false;
    }

    private void ReconcileFilters()
    {
        // Nothing has been read yet, so there are no entries to rename.
        if (SupplierFilters.Count == 0) return;
        reconciling = true;
        Guid? supplier = selectedSupplierFilter?.Uid;
        Guid? place = selectedPlaceFilter?.Uid;
        // Only the "all" entries carry translated wording. They are replaced, and the selection is
        // found again by Uid, since entry 0 has Uid null.
        SupplierFilters[0] = new ReceiptFilterChoice(null, Localiser.Text(GoodsReceivedStringKeys.FilterAllSuppliers));
        PlaceFilters[0] = new ReceiptFilterChoice(null, Localiser.Text(GoodsReceivedStringKeys.FilterAllPlaces));
        selectedSupplierFilter = SupplierFilters.First(choice => choice.Uid == supplier);
        selectedPlaceFilter = PlaceFilters.First(choice => choice.Uid == place);
        reconciling = false;
    }

    /// <summary>Rebuilds the quick filters, so their captions follow the language and keep whichever one was chosen.</summary>
    private void ReconcileChips()
    {
        reconciling = true;
        try
        {
            // Keys the rebuilt chip to the one chosen before, or to "all" when nothing was chosen.
            string chosen = selectedChip?.Key ?? ChipAllKey;
            Chips.Clear();
            // A shop with no bills gets no chips at all, and no chip selected.
            if (!services.BillsExist)
            {
                selectedChip = null;
                return;
            }

            Chips.Add(new ChipOption(ChipAllKey, Localiser.Text(GoodsReceivedStringKeys.ChipAll), string.Empty, StatTone.Neutral));
            Chips.Add(new ChipOption(ChipWaitingKey, Localiser.Text(GoodsReceivedStringKeys.ChipWaiting), formatter.Count(waitingCount),
                waitingCount > 0 ? StatTone.Warning : StatTone.Neutral));
            // The chosen key is always "all" or "waiting", both of which were just added, so First
            // finds one.
            selectedChip = Chips.First(chip => chip.Key == chosen);
        }
        finally
        {
            reconciling = false;
        }
    }

    private GoodsReceivedRowViewModel RowOf(GoodsReceiptRow row)
    {
        string order = row.OrderNumber.Length > 0
            ? GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.RowFromOrder, ("order", row.OrderNumber))
            : Localiser.Text(GoodsReceivedStringKeys.RowNoOrder);
        // When there is no first product name, the cell gives the line count in its place.
        string name = row.FirstProductName.Length > 0
            ? row.FirstProductName
            : GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.RowLines, ("count", formatter.Count(row.LineCount)));
        // Counts the lines beyond the first one named. For example, 4 lines give "3 more". A
        // single line, or no first name, gives nothing.
        string more = row.FirstProductName.Length > 0 && row.LineCount > 1
            ? GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.RowMore, ("count", formatter.Count(row.LineCount - 1)))
            : string.Empty;
        string worth = showsCost ? formatter.AmountPlain(row.Total) : string.Empty;
        return new GoodsReceivedRowViewModel(
            row.ReceiptUid,
            row.DocumentNumber,
            formatter.DateAndTime(row.ReceivedAtUtc),
            row.SupplierName,
            order,
            name,
            more,
            worth,
            row.BillNumber,
            row.WaitingForBill,
            Localiser.Text(GoodsReceivedStringKeys.BillWaiting),
            row.IsVoided,
            Localiser.Text(GoodsReceivedStringKeys.StatusVoided),
            Localiser.Text(GoodsReceivedStringKeys.BillNotExpected),
            BillLinkUid: services.BillsExist && services.CanOpen(NavigationDestination.PurchasesBills) ? row.BillUid : null,
            GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.OpenBill, ("bill", row.BillNumber)));
    }

    private ReceiptDocumentLineViewModel LineOf(GoodsReceiptLineView line)
    {
        string lot = line.BatchNo.Length > 0 ? $"{Localiser.Text(GoodsReceivedStringKeys.LotLabel)} {line.BatchNo}" : string.Empty;
        string expires = line.ExpiresOn is { } day ? formatter.BusinessDate(day) : string.Empty;
        string quantity = PackEntry.Written(Localiser, formatter, line.Pack, line.Quantity, new TalroVia.Presentation.Catalog.PackUnitNameSource(services.Sources.UnitNames));
        string price = showsCost
            ? PackEntry.CostEachWritten(Localiser, formatter, line.Pack, line.LineTotal, new TalroVia.Presentation.Catalog.PackUnitNameSource(services.Sources.UnitNames), line.Quantity) ?? formatter.AmountPlain(line.UnitCost)
            : string.Empty;
        return new ReceiptDocumentLineViewModel(
            line.ProductName,
            lot,
            expires,
            quantity,
            price,
            showsCost ? formatter.AmountPlain(line.LineTotal) : string.Empty);
    }

    private void ResolveDocument()
    {
        GoodsReceiptDetail detail = document;
        if (detail is null) return;

        DocumentFacts.Clear();
        DocumentFacts.Add(new IdentityCell(Localiser.Text(GoodsReceivedStringKeys.FactSupplier), detail.SupplierName));
        // Whether the order link shows is CanOpenOrder, not just whether one was made; when it cannot, the number still shows as plain text rather than a button that could not be used.
        if (detail.OrderUid is null) DocumentFacts.Add(new IdentityCell(Localiser.Text(GoodsReceivedStringKeys.FactOrder), Localiser.Text(GoodsReceivedStringKeys.FactOrderNone)));
        else if (!CanOpenOrder) DocumentFacts.Add(new IdentityCell(Localiser.Text(GoodsReceivedStringKeys.FactOrder), detail.OrderNumber, true));
        if (detail.DeliveryReference.Length > 0) DocumentFacts.Add(new IdentityCell(Localiser.Text(GoodsReceivedStringKeys.FactNote), detail.DeliveryReference, true));
        DocumentFacts.Add(new IdentityCell(Localiser.Text(GoodsReceivedStringKeys.FactReceivedBy), detail.Received.Name));
        DocumentFacts.Add(new IdentityCell(Localiser.Text(GoodsReceivedStringKeys.FactPosted), formatter.DateAndTime(detail.ReceivedAtUtc), true));
        // The site fact uses the same rule as the site filter. It shows only when there are at
        // least two real sites besides the "all" entry.
        if (PlaceFilters.Count > 2 && PlaceFilters.FirstOrDefault(place => place.Uid == detail.LocationUid) is { } place)
        {
            DocumentFacts.Add(new IdentityCell(Localiser.Text(GoodsReceivedStringKeys.FactPlace), place.Name));
        }

        // A shop that receives goods but never enters a bill has nothing waiting to show; giving every row "waiting" would nag the cashier about a thing the shop never does.
        // CanOpenBill is whether the link shows, not just whether a bill was recorded: when the bill cannot be opened from here, the fact still stands but names the bill as plain text, never as a button.
        if (services.BillsExist && !CanOpenBill)
        {
            string bill = detail.BillNumber.Length > 0
                ? detail.BillNumber
                : detail.NoBillExpected
                    ? Localiser.Text(GoodsReceivedStringKeys.BillNotExpected)
                    : Localiser.Text(GoodsReceivedStringKeys.BillWaiting);
            DocumentFacts.Add(new IdentityCell(Localiser.Text(GoodsReceivedStringKeys.FactBill), bill, detail.BillNumber.Length > 0));
        }

        if (showsCost) DocumentFacts.Add(new IdentityCell(Localiser.Text(GoodsReceivedStringKeys.FactWorth), formatter.Amount(detail.Total)));

        // The total is worked out once and used by both the caption and the footer note.
        string total = SingleUnitTotal(detail);
        DocumentLinesCaption = total.Length > 0
            ? GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.DocLinesCaption,
                ("lines", formatter.Count(detail.Lines.Count)), ("quantity", total))
            : GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.DocLinesCaptionMixed,
                ("lines", formatter.Count(detail.Lines.Count)));

        DocumentAct voided = detail.Voided;
        // A voided receipt's footer names who voided it and why, and the posted footer is skipped.
        if (voided is not null)
        {
            FooterText = PostedFooter.Compose(Localiser, PostedFooterKind.Voided, voided.Name,
                formatter.DateAndTime(voided.AtUtc), detail.VoidReason);
            FooterNote = Localiser.Text(GoodsReceivedStringKeys.FooterNoteVoided);
            return;
        }

        FooterText = PostedFooter.Compose(Localiser, PostedFooterKind.Posted, detail.Received.Name,
            formatter.DateAndTime(detail.ReceivedAtUtc), null);
        FooterNote = total.Length > 0
            ? GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.FooterNote, ("quantity", total))
            : Localiser.Text(GoodsReceivedStringKeys.FooterNoteMixed);
    }

    /// <summary>How much the lines receive in all, when they are all the same unit; empty when they are not.</summary>
    private string SingleUnitTotal(GoodsReceiptDetail detail)
    {
        // No lines, or lines in more than one unit, give empty. For example, 3 kg and 2 kg give 5
        // kg, while kg with each gives empty and the "mixed" wording.
        if (detail.Lines.Count == 0) return string.Empty;
        Unit unit = detail.Lines[0].Quantity.Unit;
        if (detail.Lines.Any(line => !line.Quantity.Unit.Equals(unit))) return string.Empty;
        Quantity total = Quantity.Zero(unit);
        foreach (GoodsReceiptLineView line in detail.Lines) total += line.Quantity;
        total = PackEntry.InOwnUnit(total, detail.Lines.Select(static line => line.Pack.IsPack ? null : line.Pack.OwnUnit));
        return TalroVia.Presentation.Catalog.QuantityInSentence.Say(Localiser, formatter, total, new TalroVia.Presentation.Catalog.PackUnitNameSource(services.Sources.UnitNames));
    }

    private void SetDocumentRefusal(string sentence)
    {
        documentRefusal = sentence;
        Refresh();
    }

    private void OnEditorDialogChanged(object sender, EventArgs e) => Refresh();

    private async Task OnSavedAsync(SavedReceipt receipt)
    {
        // Added is empty when the quantities cannot be put in one sentence, so the wording without
        // a quantity is used.
        string saved = receipt.Added.Length > 0
            ? GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.SavedNotice, ("number", receipt.Number), ("quantity", receipt.Added))
            : GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.SavedNoticeMixed, ("number", receipt.Number));
        // The saved receipt is opened first, so the notice appears over it. The hand-off to the
        // bill comes after that.
        await OpenDocumentAsync(receipt.ReceiptUid);
        notifier.Info(receipt.CostNotice.Length > 0 ? saved + " " + receipt.CostNotice : saved);
        if (receipt.EnterBill) services.Route(PurchasesIntent.EnterBill(receipt.ReceiptUid));
        // The tile read is not awaited; its generation check drops it if another tile read starts
        // meanwhile.
        _ = LoadTilesAsync();
    }

    /// <summary>The supplier quick-add panel shared with this window's receipt editor; null until <see cref="AttachSupplierPanel"/> gives it one, the way every other panel this page opens is owned by the app shell.</summary>
    public SupplierEditorViewModel SupplierPanel { get; private set; }

    /// <summary>Whether the quick-add panel is open.</summary>
    public bool IsSupplierOpen => SupplierPanel?.IsOpen ?? false;

    private void AttachSupplierPanel(SupplierEditorViewModel panel)
    {
        SupplierPanel = panel;
        supplierQuickAdd = new SupplierQuickAdd(panel, () => canCreateSupplier, Localiser);
        // The quick-add is built even with no panel, so later calls on it have an object to use.
        // Panel events are hooked only when a panel exists.
        if (panel is null) return;
        panel.Created += (_, created) => _ = ChooseSupplierOnEditorAsync(created.SupplierUid);
        panel.ExistingChosen += (_, uid) => _ = ChooseSupplierOnEditorAsync(uid);
        panel.Closed += (_, _) => Refresh();
    }

    /// <summary>Opens the quick-add panel, pre-filled with what was typed in the supplier box; false when there is nothing to act on.</summary>
    public bool BeginAddSupplier(string typed = null)
    {
        // The supplier panel opens only inside the editor and when no other dialog is open;
        // otherwise Begin is not tried.
        if (Editor is null || mode != GoodsReceivedMode.Editor || IsAnyDialogOpen || !supplierQuickAdd.Begin(typed)) return false;
        Refresh();
        return true;
    }

    private async Task RefreshSupplierActionAsync(CancellationToken cancellationToken)
    {
        canCreateSupplier = services.Actors.BeginActionAs().Permissions.Has(Permissions.SupplierCreate);
        // ConfigureAwait(true) brings the code back to the UI context before the editor is
        // touched.
        await supplierQuickAdd.RefreshAsync(cancellationToken).ConfigureAwait(true);
        // Tried after the quick-add has been re-read, so the Add entry in the supplier box never flashes into being only to be removed a moment later.
        Editor?.RefreshSupplierAction();
    }

    private async Task ChooseSupplierOnEditorAsync(Guid supplierUid)
    {
        if (Editor is not null) await Editor.ChooseSupplierAsync(supplierUid);
        Refresh();
    }

    private void OnSupplierChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) => Notify(string.Empty);

    /// <summary>
    /// A new date span starts again from the first page.
    /// </summary>
    private void OnDurationChanged(object sender, DurationSelection e)
    {
        pageIndex = 0;
        LoadListAsync();
    }

    private void OnPopupChanged(object sender, System.ComponentModel.PropertyChangedEventArgs change)
    {
        // An empty property name means every property changed, so it is passed on like an IsOpen
        // change.
        if (string.IsNullOrEmpty(change.PropertyName) || change.PropertyName == "IsOpen") Notify(string.Empty);
    }
}

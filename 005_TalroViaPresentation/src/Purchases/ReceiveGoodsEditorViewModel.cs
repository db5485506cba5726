using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Search;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Purchases;

/// <summary>
/// The one editor for taking a delivery in, whether it came with an order or swept in at the door.
///
/// It holds what the delivery holds and nothing a cashier should be made to explain: a supplier,
/// the products that turned up, and their quantities.
///
/// A cost is optional at the door and defaults to what was last paid this product from here, so
/// a delivery of things already known checks in without a single figure typed.
/// </summary>
public sealed partial class ReceiveGoodsEditorViewModel : LocalisedViewModel
{
    private const int ChoiceLimit = 8;

    private readonly GoodsReceivedServices services;
    private readonly IValueFormatter formatter;
    private readonly INotifier notifier;
    private readonly Func<SavedReceipt, Task> saved;
    private readonly PageKeys keys;
    private readonly Guid clientKey = Guid.NewGuid();
    private readonly bool showsCost;
    private readonly bool canSetCost;
    private readonly bool canEnterBill;
    private readonly bool canOpenDevices;
    private readonly List<ReceiptSupplierChoice> suppliers = [];
    private readonly IPurchasePrices prices;
    private readonly PurchasePriceContext priceContext;
    private readonly List<CostQuestion> costQuestions = [];
    private readonly List<bool> costAnswers = [];

    private PickerOption? selectedSupplier;
    private ReceiptOrderChoice? selectedOrder;
    private ReceiptPlaceChoice? selectedPlace;
    private string orderNumber = string.Empty;
    private string deliveryNote = string.Empty;
    private string scanText = string.Empty;
    private string supplierMessage = string.Empty;
    private string refusal = string.Empty;
    private bool busy;
    private bool enterBill;
    private bool costAsked;
    private int costIndex = -1;
    private ReasonChoice? selectedCostChoice;
    private Guid serialProductUid = Guid.Empty;
    private bool reconciling;
    private int scanGeneration;
    // Moves every time the needs are read in. An asynchronous operation that started before the
    // ground moved fills the old needs in, not the new ones, whatever its cancellation says.
    private int documentVersion;

    private ProductPick? entryPick;
    private string entryCode = string.Empty;
    private readonly EntryPackState entryPacks;
    private readonly SupplierQuickAdd? supplierQuickAdd;
    private string entryQuantity = string.Empty;
    private string entryCost = string.Empty;
    private ProductPickerWords? productWords;
    private ReceiptScanModeItem? selectedScanMode;
    // The latest pass reading which lots are in stock. It chains from the one before, so two
    // passes never race to fill the same box.
    private Task lotReads = Task.CompletedTask;

    /// <summary>
    /// A fresh delivery for the signed-in user: costs shown and asked about only to someone who may
    /// see and set them, the bill step offered only where bills are kept and may be entered.
    /// </summary>
    public ReceiveGoodsEditorViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        GoodsReceivedServices services,
        INotifier notifier,
        Func<SavedReceipt, Task> saved,
        SupplierQuickAdd? supplierQuickAdd = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(saved);
        Localiser = localiser;
        this.formatter = formatter;
        this.services = services;
        this.notifier = notifier;
        this.saved = saved;
        this.supplierQuickAdd = supplierQuickAdd;
        keys = GoodsReceivedPageViewModel.Keys(localiser);
        var permissions = services.Actors.BeginActionAs().Permissions;
        showsCost = permissions.Has(Permissions.ProductViewCost);
        canSetCost = showsCost && permissions.Has(Permissions.ProductEdit);
        canEnterBill = services.BillsExist && permissions.Has(Permissions.PurchaseBillCreate);
        canOpenDevices = services.CanOpen(NavigationDestination.ProductsDevices);
        prices = services.Prices ?? throw new ArgumentException("The receipt needs the purchase prices.", nameof(services));
        priceContext = new PurchasePriceContext(
            services.PriceSettings,
            permissions.Has(Permissions.ProductEdit),
            permissions.Has(Permissions.InventorySerialManage),
            services.ExpiryInBuild);
        entryPacks = new EntryPackState(ReadEntryPackChoices, NotifyEntryPacks);
        EmptyLines = new EmptyLinesNotice(localiser, formatter);
        Resolve();
    }

    /// <summary>Whether the delivery is taken in against an order.</summary>
    public bool HasOrder => selectedOrder?.OrderUid is not null;

    /// <summary>An order names its supplier, so the supplier cannot be changed under it.</summary>
    public bool SupplierIsLocked => HasOrder;

    /// <summary>A tool the screen gives the user: select the scan box. Never a validation error.</summary>
    public event EventHandler? ScanFocusRequested;

    /// <summary>A line the screen should put the cursor into.</summary>
    public event EventHandler<ReceiptLineViewModel>? LineFocusRequested;

    /// <summary>A line the screen should put the cursor into, and of which box, after a withheld add.</summary>
    public event EventHandler<LineBoxFocusEventArgs>? LineBoxFocusRequested;

    /// <summary>The three documents open or shut, so the screen redraws the overlays instead of binding them.</summary>
    public event EventHandler? DialogChanged;

    public ILocaliser Localiser { get; }

    public IReadOnlyDictionary<string, string> Words { get; private set; } = null!;

    public ObservableCollection<ReceiptLineViewModel> Lines { get; } = new();
    public ObservableCollection<PickerOption> SupplierOptions { get; } = new();
    public ObservableCollection<ReceiptOrderChoice> OrderChoices { get; } = new();
    public ObservableCollection<ReceiptPlaceChoice> Places { get; } = new();
    public ObservableCollection<PickerOption> ScanChoices { get; } = new();
    public ObservableCollection<ReasonChoice> CostChoices { get; } = new();

    /// <summary>Whether the page shows and takes a cost.</summary>
    public bool ShowsCost => showsCost;

    /// <summary>Shown when the build keeps expiry dates and some line shows one or a batch box, which sits in this column.</summary>
    public bool ShowsExpiryColumn
        => services.ExpiryInBuild && Lines.Any(static line => line.ShowsExpiry || line.ShowsLot);

    /// <summary>The expiry column's name, held here so the table does not have to carry it as a word.</summary>
    public string ExpiryHeader => ShowsExpiryColumn ? Words["head_expires"] : string.Empty;

    /// <summary>The legend the card carries about that same column, again held behind a word.</summary>
    public string ExpiryNote => ShowsExpiryColumn ? Words["card_expiry_note"] : string.Empty;

    /// <summary>Shown where some line shows its prices.</summary>
    public bool ShowsPriceColumns => Lines.Any(static line => line.PricesShown);

    /// <summary>The price column's name, held here on the page the fields that need it are drawn from.</summary>
    public string PriceHeader
        => ShowsPriceColumns ? Text(PurchasePriceStringKeys.HeadPrice) : string.Empty;

    /// <summary>The MRP column's name, held where the two price fields it gives occasion to are.</summary>
    public string MrpHeader
        => ShowsPriceColumns ? Text(PurchasePriceStringKeys.HeadMrp) : string.Empty;

    /// <summary>The price columns' legend, on a line of its own.</summary>
    public string PricesNote
        => !ShowsPriceColumns
            ? string.Empty
            : priceContext.CanEditProduct
                ? Text(priceContext.ThisComputerMayChange
                    ? PurchasePriceStringKeys.CardEditable
                    : PurchasePriceStringKeys.CardClient)
                : Text(PurchasePriceStringKeys.CardNotAllowed);

    /// <summary>Both legends above together, for the place that shows one sentence rather than two.</summary>
    public string CardNote
        => ExpiryNote.Length > 0 && PricesNote.Length > 0
            ? ExpiryNote + " · " + PricesNote
            : ExpiryNote + PricesNote;

    /// <summary>The lot reads having been asked, held on the page for the documents and a test to await.</summary>
    public Task LotReadsAsync => lotReads;

    public bool CanEnterBill => canEnterBill;

    /// <summary>A place to choose between; one place is where the stock goes, said nowhere a
    /// practice with a single location should have to read.</summary>
    public bool ShowsPlaces => Places.Count > 1;

    public bool SupplierIsEditable => !SupplierIsLocked;

    /// <summary>Offered when the name names no supplier, whichever way that happens.</summary>
    public event EventHandler<string>? AddSupplierRequested;

    /// <summary>The offer under the picker, redrawn because the service turned on or off under it.</summary>
    public bool CanAddSupplier => supplierQuickAdd?.IsOffered ?? false;

    /// <summary>The offer's words under the picker, blank when there is no offer to be made.</summary>
    public string SupplierActionText => supplierQuickAdd?.ActionText ?? string.Empty;

    public void RequestAddSupplier(string typed)
    {
        if (CanAddSupplier) { AddSupplierRequested?.Invoke(this, typed ?? string.Empty); }
    }

    /// <summary>Renders the offer once more for what still names no supplier afterwards.</summary>
    public void RefreshSupplierAction()
    {
        Notify(nameof(CanAddSupplier));
        Notify(nameof(SupplierActionText));
    }

    /// <summary>
    /// Reads the supplier list again and selects the named supplier, for the flow that added one
    /// from inside this screen and is returning to it. Nothing of the entry moves.
    /// </summary>
    public async Task ChooseSupplierAsync(Guid supplierUid)
    {
        // The list is read again only when the supplier is not already offered.
        if (!SupplierOptions.Any(option => option.Key is Guid key && key == supplierUid))
        {
            var listed = await Task.Run(services.Sources.Suppliers).ConfigureAwait(true);
            suppliers.Clear();
            suppliers.AddRange(listed);
            SupplierOptions.Clear();
            foreach (var supplier in suppliers)
            {
                SupplierOptions.Add(
                    new PickerOption(supplier.Uid, supplier.Name, supplier.Detail));
            }
        }

        var chosen = SupplierOptions.FirstOrDefault(option => option.Key is Guid key && key == supplierUid);
        if (chosen is not null) { SelectedSupplier = chosen; }
    }

    public PickerOption? SelectedSupplier
    {
        get => selectedSupplier;
        set
        {
            // Re-picking the same supplier returns early. The supplier message is not cleared and
            // the order list is not reloaded.
            if (Equals(selectedSupplier, value))
            {
                return;
            }

            selectedSupplier = value;
            Notify(nameof(SelectedSupplier));
            if (supplierMessage.Length > 0)
            {
                supplierMessage = string.Empty;
                Notify(nameof(SupplierMessage));
            }

            // When the code sets the supplier itself, in PrepareAsync or ChooseOrderAsync, it
            // reloads the orders on its own terms. Only a user's pick reloads them from here.
            if (!reconciling)
            {
                _ = ReloadOrdersAsync();
                RaiseSummary();
            }
        }
    }

    /// <summary>Choosing an order fills the lines from it.</summary>
    public ReceiptOrderChoice? SelectedOrder
    {
        get => selectedOrder;
        set
        {
            // A null value is ignored, so the picker going blank while OrderChoices is rebuilt
            // never unlinks the lines. Choosing "no order" passes a choice whose OrderUid is null,
            // and ChooseOrderAsync then clears every line's order.
            if (Equals(selectedOrder, value) || value is null || reconciling)
            {
                return;
            }

            selectedOrder = value;
            // The order is read asynchronously and the task is discarded. Its failures surface
            // through SetRefusal inside ChooseOrderAsync, not here.
            _ = ChooseOrderAsync(value.OrderUid);
        }
    }

    public ReceiptPlaceChoice? SelectedPlace
    {
        get => selectedPlace;
        set { selectedPlace = value; Notify(nameof(SelectedPlace)); }
    }

    public string DeliveryNote
    {
        get => deliveryNote;
        set => deliveryNote = value ?? string.Empty;
    }

    public string ScanText
    {
        get => scanText;
        set
        {
            scanText = value ?? string.Empty;
            Notify(nameof(ScanText));
        }
    }

    /// <summary>A serial-tracked article arrived: the sentence adds its way to that article's own page.</summary>
    public bool OffersSerials
        => serialProductUid != Guid.Empty && canOpenDevices;

    /// <summary>Hidden when there is nothing to choose from: an empty list box is an invitation to do nothing.</summary>
    public bool HasScanChoices => ScanChoices.Count > 0;

    /// <summary>The unfilled-field reading.</summary>
    public string RequiredText => Localiser.Text(CommonStringKeys.Required);

    public string SupplierMessage => supplierMessage;

    /// <summary>The line above the items list. Empty while nothing is here, so no row is drawn for it.</summary>
    public string BarLead
        => HasLines ? Localiser.Text(PurchasesStringKeys.EditorUnsaved) : string.Empty;

    /// <summary>
    /// Why the save stopped, shown once at the top and cleared the moment they press Save again.
    /// </summary>
    public string Refusal => refusal;

    public bool HasRefusal => refusal.Length > 0;

    public bool IsBusy => busy;

    public bool HasLines => Lines.Count > 0;

    public bool HasNoLines => Lines.Count == 0;

    public string Title => Words["editor_title"];

    public string DraftStatus => Text(GoodsReceivedStringKeys.StatusDraft);

    /// <summary>The right of the meta band: the document's number if it carries one, the clerk and the moment always.</summary>
    public string Aside
        => selectedOrder?.OrderUid is null
            ? GoodsReceivedText.Say(
                Localiser,
                GoodsReceivedStringKeys.AsideWithout,
                ("name", services.UserName()),
                ("when", formatter.DateAndTime(services.Now())))
            : GoodsReceivedText.Say(
                Localiser,
                GoodsReceivedStringKeys.AsideAgainst,
                ("order", orderNumber),
                ("name", services.UserName()),
                ("when", formatter.DateAndTime(services.Now())));

    public string LinesText => formatter.Count(Lines.Count);

    public bool ShowsDevices => Lines.Any(static line => line.IsDeviceLine);

    public string DevicesCountText => formatter.Count(
        Lines.Where(static line => line.IsDeviceLine).Sum(static line => line.Devices.Count));

    /// <summary>
    /// Shown only when every line that carries a quantity carries it in one unit, because two
    /// unlike units are a count rather than an amount and there is no total of them to print.
    /// </summary>
    public bool ShowsPieces => Lines.Any(static line => !line.IsDeviceLine) && SingleUnit() is not null;

    public string PiecesText
    {
        get
        {
            var unit = SingleUnit();
            return unit is null ? string.Empty : formatter.QuantityPlain(TotalQuantity(unit));
        }
    }

    public string WorthText
    {
        get
        {
            var worth = TotalWorth();
            return worth is null ? string.Empty : formatter.Amount(worth.Value);
        }
    }

    /// <summary>Not an answer anybody asked for while the page is not taking one.</summary>
    public bool ShowsWorth => showsCost && WorthText.Length > 0;

    /// <summary>
    /// The one-line statement of the delivery, quantity before supplier so that the figure that
    /// matters leads. Says what maps to what, and writes nothing until the receipt does.
    /// </summary>
    public string Sentence
    {
        get
        {
            var adds = AddsText();
            var supplier = selectedSupplier?.Title ?? Text(GoodsReceivedStringKeys.SupplierFallback);
            var split = SplitText();
            if (split is { Length: > 0 })
            {
                return services.BillsExist
                    ? GoodsReceivedText.Say(
                        Localiser,
                        PurchasePackStringKeys.SentenceBills,
                        ("adds", adds),
                        ("split", split),
                        ("supplier", supplier))
                    : GoodsReceivedText.Say(
                        Localiser,
                        PurchasePackStringKeys.SentenceNoBills,
                        ("adds", adds),
                        ("split", split));
            }

            return services.BillsExist
                ? GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.SentenceBills, ("adds", adds), ("supplier", supplier))
                : GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.SentenceNoBills, ("adds", adds));
        }
    }

    public string StaysOpen
    {
        get
        {
            if (selectedOrder?.OrderUid is null)
            {
                return string.Empty;
            }

            // Two writings of the same product on one order are still one line against the order,
            // which is why the total is read to the order rather than to each writing of it.
            var shorts = Lines
                .Where(static line => line.Order is not null && line.TypedQuantity is not null)
                .GroupBy(static line => line.Order!.OrderLineUid)
                .Select(static group => (
                    Line: group.First(),
                    Quantity: group.Select(static each => each.TypedQuantity!.Value)
                        .Aggregate(static (sum, next) => sum + next)))
                .Where(static item => item.Quantity < item.Line.Order!.StillToCome)
                .ToArray();

            if (shorts.Length == 0)
            {
                return string.Empty;
            }

            if (shorts.Length > 1)
            {
                return GoodsReceivedText.Say(
                    Localiser,
                    GoodsReceivedStringKeys.StaysMany,
                    ("order", orderNumber),
                    ("count", formatter.Count(shorts.Length)));
            }

            var (line, quantity) = shorts[0];
            return GoodsReceivedText.Say(
                Localiser,
                GoodsReceivedStringKeys.StaysOne,
                ("order", orderNumber),
                ("quantity", formatter.QuantityPlain(PackEntry.InOwnUnit(line.Order!.StillToCome - quantity, [line.Order.Pack.IsPack ? null : line.Order.Pack.OwnUnit]))),
                ("product", line.ProductName));
        }
    }

    public bool HasStaysOpen => StaysOpen.Length > 0;

    public bool IsCostDialogOpen => costIndex >= 0 && costIndex < costQuestions.Count;

    public string CostTitle
    {
        get
        {
            var question = CurrentQuestion;
            if (question is null)
            {
                return string.Empty;
            }

            var raised = question.Typed > question.Previous;
            return GoodsReceivedText.Say(
                Localiser,
                raised ? GoodsReceivedStringKeys.CostTitleMore : GoodsReceivedStringKeys.CostTitleLess,
                ("product", question.Line.ProductName));
        }
    }

    public string CostIntro
    {
        get
        {
            var question = CurrentQuestion;
            if (question is null)
            {
                return string.Empty;
            }

            var raised = question.Typed > question.Previous;
            var difference = question.Worth - question.WorthOnFile;
            // The total difference is shown without its sign. The wording "more" or "less" carries
            // the direction.
            var overall = difference.IsNegative ? -difference : difference;
            var gap = question.Typed - question.Previous;
            return GoodsReceivedText.Say(
                Localiser,
                raised ? GoodsReceivedStringKeys.CostIntroMore : GoodsReceivedStringKeys.CostIntroLess,
                ("previous", RateOf(question, question.Previous)),
                ("typed", RateOf(question, question.Typed)),
                ("difference", formatter.Amount(raised ? gap : -gap)),
                ("quantity", formatter.QuantityPlain(question.Quantity)),
                ("total", formatter.Amount(overall)));
        }
    }

    public string CostAsk
    {
        get
        {
            var question = CurrentQuestion;
            return question is null
                ? string.Empty
                : GoodsReceivedText.Say(
                    Localiser,
                    GoodsReceivedStringKeys.CostAsk,
                    ("typed", RateOf(question, question.Typed)));
        }
    }

    public ReasonChoice? SelectedCostChoice
    {
        get => selectedCostChoice;
        set { selectedCostChoice = value; Notify(nameof(SelectedCostChoice)); }
    }

    private CostQuestion? CurrentQuestion
    {
        get => IsCostDialogOpen ? costQuestions[costIndex] : null;
    }

    // ---- answers the screen holds ------------------------------------------------------

    public async Task PrepareAsync(Guid? supplierUid, Guid? orderUid, CancellationToken cancellationToken = default)
    {
        // The right to change a standing purchase price is answered by the purchase-price service.
        var loaded = await Task.Run(
            async () => (services.Sources.Suppliers(), services.Sources.Places(), await prices.ThisComputerMayChangePricesAsync(cancellationToken)),
            cancellationToken).ConfigureAwait(true);
        var (availableSuppliers, availablePlaces, mayChange) = loaded;

        // This must be set before the lines refresh their prices below, because PricesNote and
        // each line read it from the shared context.
        priceContext.ThisComputerMayChange = mayChange;

        suppliers.Clear();
        suppliers.AddRange(availableSuppliers);
        SupplierOptions.Clear();
        foreach (var supplier in suppliers)
        {
            SupplierOptions.Add(new PickerOption(supplier.Uid, supplier.Name, supplier.Detail));
        }

        Places.Clear();
        foreach (var place in availablePlaces)
        {
            Places.Add(place);
        }

        // The first place is preselected. With a single place ShowsPlaces is false and this is the
        // only place stock can go.
        selectedPlace = Places.FirstOrDefault();
        Notify(nameof(SelectedPlace));
        Notify(nameof(ShowsPlaces));

        ResetOrderChoices();

        foreach (var line in Lines)
        {
            line.RefreshPrices();
        }
        RaisePrices();

        ScheduleLotReads();

        // An order wins over a supplier, because choosing the order selects that order's own
        // supplier.
        if (orderUid is { } chosen)
        {
            await ChooseOrderAsync(chosen, cancellationToken);
            // Reloading after the order is chosen keeps the chosen order selected, since
            // ReloadOrdersAsync keeps the current OrderUid if it is still listed.
            await ReloadOrdersAsync(cancellationToken);
        }
        else if (supplierUid is { } supplierChoice)
        {
            // The field is set directly, with reconciling up, so the setter's fire-and-forget
            // reload does not run. The awaited reload below does the same work in order.
            reconciling = true;
            selectedSupplier = SupplierOptions.FirstOrDefault(option => option.Key is Guid key && key == supplierChoice);
            reconciling = false;
            Notify(nameof(SelectedSupplier));
            await ReloadOrdersAsync(cancellationToken);
        }

        RaiseSummary();
    }

    public Task FillFromOrderAsync(CancellationToken cancellationToken = default)
        => selectedOrder?.OrderUid is not { } orderUid
            ? Task.CompletedTask
            : ChooseOrderAsync(orderUid, cancellationToken);

    /// <summary>The scan box's mode picker: after a scanned code, or as the product keeps scanning.</summary>
    public ObservableCollection<ReceiptScanModeItem> ScanModes { get; } = new();

    public ReceiptScanModeItem? SelectedScanMode
    {
        get => selectedScanMode;
        set
        {
            if (value is null || Equals(selectedScanMode, value))
            {
                return;
            }

            selectedScanMode = value;
            Notify(nameof(SelectedScanMode));
            Notify(nameof(ScanModeHint));
            Notify(nameof(StepsThroughLine));
            Notify(nameof(EntryShowsCost));
            Notify(nameof(HasEntryPacks));
            Notify(nameof(EntryUnit));
            ScanFocusRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    public string ScanModeHint => selectedScanMode?.Hint ?? string.Empty;

    public bool StepsThroughLine => selectedScanMode?.Mode != ReceiptScanMode.KeepScanning;

    public bool EntryShowsCost => showsCost && StepsThroughLine;

    // ---- the add-product box -------------------------------------------------------------
    //
    // Quantity and cost here are per pack; the posting expands them, and the cost is kept as
    // typed into the relational unit so that the supplier's invoice total to the rupee is
    // never divided back out of a base-unit figure.

    /// <summary>The article picking comes from, which the exact-code readers need.</summary>
    public IProductPicking ProductSource => services.Picking;

    /// <summary>
    /// The family picking comes from. Public for the same reason the source is: the places
    /// that open this screen already know where the family service lives, and the page gets
    /// the library simply by being handed one.
    /// </summary>
    public ILibraryPicking? LibrarySource => services.Library;

    public bool HasLibraryLines => Lines.Any(static line => line.IsLibrary);

    /// <summary>"3 designs, 2 finishes — 6 products will be made", said once.</summary>
    public string LibraryMakesText
        => LibraryLines.MakesText(Localiser, formatter, LibraryLines.ProductsToMake(Lines));

    public bool HasLibraryMakes => HasLibraryLines;

    /// <summary>
    /// How many lines from a library cannot be filed until their price is known, shown on
    /// the screen before the save is attempted so that it is never a surprise after it.
    /// </summary>
    public string LibraryNeedsPriceText
        => LibraryLines.NeedsPriceText(Localiser, formatter, LibraryLines.NeedingPrice(Lines));

    public bool HasLibraryNeedsPrice => LibraryLines.NeedingPrice(Lines) > 0;

    /// <summary>
    /// The Save button's own availability, held on the screen's model rather than described
    /// at the window.
    /// </summary>
    public bool CanSaveNow => !busy && !HasLibraryNeedsPrice;

    /// <summary>What picking may search.</summary>
    public ProductPickScope ProductScope { get; }

    public ProductPickerWords ProductWords
        => productWords ??= new ProductPickerWords(Localiser, formatter);

    public ProductPick? EntryPick => entryPick;

    public string EntryQuantity
    {
        get => entryQuantity;
        set => entryQuantity = value ?? string.Empty;
    }

    public string EntryCost
    {
        get => entryCost;
        set => entryCost = value ?? string.Empty;
    }

    /// <summary>A bare product's own unit; a unit that came with a pack reads off those.</summary>
    public string EntryUnit => HasEntryPacks ? string.Empty : entryPick?.UnitCode ?? string.Empty;

    /// <summary>What the picked product is bought in, smallest first.</summary>
    public IReadOnlyList<PackChoice> EntryPackChoices => entryPacks.Choices;

    /// <summary>The quantity is read in the chosen pack.</summary>
    public bool HasEntryPacks => StepsThroughLine && entryPacks.HasPacks;

    public PackChoice? SelectedEntryPack
    {
        get => entryPacks.Selected;
        // The pack state refuses a choice it does not hold, and then nothing is raised.
        set { if (entryPacks.TrySelect(value)) { Notify(nameof(SelectedEntryPack)); } }
    }

    public string EntryPackLabel => Localiser.Text(PurchaseOrdersStringKeys.ColumnUnit);

    /// <summary>The picked product's name, placed through the shared sentence.</summary>
    public string EntryPackName
        => Localiser.Text(PurchasePackStringKeys.UnitName, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["product"] = entryPick?.Name ?? string.Empty,
        });

    public Task EntryPacksLoaded => entryPacks.Loading;

    /// <summary>The box's own rupee sign, written once in the business's currency.</summary>
    public MoneyAffix CostAffix => MoneyAffix.From(formatter);

    /// <summary>Holds the pick; the code <paramref name="typed"/> that it matched exactly may be a pack's own barcode.</summary>
    public void ChooseEntry(ProductPick pick, string typed = "")
    {
        ArgumentNullException.ThrowIfNull(pick);
        entryPick = pick;
        entryCode = typed.Trim();
        Notify(nameof(EntryPick));
        Notify(nameof(EntryUnit));
        entryPacks.Begin(pick.Uid);
    }

    private (IReadOnlyList<PackChoice> Choices, bool AsConfigured) ReadEntryPackChoices(Guid productUid)
    {
        var facts = services.Sources.ProductFacts(productUid);
        if (facts is not null)
        {
            // Variant parents and serial-tracked products take no pack from the box.
            return (facts.HasVariants && services.ParentVariants is not null || facts.IsSerialTracked
                    ? Array.Empty<PackChoice>()
                    : PackEntry.ChoicesOf(
                        facts.BaseUnit,
                        facts.ProductUnit,
                        services.Sources.Packs([productUid]).GetValueOrDefault(productUid)),
                AsConfigured: false);
        }

        var library = services.Library?.Find(productUid);
        if (library is not null && !library.IsFamily)
        {
            return (PackEntry.ChoicesOf(library.BaseUnit, library.OwnUnit, LibraryLines.PacksOf(library)), true);
        }

        return (Array.Empty<PackChoice>(), false);
    }

    private void NotifyEntryPacks()
    {
        Notify(nameof(EntryPackChoices));
        Notify(nameof(HasEntryPacks));
        Notify(nameof(SelectedEntryPack));
        Notify(nameof(EntryPackName));
        Notify(nameof(EntryUnit));
    }

    /// <summary>Says a text in the entry flow found nothing, in the same words the page uses elsewhere.</summary>
    public void EntryNotFound(string text)
        => SetScanNotice(GoodsReceivedText.Say(
            Localiser,
            GoodsReceivedStringKeys.ScanNone,
            ("text", text ?? string.Empty)));

    /// <summary>
    /// Adds the picked product as it is -- the same rule as a scanned line, quantity blank in
    /// Keep-scanning mode -- and reports whether the row may be taken away afterwards (the
    /// Keep-scanning case, where the product is filed and the box is ready for the next one).
    /// </summary>
    public async Task<bool> AddEntryAsync(CancellationToken cancellationToken = default)
    {
        var stepping = StepsThroughLine;
        var pick = entryPick;
        if (pick is null)
        {
            SetScanNotice(Text(GoodsReceivedStringKeys.EntryPickFirst));
            return false;
        }

        // An exact code picked in the box is read as a pack scan first, so that a code naming
        // a pack is received in that pack.
        ReceiptPackScan? scannedPack = null;
        // Only a picked exact code is tried as a pack code. A product picked by name goes straight
        // to the ordinary add.
        if (pick.IsExactCode && entryCode.Length > 0)
        {
            scannedPack = await Task.Run(() => services.Sources.ScanPackAsync(entryCode, cancellationToken), cancellationToken).ConfigureAwait(true);
        }

        if (scannedPack is not null)
        {
            if (scannedPack.IsArchived || !scannedPack.IsBought)
            {
                SetScanNotice(Text(scannedPack.IsArchived ? PurchasePackStringKeys.ScanArchived : PurchasePackStringKeys.ScanNotBought));
                if (!stepping)
                {
                    ResetEntry();
                }

                // In keep-scanning mode a refused pack still clears the box and returns true, so
                // the row is ready for the next code. In step mode the entry stays for the cashier
                // to change.
                return !stepping;
            }

            var addedPack = await AddProductAsync(scannedPack.ProductUid, scannedPack.UnitCode, true, cancellationToken, fromEntry: stepping,
                enteredQuantity: stepping ? entryQuantity.Trim() : null, enteredCost: stepping ? entryCost.Trim() : null).ConfigureAwait(true);
            if (addedPack || !stepping)
            {
                ResetEntry();
            }

            // In step mode the box keeps what was typed when nothing was added, so a refusal such
            // as an already-filed product does not lose it.
            return addedPack || !stepping;
        }

        // Stepping through the line carries what the boxes hold, read through the picked pack;
        // keep-scanning adds the product as it is.
        var added = await AddProductAsync(
            pick.Uid,
            unitCode: null,
            unitDefined: false,
            cancellationToken,
            fromEntry: stepping,
            enteredQuantity: stepping ? entryQuantity.Trim() : null,
            enteredCost: stepping ? entryCost.Trim() : null,
            entryChoice: stepping ? entryPacks.Selected : null).ConfigureAwait(true);
        if (added || !stepping)
        {
            ResetEntry();
        }

        return added || !stepping;
    }

    private void ResetEntry()
    {
        entryPick = null;
        entryQuantity = string.Empty;
        entryCost = string.Empty;
        entryPacks.Clear();
        Notify(nameof(EntryPick));
        Notify(nameof(EntryUnit));
        Notify(nameof(EntryQuantity));
        Notify(nameof(EntryCost));
    }

    // ---- commands and the flow behind them ---------------------------------------------

    public async Task SubmitScanAsync(CancellationToken cancellationToken = default)
    {
        var text = scanText.Trim();
        // Each submission takes a new generation number. Every await below checks it and drops a
        // result that a newer scan has overtaken, so a slow lookup never adds a product after the
        // next barcode.
        var generation = ++scanGeneration;
        // The box is cleared before any lookup, so the scanner can send the next code straight
        // away.
        ClearScan();
        if (text.Length == 0)
        {
            return;
        }

        // An exact scan on the page is a scan: it adds its one product and reports anything
        // else into the box rather than opening a menu, so that keyboard cadence never turns
        // into a choice somebody did not make.
        var scannedPack = await Task.Run(() => services.Sources.ScanPackAsync(text, cancellationToken), cancellationToken).ConfigureAwait(true);
        if (scannedPack is not null)
        {
            if (generation != scanGeneration)
            {
                return;
            }

            if (scannedPack.IsArchived)
            {
                SetScanNotice(Text(PurchasePackStringKeys.ScanArchived));
                return;
            }

            // Archived comes first so that the word for a retired pack is not overwritten by
            // the word for a pack this supplier stopped being offered.
            if (!scannedPack.IsBought)
            {
                SetScanNotice(Text(PurchasePackStringKeys.ScanNotBought));
                return;
            }

            // Through the ordinary add rather than a fork of it, but in the pack the code named
            // rather than the product's own unit.
            await AddProductAsync(scannedPack.ProductUid, scannedPack.UnitCode, true, cancellationToken).ConfigureAwait(true);
            return;
        }

        if (generation != scanGeneration)
        {
            return;
        }

        // Searched as the signed-in cashier, so the rights refused are reported rather than raised.
        var searcher = services.Actors.BeginActionAs();
        // The search runs through its guard as the cashier. A refused right comes back as a
        // verdict and is reported into the box, not thrown.
        var search = await Task.Run(() => services.Search.InvokeAsync(
                searcher,
                new ProductSearchRequest(
                    text,
                    false,
                    ChoiceLimit + 1,
                    ProductSearchMode.Everything,
                    false,
                    default,
                    ProductSearchScope.All,
                    null,
                    false,
                    false,
                    null,
                    null),
                cancellationToken),
            cancellationToken).ConfigureAwait(true);

        if (generation != scanGeneration)
        {
            return;
        }

        if (search.Verdict != GuardVerdict.Executed)
        {
            SetScanNotice(GoodsReceivedText.Guard(Localiser, search.Verdict));
            return;
        }

        var hits = search.Result.Hits ?? [];
        if (hits.Count == 0)
        {
            SetScanNotice(GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.ScanNone, ("text", text)));
            return;
        }

        // "A scanned GTIN that reads as both an EAN-8 and a UPC product is ambiguous and is
        // never added" -- and the verdict is a total function, so the answer for a readable
        // GTIN is decided, whereas the search's flag names only the corruption case.
        if (hits.Count == 1
            && !hits[0].GtinFormsAmbiguous
            || hits[0].MatchTier == SearchMatchTier.Exact)
        {
            await AddProductAsync(
                hits[0].Uid,
                unitCode: null,
                unitDefined: hits[0].MatchTier == SearchMatchTier.Exact,
                cancellationToken).ConfigureAwait(true);
            return;
        }

        // At most ChoiceLimit (8) hits are offered. With 9 hits back, 8 are listed and the
        // truncation notice is shown.
        foreach (var hit in hits.Take(ChoiceLimit))
        {
            ScanChoices.Add(new PickerOption(hit.Uid, hit.Name, hit.Sku));
        }

        if (hits.Count > ChoiceLimit || search.Result.Truncated)
        {
            SetScanNotice(Words["scan_truncated"]);
        }

        Notify(nameof(HasScanChoices));
    }

    public async Task ChooseScanAsync(Guid productUid, CancellationToken cancellationToken = default)
    {
        ClearScan();
        await AddProductAsync(productUid, cancellationToken);
    }

    public Task AddProductAsync(Guid productUid, CancellationToken cancellationToken = default)
        => AddProductAsync(productUid, unitCode: null, unitDefined: false, cancellationToken);

    private void FanOutMainProduct(
        ReceiptProductFacts parent,
        string? enteredQuantity,
        string? enteredCost,
        CancellationToken cancellationToken,
        ref Task<bool>? running)
        => running = AddEveryVariantAsync(parent, enteredQuantity, enteredCost, cancellationToken);

    /// <summary>
    /// A main product with variants becomes one line for each active variant not already here,
    /// each starting with a blank quantity for the cashier to fill.
    /// </summary>
    private async Task<bool> AddEveryVariantAsync(
        ReceiptProductFacts parent,
        string? enteredQuantity,
        string? enteredCost,
        CancellationToken cancellationToken)
    {
        // A quantity typed beside a main product has no one line to go to.
        if (!string.IsNullOrEmpty(enteredQuantity))
        {
            SetScanNotice(Localiser.Text(VariantFanOutStringKeys.QuantityBeside));
            return false;
        }

        var set = await MainProductFanOut.ReadAsync(services.ParentVariants, parent.ProductUid, cancellationToken);
        var active = set?.Active ?? Array.Empty<ParentVariant>();
        var name = set?.ParentName is { Length: > 0 } read ? read : parent.Name;
        var there = new HashSet<Guid>(Lines.Select(static line => line.Product.ProductUid));
        var fresh = active.Where(variant => !there.Contains(variant.Uid)).ToArray();
        var reasons = new List<string>();
        var candidates = new List<ReceiptProductFacts>();
        foreach (var variant in fresh)
        {
            var facts = services.Sources.ProductFacts(variant.Uid);
            if (facts is null || !facts.IsStocked)
            {
                reasons.Add(GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.LineNotStocked, ("product", variant.Name)));
            }
            else if (facts.IsSerialTracked && services.DeviceCapture is null)
            {
                reasons.Add(GoodsReceivedText.Say(Localiser, VariantFanOutStringKeys.DeviceHere, ("product", variant.Name)));
            }
            else if (selectedOrder?.OrderUid is not null)
            {
                reasons.Add(GoodsReceivedText.Say(Localiser, VariantFanOutStringKeys.NotOnOrder, ("product", variant.Name)));
            }
            else
            {
                candidates.Add(facts);
            }
        }

        IReadOnlyDictionary<Guid, PurchaseLineFacts> supplierFacts = candidates.Count == 0
            ? new Dictionary<Guid, PurchaseLineFacts>()
            : await SupplierFactsManyAsync([.. candidates.Select(static facts => facts.ProductUid)], cancellationToken);
        IReadOnlyList<ReceiptProductFacts> packed = candidates.Count == 0 ? candidates : await WithPacksAsync(candidates, cancellationToken);
        ReceiptLineViewModel? first = null;
        foreach (var facts in packed)
        {
            supplierFacts.TryGetValue(facts.ProductUid, out var known);
            var line = NewLine(facts, null, known?.LastCost, Quantity.FromDecimal(decimal.Zero, facts.BaseUnit), known);
            line.Quantity.Text = string.Empty;
            if (showsCost && !string.IsNullOrEmpty(enteredCost))
            {
                line.Cost.Text = enteredCost;
            }

            // This marks the line as one that RemoveEmptyLines may take away.
            line.MarkCameWithMainProduct();
            Lines.Add(line);
            first ??= line;
        }

        var outcome = new FanOutOutcome(name, active.Count, packed.Count, active.Count - fresh.Length, set?.ArchivedCount ?? 0, reasons);
        var sentence = MainProductFanOut.Sentence(Localiser, formatter, outcome, VariantFanOutStringKeys.DocumentDelivery);
        if (packed.Count > 0)
        {
            refusal = string.Empty;
            AfterLinesChanged();
        }

        if (MainProductFanOut.WasClean(outcome))
        {
            notifier.Info(sentence);
        }
        else
        {
            SetScanNotice(sentence);
        }

        if (first is not null)
        {
            LineFocusRequested?.Invoke(this, first);
        }
        else
        {
            ScanFocusRequested?.Invoke(this, EventArgs.Empty);
        }

        return packed.Count > 0;
    }

    // Every option of a library family becomes a line of its own.
    private void FanOutLibraryFamily(
        LibraryPick head,
        string? enteredQuantity,
        string? enteredCost,
        ref bool added)
        => added = AddLibraryFamily(head, enteredQuantity, enteredCost);

    private bool AddLibraryFamily(LibraryPick head, string? enteredQuantity, string? enteredCost)
    {
        // A quantity typed beside a family has no one line to go to.
        if (!string.IsNullOrEmpty(enteredQuantity))
        {
            SetScanNotice(Localiser.Text(VariantFanOutStringKeys.QuantityBeside));
            return false;
        }

        // Options already on the page are counted as already there and are not added again.
        var there = new HashSet<Guid>(Lines.Select(static line => line.Product.ProductUid));
        var missing = head.Options.Where(option => !there.Contains(option.ItemUid)).ToArray();
        var reasons = new List<string>();
        ReceiptLineViewModel? first = null;
        var added = 0;
        var devicesElsewhere = false;
        var notOnOrder = false;
        foreach (var option in missing)
        {
            var facts = LibraryLines.FactsOf(option);
            if (facts.IsSerialTracked && services.DeviceCapture is null)
            {
                devicesElsewhere = true;
            }
            else if (selectedOrder?.OrderUid is not null)
            {
                notOnOrder = true;
            }
            else
            {
                // Option lines start with a blank quantity, so Validate's empty-line notice names
                // them until the cashier fills them or removes them.
                var line = NewLine(facts, null, null, Quantity.FromDecimal(decimal.Zero, facts.BaseUnit));
                line.Quantity.Text = string.Empty;
                line.MarkLibrary(option, LibraryDocument.Receipt, false);
                if (showsCost && !string.IsNullOrEmpty(enteredCost))
                {
                    line.Cost.Text = enteredCost;
                }

                // This marks the line as one that RemoveEmptyLines may take away.
                line.MarkCameWithMainProduct();
                Lines.Add(line);
                first ??= line;
                added++;
            }
        }

        if (devicesElsewhere)
        {
            reasons.Add(GoodsReceivedText.Say(Localiser, VariantFanOutStringKeys.DeviceHere, ("product", head.Name)));
        }

        if (notOnOrder)
        {
            reasons.Add(GoodsReceivedText.Say(Localiser, VariantFanOutStringKeys.NotOnOrder, ("product", head.Name)));
        }

        // The counts here are the family's size, how many lines were added, and how many options
        // were already present.
        var outcome = new FanOutOutcome(head.Name, head.Options.Count, added, head.Options.Count - missing.Length, 0, reasons);
        var sentence = MainProductFanOut.Sentence(Localiser, formatter, outcome, VariantFanOutStringKeys.DocumentDelivery);
        if (added > 0)
        {
            refusal = string.Empty;
            AfterLinesChanged();
        }

        // A clean fan-out is a passing info message. One with options left out is a warning that
        // stays with the scan box.
        if (MainProductFanOut.WasClean(outcome))
        {
            notifier.Info(sentence);
        }
        else
        {
            SetScanNotice(sentence);
        }

        if (first is not null)
        {
            LineFocusRequested?.Invoke(this, first);
        }
        else
        {
            ScanFocusRequested?.Invoke(this, EventArgs.Empty);
        }

        return added > 0;
    }

    public async Task<bool> AddProductAsync(
        Guid productUid,
        // A pack the supplier is billed in rather than the product's own unit. A line already in
        // that pack accumulates instead of opening a second line.
        string? unitCode,
        bool unitDefined,
        CancellationToken cancellationToken,
        bool fromEntry = false,
        string? enteredQuantity = null,
        string? enteredCost = null,
        PackChoice? entryChoice = null)
    {
        refusal = string.Empty;

        var facts = services.Sources.ProductFacts(productUid);
        if (facts is null && services.Library is { } library)
        {
            // Not a product yet: the library may know it.
            var item = await Task.Run(() => library.Find(productUid), cancellationToken).ConfigureAwait(true);
            if (item is not null)
            {
                // A device item is made into a product at once, so that its devices are captured
                // against the product they will belong to.
                if (services.DeviceCapture is not null
                    && selectedOrder?.OrderUid is null
                    && (item.IsSerialTracked || item.Options.Any(static option => option.IsSerialTracked)))
                {
                    // The version is taken before the library makes the product. If an order has
                    // refilled the lines in the meantime, the made product is not added to lines
                    // it was never picked for.
                    var version = documentVersion;
                    var made = await LibraryLines.MakeAtPickAsync(library, Localiser, item, cancellationToken);
                    // ChooseOrderAsync bumps documentVersion before it clears Lines, so any
                    // mismatch here means the lines were replaced while the product was being
                    // made.
                    if (version != documentVersion)
                    {
                        return false;
                    }

                    if (made.Failure.Length > 0)
                    {
                        SetScanNotice(made.Failure);
                    }

                    // The made product goes back through this same method with every argument
                    // unchanged. Pack, entry box and duplicate rules therefore apply to it exactly
                    // as to a product that already existed.
                    return made.ProductUid is { } madeUid
                        && await AddProductAsync(madeUid, unitCode, unitDefined, cancellationToken, fromEntry, enteredQuantity, enteredCost, entryChoice);
                }

                return await AddLibraryItemAsync(item, fromEntry, enteredQuantity, enteredCost, entryChoice);
            }
        }

        if (facts is null)
        {
            SetScanNotice(GoodsReceivedText.Save(Localiser, GoodsReceiptVerdict.UnknownProduct, string.Empty));
            return false;
        }

        // A product with variants fans out into its variants and never becomes a line itself. The
        // null check on running only guards the ref hand-off.
        if (facts.HasVariants && services.ParentVariants is not null)
        {
            Task<bool>? running = null;
            FanOutMainProduct(facts, enteredQuantity, enteredCost, cancellationToken, ref running);
            if (running is not null)
            {
                return await running;
            }
        }

        // This check comes after the variant fan-out, so a parent with variants is never itself
        // tested for being stocked.
        if (!facts.IsStocked)
        {
            SetScanNotice(GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.LineNotStocked, ("product", facts.Name)));
            return false;
        }

        // A serial-tracked product with no device capture on this screen is received on its own page.
        if (facts.IsSerialTracked && services.DeviceCapture is null)
        {
            serialProductUid = facts.ProductUid;
            SetScanNotice(GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.LineSerial, ("product", facts.Name)));
            Notify(nameof(OffersSerials));
            return false;
        }

        // The entry box does not file a product a second time while its line is still there.
        if (fromEntry
            && this.Lines.Any(line => line.Product.ProductUid == productUid && !line.HasLotOrExpiryTyped))
        {
            SetScanNotice(GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.LineAlreadyAdded, ("product", facts.Name)));
            return false;
        }

        // With unitDefined, only a line already in the same pack accumulates. A different pack of
        // the same product opens its own line.
        var existing = Lines.FirstOrDefault(
            line => line.Product.ProductUid == productUid
                && !line.HasLotOrExpiryTyped
                && (!unitDefined || string.Equals(line.SelectedPackChoice?.UnitCode, unitCode, StringComparison.Ordinal)));
        if (existing is not null)
        {
            // A device line opens its capture, so that a scan of a product already before the
            // cashier lands in the same page as the rest of the delivery.
            if (existing.IsDeviceLine)
            {
                BeginDevices(existing);
                return false;
            }

            // Accumulating returns false, because no line was added. AddEntryAsync then leaves a
            // step-mode entry in place.
            existing.AddOne();
            RaiseSummary();
            // Scanned again: the cashier is drawn back to the box so the next barcode is
            // received without a click.
            ScanFocusRequested?.Invoke(this, EventArgs.Empty);
            return false;
        }

        // Against an order only the order's own lines may be received. A product off the order is
        // refused, not added.
        if (selectedOrder?.OrderUid is not null)
        {
            SetScanNotice(GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.LineNotOnOrder, ("product", facts.Name)));
            return false;
        }

        // Last cost and packs are read only for a new line. An accumulated line keeps the cost it
        // already had.
        var supplierFacts = await SupplierFactsAsync(productUid, cancellationToken);
        var lastCost = supplierFacts?.LastCost;
        var packed = await WithPacksAsync([facts], cancellationToken);
        if (packed is { Count: 1 } && packed[0] is { } withPacks)
        {
            facts = withPacks;
        }

        var fresh = NewLine(facts, null, lastCost, Quantity.FromDecimal(decimal.One, facts.ProductUnit ?? facts.BaseUnit), supplierFacts);
        // Once a quantity or cost is typed, the line starts in the product's first choice, not the
        // configured starting pack. Figures typed in the box are then never read against a pack
        // the cashier did not pick.
        var typedEntry = !string.IsNullOrEmpty(enteredQuantity) || !string.IsNullOrEmpty(enteredCost);
        var pack = unitDefined
            ? PackEntry.FindChoice(fresh.PackChoices, unitCode, RootFactorOf(fresh, unitCode)) ?? fresh.PackChoices[0]
            : entryChoice is null
                ? typedEntry ? fresh.PackChoices[0] : PackEntry.StartingChoice(fresh.PackChoices)
                : PackEntry.FindChoice(fresh.PackChoices, entryChoice.UnitCode, entryChoice.RootFactor) ?? fresh.PackChoices[0];
        // The own unit is the line's default, so SetPack is needed only to move into a real pack
        // with a quantity of one.
        if (!pack.IsOwn)
        {
            // The pack is set before the typed quantity and cost are applied, so those figures are
            // read in the chosen pack.
            fresh.SetPack(pack, decimal.One);
        }

        if (!string.IsNullOrEmpty(enteredQuantity))
        {
            fresh.Quantity.Text = enteredQuantity;
        }

        if (showsCost && !string.IsNullOrEmpty(enteredCost))
        {
            fresh.Cost.Text = enteredCost;
        }

        Lines.Add(fresh);
        AfterLinesChanged();
        // A device line opens its capture at once. The scan box is not focused, so the sheet keeps
        // the keyboard.
        if (fresh.IsDeviceLine)
        {
            BeginDevices(fresh);
            return true;
        }

        ScanFocusRequested?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Files one library item, or refuses it by the words the page gives it.</summary>
    private Task<bool> AddLibraryItemAsync(
        LibraryPick item,
        bool fromEntry,
        string? enteredQuantity,
        string? enteredCost,
        PackChoice? entryChoice = null)
    {
        // A family never becomes one line. AddLibraryFamily adds one line per option.
        if (item.IsFamily)
        {
            var added = false;
            FanOutLibraryFamily(item, enteredQuantity, enteredCost, ref added);
            return Task.FromResult(added);
        }

        var facts = LibraryLines.FactsOf(item);

        if (facts.IsSerialTracked && services.DeviceCapture is null)
        {
            SetScanNotice(GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.LineSerial, ("product", facts.Name)));
            return Task.FromResult(false);
        }

        if (fromEntry
            && this.Lines.Any(line => line.Product.ProductUid == item.ItemUid && !line.HasLotOrExpiryTyped))
        {
            SetScanNotice(GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.LineAlreadyAdded, ("product", facts.Name)));
            return Task.FromResult(false);
        }

        // A pack scan adds a pack, and two different packs of one product are two lines rather
        // than one being accumulated against the other.
        var existing = Lines.FirstOrDefault(
            line => line.Product.ProductUid == item.ItemUid
                && !line.HasLotOrExpiryTyped
                && (item.ScannedPackUnit.Length == 0
                    || string.Equals(line.SelectedPackChoice?.UnitCode, item.ScannedPackUnit, StringComparison.OrdinalIgnoreCase)));
        if (existing is not null)
        {
            existing.AddOne();
            RaiseSummary();
            ScanFocusRequested?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(false);
        }

        if (selectedOrder?.OrderUid is not null)
        {
            SetScanNotice(GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.LineNotOnOrder, ("product", facts.Name)));
            return Task.FromResult(false);
        }

        var fresh = NewLine(facts, null, null, Quantity.FromDecimal(decimal.One, facts.ProductUnit ?? facts.BaseUnit));
        fresh.MarkLibrary(item, LibraryDocument.Receipt, false);
        if (entryChoice is not null)
        {
            // The picked pack, before the typed quantity and cost below are read against it.
            var pack = PackEntry.FindChoice(fresh.PackChoices, entryChoice.UnitCode, entryChoice.RootFactor);
            if (pack is not null && !pack.IsOwn)
            {
                fresh.SetPack(pack, decimal.One);
            }
        }
        // Nothing typed: the line starts in the pack the library names for it.
        else if (string.IsNullOrEmpty(enteredQuantity) && string.IsNullOrEmpty(enteredCost))
        {
            var starting = LibraryLines.StartingPack(fresh.PackChoices, item);
            if (starting is not null)
            {
                fresh.SetPack(starting, decimal.One);
            }
        }

        if (!string.IsNullOrEmpty(enteredQuantity))
        {
            fresh.Quantity.Text = enteredQuantity;
        }

        if (showsCost && !string.IsNullOrEmpty(enteredCost))
        {
            fresh.Cost.Text = enteredCost;
        }

        Lines.Add(fresh);
        AfterLinesChanged();
        ScanFocusRequested?.Invoke(this, EventArgs.Empty);
        return Task.FromResult(true);
    }

    /// <summary>Facts for the made products, pack scheme and all, so the lines just below can read it.</summary>
    private ReceiptProductFacts MadeProductFacts(Guid productUid)
        => LibraryLines.WithPacks(
            services.Sources.ProductFacts(productUid),
            services.Sources.Packs([productUid]));

    /// <summary>
    /// Makes the products the library lines point at, in place. The receipt is not saved while
    /// this is running.
    /// </summary>
    private async Task<bool> MakeLibraryProductsAsync(CancellationToken cancellationToken)
    {
        // With no library, or no library lines, there is nothing to make and the save goes on.
        if (services.Library is not { } library || !Lines.Any(static line => line.IsLibrary))
        {
            return true;
        }

        // busy is raised here so that CanSaveNow falls while products are made, and a second Save
        // cannot start a second make.
        busy = true;
        Notify(nameof(IsBusy));
        Notify(nameof(CanSaveNow));
        try
        {
            var refused = await LibraryLines.MakeAsync(
                library,
                Localiser,
                [.. this.Lines],
                allowNoPrice: false,
                MadeProductFacts,
                cancellationToken);
            RaiseSummary();
            if (refused is null)
            {
                return true;
            }

            SetRefusal(refused);
            // A failed make sets costAsked back to false, so the next Save asks the cost questions
            // again against the lines as they then stand.
            costAsked = false;
            return false;
        }
        finally
        {
            busy = false;
            Notify(nameof(IsBusy));
            Notify(nameof(CanSaveNow));
        }
    }

    /// <summary>The boxes blank at Save, restated as one panel above the lines overlay.</summary>
    public EmptyLinesNotice EmptyLines { get; }

    /// <summary>Takes away every blank box a keeper's row brought in, and nothing else.</summary>
    public int RemoveEmptyLines()
    {
        // Only blank lines that came with a main product are removed. A blank line the cashier
        // added stays and is still refused at Save.
        var blank = this.Lines.Where(static line => line.CameWithMainProduct && line.HasNoQuantity).ToArray();
        foreach (var line in blank)
        {
            this.Lines.Remove(line);
        }

        // The notice is about the lines it names, and none of them remain.
        EmptyLines.Hide();
        if (blank.Length > 0)
        {
            AfterLinesChanged();
            notifier.Info(Localiser.Plural(
                VariantFanOutStringKeys.Removed,
                blank.Length,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = formatter.Count(blank.Length),
                }));
        }

        ScanFocusRequested?.Invoke(this, EventArgs.Empty);
        return blank.Length;
    }

    private async Task<IReadOnlyDictionary<Guid, PurchaseLineFacts>> SupplierFactsManyAsync(
        IReadOnlyList<Guid> productUids,
        CancellationToken cancellationToken)
    {
        var supplier = selectedSupplier?.Key is Guid value ? value : Guid.Empty;
        var place = selectedPlace?.Uid ?? Guid.Empty;
        var actor = services.Actors.BeginActionAs();   // the official vendor read for a live cashier (10.1)
        var read = await Task.Run(() => services.Purchasing.LineFacts.InvokeAsync(
                actor,
                new PurchaseLineFactsQuery(
                    supplier,
                    place,
                    productUids),
                cancellationToken),
            cancellationToken).ConfigureAwait(true);

        var map = new Dictionary<Guid, PurchaseLineFacts>();
        if (read.Verdict == GuardVerdict.Executed)
        {
            foreach (var row in read.Result ?? Array.Empty<PurchaseLineFacts>())
            {
                map[row.ProductUid] = row;
            }
        }
        return map;
    }

    /// <summary>
    /// Opens the device sheet against a line, where it has one to name the product from and
    /// one to invoice.
    /// </summary>
    public bool BeginDevices(ReceiptLineViewModel line, string? prefill = null)
    {
        ArgumentNullException.ThrowIfNull(line);
        // The sheet opens only while the cost dialog is shut, so the two overlays never show
        // together. An open sheet is never replaced.
        if (services.DeviceCapture is not { } panel || panel.IsOpen || !line.IsDeviceLine || IsCostDialogOpen)
        {
            return false;
        }

        var opened = false;
        OpenDeviceCapture(panel, line, prefill, ref opened);
        return opened;
    }

    private void OpenDeviceCapture(
        IDeviceCapturePanel panel,
        ReceiptLineViewModel line,
        string? prefill,
        ref bool opened)
    {
        // A panel that cannot begin capture leaves opened false, and BeginDevices reports that
        // nothing opened.
        if (panel is not IBeginsDeviceCapture intake)
        {
            return;
        }

        // The lines that carry the same physical arrival as this one are captured together.
        var family = PurchaseDeviceCosts.Family(this.Lines, line);
        // With cost hidden, the sheet shows no cost. The line's cost still goes in as
        // documentCost, so the costs written back stay tied to it.
        var showCost = showsCost ? line.EffectiveCost : null;
        var documentCost = line.EffectiveCost;
        var unit = showCost is { } costValue
            ? Localiser.Text(
                PurchaseDeviceStringKeys.CostEach,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["cost"] = formatter.Amount(costValue),
                })
            : null;

        // The codes on other lines, so the same unit is not booked twice on one page, and what
        // the order still expects.
        var (held, heldCosts) = PurchaseDeviceCosts.Held(family, documentCost);
        // Codes on lines outside this arrival are passed as duplicates, so one serial cannot be
        // booked twice in a receipt.
        var others = this.Lines
            .Where(other => !family.Contains(other))
            .SelectMany(static other => other.Devices)
            .SelectMany(static device => device.Codes)
            .Select(static code => code.Code)
            .ToArray();
        // The remaining count from the order, floored at zero, so an over-received order line caps
        // at 0 rather than going negative. Example: 5 ordered, 3 received gives 2.
        var ordered = line.Order is { } basis
            ? (int?)Math.Max(
                0m,
                basis.Ordered.ToDecimal() - basis.AlreadyReceived.ToDecimal())
            : null;

        intake.Begin(new DeviceCaptureHost(
            line.Product.ProductUid,
            line.ProductName,
            line.Product.DeviceType,
            unit,
            showCost is { } costRow ? formatter.Editable(costRow) : null,
            DeviceCaptureShape.Table,
            held,
            ordered,
            result =>
            {
                // The result is spread back over every line in the family, then the page's totals
                // and lot reads are refreshed.
                PurchaseDeviceCosts.Put(this.Lines, family, documentCost, result);
                AfterLinesChanged();
                ScanFocusRequested?.Invoke(this, EventArgs.Empty);
                return Task.CompletedTask;
            },
            FromCustomer: false,
            Prefill: prefill,
            OtherLines: others,
            PriceCeiling: DeviceCaptureCeilings.Of(line.Product),
            AsksRowCosts: true,
            CurrentCosts: heldCosts));
        opened = true;
    }

    /// <summary>
    /// When a pack code is not among the choices, a factor of 1 is used, meaning the own unit.
    /// </summary>
    private static long RootFactorOf(ReceiptLineViewModel line, string? unitCode)
        => line.PackChoices.FirstOrDefault(choice => !choice.IsOwn && string.Equals(choice.UnitCode, unitCode, StringComparison.Ordinal))
            ?.RootFactor ?? 1L;

    private async Task<IReadOnlyList<ReceiptProductFacts>> WithPacksAsync(
        IReadOnlyList<ReceiptProductFacts> facts,
        CancellationToken cancellationToken)
    {
        // Packs are read once for each distinct product, but every input record is returned in its
        // original order.
        var uids = facts.Select(static fact => fact.ProductUid).Distinct().ToArray();
        var packs = await Task.Run(() => services.Sources.Packs(uids), cancellationToken);
        return facts.Select(each => packs.TryGetValue(each.ProductUid, out var scheme)
            ? each with { Packs = scheme }
            : each).ToArray();
    }

    public void RemoveLine(ReceiptLineViewModel line)
    {
        if (Lines.Remove(line))
        {
            AfterLinesChanged();
        }
    }

    public bool OpenSerials()
        => OffersSerials && services.RouteStock(StockIntent.AddSerials(serialProductUid));

    public async Task SaveAsync(bool thenEnterBill = false, CancellationToken cancellationToken = default)
    {
        // Save is ignored while busy or while the cost questions are open. An answer finishes the
        // save through AnswerCostAsync.
        if (busy || IsCostDialogOpen)
        {
            return;
        }

        // Continuing to the bill is honoured only where bill entry is allowed.
        enterBill = thenEnterBill && canEnterBill;
        refusal = string.Empty;
        supplierMessage = string.Empty;
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
        Notify(nameof(SupplierMessage));

        if (!Validate())
        {
            return;
        }

        // Making the library's products happens first, and in place; the same press carries on
        // to the cost questions and the save below once every product has been made.
        if (!await MakeLibraryProductsAsync(cancellationToken))
        {
            return;
        }

        // The questions are asked once for each attempt. A refusal later on resets costAsked so
        // that corrected lines are asked again.
        if (!costAsked && canSetCost)
        {
            await BuildCostQuestionsAsync(cancellationToken);
            // costAsked is set even when there are no questions, so a retry after a failed commit
            // does not rebuild them needlessly.
            costAsked = true;
            if (costQuestions.Count > 0)
            {
                costIndex = 0;
                OpenCostQuestion();
                return;
            }
        }

        await CommitAsync(cancellationToken);
    }

    /// <summary>Records the preview's answer and carries on, to the next question or to the receipt.</summary>
    public async Task AnswerCostAsync(CancellationToken cancellationToken = default)
    {
        if (!IsCostDialogOpen)
        {
            return;
        }

        // Answers are kept by position, matching costQuestions index for index. Anything but "yes"
        // counts as keeping the old cost.
        costAnswers.Add(selectedCostChoice?.Key == "yes");
        costIndex++;

        if (IsCostDialogOpen)
        {
            OpenCostQuestion();
            return;
        }

        RaiseDialog();
        await CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Cancelling drops every answer and lets the next Save ask again from the first question.
    /// </summary>
    public void CancelCost()
    {
        costIndex = -1;
        costQuestions.Clear();
        costAnswers.Clear();
        costAsked = false;
        RaiseDialog();
    }

    protected override void Resolve()
    {
        Words = GoodsReceivedText.Words(Localiser, keys);

        EmptyLines.Refresh();

        // The chosen mode is carried across a language change by its mode value, because the items
        // are rebuilt with new words. Steps is the default.
        var chosen = (selectedScanMode?.Mode) ?? ReceiptScanMode.Steps;
        ScanModes.Clear();
        ScanModes.Add(new ReceiptScanModeItem(
            ReceiptScanMode.Steps,
            Localiser.Text(GoodsReceivedStringKeys.ScanModeSteps),
            Localiser.Text(GoodsReceivedStringKeys.ScanModeStepsHint)));
        ScanModes.Add(new ReceiptScanModeItem(
            ReceiptScanMode.KeepScanning,
            Localiser.Text(GoodsReceivedStringKeys.ScanModeKeep),
            Localiser.Text(GoodsReceivedStringKeys.ScanModeKeepHint)));
        selectedScanMode = ScanModes.First(item => item.Mode == chosen);

        // Each line resolves its own words.
        foreach (var line in Lines)
        {
            line.Refresh();
        }
        RaisePrices();
    }

    // ---- seams -------------------------------------------------------------------------

    private string Text(ResourceKey key) => Localiser.Text(key);

    private ReceiptLineViewModel NewLine(
        ReceiptProductFacts facts,
        ReceiptOrderBasis? basis,
        Money? lastCost,
        Quantity quantity,
        PurchaseLineFacts? supplierFacts = null)
        // What this supplier and place were last paid and the unit sold at.
        => new(
            Localiser,
            formatter,
            facts,
            basis,
            lastCost,
            quantity,
            showsCost,
            expiryInBuild: services.ExpiryInBuild,
            tolerancePercent: services.Tolerance(),
            changed: () =>
            {
                EmptyLines.Hide();
                refusal = string.Empty;
                RaiseSummary();
            },
            supplierFacts: supplierFacts,
            takesDevices: services.DeviceCapture is not null,
            priceContext: priceContext);

    private async Task<PurchaseLineFacts?> SupplierFactsAsync(Guid productUid, CancellationToken cancellationToken)
    {
        var supplier = selectedSupplier?.Key is Guid value ? value : Guid.Empty;
        var place = selectedPlace?.Uid ?? Guid.Empty;
        var read = await services.Purchasing.LineFacts.InvokeAsync(
                services.Actors.BeginActionAs(),
                new PurchaseLineFactsQuery(supplier, place, [productUid]),
                cancellationToken);
        return read.Verdict == GuardVerdict.Executed
            ? (read.Result ?? []).FirstOrDefault(row => row.ProductUid == productUid)
            : null;
    }

    private void ResetOrderChoices()
    {
        // Clearing the list under reconciling keeps the SelectedOrder setter from reacting to the
        // binding's reset.
        reconciling = true;
        OrderChoices.Clear();
        OrderChoices.Add(new ReceiptOrderChoice(null, Localiser.Text(GoodsReceivedStringKeys.OrderNone)));
        selectedOrder = OrderChoices[0];
        reconciling = false;
        Notify(nameof(SelectedOrder));
    }

    private async Task ReloadOrdersAsync(CancellationToken cancellationToken = default)
    {
        var chosen = selectedOrder?.OrderUid;
        var supplier = selectedSupplier?.Key is Guid value ? (Guid?)value : null;

        // The "no order" choice is always first, even when no supplier is chosen or the order read
        // is refused.
        var choices = new List<ReceiptOrderChoice> { new(null, Localiser.Text(GoodsReceivedStringKeys.OrderNone)) };
        if (supplier is not null)
        {
            // At most 50 open orders (Confirmed or Partial) are listed for the supplier.
            var page = await services.Purchasing.Orders.InvokeAsync(
                services.Actors.BeginActionAs(),   // official read for a cashier workflow (10.1)
                new PurchaseOrderQuery
                {
                    Today = services.Today(),
                    SupplierUid = supplier,
                    // Both open kinds: which one is received against is worked out once a
                    // choice is made.
                    Statuses =
                    [
                        PurchaseOrderStatus.Sent, PurchaseOrderStatus.PartReceived,
                    ],
                    Limit = 50,
                },
                cancellationToken);
            if (page.Verdict == GuardVerdict.Executed)
            {
                foreach (var row in page.Result?.Rows ?? Array.Empty<PurchaseOrderRow>())
                {
                    choices.Add(new ReceiptOrderChoice(row.OrderUid, OrderLabel(row.DocumentNumber, row.Total)));
                }
            }
        }

        // The list is rebuilt under reconciling, so clearing it cannot drive SelectedOrder through
        // its setter and fill lines from an order.
        reconciling = true;
        OrderChoices.Clear();
        foreach (var choice in choices)
        {
            OrderChoices.Add(choice);
        }

        // The previous choice is kept if the new list still has it. Otherwise the selection falls
        // back to the "no order" entry, which is always at index 0.
        selectedOrder = OrderChoices.FirstOrDefault(choice => choice.OrderUid == chosen) ?? OrderChoices[0];
        reconciling = false;
        Notify(nameof(SelectedOrder));
        Notify(nameof(HasOrder));
        Notify(nameof(SupplierIsLocked));
        Notify(nameof(SupplierIsEditable));
    }

    private string OrderLabel(string number, Money total)
        => showsCost
            ? GoodsReceivedText.Say(
                Localiser,
                GoodsReceivedStringKeys.OrderChoice,
                ("order", number),
                ("total", formatter.Amount(total)))
            : GoodsReceivedText.Say(Localiser, GoodsReceivedStringKeys.OrderChoicePlain, ("order", number));

    private async Task ChooseOrderAsync(Guid? orderUid, CancellationToken cancellationToken = default)
    {
        if (orderUid is not { } order)
        {
            orderNumber = string.Empty;
            foreach (var line in Lines)
            {
                line.SetOrder(null);
            }

            RaiseOrderState();
            return;
        }

        var read = await services.Purchasing.Order.InvokeAsync(
            services.Actors.BeginActionAs(),   // official read for a cashier workflow (10.1)
            new PurchaseOrderReference(order),
            cancellationToken);
        // A refused or closed order changes nothing. The previous order, supplier and lines all
        // stay as they were.
        if (read.Verdict != GuardVerdict.Executed)
        {
            SetRefusal(GoodsReceivedText.Guard(Localiser, read.Verdict));
            return;
        }

        if (read.Result is not { } detail || !PurchaseOrderStatuses.IsOpen(detail.Status))
        {
            SetRefusal(Localiser.Text(GoodsReceivedStringKeys.VOrderClosed));
            return;
        }

        orderNumber = detail.DocumentNumber;

        // The reconciling flag stops the supplier setter from starting its own order reload and
        // summary refresh. Those would replace OrderChoices while this method is still choosing
        // within it.
        reconciling = true;
        selectedSupplier = SupplierOptions.FirstOrDefault(option => option.Key is Guid key && key == detail.SupplierUid)
                           ?? new PickerOption(detail.SupplierUid, detail.SupplierName, string.Empty);
        reconciling = false;
        Notify(nameof(SelectedSupplier));

        // An order not in the list is added to it, so the pick names the one order in hand.
        if (!OrderChoices.Any(choice => choice.OrderUid == order))
        {
            reconciling = true;
            OrderChoices.Add(new ReceiptOrderChoice(order, OrderLabel(detail.DocumentNumber, detail.Total)));
            reconciling = false;
        }

        // First() cannot fail here, because the block above guarantees that a choice with this
        // order exists.
        reconciling = true;
        selectedOrder = OrderChoices.First(choice => choice.OrderUid == order);
        reconciling = false;
        Notify(nameof(SelectedOrder));

        // The version moves before the old lines go, so a library make that is still awaiting sees
        // the change as soon as it resumes.
        documentVersion++;
        Lines.Clear();
        var drawn = new List<(PurchaseOrderLineView Open, ReceiptProductFacts Facts)>(detail.Lines.Count);
        foreach (var open in detail.Lines)
        {
            // Lines with nothing left to come, or whose product the catalogue no longer knows, are
            // dropped before the pack read. Index i of packed then matches index i of drawn.
            if (open.StillToCome.ToDecimal() > 0m && services.Sources.ProductFacts(open.ProductUid) is { } facts)
            {
                drawn.Add((open, facts));
            }
        }

        // One catalogue read for every line's packs, in place of one per line.
        var packed = await WithPacksAsync(drawn.Select(static item => item.Facts).ToArray(), cancellationToken);

        for (var index = 0; index < drawn.Count; index++)
        {
            var (open, available) = drawn[index];
            var facts = packed[index];
            // The && binds tighter than ||. A line is skipped when it is serial-tracked with no
            // capture here, or when it is not stocked at all.
            if (facts.IsSerialTracked && services.DeviceCapture is null || !facts.IsStocked)
            {
                SetScanNotice(GoodsReceivedText.Say(
                    Localiser,
                    facts.IsSerialTracked ? GoodsReceivedStringKeys.LineSerial : GoodsReceivedStringKeys.LineNotStocked,
                    ("product", facts.Name)));
                // Only the serial case offers the link to the product's own page. A product that
                // is not stocked only gets the notice.
                if (facts.IsSerialTracked)
                {
                    serialProductUid = facts.ProductUid;
                    Notify(nameof(OffersSerials));
                }

                continue;
            }

            // What is still to come, not what was ordered: "four bags were ordered, two were
            // received yesterday, so two remain". A serial-tracked line starts at zero.
            var line = NewLine(facts, new ReceiptOrderBasis(
                open.LineUid,
                open.Ordered,
                open.Received,
                open.UnitCost,
                open.Pack ?? WrittenPack.None,
                open.LineTotal), null, facts.IsSerialTracked
                    ? Quantity.Zero(open.StillToCome.Unit) : open.StillToCome);
            // Four cartons is four cartons, said in the pack the order was written in.
            if (open.Pack is { IsPack: true } written
                && TalroVia.Domain.Procurement.PackedLines.TryExpress(open.StillToCome.ScaledUnits, written.Factor, out var packs))
            {
                var choice = PackEntry.FindChoice(line.PackChoices, written.UnitCode, written.Factor);
                if (choice is not null && !choice.IsOwn)
                {
                    line.SetPack(choice, packs);
                }
            }

            Lines.Add(line);
        }

        RaiseOrderState();
        AfterLinesChanged();
    }

    private void RaiseOrderState()
    {
        Notify(nameof(HasOrder));
        Notify(nameof(SupplierIsLocked));
        Notify(nameof(SupplierIsEditable));
        Notify(nameof(Aside));
        RaiseSummary();
    }

    private void AfterLinesChanged()
    {
        EmptyLines.Hide();
        Notify(nameof(HasLines));
        Notify(nameof(BarLead));
        Notify(nameof(HasNoLines));
        // Redrawn as a whole: the columns belong to the container, and only when one of its
        // rows offers something to write in them.
        Notify(nameof(ExpiryHeader));
        Notify(nameof(ShowsExpiryColumn));
        Notify(nameof(ExpiryNote));
        RaisePrices();
        ScheduleLotReads();
        RaiseSummary();
    }

    /// <summary>The price column, the MRP column and the card's sentence about them.</summary>
    private void RaisePrices()
    {
        Notify(nameof(ShowsPriceColumns));
        Notify(nameof(PriceHeader));
        Notify(nameof(MrpHeader));
        Notify(nameof(PricesNote));
        Notify(nameof(CardNote));
    }

    /// <summary>
    /// One more pass reading the lots in stock for the lines that want them, in one grouped
    /// read rather than one per line.
    /// </summary>
    private void ScheduleLotReads()
    {
        // Only lines still wanting their lots are read. If none want them, no pass is chained and
        // lotReads stays as it was.
        var lines = Lines.Where(static line => line.Prices.WantsLotsInStock).ToArray();
        if (lines.Length == 0)
        {
            return;
        }

        // Lines are marked before the read starts. The next ScheduleLotReads, which
        // AfterLinesChanged calls often, then skips them and does not read the same products
        // again.
        foreach (var line in lines)
        {
            line.Prices.MarkLotsAsked();
        }

        // This pass is chained onto the one already running, and the field always holds the newest
        // link. LotReadsAsync therefore settles only once every pass scheduled so far has
        // finished.
        var earlier = lotReads;
        lotReads = ReadLotsInStockAsync(earlier, lines);
    }

    private async Task ReadLotsInStockAsync(Task earlier, ReceiptLineViewModel[] lines)
    {
        var uids = lines.Select(static line => line.Product.ProductUid).Distinct().ToArray();
        try
        {
            // Never cancelled: a cancelled pass would fill some slots and not others.
            var balances = await Task.Run(
                () => prices.LotsInStockAsync(uids, CancellationToken.None),
                CancellationToken.None).ConfigureAwait(true);

            foreach (var line in lines)
            {
                line.Prices.SetLotsInStock(
                    balances.TryGetValue(line.Product.ProductUid, out var held) ? held : []);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failed read writes nothing: the empty slot was already the answer to no.
        }

        // The earlier pass is awaited only after this pass has written its own slots, so awaiting
        // the latest task also waits for every pass before it. Passes never cancel one another.
        // Each one fills only the lines it was handed.
        await earlier.ConfigureAwait(true);
    }

    private void RaiseSummary()
    {
        Notify(nameof(LinesText));
        Notify(nameof(ShowsDevices));
        Notify(nameof(DevicesCountText));
        Notify(nameof(PiecesText));
        Notify(nameof(ShowsPieces));
        Notify(nameof(WorthText));
        Notify(nameof(ShowsWorth));
        Notify(nameof(Sentence));
        Notify(nameof(StaysOpen));
        Notify(nameof(HasStaysOpen));
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
        Notify(nameof(HasLibraryLines));
        Notify(nameof(LibraryMakesText));
        Notify(nameof(HasLibraryMakes));
        Notify(nameof(LibraryNeedsPriceText));
        Notify(nameof(HasLibraryNeedsPrice));
        Notify(nameof(CanSaveNow));
    }

    /// <summary>
    /// Null means two lines disagree on base unit. An empty page also gives null.
    /// </summary>
    private Unit? SingleUnit()
    {
        Unit? unit = null;
        foreach (var line in Lines)
        {
            if (unit is null)
            {
                unit = line.Product.BaseUnit;
            }
            else if (!unit.Equals(line.Product.BaseUnit))
            {
                return null;
            }
        }

        return unit;
    }

    private Quantity TotalQuantity(Unit unit)
    {
        var total = Quantity.Zero(unit);
        foreach (var line in Lines)
        {
            if (line.IsDeviceLine)
            {
                continue;
            }

            // Device lines and lines with no positive quantity add nothing to the total.
            if (line.TypedQuantity is { } quantity && quantity.ScaledUnits > 0)
            {
                total += quantity;
            }
        }

        return PackEntry.InOwnUnit(total, Lines.Select(static line => line.SelectedPackChoice is { IsOwn: true } own ? own.EntryUnit : null));
    }

    private Money? TotalWorth()
    {
        if (!showsCost || Lines.Count == 0)
        {
            return null;
        }

        var total = Money.Zero(services.Currency);
        var any = false;
        foreach (var line in Lines)
        {
            if (line.Worth() is { } worth)
            {
                total += worth;
                any = true;
            }
        }

        // Null, not zero, when no line has a worth yet, so the total is hidden instead of reading
        // zero.
        return any ? total : null;
    }

    private string AddsText()
    {
        var devices = Lines.Where(static line => line.IsDeviceLine).Sum(static line => line.Devices.Count);
        if (devices == 0)
        {
            return AddsGoodsText();
        }

        var word = Localiser.Plural(
            PurchaseDeviceStringKeys.AddsDevices,
            devices,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = formatter.Count(devices),
            });
        return Lines.Any(static line => !line.IsDeviceLine)
            ? Localiser.Text(
                PurchaseDeviceStringKeys.AddsBoth,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["devices"] = word,
                    ["rest"] = AddsGoodsText(),
                })
            : word;
    }

    private string AddsGoodsText()
    {
        if (SingleUnit() is not { } unit)
        {
            return GoodsReceivedText.Say(
                Localiser,
                GoodsReceivedStringKeys.AddsProducts,
                ("count", formatter.Count(Lines.Count)));
        }

        var total = TotalQuantity(unit);

        // Bought in a pack, said in the pack's own units with its own word, which is how the
        // supplier will describe it to you when they ring about the order.
        if (Lines.Any(line => line.SelectedPackChoice is { IsOwn: false }))
        {
            // The first line with base names speaks for all of them. That holds because SingleUnit
            // has already shown they share a base unit.
            var better = Lines.Select(static line => line.Product.Packs?.BaseNames).FirstOrDefault(static names => names is not null);
            if (better is { } names)
            {
                return formatter.QuantityPlain(total)
                    + " " + PackUnitWords.WordsOf(Localiser, names, total.ToDecimal() == 1m);
            }
        }

        return QuantityInSentence.Say(Localiser, formatter, total, new PackUnitNameSource(services.Sources.UnitNames));
    }

    private string SplitText()
    {
        // The pack split is said once, in the sentence above the items list.
        if (Lines.Count < 2 || SingleUnit() is null || !Lines.Any(line => line.SelectedPackChoice is { IsOwn: false }))
        {
            return string.Empty;
        }

        var parts = Lines
            .Select(line => line.TypedQuantity is { } quantity && quantity.ScaledUnits > 0
                ? formatter.QuantityPlain(quantity)
                : string.Empty)
            .ToArray();
        // One line without a quantity hides the whole split.
        if (parts.Any(static part => part.Length == 0))
        {
            return string.Empty;
        }

        return parts.Length == 2
            ? GoodsReceivedText.Say(
                Localiser,
                PurchasePackStringKeys.SplitPair,
                ("first", parts[0]),
                ("second", parts[1]))
            : string.Join(", ", parts);
    }

    private bool Validate()
    {
        // Each complaint carries the box it refers to, so the focus mover can put the cursor
        // in before a carriage-return submit.
        if (selectedSupplier?.Key is not Guid)
        {
            supplierMessage = Localiser.Text(GoodsReceivedStringKeys.VSupplierRequired);
            Notify(nameof(SupplierMessage));
            return false;
        }

        if (Lines.Count == 0)
        {
            notifier.Warning(Localiser.Text(GoodsReceivedStringKeys.VNoLines));
            return false;
        }

        // The lines whose every entry box is blank are named together in one notice, which
        // also offers to take away those a keeper's row brought in.
        var emptyLines = this.Lines.Where(static line => line.HasNoQuantity).ToArray();
        if (emptyLines.Length > 0)
        {
            foreach (var line in emptyLines.Where(static line => !line.IsDeviceLine))
            {
                line.Quantity.Refuse(Localiser.Text(GoodsReceivedStringKeys.VQuantity));
            }

            EmptyLines.Show(emptyLines.Length, emptyLines.Count(static line => line.CameWithMainProduct));
            return false;
        }

        EmptyLines.Hide();

        var valid = true;
        LineBoxFocusEventArgs? focus = null;
        foreach (var line in Lines)
        {
            var quantityFine = line.Quantity.Check() is { Blocks: false };
            var costFine = !showsCost || line.Cost.Check() is { Blocks: false };
            // A quantity that parses but is zero or negative is refused as if it were blank.
            if (quantityFine && line.TypedQuantity is not { ScaledUnits: > 0 })
            {
                line.Quantity.Refuse(Localiser.Text(GoodsReceivedStringKeys.VQuantity));
                quantityFine = false;
            }

            // An expiry typed that is no real date is refused in words, not dropped.
            if (line.ShowsExpiry && line.ExpiryDate is null && line.ExpiryText is { Length: > 0 } typedExpiry
                && InputMessages.Text(Localiser, line.ExpiryRule.Validate(typedExpiry)) is { } notADate)
            {
                line.Refuse(notADate);
                focus ??= new LineBoxFocusEventArgs(line, LineBox.Expiry);
            }

            if (!quantityFine || !costFine || line.IsRefused)
            {
                valid = false;
                // The line grid shows a line's problem, not its boxes' messages, so a refused box says why there.
                if (!line.IsRefused) line.Refuse(!quantityFine ? line.Quantity.Message : line.Cost.Message);
            }

            // The first price box refused is the one the cursor is brought to.
            if (line.Prices.Check() is { } refusedBox)
            {
                valid = false;
                // The save says why, where the cursor alone would only land in the box.
                if (focus is null) notifier.Warning(line.ProductName + ": " + (refusedBox is LineBox.Price ? line.PriceBox : line.MrpBox).Message);
                focus ??= new LineBoxFocusEventArgs(line, refusedBox);
            }
        }

        if (focus is not null)
        {
            LineBoxFocusRequested?.Invoke(this, focus);
        }

        return valid;
    }

    private async Task BuildCostQuestionsAsync(CancellationToken cancellationToken)
    {
        costQuestions.Clear();
        costAnswers.Clear();
        var place = selectedPlace?.Uid ?? Guid.Empty;

        foreach (var line in Lines)
        {
            // Only lines that build, and whose product has a positive default cost, can be asked
            // about.
            if (line.ToLine() is not { } built || line.Product.DefaultCost is not { ScaledUnits: > 0 } onFile)
            {
                continue;
            }

            // The default is stored against the product's own unit, so a pack's price is put
            // down to one unit of it before anything is compared.
            var ownFactor = PackEntry.OwnFactor(line.Product.ProductUnit);
            var typed = built.UnitCost;
            if (ownFactor > 1)
            {
                if (PackEntry.CostPerOwnUnit(built.LineTotal, built.Quantity, ownFactor) is not { } perOwn)
                {
                    // If no per-own-unit figure can be worked out, the line is not asked about, so
                    // no wrong comparison is put to the cashier.
                    continue;
                }

                typed = perOwn;
            }

            // An unchanged cost asks nothing.
            if (typed == onFile)
            {
                continue;
            }

            var preview = await services.Purchasing.CostPreview.InvokeAsync(
                services.Actors.BeginActionAs(),
                new AverageCostQuestion(line.Product.ProductUid, place, built.Quantity, built.UnitCost, built.LineTotalAsWritten),
                cancellationToken);
            var average = preview.Verdict == GuardVerdict.Executed ? preview.Result : null;
            var inOwnUnit = QuantityInOwnUnit(built.Quantity, line.Product.ProductUnit, ownFactor);
            // Example of the figure on file: 24 base units with a factor of 12 is 2 own units, and
            // 2 × 100 is 200.
            var worthOnFile = ownFactor <= 1
                ? new GoodsReceiptLine(line.Product.ProductUid, built.Quantity, onFile).LineTotal
                : onFile.Multiply(inOwnUnit.ToDecimal(), RoundingMode.ToNearestEven);
            costQuestions.Add(new CostQuestion(line, typed, onFile, inOwnUnit, ownFactor > 1 ? InOwnUnit(average, ownFactor) : average, built.LineTotal, worthOnFile, ownFactor));
        }
    }

    /// <summary>The average-cost preview per own unit: each cost on file is for one base unit.</summary>
    private static AverageCostPreview? InOwnUnit(AverageCostPreview? preview, long ownFactor)
        => preview is not { } shown
            ? null
            : shown with
            {
                Before = shown.Before?.Multiply(ownFactor, RoundingMode.ToNearestEven),
                After = shown.After?.Multiply(ownFactor, RoundingMode.ToNearestEven),
            };

    private static Quantity QuantityInOwnUnit(Quantity baseQuantity, Unit? ownUnit, long ownFactor)
        => ownFactor <= 1 || ownUnit is null
            ? baseQuantity
            : Quantity.FromScaledUnits(
                (long)decimal.Round((decimal)baseQuantity.ToBase().ScaledUnits / ownFactor, 0, MidpointRounding.AwayFromZero),
                ownUnit);

    /// <summary>
    /// A rate is shown with its unit beside it: "2,250 a bag", not a number whose unit lives
    /// nowhere at all.
    /// </summary>
    private string RateOf(CostQuestion question, Money amount)
    {
        var figure = formatter.Amount(amount);
        // A factor of 1 means the default is already per base unit, so the bare amount is shown.
        if (question.OwnFactor <= 1)
        {
            return figure;
        }

        var pack = question.Line.Product.Packs;
        var name = (pack?.ProductNames is { } names ? names.Name : null) ?? question.Line.Product.ProductUnit?.Code ?? string.Empty;
        return name.Length > 0 ? figure + " " + PackEntry.CostUnit(Localiser, name) : figure;
    }

    private void OpenCostQuestion()
    {
        var question = costQuestions[costIndex];
        CostChoices.Clear();
        var prompt = question.Preview is { Before: { } before, After: { } after }
            ? GoodsReceivedText.Say(
                Localiser,
                GoodsReceivedStringKeys.CostYesAverage,
                ("product", question.Line.ProductName),
                ("before", formatter.AmountPlain(before)),
                ("after", formatter.AmountPlain(after)),
                ("typed", RateOf(question, question.Typed)))
            : GoodsReceivedText.Say(
                Localiser,
                GoodsReceivedStringKeys.CostYesPlain,
                ("product", question.Line.ProductName),
                ("typed", RateOf(question, question.Typed)));
        CostChoices.Add(new ReasonChoice("yes", Localiser.Text(GoodsReceivedStringKeys.CostYes), prompt));
        CostChoices.Add(new ReasonChoice(
            "no",
            Localiser.Text(GoodsReceivedStringKeys.CostNo),
            GoodsReceivedText.Say(
                Localiser,
                GoodsReceivedStringKeys.CostNoLine,
                ("previous", RateOf(question, question.Previous)),
                ("typed", RateOf(question, question.Typed)))));
        selectedCostChoice = CostChoices[0];
        RaiseDialog();
    }

    private void RaiseDialog()
    {
        Notify(nameof(IsCostDialogOpen));
        Notify(nameof(CostTitle));
        Notify(nameof(CostIntro));
        Notify(nameof(CostAsk));
        Notify(nameof(SelectedCostChoice));
        DialogChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task CommitAsync(CancellationToken cancellationToken)
    {
        // A line that does not build makes the counts differ, and the save is refused without
        // anything being written.
        var built = Lines.Select(static line => line.ToLine()).OfType<GoodsReceiptLine>().ToArray();
        if (built.Length != Lines.Count
            || selectedSupplier?.Key is not Guid supplier
            || selectedPlace is not { } place)
        {
            SetRefusal(Localiser.Text(GoodsReceivedStringKeys.VOther));
            return;
        }

        busy = true;
        Notify(nameof(IsBusy));

        try
        {
            var actor = services.Actors.BeginActionAs();

            // Read before anything is written, so that a refusal in the price sheet leaves
            // the documents as the cashier sees them, and applied only once the goods are in.
            var priceSave = await PurchasePriceSave.PrepareAsync(prices, Lines, cancellationToken);

            var request = new ReceiveGoods(
                clientKey,
                supplier,
                selectedOrder?.OrderUid,
                place.Uid,
                ReceivedAtUtc: null,
                deliveryNote.Trim(),
                string.Empty,
                built,
                Lines.Select(static line => line.IsDeviceLine ? line.Devices : null!).ToArray());
            var received = await services.Purchasing.Receive.InvokeAsync(actor, request, cancellationToken);

            if (received.Verdict != GuardVerdict.Executed)
            {
                SetRefusal(GoodsReceivedText.Guard(Localiser, received.Verdict));
                return;
            }

            var outcome = received.Result;
            if (!outcome.Applied && outcome.Verdict == GoodsReceiptVerdict.LotOrExpiryRequired)
            {
                // Nothing of the delivery has been written, so the cashier corrects the rows
                // the service named and presses Save again. The first named row is also the
                // box the cursor is brought to.
                LineBoxFocusEventArgs? tracking = null;
                foreach (var finding in outcome.TrackingFindings ?? [])
                {
                    // Findings that point outside the current lines are ignored.
                    if (finding.Line >= 0 && finding.Line < Lines.Count)
                    {
                        Lines[finding.Line].Refuse(
                            GoodsReceivedText.TrackingLine(Localiser, Lines[finding.Line].ProductName, finding));
                        tracking ??= LineBoxFocusEventArgs.For(Lines[finding.Line], finding);
                    }
                }

                SetRefusal(GoodsReceivedText.Save(Localiser, outcome.Verdict, string.Empty));
                // costAsked is reset so that the next Save asks again about the corrected lines.
                costAsked = false;
                if (tracking is not null)
                {
                    LineBoxFocusRequested?.Invoke(this, tracking);
                }

                return;
            }

            if (!outcome.Applied)
            {
                // RefusedLine names a row only when it falls within the lines. Otherwise the
                // sentence names no product.
                var name = outcome.RefusedLine is >= 0 and var where && where < Lines.Count
                    ? Lines[where].ProductName
                    : string.Empty;
                var named = GoodsReceivedText.Save(Localiser, outcome.Verdict, name);
                if (outcome.RefusedLine is >= 0 and var located && located < Lines.Count)
                {
                    Lines[located].Refuse(named);
                }

                // A device arrival that did not record names its row the same way.
                foreach (var bad in (outcome.DeviceFindings ?? [])
                    .Select(static finding => finding.Line).Distinct())
                {
                    if (bad >= 0 && bad < Lines.Count)
                    {
                        Lines[bad].Refuse(GoodsReceivedText.Save(Localiser, outcome.Verdict, Lines[bad].ProductName));
                    }
                }

                SetRefusal(named);
                costAsked = false;
                return;
            }

            // The library's word list is rebuilt off the caller.
            if (services.Library is { } library)
            {
                // The refresh is fire-and-forget. A library failure never holds up the saved
                // receipt.
                _ = Task.Run(library.Refresh);
            }

            // The default cost is written after the goods, and each line separately, so a
            // refusal here degrades to a sentence that the old price stands.
            var costNotice = await ApplyCostChoicesAsync(actor, cancellationToken);

            // Written after the goods, each line on its own, so nothing that was filed is lost
            // because a rate could not be.
            await priceSave.ApplyAsync(prices, actor, cancellationToken);

            var unit = SingleUnit();
            var summary = unit is null
                ? string.Empty
                : QuantityInSentence.Say(Localiser, formatter, TotalQuantity(unit), new PackUnitNameSource(services.Sources.UnitNames));

            // The page's saved callback runs before the price notices, so those appear after the
            // receipt message.
            await saved(new SavedReceipt(outcome.ReceiptUid, outcome.DocumentNumber, summary, enterBill, costNotice));

            // Said once the saved sentence has gone to the page.
            priceSave.Report(notifier, Localiser, formatter);
        }
        finally
        {
            busy = false;
            Notify(nameof(IsBusy));
        }
    }

    private async Task<string> ApplyCostChoicesAsync(UserActor actor, CancellationToken cancellationToken)
    {
        var sentences = new List<string>();
        // Both counts bound the loop, so a question left unanswered writes nothing.
        for (var index = 0; index < costQuestions.Count && index < costAnswers.Count; index++)
        {
            if (!costAnswers[index])
            {
                continue;
            }

            var question = costQuestions[index];
            // Each default is written on its own. One that fails becomes a sentence, and the rest
            // still go through.
            var changed = await services.Sources.SetDefaultCostAsync(actor, question.Line.Product.ProductUid, question.Typed, cancellationToken);
            sentences.Add(changed
                ? GoodsReceivedText.Say(
                    Localiser,
                    GoodsReceivedStringKeys.CostUpdatedNotice,
                    ("product", question.Line.ProductName),
                    ("cost", RateOf(question, question.Typed)))
                : GoodsReceivedText.Say(
                    Localiser,
                    GoodsReceivedStringKeys.CostFailedNotice,
                    ("product", question.Line.ProductName)));
        }

        // The questions are cleared after a successful save, so the next receipt starts fresh.
        costQuestions.Clear();
        costAnswers.Clear();
        costIndex = -1;
        RaiseDialog();
        return string.Join(' ', sentences);
    }

    private void SetRefusal(string sentence)
    {
        refusal = sentence;
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
    }

    /// <summary>A problem the cashier fixes and sees where they are, rather than a statement the page keeps.</summary>
    private void SetScanNotice(string sentence)
    {
        // The notice goes to the notifier, not the refusal line, so it never blocks a save.
        notifier.Warning(sentence);
        Notify(nameof(HasScanChoices));
    }

    private void ClearScan()
    {
        // Clearing the scan also withdraws any offer to receive serials on their own page.
        serialProductUid = Guid.Empty;
        ScanChoices.Clear();
        scanText = string.Empty;
        Notify(nameof(ScanText));
        Notify(nameof(HasScanChoices));
        Notify(nameof(OffersSerials));
    }

    private sealed record CostQuestion(ReceiptLineViewModel Line, Money Typed, Money Previous, Quantity Quantity, AverageCostPreview? Preview, Money Worth, Money WorthOnFile, long OwnFactor);
}

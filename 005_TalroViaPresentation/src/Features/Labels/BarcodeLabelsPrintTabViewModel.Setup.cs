/*
 * Holds the state of the labels print pane and loads it. The constructor builds the pack list,
 * preferring the stock coded "a4-21", sets up the input rules and runs a first Resolve with only
 * the packs. LoadAsync reads the printer, composer, factory, sources, per-pack start labels and
 * any intent lines off the calling thread. It then writes them into the fields on the resumed
 * context and applies the intent last. Setters mostly store a value and hand on to Notify,
 * OnPaperChanged, OnDesignChanged or ScheduleRefresh, so that the shared preview refresh picks the
 * change up.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Input;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// The labels page's print pane.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public sealed partial class BarcodeLabelsPrintTabViewModel : LocalisedViewModel
{
    /// <summary>
    /// Source of every delegate used here; localiser and formatter are copied out of it once in the
    /// constructor.
    /// </summary>
    private readonly BarcodeLabelsPrintServices services;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly List<BarcodeLabelsPackChoice> packs;
    /// <summary>
    /// Composer and factory stay null until LoadAsync assigns them from the services.
    /// </summary>
    private DesignedLabelComposer composer;
    private LabelRunRequestFactory factory;
    private bool bootstrapped;
    /// <summary>
    /// Next label position per pack code, compared ordinally; refilled on every load and read
    /// through StartLabelOf.
    /// </summary>
    private readonly Dictionary<string, int> startLabels = new(StringComparer.Ordinal);
    private Guid? chosenDesignUid;
    private BarcodeLabelsPrinterFacts printer = BarcodeLabelsPrinterFacts.None;
    private BarcodeLabelsOutput output = BarcodeLabelsOutput.Sheet;
    private BarcodeLabelsPaper paper = BarcodeLabelsPaper.Plain;
    private LabelCutStyle cut = LabelCutStyle.Ruler;
    private BarcodeLabelsPackChoice selectedPack;
    private BarcodeLabelsDesignChoice selectedDesign;
    private BarcodeLabelsPrintRow selectedRow;
    private int copyIndex = 1;
    private int startLabel = 1;
    private int pageIndex;
    private string nudgeAcross;
    private string nudgeDown;
    private string setAllText = "1";
    private string searchText = string.Empty;
    private string status = string.Empty;
    private BannerKind banner;
    private LabelRunSourceDocument bannerDocument;
    private LinePromotion? bannerPromotion;
    private BarcodeLabelsSourceChoice selectedCategory;
    private BarcodeLabelsSourceChoice selectedSupplier;
    /// <summary>
    /// While true, the category and supplier setters ignore every write, so resetting those
    /// selections does not add rows.
    /// </summary>
    private bool settingSourceChoice;
    private bool useStockAsCopies;
    private BarcodeLabelsStockSource stockSource;
    private int stockFillVersion;
    /// <summary>
    /// Task of the most recent stock-copies switch, replaced on each change and exposed through
    /// StockFillSettled.
    /// </summary>
    private Task stockFill = Task.CompletedTask;

    /// <summary>The most the best-before-days box takes.</summary>
    public const int MaximumBestBeforeDays = 365;

    private string bestBeforeDaysText = "0";

    private const int ShortNameAbove = 26;
    private readonly List<DeviceChoiceRowViewModel> deviceRows = new();
    private readonly List<DeviceChoiceHeaderViewModel> deviceHeaders = new();
    private string deviceName = string.Empty;
    private string deviceFilter = string.Empty;
    private ListSelectionText deviceSelectionText;
    private ListSelection deviceSelection;
    private readonly Dictionary<Guid, Guid> scannedPacks = new();
    private LabelProductSource productSource;
    private int version;
    private CancellationTokenSource refreshCts;
    private Task refreshTask = Task.CompletedTask;
    private LabelRunPlan plan;
    private IReadOnlyList<DesignedLabelRequest> planRequests = Array.Empty<DesignedLabelRequest>();
    private LabelPicturePlan previewPlan;
    private SizeGaps sizeGaps;
    private LabelRunPageSummary pageSummary;
    private (int, int) previewMicrometres;
    private bool refreshFailed;
    private double previewZoom = 1d;
    /// <summary>
    /// Ten thousand micrometres, so nudges are capped at 10 mm each way.
    /// </summary>
    private const int MaximumNudgeMicrometres = 10000;
    private BarcodeLabelsDialog dialog;
    private CancellationTokenSource sendCts;
    private bool lastWasTest;
    private string dialogLead = string.Empty;
    private string dialogText = string.Empty;
    private string dialogNext = string.Empty;
    private bool sheetTestSheet;
    private bool sendingSheet;
    private bool choosingSheetDestination;
    private string footProducts = string.Empty;
    private string footLabels = string.Empty;
    private string footHeld = string.Empty;
    private string bannerTitle = string.Empty;
    private string printLabel = string.Empty;
    private string footerLead = string.Empty;
    private string footerRest = string.Empty;
    private bool footerIsWarning;
    private string previewNav = string.Empty;
    private string previewNavSub = string.Empty;
    private string previewCaption1 = string.Empty;
    private string previewCaption2 = string.Empty;
    private string heldText = string.Empty;
    private string heldFoot = string.Empty;
    private string sheetBig = string.Empty;
    private string sheetWord = string.Empty;
    private string sideLine1 = string.Empty;
    private string sideLine2 = string.Empty;
    private string sideLine3 = string.Empty;
    private string pageCaption = string.Empty;
    private IReadOnlyList<string> pageLines = Array.Empty<string>();

    /// <summary>
    /// Throws on null services. LabelStocks.Packs must hold at least one pack, because the fallback
    /// to packs[0] throws on an empty list.
    /// </summary>
    public BarcodeLabelsPrintTabViewModel(BarcodeLabelsPrintServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        localiser = services.Localiser;
        formatter = services.Formatter;
        PageKeys = new PageKeys(localiser, "labels",
            [SalesCommand.PageFind, SalesCommand.LabelsClearList, SalesCommand.PagePrint, SalesCommand.LabelsTestPrint]);
        packs = LabelStocks.Packs
            .Select(pack => new BarcodeLabelsPackChoice(pack, string.Empty, string.Empty))
            .ToList();
        // Prefers the pack coded "a4-21"; if no pack has that code, the first pack becomes the
        // selection.
        selectedPack = packs.FirstOrDefault(choice => choice.Stock.Code == "a4-21") ?? packs[0];
        // Set-all accepts whole numbers 1 to 9999 and best-before accepts 0 to
        // MaximumBestBeforeDays, both in the formatter's profile.
        SetAllRule = InputRules.WholeNumber(formatter.Profile, 1, 9999, false);
        BestBeforeDaysRule = InputRules.WholeNumber(formatter.Profile, 0, MaximumBestBeforeDays, false);
        WeightRule = InputRules.Quantity(formatter.Profile, Kilogram, false);
        NudgeRule = InputRules.Quantity(formatter.Profile, Millimetre, true);
        // Both nudges start as the formatted text of zero, so the boxes never open empty.
        nudgeAcross = NudgeText(0m);
        nudgeDown = NudgeText(0m);
        // Subscribed before any row exists, so every later add, remove or clear reaches
        // OnRowsChanged.
        Rows.CollectionChanged += (_, _) => OnRowsChanged();
        // Both collections must exist before RebuildPackChoices and Resolve run just below.
        DesignChoices = [];
        PackChoices = [];
        RebuildPackChoices();
        Resolve();
    }

    public bool IsLoaded { get; private set; }

    /// <summary>
    /// Every service read happens inside Task.Run, and ConfigureAwait(true) resumes on the captured
    /// context, so fields and notifications are only touched there. A null intent loads only the
    /// pane.
    /// </summary>
    public async Task LoadAsync(BarcodeLabelsIntent intent = null)
    {
        var read = services;
        var result = await Task.Run(() =>
        {
            var printer = read.Printer();
            var composer = read.NewComposer();
            var factory = read.NewFactory(null);
            var goods = read.GoodsReceived();
            var counts = read.Counts();
            var categories = read.Categories();
            var suppliers = read.Suppliers();
            // ReadStockSource is optional; when it is missing or returns null, OffersStock turns
            // false.
            var stockSource = read.ReadStockSource?.Invoke();
            var starts = LabelStocks.Packs.ToDictionary(pack => pack.Code,
                pack => read.Sender.StartLabelFor(pack.Code), StringComparer.Ordinal);
            // Promotion lines are read only for a PrintPromotion intent that carries a uid, and
            // only when LinesOfPromotion is set; otherwise null.
            var promotion = intent is { Kind: BarcodeLabelsIntentKind.PrintPromotion, PromotionUid: { } uid }
                ? read.LinesOfPromotion?.Invoke(uid) : null;
            // Device or product lines come only from the matching intent kind with its uid list
            // and a non-null delegate; any other case gives null.
            IReadOnlyList<LabelRunSourceLine> devices = intent switch
            {
                { Kind: BarcodeLabelsIntentKind.PrintDevices, SerialUids: { } serials }
                    when read.LinesOfDevices != null => read.LinesOfDevices(serials),
                { Kind: BarcodeLabelsIntentKind.PrintProducts, ProductUids: { } products }
                    when read.LinesOfProducts != null => read.LinesOfProducts(products),
                _ => null,
            };
            return (printer, composer, factory, goods, counts, categories, suppliers,
                stockSource, starts, promotion, devices);
        }).ConfigureAwait(true);

        printer = result.printer;
        // Each load resets the output: roll when a label printer is found, sheet otherwise.
        output = printer.HasPrinter ? BarcodeLabelsOutput.LabelPrinter : BarcodeLabelsOutput.Sheet;
        composer = result.composer;
        factory = result.factory;
        stockSource = result.stockSource;
        // A stock-copies choice survives a reload only if a stock source still exists.
        useStockAsCopies = useStockAsCopies && stockSource != null;
        // Cleared before refilling so that codes from an earlier load do not linger.
        startLabels.Clear();
        foreach (var (code, label) in result.starts) startLabels[code] = label;
        // Set before ApplySources, and the start label is read only after the packs are rebuilt.
        // The intent is applied last, once the choices and IsLoaded are in place.
        bootstrapped = true;
        ApplySources(result.goods, result.counts, result.categories, result.suppliers);
        RebuildDesignChoices();
        RebuildPackChoices();
        startLabel = StartLabelOf(selectedPack.Stock.Code);
        IsLoaded = true;
        Notify(string.Empty);
        Resolve();
        Apply(intent, result.promotion, result.devices);
    }

    /// <summary>
    /// Any code with no stored position starts at label 1, for example a pack the sender had no
    /// record for.
    /// </summary>
    private int StartLabelOf(string packCode)
        => startLabels.TryGetValue(packCode, out var label) ? label : 1;

    private void RememberStartLabelHere(string packCode, int label)
    {
        // An empty pack code is never stored.
        if (packCode.Length > 0) startLabels[packCode] = label;
    }

    public PageKeys PageKeys { get; }

    public ObservableCollection<BarcodeLabelsPrintRow> Rows { get; } = [];

    public bool IsEmpty => Rows.Count == 0;
    public bool HasRows => Rows.Count > 0;

    /// <summary>
    /// The batch column shows as soon as any single row offers a batch choice.
    /// </summary>
    public bool ShowsBatchColumn => Rows.Any(row => row.HasBatchChoice);

    public BarcodeLabelsPrintRow SelectedRow
    {
        get => selectedRow;
        set
        {
            // A null write is ignored while rows exist, so a view clearing its selection cannot
            // leave the list unselected; null is passed on only when the list is empty.
            if (value == null && Rows.Count > 0) return;
            Select(value, 1);
        }
    }

    public string SearchText
    {
        get => searchText;
        // Null becomes an empty string, so the search text is never null.
        set { searchText = value ?? string.Empty; Notify(nameof(SearchText)); }
    }

    public ObservableCollection<BarcodeLabelsMatchRow> Matches { get; } = [];

    public bool ShowsMatches => Matches.Count > 0;

    public string SetAllText
    {
        get => setAllText;
        set { setAllText = value ?? string.Empty; Notify(nameof(SetAllText)); }
    }

    public IInputRule SetAllRule { get; }

    public bool ShowsWeighedControls => Rows.Any(row => row.IsWeighed);

    public string BestBeforeDaysText
    {
        get => bestBeforeDaysText;
        set { bestBeforeDaysText = value ?? string.Empty; Notify(nameof(BestBeforeDaysText)); }
    }

    public IInputRule BestBeforeDaysRule { get; }
    public IInputRule WeightRule { get; }

    /// <summary>
    /// When BusinessDay is missing or yields nothing, Today gives the default date and the
    /// packed-on text is empty.
    /// </summary>
    public string PackedOnText => Today() == default ? string.Empty : formatter.BusinessDate(Today());

    private DateOnly Today() => services.BusinessDay?.Invoke() ?? default;

    /// <summary>
    /// Rebuilds only when it is loaded, has weighed rows and at least one weighed row differs from
    /// the wanted input. The span is BestBefore minus PackedOn in days, and a missing BestBefore
    /// counts as 0. For example, packed on day 100 with best-before day 107 gives 7, which matches
    /// a wanted 7 on the same day, so nothing is redone.
    /// </summary>
    public void CommitBestBefore()
    {
        if (!IsLoaded || !Rows.Any(row => row.IsWeighed)) return;
        var wanted = WeighedInputOf(null);
        if (!Rows.Any(row => row.IsWeighed && row.Request.Subject.Weighed is { } weighed
            && (weighed.PackedOn != wanted.PackedOn || (weighed.BestBefore ?? weighed.PackedOn).DayNumber
            - weighed.PackedOn.DayNumber != wanted.BestBeforeDays))) return;
        RebuildRequests();
        Notify(nameof(ShowsWeighedControls));
        UpdateTexts();
        ScheduleRefresh();
    }

    /// <summary>
    /// Static pass-through to the row; throws on null.
    /// </summary>
    public static void CommitWeight(BarcodeLabelsPrintRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        row.CommitWeight();
    }

    public string Status => status;
    public bool HasStatus => status.Length > 0;

    public ObservableCollection<BarcodeLabelsDocumentRow> GoodsDocuments { get; } = [];
    public ObservableCollection<BarcodeLabelsDocumentRow> CountDocuments { get; } = [];
    public ObservableCollection<BarcodeLabelsSourceChoice> Categories { get; } = [];
    public ObservableCollection<BarcodeLabelsSourceChoice> Suppliers { get; } = [];
    public bool HasGoods => GoodsDocuments.Count > 0;
    public bool HasCounts => CountDocuments.Count > 0;

    /// <summary>
    /// True only when all four source lists are empty and no stock source exists.
    /// </summary>
    public bool HasNoSources => GoodsDocuments.Count == 0 && CountDocuments.Count == 0
        && Categories.Count == 0 && Suppliers.Count == 0 && !OffersStock;

    /// <summary>The branch's stock - offered only where there is some.</summary>
    public bool OffersStock => stockSource != null;

    public bool UseStockAsCopies
    {
        get => useStockAsCopies;
        set
        {
            // Ignored when the value is unchanged or there is no stock to use. The switch's task
            // is kept in stockFill so that StockFillSettled can await it.
            if (useStockAsCopies == value || !OffersStock) return;
            useStockAsCopies = value;
            Notify(nameof(UseStockAsCopies));
            _ = stockFill = ApplyStockSwitchAsync(value);
        }
    }

    /// <summary>Settles the last stock-copies switch, or nothing at all when none was pending.</summary>
    public Task StockFillSettled => stockFill;

    public BarcodeLabelsSourceChoice SelectedCategory
    {
        get => selectedCategory;
        set
        {
            // The choice is not stored here; each non-null write is handed straight to
            // AddFromChoice as a category.
            if (settingSourceChoice || value == null) return;
            AddFromChoice(value, isCategory: true);
        }
    }

    public BarcodeLabelsSourceChoice SelectedSupplier
    {
        get => selectedSupplier;
        set
        {
            // Same as the category setter, but the choice goes to AddFromChoice as a supplier.
            if (settingSourceChoice || value == null) return;
            AddFromChoice(value, isCategory: false);
        }
    }

    public BarcodeLabelsSourceChoice SelectedStockCategory
    {
        // Reads always give null. Each non-null write starts AddStockAsync with this uid as the
        // category and Guid.Empty for the supplier, and the task is discarded.
        get => null;
        set
        {
            if (settingSourceChoice || value == null) return;
            _ = AddStockAsync(value.Uid, Guid.Empty);
        }
    }

    public BarcodeLabelsSourceChoice SelectedStockSupplier
    {
        get => null;
        set
        {
            // Mirror of the stock category setter, with Guid.Empty as the category and this uid as
            // the supplier.
            if (settingSourceChoice || value == null) return;
            _ = AddStockAsync(Guid.Empty, value.Uid);
        }
    }

    public bool HasDraft => !IsBusy && Rows.Count > 0;
    public bool HasBanner => banner != BannerKind.None;

    public bool HasLabelPrinter => printer.HasPrinter;
    public bool OffersPrinterSetup => !printer.HasPrinter && services.OpenHardwareSetup != null;

    /// <summary>Roll is index 0 and Sheet 1; with no printer Roll is out and setup is the control.</summary>
    public int OutputIndex
    {
        get => (int)output;
        set
        {
            // Out-of-range values are clamped, so 5 becomes 1, which is sheet. A rejected or
            // unchanged value still raises OutputIndex so that a bound control returns to the
            // current output.
            var wanted = (BarcodeLabelsOutput)Math.Clamp(value, 0, 1);
            if (wanted == output || (wanted == BarcodeLabelsOutput.LabelPrinter && !printer.HasPrinter))
            {
                Notify(nameof(OutputIndex));
                return;
            }
            output = wanted;
            OnPaperChanged();
        }
    }

    public bool IsRoll => output == BarcodeLabelsOutput.LabelPrinter;
    public bool IsSheet => output == BarcodeLabelsOutput.Sheet;

    /// <summary>Plain is index 0 and Avery pre-cut 1.</summary>
    public int PaperIndex
    {
        get => (int)paper;
        set
        {
            // Clamped the same way: negative values become plain and anything above 1 becomes
            // pre-cut.
            var wanted = (BarcodeLabelsPaper)Math.Clamp(value, 0, 1);
            if (wanted == paper) return;
            paper = wanted;
            OnPaperChanged();
        }
    }

    public bool IsPreCut => IsSheet && paper == BarcodeLabelsPaper.PreCut;
    public bool IsPlain => IsSheet && paper == BarcodeLabelsPaper.Plain;

    /// <summary>Full is index 0 and Partial 1.</summary>
    public int CutIndex
    {
        // Index 0 is scissors and every other index is ruler, so a write of 2 is treated like 1.
        get => cut == LabelCutStyle.Scissors ? 0 : 1;
        set
        {
            var wanted = value == 0 ? LabelCutStyle.Scissors : LabelCutStyle.Ruler;
            if (wanted == cut) return;
            cut = wanted;
            Notify(nameof(CutIndex));
            ScheduleRefresh();
        }
    }

    public ObservableCollection<BarcodeLabelsPackChoice> PackChoices { get; }

    public BarcodeLabelsPackChoice SelectedPack
    {
        get => selectedPack;
        set
        {
            // Packs are matched by stock code, not by reference. A new pack restores the start
            // label remembered for its code.
            if (value == null || value.Stock.Code == selectedPack.Stock.Code) return;
            selectedPack = value;
            startLabel = StartLabelOf(value.Stock.Code);
            OnPaperChanged();
        }
    }

    /// <summary>
    /// Shows an empty code when the selected stock has no Pack.
    /// </summary>
    public string PackCodeNote => localiser.Text(BarcodeLabelsPrintStringKeys.PackCode,
        Args(("code", selectedPack.Stock.Pack?.AveryCode ?? string.Empty)));

    public string NudgeAcross
    {
        get => nudgeAcross;
        // Every write schedules a refresh, even when the text is unchanged.
        set { nudgeAcross = value ?? string.Empty; Notify(nameof(NudgeAcross)); ScheduleRefresh(); }
    }

    public string NudgeDown
    {
        get => nudgeDown;
        set { nudgeDown = value ?? string.Empty; Notify(nameof(NudgeDown)); ScheduleRefresh(); }
    }

    public IInputRule NudgeRule { get; }
    public ObservableCollection<BarcodeLabelsPlainCard> PlainCards { get; } = [];

    public int StartLabel => startLabel;

    public ObservableCollection<BarcodeLabelsDesignChoice> DesignChoices { get; }

    public BarcodeLabelsDesignChoice SelectedDesign
    {
        get => selectedDesign;
        set
        {
            // Designs are matched by Uid. The chosen Uid is kept separately in chosenDesignUid as
            // well.
            if (value == null || selectedDesign != null && value.Uid == selectedDesign.Uid) return;
            selectedDesign = value;
            chosenDesignUid = value.Uid;
            OnDesignChanged();
        }
    }

    /// <summary>
    /// False when there is no OpenDesign delegate, no selected design, or the design is an older
    /// template.
    /// </summary>
    public bool CanEditDesign => services.OpenDesign != null && selectedDesign?.Design is { IsOlderTemplate: false };

    public bool OffersEditDesign => services.OpenDesign != null;

    /// <summary>Opens the Designs editor on the active design - true when it opened. An older template opens nowhere.</summary>
    public bool EditDesign() => CanEditDesign && services.OpenDesign(selectedDesign!.Uid);

    /// <summary>
    /// True only when the delegate exists and reports that it opened.
    /// </summary>
    public bool OpenHardwareSetup() => services.OpenHardwareSetup?.Invoke() == true;

    /// <summary>
    /// Applies an intent with no preloaded promotion or device lines.
    /// </summary>
    public void Apply(BarcodeLabelsIntent intent)
        => Apply(intent, null, null);
}

using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Input;
using TalroVia.Core.Time;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Features.SalespersonCommission;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The sale screen's state: the cart and product entry it drives, the overlay stack, the entry
/// line's text and the working values of its prompts.
/// </summary>
public sealed partial class SalesViewModel
{
    /// <summary>The most a count-on-add question accepts.</summary>
    private const decimal MaximumCountOnAdd = 999_999m;

    /// <summary>The up-arrow glyph the key hints draw.</summary>
    public const string UpArrowGlyph = "\u2191";

    /// <summary>The down-arrow glyph the key hints draw.</summary>
    public const string DownArrowGlyph = "\u2193";

    /// <summary>How many customers one picker search asks for.</summary>
    private const int CounterCustomerPageSize = 50;

    private readonly IActorSource actors;
    private readonly ShortcutRouter router;
    private readonly ISalesCart cart;
    private readonly IProductEntry entry;
    private readonly Action<Action> dispatch;
    private readonly bool searchesOffThread;
    private readonly ILog log;
    private readonly IApprovalBroker? approvals;
    private readonly ICartCustomerEntry? customers;
    private readonly ICounterCatalogEntry? counterCatalog;
    private readonly IReadOnlySet<SalesCommand> routable;
    private readonly IScanFeedback feedback;
    private readonly Func<IReadOnlyList<string>> expiryReasons;
    private readonly ISearchRebuildState? searchRebuild;
    private readonly SellingUnitLookup sellingUnitLookup;
    private readonly Func<string, SellingUnit?> sellingUnits;
    private readonly NumericRule discountMoneyRule;
    private readonly NumericRule discountPercentRule;

    /// <summary>The overlays standing over the counter, newest on top.</summary>
    private readonly OverlayLayers layers = new();

    /// <summary>The steps of the sale being built that Undo can reverse.</summary>
    private readonly UndoHistory undo = new();

    /// <summary>The gate that approves or refuses the approval prompts raised on this screen.</summary>
    private readonly ApprovalGate approvalGate = new();

    /// <summary>Rows the cart refused, kept on screen until they are answered.</summary>
    private readonly List<RefusedRow> refusedRows = new();

    /// <summary>Products the exchange took from the original sale, keyed by name and SKU.</summary>
    private readonly HashSet<string> exchangeFromSale = new(StringComparer.Ordinal);

    private DiscountChoiceViewModel? discountChoiceModal;

    private string entryText = string.Empty;
    private string previewedText = string.Empty;
    private string? pendingPreviewText;
    private string? repriceText;
    private int searchGeneration;
    private bool searchSlow;
    private int rebuildNoticeQueued;
    private (IReadOnlyList<ProductHit> Hits, PickerPlan Plan)? preparedPlan;
    private ProductEntryFeedback lastEntryFeedback = ProductEntryFeedback.None;
    private Action? entryNoticeAction;
    private int refusedRowToShow = -1;
    private bool recomputing;
    private bool cartChanged;
    private bool basketEnding;
    private bool disposed;
    private int recentLineIndex = -1;
    private int previousCartLineCount;

    private PendingQuantityPrompt? addingCount;
    private AddCountScanGuard? addCountGuard;
    private string quantityEntry = string.Empty;
    private string quantityAmountEntry = string.Empty;
    private string quantityRefusal = string.Empty;
    private Func<string, Task>? lineQuantityConfirm;
    private Func<string, bool, Task>? priceConfirm;
    private Func<string, Task>? discountConfirm;
    private bool discountIsPerLine;
    private bool isDiscountPercentage;
    private bool discountCancelHighlighted;

    private VariantChoiceList? variantList;
    private string variantChoiceProduct = string.Empty;
    private string batchChoiceProduct = string.Empty;
    private PackText? packWords;

    private StepTransitionGate? stepGate;
    private Func<MonotonicReading>? monotonicNow;
    private MonotonicReading lastActivity;
    private string autoLockWarning = string.Empty;

    private IOtherItemEntry? otherItem;
    private string otherItemRefusal = string.Empty;
    private bool otherItemCreate;
    private bool otherItemMayCreate;
    private bool otherItemBusy;
    private string counterRefusal = string.Empty;
    private string counterCode = string.Empty;

    private FindProductWindowViewModel? findProduct;
    private ISearchCatalogueHost? findCatalogue;
    private Func<FindFilterValues>? findFilterValues;
    private EventHandler? filterValuesPublished;
    private EventHandler<FindProductRequestedEventArgs>? findProductRequested;

    private string customerSearchTerm = string.Empty;
    private string lastCustomerKeystroke = string.Empty;
    private Func<string, int, IReadOnlyList<CounterCustomerViewModel>>? customerLookup;
    private Func<string, string, Guid?, Task<CounterCustomerViewModel?>>? customerQuickAdd;
    private Func<string, bool>? looksLikeAPhone;
    private Func<IReadOnlyList<PickerOption>>? customerGroupChoices;
    private Action<CounterCustomerViewModel>? customerChosenSink;
    private CounterCustomerViewModel chosenCustomer;
    private IReadOnlyList<PickerOption> customerQuickAddGroupOptions = Array.Empty<PickerOption>();
    private PickerOption? customerQuickAddGroup;
    private string customerQuickAddName = string.Empty;
    private string customerQuickAddPhone = string.Empty;

    private string heldOutcome = string.Empty;
    private string heldSearchTerm = string.Empty;
    private int heldCount;
    private Func<IReadOnlyList<HeldOrderSummary>>? heldList;
    private Func<Guid, Task>? heldResume;
    private Func<Guid, string, Task>? heldDiscard;
    private Func<Task>? heldAskToClearAll;
    private List<HeldBasketViewModel> allHeldBaskets = new();

    private bool returnSurfaceShown;
    private SalespersonCounterModel? salesperson;
    private SalesCommandButtonViewModel? lastPayButton;
    private SalesCommandButtonViewModel? lastTrailingButton;

    /// <summary>The quantity question standing for a product sold by weight or measure.</summary>
    public PendingQuantityPrompt? QuantityPrompt { get; private set; }

    /// <summary>The unit price line the quantity question shows.</summary>
    public string QuantityUnitPriceText { get; private set; } = string.Empty;

    /// <summary>The highlighted held basket in the recall list.</summary>
    public int SelectedHeldIndex { get; set; }

    /// <summary>The payment screen while a sale is being paid.</summary>
    public PaymentViewModel? Payment { get; private set; }

    /// <summary>The completion surface after a sale or return.</summary>
    public CompletionViewModel? Completion { get; private set; }

    /// <summary>Raised when the completion surface opens or closes.</summary>
    public event EventHandler? CompletionSurfaceChanged;

    /// <summary>Where the completion surface prints and sends its documents.</summary>
    public ICompletionDocuments? CompletionDocuments { get; set; }

    /// <summary>Opens a serial device's page from a cart line.</summary>
    public Action<Guid>? OpenDeviceRoute { get; set; }

    /// <summary>The picker that attaches a product to a code the catalogue does not carry.</summary>
    public ProductPickerViewModel AttachPicker { get; }

    /// <summary>The approval prompt standing over the counter, if any.</summary>
    public ApprovalPromptViewModel? ApprovalPrompt => approvalGate.Prompt;

    /// <summary>Whether an approval prompt stands over the counter.</summary>
    public bool IsApprovalOpen => approvalGate.IsOpen;

    /// <summary>Whether the return-reason layer stands over the return surface.</summary>
    public bool IsReturnReasonOpen => layers.Contains(SalesOverlayKind.ReturnReason);

    /// <summary>Which capture panel, if any, stands over the entry line.</summary>
    public CartCaptureKind CaptureKind => layers.Top switch
    {
        SalesOverlayKind.QuantityPrompt => CartCaptureKind.Quantity,
        SalesOverlayKind.BatchChoice => CartCaptureKind.Batch,
        SalesOverlayKind.VariantChoice => CartCaptureKind.Variant,
        SalesOverlayKind.LineEditor => CartCaptureKind.LinePrice,
        SalesOverlayKind.DiscountEditor => CartCaptureKind.LineDiscount,
        SalesOverlayKind.SerialCapture => CartCaptureKind.Serial,
        SalesOverlayKind.LineQuantity => CartCaptureKind.LineQuantity,
        _ => CartCaptureKind.None,
    };

    /// <summary>Whether a capture panel stands over the entry line.</summary>
    public bool IsCaptureOpen => CaptureKind != CartCaptureKind.None;

    public string CartWarning { get; private set; }
    public string PaymentRefusal { get; private set; }
    public string ToastPrintOutcome { get; private set; }
    public string ToastPrintAlert { get; private set; }
    public string ToastReprintOutcome { get; private set; }
    public string ModalCloseLabel { get; private set; }
    public string EscKeyLabel { get; private set; }
    public string EnterKeyLabel { get; private set; }
    public string DeleteKeyLabel { get; private set; }
    public string RecallClearAllKeystroke { get; private set; }
    public string UpArrowLabel { get; private set; }
    public string DownArrowLabel { get; private set; }

    /// <inheritdoc />
    public void OpenApproval(ApprovalPromptViewModel prompt)
    {
        approvalGate.Open(prompt);
        if (!layers.Contains(SalesOverlayKind.Approval)) layers.Open(SalesOverlayKind.Approval);
        AnnounceApproval();
    }

    /// <inheritdoc />
    public void CloseApproval()
    {
        var wasOpen = approvalGate.IsOpen;
        approvalGate.Close();
        layers.Close(SalesOverlayKind.Approval);
        if (!wasOpen) return;
        AnnounceApproval();
        RequestEntryFocus();
    }

    private void AnnounceApproval()
    {
        Notify(nameof(ApprovalPrompt));
        Notify(nameof(IsApprovalOpen));
        ApprovalSurfaceChanged?.Invoke(this, EventArgs.Empty);
        // The capture beneath (a discount box) is not the top layer while the prompt stands, so it is not drawn under it;
        // told after the view has moved the keyboard into the prompt.
        Notify(nameof(CaptureKind));
    }

    /// <summary>Closes the top overlay; with none open, hands the keyboard back to the entry line.</summary>
    public EscapeOutcome Escape()
    {
        var top = layers.Top;
        if (top == SalesOverlayKind.Approval)
        {
            // Escape answers the prompt as its Cancel does, so the request waiting on it is not left hanging.
            ApprovalPrompt?.Cancel();
            CloseApproval();
            return layers.Depth == 0 ? EscapeOutcome.FocusReturnedToEntry : EscapeOutcome.ClosedOneLayer;
        }

        var outcome = layers.Escape();
        if (top == SalesOverlayKind.DiscountChoice) AnswerDiscountChoiceBestOnly();
        // Escape on the measured quantity question drops the product waiting on it, so no bare row stays behind.
        if (top == SalesOverlayKind.QuantityPrompt)
        {
            entry.DismissPendingQuantity();
            QuantityPrompt = null;
            lastEntryFeedback = ProductEntryFeedback.None;
            entryText = string.Empty;
            previewedText = string.Empty;
        }
        if (top == SalesOverlayKind.UnpaidBill) ReleaseUnpaidBill();
        if (top == SalesOverlayKind.Completion) CloseCompletion();
        ApprovalSurfaceChanged?.Invoke(this, EventArgs.Empty);
        Refresh();
        if (layers.Depth == 0) RequestEntryFocus();
        return outcome;
    }

    /// <summary>Asks the view to put the keyboard on the entry line.</summary>
    public void RequestEntryFocus() => FocusEntryRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Raises a toast for the host to show.</summary>
    private void RaiseToast(SalesToastKind kind, string text, StatusAlertSeverity severity, bool sticky = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        ToastRaised?.Invoke(this, new SalesToastMessage(kind, text, severity, sticky));
    }

    /// <summary>The severity of an outcome toast: information when it went through, a warning otherwise.</summary>
    private static StatusAlertSeverity Outcome(bool succeeded) =>
        succeeded ? StatusAlertSeverity.Information : StatusAlertSeverity.Warning;

    /// <summary>The key chord the shortcut map binds to <paramref name="command"/>.</summary>
    public ShortcutChord ChordFor(SalesCommand command) => router.Map.ChordFor(command);

    /// <summary>Offers the discount choice when the cart has competing discounts and nothing else stands over the counter.</summary>
    private void OfferDiscountChoice()
    {
        var question = cart.DescribeDiscountConflicts();
        if (question is null)
        {
            if (layers.Close(SalesOverlayKind.DiscountChoice))
            {
                Notify(nameof(IsDiscountChoiceOpen));
                ApprovalSurfaceChanged?.Invoke(this, EventArgs.Empty);
            }

            return;
        }

        if (layers.Depth > 0) return;
        discountChoiceModal ??= new DiscountChoiceViewModel(Localiser, Formatter,
            sources => cart.PreviewDiscountChoice(sources) ?? Array.Empty<DiscountChoiceResult>(),
            AcceptDiscountChoice);
        discountChoiceModal.Load(question);
        layers.Open(SalesOverlayKind.DiscountChoice);
        Notify(nameof(DiscountChoiceModal));
        Notify(nameof(IsDiscountChoiceOpen));
        ApprovalSurfaceChanged?.Invoke(this, EventArgs.Empty);
    }
}

using System.Collections.ObjectModel;
using System.Globalization;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Interchange;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;
using TrackingKind = TalroVia.Presentation.Views.TrackingKind;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TransferStrings = TalroVia.Presentation.Localisation.TransferStringKeys;
using CommonStrings = TalroVia.Presentation.Localisation.CommonStringKeys;
using StockStrings = TalroVia.Presentation.Localisation.StockStringKeys;
using AccessStrings = TalroVia.Presentation.Localisation.AccessStringKeys;

namespace TalroVia.Presentation.ViewModels;

/// <summary> One transfer document: a header, its lines, and what the stock says about where it is. </summary>
[EditionFeature(Feature.InventoryControl)]
public sealed partial class TransferDocumentViewModel : LocalisedViewModel
{
    /// <summary>How many transfers are read per list when the document is reloaded.</summary>
    private const int ReadLimit = 200;

    private readonly PageKeys keys;
    private readonly TransferPageContext page;

    /// <summary> The transfer as stored, or <c>null</c> while it is still a blank one. </summary>
    private StockTransfer? stored;

    /// <summary>The place the stock leaves. Fixed once the document is stored.</summary>
    private TransferPlaceViewModel? from;

    /// <summary>The place the stock goes. Fixed once the document is stored.</summary>
    private TransferPlaceViewModel? to;

    /// <summary>The product chosen for the line being typed, or <c>null</c> while none is.</summary>
    private PickerOption? entryProduct;

    private ProductPick? entryPick;
    private ProductPickerWords? productWords;

    /// <summary>The quantity being typed for the line; validated again when the line is added.</summary>
    private string entryQuantity = string.Empty;

    /// <summary>The pack picker for the line being typed, or <c>null</c> where the product has none.</summary>
    private PackEntryPicker? entryPack;

    /// <summary>How the stock's levels name their alternative units, read with the document's lines.</summary>
    private PackStockView packView = PackStockView.None;

    /// <summary>The levels behind the open entry box, read with it.</summary>
    private PackStockView entryPackView = PackStockView.None;

    /// <summary>The product behind <see cref="entryPack"/>.</summary>
    private Guid entryPackFor;

    /// <summary>Whether the line being typed is tracked per serial — entered by choosing units, not a box.</summary>
    private bool entrySerial;
    private bool dirty;
    private bool receiving;
    private bool writeOff;
    private TransferReasonViewModel? reason;
    private TransferApprovalPreview preview;
    private string approvalRefusal = string.Empty;
    private ConsequenceDialogViewModel? cancelConfirm;

    /// <summary>Which dialog is open: <c>0</c> none, <c>1</c> asking why, <c>2</c> asking to be sure.</summary>
    private int cancelStep;

    /// <summary>The signed-in user, so a requester is not offered approval of their own request.</summary>
    private Guid me;

    /// <summary> Creates the page for <paramref name="transfer"/>, or for a new one when it is <c>null</c>. </summary>
    public TransferDocumentViewModel(TransferPageContext page, StockTransfer? transfer)
    {
        ArgumentNullException.ThrowIfNull(page);
        this.page = page;
        stored = transfer;
        // The page's keys are the sales commands, relabelled here as save, submit and print.
        keys = new PageKeys(page.Localiser, null, [SalesCommand.PageNew, SalesCommand.PageSave, SalesCommand.PagePrint]);
        IReadOnlyList<TransferPlaceViewModel> places = page.StockPlaces();
        if (transfer is null)
        {
            // A new transfer starts from the first place on offer and goes to the second.
            from = places.Count > 0 ? places[0] : null;
            to = places.Count > 1 ? places[1] : null;
        }
        me = page.Me();
        // Every line change re-pages the table and refreshes what each product has left to move.
        Lines.CollectionChanged += (_, _) =>
        {
            RepageLines();
            RefreshLeft();
        };
        LoadLines();
        ResolveProducts();
        ReadPreview();
        Resolve();
    }

    /// <summary>Raised when the page is left.</summary>
    public event EventHandler? Closed;

    /// <inheritdoc />
    public ILocaliser Localiser => page.Localiser;

    /// <summary> The transfer this page was opened on, or <c>null</c> when it is a new, blank one. </summary>
    public StockTransfer? Stored => stored;

    /// <summary> True when this page has not stored a transfer yet. </summary>
    public bool IsNew => stored is null;

    /// <summary> True when a line has changed since the page was opened or last stored. </summary>
    public bool IsDirty => dirty;

    /// <summary> The tone of the state badge. </summary>
    public StatusTone BadgeTone { get; private set; }

    /// <summary> True when the route is entered fresh. Once the document is stored both ends are fixed. </summary>
    public bool CanEditRoute => IsNew && page.CanCreate;

    /// <summary> The place the stock leaves; fixed once the document is stored. </summary>
    public TransferPlaceViewModel? From
    {
        get => from;
        set
        {
            // A null place, the same place or a stored document is ignored. The route is fixed
            // after the first store.
            if (value is null || Equals(value, from) || !CanEditRoute) return;
            from = value;
            MarkDirty();
            // A new source changes which products, batches and stock levels apply, so all of them
            // are read again before the preview.
            ResolveProducts();
            RefreshBatches();
            RefreshOnHand();
            ReadPreview();
            Refresh();
        }
    }

    /// <summary> The place the stock goes; fixed once the document is stored. </summary>
    public TransferPlaceViewModel? To
    {
        get => to;
        set
        {
            if (value is null || Equals(value, to) || !CanEditRoute) return;
            to = value;
            // The destination has no bearing on stock or batches at the source; only the approval
            // preview needs reading again.
            MarkDirty();
            ReadPreview();
            Refresh();
        }
    }

    /// <summary> True while the document's reference and note may be typed. </summary>
    public bool CanEditText => CanEditLines;

    /// <summary> True when the reference and note can no longer be changed, so they are shown outright. </summary>
    public bool ShowsTextReadOnly => !CanEditText;

    /// <summary>How many lines one page of the table shows.</summary>
    public const int LinePageSize = 25;

    /// <summary>The lines, paged for the table.</summary>
    private readonly TalroVia.Presentation.Purchases.PagedRows<TransferDocumentLineViewModel> pagedLines = new();

    /// <summary>The page of lines on the table.</summary>
    public ObservableCollection<TransferDocumentLineViewModel> PageLines => pagedLines.Page;

    /// <summary>Which page of the table is on now, from 0.</summary>
    public int LinePageIndex
    {
        get => pagedLines.PageIndex;
        set
        {
            if (value == pagedLines.PageIndex) return;
            pagedLines.PageIndex = value;
            Notify(nameof(LinePageIndex));
        }
    }

    /// <summary>How many pages there are, at least one.</summary>
    public int LinePageCount => pagedLines.PageCount;

    /// <summary>How many lines there are across all pages.</summary>
    public int LineTotalRows => pagedLines.TotalRows;

    /// <summary>Re-pages the lines after they changed.</summary>
    private void RepageLines()
    {
        pagedLines.Replace([.. Lines], true);
        Notify(nameof(LinePageIndex));
        Notify(nameof(LinePageCount));
        Notify(nameof(LineTotalRows));
    }

    /// <summary>Shows the last page, where a line just added went.</summary>
    public void ShowLastLinePage() => LinePageIndex = Math.Max(0, LinePageCount - 1);

    /// <summary> True while the lines may be changed. A transfer that has been sent or cancelled is closed. </summary>
    public bool CanEditLines =>
        page.CanCreate && (stored is null || TransferLifecycle.CanAmend(stored.Status)) && !receiving;

    /// <summary> True when any line is per batch or per expiry, so a Batch column is worth its place. </summary>
    public bool ShowsBatchColumn => Lines.Any(line => line.TracksBatch);

    /// <summary> True once the transfer has been sent, so the table shows what was sent and what arrived. </summary>
    public bool ShowsSent => stored?.DispatchedAt is not null;

    /// <summary> True while the table shows the quantity being entered rather than what was sent. </summary>
    public bool ShowsQuantity => !ShowsSent;

    /// <summary> Only someone who may see cost is shown the value column. </summary>
    public bool ShowsValue => ShowsSent && page.CanSeeCost;

    /// <summary> True while there is no line on the page. </summary>
    public bool HasNoLines => Lines.Count == 0;

    /// <summary>The product chosen for the line being typed.</summary>
    public PickerOption? EntryProduct
    {
        get => entryProduct;
        set
        {
            // The picker option is mirrored into the combobox's own pick type so the two bindings
            // stay in step.
            ProductPick? pick = value?.Key is Guid uid ? PickOf(uid, value.Title) : null;
            entryPick = pick;
            SetEntry(value);
            Notify(nameof(EntryPick));
        }
    }

    /// <summary>The chosen product as the search combobox holds it.</summary>
    public ProductPick? EntryPick
    {
        get => entryPick;
        set
        {
            // Setting the same pick again is ignored, which keeps the two setters from triggering
            // each other endlessly.
            if (Equals(entryPick, value)) return;
            entryPick = value;
            SetEntry(value is null ? null : new PickerOption(value.Uid, value.Name));
        }
    }

    /// <summary>Where the entry list and the name lookup read from, each row's stock read at the From place.</summary>
    public IProductPicking ProductSource => field ??= new SourcePicking(this);

    /// <summary>The words the entry combobox answers with — this page's own not-matching sentence, and no
    ///   section title or create row.</summary>
    public ProductPickerWords ProductWords => productWords ??= new ProductPickerWords(
        page.Localiser, page.Formatter,
        noMatch: _ => ProductNoMatch);

    /// <summary> The quantity being typed, as written. Validated again when the line is added. </summary>
    public string EntryQuantity
    {
        get => entryQuantity;
        set
        {
            entryQuantity = value ?? string.Empty;
            Notify(nameof(EntryPackEquals));
            Notify(nameof(HasEntryPackEquals));
        }
    }

    /// <summary>Whether the line being typed is tracked per serial (entered by choosing units, not a box).</summary>
    public bool EntryIsSerial => entrySerial;

    /// <summary>Whether the line being typed has a quantity box (a non-serial product).</summary>
    public bool EntryHasQuantityBox => !entrySerial;

    /// <summary>Whether there are no serial units to choose — the hint is shown instead of the list.</summary>
    public bool HasNoEntryUnits => entrySerial && EntryUnits.Count == 0;

    /// <summary>The label over the unit list when the product is serial-tracked.</summary>
    public string EntryUnitsLabel => Localiser.Text(TransferStrings.EntryUnits);

    /// <summary>The hint when no serial units are available at the source.</summary>
    public string EntryUnitsNone => Localiser.Text(TransferStrings.EntryUnitsNone);

    /// <summary> The name of the product's base unit, so the entry names what the quantity is in. </summary>
    public string EntryUnit
    {
        get
        {
            // When a pack picker is shown, the picker names the unit instead.
            if (entryPack is not null) return string.Empty;
            if (entryProduct?.Key is not Guid productUid) return string.Empty;
            StockedProduct? product = page.Reads.Products.Find(productUid);
            return product?.BaseUnit.Code ?? string.Empty;
        }
    }

    /// <summary>The pack picker for the line being typed — null where there is none.</summary>
    public PackEntryPicker? EntryPack => entryPack;

    /// <summary>True while the line being typed has a pack picker.</summary>
    public bool HasEntryPack => entryPack is not null;

    /// <summary>The quantity box's own label.</summary>
    public string EntryUnitLabel => Localiser.Text(TransferStrings.EntryUnitLabel);

    /// <summary>What is typed into the pack's box means in base units, while the pack is not the base unit.</summary>
    public string EntryPackEquals =>
        entryPack is { IsBase: false } label && TryRead(entryQuantity, out decimal typed)
            && label.TryToBase(typed, out Quantity altered)
            ? DescribeBase(altered)
            : string.Empty;

    /// <summary>True while the box has a value beside it to say.</summary>
    public bool HasEntryPackEquals => EntryPackEquals.Length > 0;

    #region Document text

    /// <summary>Back.</summary>
    public string BackText { get; private set; } = string.Empty;
    /// <summary>Title.</summary>
    public string Title { get; private set; } = string.Empty;
    /// <summary>Badge.</summary>
    public string Badge { get; private set; } = string.Empty;
    /// <summary>Aside.</summary>
    public string Aside { get; private set; } = string.Empty;
    /// <summary>DetailsHeading.</summary>
    public string DetailsHeading { get; private set; } = string.Empty;

    /// <summary>TransferDocumentFromLabel.</summary>
    public string FromLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentToLabel.</summary>
    public string ToLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentFromHint.</summary>
    public string FromHint { get; private set; } = string.Empty;
    /// <summary>TransferDocumentToHint.</summary>
    public string ToHint { get; private set; } = string.Empty;
    /// <summary>TransferDocumentReferenceLabel.</summary>
    public string ReferenceLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentNoteLabel.</summary>
    public string NoteLabel { get; private set; } = string.Empty;

    /// <summary>TransferDocumentPlaces.</summary>
    public ObservableCollection<TransferPlaceViewModel> Places { get; } = new();

    /// <summary>TransferDocumentReference.</summary>
    public string Reference { get; set; } = string.Empty;
    /// <summary>TransferDocumentNote.</summary>
    public string Note { get; set; } = string.Empty;

    /// <summary>TransferDocumentFacts.</summary>
    public ObservableCollection<TransferFactViewModel> Facts { get; } = new();

    /// <summary>LinesHeading.</summary>
    public string LinesHeading { get; private set; } = string.Empty;

    /// <summary>TableLines.</summary>
    public ObservableCollection<TransferDocumentLineViewModel> Lines { get; } = new();

    /// <summary>ColumnProduct.</summary>
    public string ColumnProduct { get; private set; } = string.Empty;
    /// <summary>ColumnBatch.</summary>
    public string ColumnBatch { get; private set; } = string.Empty;
    /// <summary>ColumnQuantity.</summary>
    public string ColumnQuantity { get; private set; } = string.Empty;
    /// <summary>ColumnLeft.</summary>
    public string ColumnLeft { get; private set; } = string.Empty;
    /// <summary>ColumnSent.</summary>
    public string ColumnSent { get; private set; } = string.Empty;
    /// <summary>ColumnArrived.</summary>
    public string ColumnArrived { get; private set; } = string.Empty;
    /// <summary>ColumnMissing.</summary>
    public string ColumnMissing { get; private set; } = string.Empty;
    /// <summary>ColumnValue.</summary>
    public string ColumnValue { get; private set; } = string.Empty;
    /// <summary>LinesEmpty.</summary>
    public string LinesEmpty { get; private set; } = string.Empty;

    /// <summary>The products a line may be added from.</summary>
    public ObservableCollection<PickerOption> ProductOptions { get; } = new();

    /// <summary>Which items the lines picker offers.</summary>
    public ProductPickScope ProductScope { get; private set; } = ProductPickScope.StockTracked;

    /// <summary>The selectable units for the serial line being typed (empty until a product with serial
    /// tracking at the source is chosen).</summary>
    public ObservableCollection<AdjustmentUnitOption> EntryUnits { get; } = new();

    /// <summary>TransferDocumentProductPlaceholder.</summary>
    public string ProductPlaceholder { get; private set; } = string.Empty;
    /// <summary>TransferDocumentProductLabel.</summary>
    public string ProductLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentProductNoMatch.</summary>
    public string ProductNoMatch { get; private set; } = string.Empty;
    /// <summary>TransferDocumentQuantityLabel.</summary>
    public string QuantityLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentAddLine.</summary>
    public string AddLineLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentRemoveLine.</summary>
    public string RemoveLineLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentBatchFixedHint.</summary>
    public string BatchFixedHint { get; private set; } = string.Empty;
    /// <summary>TransferDocumentSummaryLines.</summary>
    public string SummaryLinesLabel { get; private set; } = string.Empty;
    /// <summary>The lines' count on the page, as it is now.</summary>
    public string SummaryLines { get; private set; } = string.Empty;
    /// <summary>TransferDocumentSummaryValue.</summary>
    public string SummaryValueLabel { get; private set; } = string.Empty;
    /// <summary>What the transfer moves at cost.</summary>
    public string SummaryValue { get; private set; } = string.Empty;
    /// <summary>TransferDocumentMovesAtCost.</summary>
    public string MovesAtCost { get; private set; } = string.Empty;

    /// <summary>TransferDocumentBannerLead.</summary>
    public string BannerLead { get; private set; } = string.Empty;
    /// <summary>The banner's sentence.</summary>
    public string BannerText { get; private set; } = string.Empty;
    /// <summary>TransferDocumentBannerAction.</summary>
    public string BannerAction { get; private set; } = string.Empty;

    /// <summary>TransferDocumentAsk.</summary>
    public string AskLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentSaveDraft.</summary>
    public string SaveDraftLabel { get; private set; } = string.Empty;
    /// <summary>SendNow.</summary>
    public string SendNowLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentSaveChanges.</summary>
    public string SaveChangesLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentCancelTransfer.</summary>
    public string CancelTransferLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentDispatch.</summary>
    public string DispatchLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentBeginReceive.</summary>
    public string BeginReceiveLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentReceive.</summary>
    public string ReceiveLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentSaveNote.</summary>
    public string SaveNoteLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentCancel.</summary>
    public string CancelLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentKeyEscape.</summary>
    public string EscapeKey { get; private set; } = string.Empty;
    /// <summary>TransferDocumentKeyEnter.</summary>
    public string EnterKey { get; private set; } = string.Empty;

    /// <summary>Why the last command was refused, or empty.</summary>
    public string Refusal { get; private set; } = string.Empty;

    #endregion

    #region Receiving sheet's text

    /// <summary>The two ways a shortfall may be settled.</summary>
    public ObservableCollection<TransferDispositionViewModel> Dispositions { get; } = new();

    /// <summary>The reasons a written-off shortfall may be given.</summary>
    public ObservableCollection<TransferReasonViewModel> Reasons { get; } = new();

    /// <summary>TransferDocumentReasonNote.</summary>
    public string ReasonNote { get; set; } = string.Empty;

    /// <summary>TransferDocumentShortfallHeading.</summary>
    public string ShortfallHeading { get; private set; } = string.Empty;
    /// <summary>TransferDocumentShortfallLeave.</summary>
    public string LeaveTitle { get; private set; } = string.Empty;
    /// <summary>TransferDocumentShortfallLeaveLine.</summary>
    public string LeaveLine { get; private set; } = string.Empty;
    /// <summary>TransferDocumentShortfallWriteOff.</summary>
    public string WriteOffTitle { get; private set; } = string.Empty;
    /// <summary>TransferDocumentShortfallWriteOffLine.</summary>
    public string WriteOffLine { get; private set; } = string.Empty;

    /// <summary>TransferDocumentReasonLabel.</summary>
    public string ReasonLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentReasonNoteLabel.</summary>
    public string ReasonNoteLabel { get; private set; } = string.Empty;

    #endregion

    #region Cancel dialog's text

    /// <summary> The cancellation reason being typed. Empty is refused when the cancel goes on. </summary>
    public string CancelReason { get; set; } = string.Empty;

    /// <summary>TransferDocumentCancelRefusal.</summary>
    public string CancelRefusal { get; private set; } = string.Empty;

    /// <summary>TransferDocumentCancelReasonTitle.</summary>
    public string CancelReasonTitle { get; private set; } = string.Empty;
    /// <summary>The cancel reason box's label, in the words the cancelled transfer's facts give its reason.</summary>
    public string CancelReasonLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentCancelReasonHint.</summary>
    public string CancelReasonHint { get; private set; } = string.Empty;
    /// <summary>TransferDocumentCancelNext.</summary>
    public string CancelNextLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentCancelBack.</summary>
    public string CancelBackLabel { get; private set; } = string.Empty;

    /// <summary>TransferDocumentCancelConfirmTitle.</summary>
    public string CancelConfirmTitle { get; private set; } = string.Empty;
    /// <summary>TransferDocumentCancelConfirmText.</summary>
    public string CancelConfirmText { get; private set; } = string.Empty;
    /// <summary>TransferDocumentCancelKeep.</summary>
    public string CancelKeepLabel { get; private set; } = string.Empty;
    /// <summary>TransferDocumentCancelConfirm.</summary>
    public string CancelConfirmLabel { get; private set; } = string.Empty;

    /// <summary>TransferDocumentCancelChoices.</summary>
    public ObservableCollection<TransferChoiceViewModel> CancelChoices { get; } = new();

    #endregion

    #region Actions and their states

    /// <summary>True while there is a value of the moved stock to show.</summary>
    public bool HasSummaryValue => SummaryValue.Length > 0;

    /// <summary>True while the approval banner is shown.</summary>
    public bool ShowsBanner { get; private set; }

    /// <summary>What the approval banner says about the request.</summary>
    public ApprovalBannerState BannerState { get; private set; }

    /// <summary>True when a new transfer may be stored.</summary>
    public bool CanSaveNew => IsNew && page.CanCreate;

    /// <summary>True when a stored transfer's lines may be saved again.</summary>
    public bool CanSaveChanges => !IsNew && CanEditLines;

    /// <summary>True when the stored transfer may be cancelled.</summary>
    public bool CanCancel => stored is { } transfer && page.CanCreate && TransferLifecycle.CanCancel(transfer.Status);

    /// <summary>True when the stored transfer may be sent.</summary>
    public bool CanDispatch => stored is { } transfer && page.CanCreate && TransferLifecycle.CanDispatch(transfer.Status);

    /// <summary>True when the pending request may be approved — never by the one who requested it.</summary>
    public bool CanApprove =>
        stored is { } transfer && page.CanApprove && TransferLifecycle.CanApprove(transfer.Status)
        && preview.Required && transfer.RequestedByUid != me;

    /// <summary>True when receiving may begin.</summary>
    public bool CanBeginReceive =>
        stored is { } transfer && page.CanReceive && TransferLifecycle.CanReceive(transfer.Status) && !receiving;

    /// <summary>True while the arrived quantities are being entered.</summary>
    public bool IsReceiving => receiving;

    /// <summary>True when the stored transfer may be opened in the bulk editor.</summary>
    public bool CanEditInBulk => page.BulkEdit.IsAttached && stored is not null;

    /// <summary>The bulk editor's action label.</summary>
    public string EditInBulkLabel => page.BulkEdit.Label;

    /// <summary>Opens the stored transfer in the bulk editor.</summary>
    public bool EditInBulk() => stored is { } transfer && page.BulkEdit.Open(transfer.Uid);

    /// <summary>True when a delivery note may be saved for a sent transfer.</summary>
    public bool CanSaveNote => stored?.DispatchedAt is not null && page.CanCreate && page.NoteExport is not null;

    /// <summary>The key that saves.</summary>
    public string SaveKey => keys.Label(SalesCommand.NewSale);

    /// <summary>The key that submits.</summary>
    public string SubmitKey => keys.Label(SalesCommand.PageSave);

    /// <summary>The key that prints.</summary>
    public string PrintKey => keys.Label(SalesCommand.PagePrint);

    /// <summary>The mark of a required field.</summary>
    public string RequiredText => page.Localiser.Text(CommonStrings.Required);

    /// <summary>True while any action is on offer.</summary>
    public bool ShowsActionBar => CanSaveNew || CanSaveChanges || CanDispatch || CanBeginReceive || IsReceiving;

    /// <summary>True while leaving may lose work.</summary>
    public bool ShowsLeaveButton => CanSaveNew || CanSaveChanges || IsReceiving;

    /// <summary>Whether there is anything unsaved.</summary>
    public string StateText =>
        page.Localiser.Text(IsDirty ? StockStrings.DocumentUnsaved : StockStrings.DocumentNothingToSave);

    /// <summary>True while the save state is worth saying.</summary>
    public bool HasStateText => IsDirty || IsNew;

    /// <summary>True when leaving should ask first.</summary>
    public bool NeedsLeaveQuestion => dirty && (IsNew ? Lines.Count > 0 : CanSaveChanges);

    /// <summary>Raised when leaving needs the user's answer first.</summary>
    public event EventHandler? LeaveRequested;

    /// <summary>True while a refusal is shown.</summary>
    public bool HasRefusal => Refusal.Length > 0;

    /// <summary>True while receiving and any line has arrived short.</summary>
    public bool IsShort => receiving && Lines.Any(line => line.IsArrivedEditable && IsShortLine(line));

    /// <summary>Whether a shortfall is written off rather than left on the road.</summary>
    public bool WriteOff
    {
        get => writeOff;
        set
        {
            writeOff = value;
            Notify(nameof(WriteOff));
            Notify(nameof(LeaveOnRoad));
        }
    }

    /// <summary>Whether a shortfall is left on the road.</summary>
    public bool LeaveOnRoad
    {
        get => !writeOff;
        set => WriteOff = !value;
    }

    /// <summary>The chosen disposition: <c>0</c> leave, <c>1</c> write off.</summary>
    public int DispositionIndex
    {
        get => writeOff ? 1 : 0;
        set
        {
            WriteOff = value == 1;
            Notify(nameof(DispositionIndex));
        }
    }

    /// <summary>The table's paging and chrome words.</summary>
    public TableChromeText TableChrome { get; private set; }

    /// <summary>The reason chosen for a shortfall.</summary>
    public TransferReasonViewModel? Reason
    {
        get => reason;
        set
        {
            reason = value;
            Notify(nameof(Reason));
        }
    }

    /// <summary> True while a dialog is open and the rest of the page is held still. </summary>
    public bool IsDialogOpen => cancelStep > 0;

    /// <summary>The confirm state — <c>null</c> while none is open.</summary>
    public ConsequenceDialogViewModel? CancelConfirm => cancelConfirm;

    /// <summary>Whether the reason step is open.</summary>
    public bool IsCancelReasonOpen => cancelStep == 1;

    /// <summary>Whether the confirm step is open (see <see cref="CancelConfirm"/>).</summary>
    public bool IsCancelConfirmOpen => cancelStep == 2;

    /// <summary>True while the cancel reason is refused.</summary>
    public bool HasCancelRefusal => CancelRefusal.Length > 0;

    /// <summary>The open dialog's title; empty otherwise.</summary>
    public string DialogName => IsCancelReasonOpen ? CancelReasonTitle : IsCancelConfirmOpen ? CancelConfirmTitle : string.Empty;

    #endregion

    #region Commands

    /// <summary>
    ///   Adds the line being typed. Refused, and nothing added, unless the quantity can be read and the
    ///   product is one the source place holds stock in — naming the shortfall when it is not.
    /// </summary>
    public bool AddLine()
    {
        if (!CanEditLines) return false;
        if (entryProduct?.Key is not Guid productUid || page.Reads.Products.Find(productUid) is not { } product)
            return Refuse(page.Localiser.Text(TransferStrings.RefusedPickProduct));
        // Only non-serial products are limited to one line each. A serial product gets one line
        // per unit and may be added again with other units.
        if (!product.SerialTracked
            && Lines.Any(line => line.ProductUid == productUid))
        {
            // A duplicate product is turned away with a notification, not the refusal text, and
            // the entry is cleared so the next product can be typed at once.
            page.Notifier.Danger(page.Text(TransferStrings.RefusedAlreadyAdded, ("product", entryProduct.Title)));
            Refusal = string.Empty;
            EntryQuantity = string.Empty;
            EntryPick = null;
            Notify(nameof(EntryPick));
            Refresh();
            return false;
        }
        Guid sourceUid = SourceUid();
        // On hand is read only when there is a source. An absent read leaves onHand null, which
        // skips both the not-in-stock and over-stock checks below, so the line is not refused for
        // lack of data.
        Quantity? onHand = sourceUid != Guid.Empty ? page.Reads.OnHandAt?.Invoke(productUid, sourceUid)?.ToBase() : null;
        // Zero or negative stock at the source refuses the product outright, before any quantity
        // is read.
        if (onHand is { ScaledUnits: <= 0 }) return Refuse(page.Text(TransferStrings.RefusedNotInStock,
            ("product", entryProduct.Title), ("place", PlaceNameOfSource())));
        if (product.SerialTracked)
        {
            AdjustmentUnitOption[] chosen = EntryUnits.Where(unit => unit.IsChosen).ToArray();
            if (chosen.Length == 0) return Refuse(page.Text(TransferStrings.RefusedSerialUnits,
                ("product", entryProduct.Title)));
            // Every serial unit is its own line with a quantity of exactly one base unit.
            Quantity one = Quantity.FromDecimal(1m, product.BaseUnit);
            foreach (AdjustmentUnitOption unit in chosen)
                Lines.Add(NewLine(Guid.Empty, productUid, entryProduct.Title, product,
                    one, null, null, unit.Uid, unit.SerialNo));
            // The chosen units now sit on lines. Clearing the list resets the entry back to the
            // quantity box.
            EntryUnits.Clear();
            entrySerial = false;
            NotifyEntryUnits();
            EntryPick = null;
            Notify(nameof(EntryPick));
            ShowLastLinePage();
            Refusal = string.Empty;
            MarkDirty();
            ReadPreview();
            Refresh();
            return true;
        }
        // Zero and negative quantities are refused. The text is read in the invariant culture, so
        // a comma counts only as a thousands separator.
        if (!TryRead(EntryQuantity, out decimal amount) || amount <= 0)
            return Refuse(page.Localiser.Text(TransferStrings.RefusedUnreadable));
        Quantity stocked;
        // The pack is used only when it was read for this very product. A picker left over from an
        // earlier product falls back to base units instead of converting with the wrong factor.
        if (entryPack is not null && !entryPack.IsBase && entryPackFor == productUid)
        {
            if (!entryPack.TryToBase(amount, out stocked)) return Refuse(page.Localiser.Text(TransferStrings.RefusedUnreadable));
        }
        else stocked = Quantity.FromDecimal(amount, product.BaseUnit);
        // The entered quantity is checked against on hand in base units. Other lines of the same
        // product are not counted here, and the duplicate check above already keeps non-serial
        // products to one line.
        if (onHand is { } available && stocked.ToBase().ScaledUnits > available.ScaledUnits) return Refuse(page.Text(
            TransferStrings.RefusedStockShort,
            ("product", entryProduct.Title), ("available", page.Formatter.Quantity(available))));
        TransferDocumentLineViewModel line = NewLine(Guid.Empty, productUid, entryProduct.Title, product,
            stocked, null, entryPackFor == productUid ? entryPackView : null);
        Lines.Add(line);
        EntryQuantity = string.Empty;
        EntryPick = null;
        Notify(nameof(EntryPick));
        ShowLastLinePage();
        Refusal = string.Empty;
        MarkDirty();
        ReadPreview();
        Refresh();
        return true;
    }

    /// <summary>
    ///   Receives everything that is still outstanding in one step, each line in full, and says what came of it.
    /// </summary>
    public async Task<TransferVerdict?> CompleteAsync(CancellationToken cancellationToken = default)
    {
        if (!CanBeginReceive || stored is not { } transfer) return null;
        // Fully received lines have nothing outstanding and are skipped. Each remaining line is
        // received in full and left on the road, so no reason is needed.
        List<TransferReceiptLine> lines = Lines.Where(line => !line.Outstanding.IsZero)
            .Select(line => new TransferReceiptLine(line.LineUid, line.Outstanding, ShortfallDisposition.LeaveInTransit, string.Empty))
            .ToList();
        GuardedOutcome<TransferOutcome> outcome = await page.Operations.Receive(
            page.Actors.BeginActionAs(), new TransferReceipt(transfer.Uid, lines), cancellationToken).ConfigureAwait(true);
        return await AfterAsync(outcome, transfer.Uid,
            _ => page.Localiser.Text(TransferStrings.ReceivedFull), cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Removes <paramref name="line"/> from the table, while its lines may still be changed.</summary>
    public void RemoveLine(TransferDocumentLineViewModel line)
    {
        if (!CanEditLines || !Lines.Remove(line)) return;
        MarkDirty();
        ReadPreview();
        Refresh();
    }

    /// <summary>Stores the transfer as a draft — nothing leaves, and it can still be cancelled cheaply.</summary>
    public Task<TransferVerdict?> SaveDraftAsync(CancellationToken cancellationToken = default) =>
        CreateAsync(TransferOrigin.Source, cancellationToken);

    /// <summary>Stores the transfer as a request for stock.</summary>
    public Task<TransferVerdict?> RequestAsync(CancellationToken cancellationToken = default) =>
        CreateAsync(TransferOrigin.Destination, cancellationToken);

    /// <summary>Creates and sends the transfer as one step.</summary>
    public async Task<TransferVerdict?> SendNowAsync(CancellationToken cancellationToken = default)
    {
        // Both ends must be set. A request that does not read stops here after TryRequests has
        // already shown the refusal.
        if (!CanSaveNew || !TryRequests(out List<TransferLineRequest> requests) || from is null || to is null) return null;
        GuardedOutcome<TransferOutcome> outcome = await page.Operations.SendNow(
            page.Actors.BeginActionAs(), new NewTransfer(from.Uid, to.Uid, Reference, Note, requests), cancellationToken).ConfigureAwait(true);
        return await AfterDispatchAsync(outcome, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    ///   Stores the open document's lines, reference and note and reloads it. A refused save leaves the
    ///   page saying so, so the user can correct and try again.
    /// </summary>
    public async Task<TransferVerdict?> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Lines that cannot be read stop the save before anything is sent; TryRequests shows the
        // refusal.
        if (!CanSaveChanges || stored is not { } transfer || !TryRequests(out List<TransferLineRequest> requests)) return null;
        GuardedOutcome<TransferOutcome> outcome = await page.Operations.Amend(
            page.Actors.BeginActionAs(), new AmendTransfer(transfer.Uid, Reference, Note, requests), cancellationToken).ConfigureAwait(true);
        return await AfterAsync(outcome, transfer.Uid,
            _ => page.Localiser.Text(TransferStrings.Amended), cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Approves the open transfer's pending request using the rule the preview offered.</summary>
    public async Task<TransferVerdict?> ApproveAsync(CancellationToken cancellationToken = default)
    {
        if (stored is not { } transfer || !CanApprove) return null;
        GuardedOutcome<TransferOutcome> outcome = await page.Operations.Approve(
            page.Actors.BeginActionAs(), new ApproveTransfer(transfer.Uid, preview.RuleUid), cancellationToken).ConfigureAwait(true);
        // A self-approval refusal is put in the banner and the document is not reloaded, so the
        // page stays as it was.
        if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == TransferVerdict.RefusedApprovalRequired)
        {
            approvalRefusal = page.Localiser.Text(TransferStrings.RefusedSelfApproval);
            Refresh();
            return outcome.Result.Verdict;
        }
        return await AfterAsync(outcome, transfer.Uid,
            _ => page.Localiser.Text(TransferStrings.Approved), cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Sends the stored transfer, saving unsaved line changes first.</summary>
    public async Task<TransferVerdict?> DispatchAsync(CancellationToken cancellationToken = default)
    {
        if (!CanDispatch || stored is null) return null;
        if (dirty && CanSaveChanges)
        {
            TransferVerdict? saved = await SaveChangesAsync(cancellationToken).ConfigureAwait(true);
            // The dispatch goes ahead only on the freshly stored document. A refused save is
            // returned as it is, so lines that did not save are never sent.
            if (saved != TransferVerdict.Applied || stored is null) return saved;
        }
        StockTransfer transfer = stored;
        List<TransferDispatchLine> lines = new(transfer.Lines.Count);
        // Dispatch lines come from the stored transfer, not the page, so quantities are the saved
        // ones. Only the batch is taken from the page.
        foreach (TransferLine line in transfer.Lines)
        {
            // The batch chosen on the page wins over the stored one, because a batch may be picked
            // without re-saving the lines. A line not shown on the page falls back to its stored
            // batch.
            Guid? batch = Lines.FirstOrDefault(each => each.LineUid == line.Uid)?.BatchUid ?? line.BatchUid;
            lines.Add(new TransferDispatchLine(line.Uid, line.Quantity, batch));
        }
        GuardedOutcome<TransferOutcome> outcome = await page.Operations.Dispatch(
            page.Actors.BeginActionAs(), new DispatchPreparedTransfer(transfer.Uid, lines), cancellationToken).ConfigureAwait(true);
        return await AfterDispatchAsync(outcome, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Opens the arrived quantities for entry.</summary>
    public void BeginReceive()
    {
        if (!CanBeginReceive) return;
        // Receiving resets the disposition to leave on the road and clears any reason. Lines are
        // rebuilt so that outstanding amounts become editable.
        receiving = true;
        writeOff = false;
        reason = null;
        ReasonNote = string.Empty;
        Refusal = string.Empty;
        LoadLines();
        Refresh();
    }

    /// <summary>Leaves receiving without storing anything.</summary>
    public void CancelReceive()
    {
        receiving = false;
        // Nothing typed while receiving was stored, so leaving it also clears the unsaved mark.
        dirty = false;
        LoadLines();
        Refresh();
    }

    /// <summary>
    ///   Stores what arrived on each line. A shortfall, written off or left open, must carry a reason.
    /// </summary>
    public async Task<TransferVerdict?> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        if (!receiving || stored is not { } transfer) return null;
        List<TransferReceiptLine> lines = new();
        bool anyShort = false;
        foreach (TransferDocumentLineViewModel line in Lines.Where(each => each.IsArrivedEditable))
        {
            // Zero is allowed here, meaning nothing of the line arrived; only a negative or
            // unreadable amount is refused.
            if (!TryRead(line.ArrivedText, out decimal amount) || amount < 0)
            {
                Refuse(page.Localiser.Text(TransferStrings.RefusedUnreadable));
                return null;
            }
            // A pack that cannot express the amount in base units is refused the same way as text
            // that cannot be read.
            if (ArrivedOf(line, amount) is not { } arrived)
            {
                Refuse(page.Localiser.Text(TransferStrings.RefusedUnreadable));
                return null;
            }
            // Shortness is compared in scaled base units, so an arrived amount typed in a pack
            // compares fairly with an outstanding amount held in base units.
            anyShort |= arrived.ToBase().ScaledUnits < line.Outstanding.ToBase().ScaledUnits;
            lines.Add(new TransferReceiptLine(line.LineUid, arrived, Disposition, string.Empty));
        }
        string recorded = RecordedReason();
        // A reason is demanded whenever something is short, whether it is written off or left on
        // the road, as the receive operation refuses a shortfall with no reason.
        if (anyShort && recorded.Length == 0)
        {
            Refuse(page.Localiser.Text(TransferStrings.RefusedNoDiscrepancyReason));
            return TransferVerdict.RefusedNoDiscrepancyReason;
        }
        // One reason is recorded on every receipt line, including lines that arrived in full. It
        // is applied after the loop because the reason is only checked once every line has been
        // read.
        List<TransferReceiptLine> receipt = lines.Select(line => line with { DiscrepancyReason = recorded }).ToList();
        // The choice is captured before the await so that the notice later names the disposition
        // that was actually sent.
        bool wroteOff = writeOff;
        GuardedOutcome<TransferOutcome> outcome = await page.Operations.Receive(
            page.Actors.BeginActionAs(), new TransferReceipt(transfer.Uid, receipt), cancellationToken).ConfigureAwait(true);
        // Receiving mode is left only on a success. Any refusal keeps the typed arrived quantities
        // on screen for correcting.
        if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == TransferVerdict.Applied)
            receiving = false;
        return await AfterAsync(outcome, transfer.Uid,
            _ => anyShort
                ? page.Localiser.Text(wroteOff ? TransferStrings.ReceivedWrittenOff : TransferStrings.ReceivedLeft)
                : page.Localiser.Text(TransferStrings.ReceivedFull),
            cancellationToken).ConfigureAwait(true);
    }

    /// <summary>The file name the delivery note is offered under, or empty where there is none.</summary>
    public string NoteFileStem() =>
        stored is { } transfer && page.Note.Data(transfer) is { } data ? TransferNotePdf.FileStem(data) : string.Empty;

    /// <summary>The delivery note's file format name.</summary>
    public string NoteFormatName => page.Localiser.Text(TransferStrings.NoteFormatName);

    /// <summary>Saves the delivery note through <paramref name="save"/>, which returns where it was written.</summary>
    public async Task<bool> SaveNoteAsync(Func<byte[], CancellationToken, Task<string>> save, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(save);
        if (!CanSaveNote || page.NoteExport is not { } exporter || stored is not { } transfer
            || page.Note.Data(transfer) is not { } data) return false;
        string? saved = null;

        async Task<bool> Write(byte[] bytes, CancellationToken token)
        {
            saved = await save(bytes, token).ConfigureAwait(true);
            // A save that returns no path counts as not written.
            return saved is { Length: > 0 };
        }

        // The first attempt does not allow characters the PDF cannot represent. Only when that is
        // the outcome is a second write made that allows them, with the count kept to warn about
        // afterwards.
        RecordExportOutcome outcome = await exporter(TableExportFormat.Pdf, data, Write, false, cancellationToken).ConfigureAwait(true);
        int unrepresentable = outcome.UnrepresentableCharacters;
        if (outcome.Kind == RecordExportKind.Unrepresentable)
            outcome = await exporter(TableExportFormat.Pdf, data, Write, true, cancellationToken).ConfigureAwait(true);
        switch (outcome.Kind)
        {
            // Done counts as saved only when the writer actually returned a path.
            case RecordExportKind.Done when saved is { Length: > 0 } file:
                Say(page.Text(TransferStrings.NoteSaved, ("file", file)));
                if (unrepresentable > 0)
                    page.Notifier.Warning(page.Text(TransferStrings.NoteUnrepresentable, ("count", page.Formatter.Count(unrepresentable))));
                Refusal = string.Empty;
                Refresh();
                return true;
            case RecordExportKind.FileFailed or RecordExportKind.FileFailed:
                page.Notifier.Warning(page.Localiser.Text(TransferStrings.NoteNotSaved));
                return false;
            default:
                return false;
        }
    }

    /// <summary>Opens the cancel dialog at the reason step.</summary>
    public void BeginCancel()
    {
        if (!CanCancel) return;
        cancelStep = 1;
        CancelReason = string.Empty;
        CancelRefusal = string.Empty;
        Refresh();
    }

    /// <summary>Moves from the reason step to the confirm step, refusing an empty reason.</summary>
    public void CancelNext()
    {
        if (cancelStep != 1) return;
        // A reason of whitespace only is refused; the reason is trimmed when sent.
        if (string.IsNullOrWhiteSpace(CancelReason))
        {
            CancelRefusal = page.Localiser.Text(TransferStrings.RefusedNoCancelReason);
            Refresh();
            return;
        }
        cancelConfirm = new ConsequenceDialogViewModel(page.Localiser,
            new ConsequenceDialogContent(CancelConfirmTitle, CancelConfirmText, CancelConfirmLabel, CancelKeepLabel,
                null, null, true, null, null),
            async () => { await ConfirmCancelAsync().ConfigureAwait(true); },
            KeepTransfer);
        cancelStep = 2;
        CancelRefusal = string.Empty;
        Refresh();
    }

    /// <summary>Closes the cancel dialog and keeps the transfer.</summary>
    public void KeepTransfer()
    {
        cancelStep = 0;
        cancelConfirm = null;
        Refresh();
    }

    /// <summary>Cancels the transfer with the reason typed.</summary>
    public async Task<TransferVerdict?> ConfirmCancelAsync(CancellationToken cancellationToken = default)
    {
        if (cancelStep != 2 || stored is not { } transfer) return null;
        // The dialog is closed before the await, so a second confirm while the cancel is under way
        // finds the step at zero and does nothing.
        cancelStep = 0;
        cancelConfirm = null;
        GuardedOutcome<TransferOutcome> outcome = await page.Operations.Cancel(
            page.Actors.BeginActionAs(), new CancelTransfer(transfer.Uid, CancelReason.Trim()), cancellationToken).ConfigureAwait(true);
        return await AfterAsync(outcome, transfer.Uid,
            _ => page.Text(TransferStrings.CancelledNotice, ("number", transfer.DocumentNumber)), cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Steps back: closes a dialog, leaves receiving, asks before losing work, or leaves the page.</summary>
    public void Back()
    {
        // Back unwinds one layer at a time: a dialog, then receiving, then unsaved work, then the
        // page.
        if (IsDialogOpen)
        {
            Dismiss();
            return;
        }
        if (receiving)
        {
            CancelReceive();
            return;
        }
        if (NeedsLeaveQuestion)
        {
            LeaveRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Leaves the page, dropping unsaved changes.</summary>
    public void Discard()
    {
        dirty = false;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Answers the cancel dialog with <paramref name="choice"/>.</summary>
    public async Task<TransferVerdict?> ChooseCancelAsync(TransferChoiceViewModel choice, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(choice);
        if (!choice.IsDestructive)
        {
            KeepTransfer();
            return null;
        }
        return await ConfirmCancelAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Closes any open dialog.</summary>
    public void Dismiss()
    {
        cancelStep = 0;
        cancelConfirm = null;
        Refresh();
    }

    #endregion

    /// <inheritdoc />
    protected override void Resolve()
    {
        ILocaliser l = page.Localiser;
        BackText = l.Text(TransferStrings.Back);
        DetailsHeading = l.Text(TransferStrings.DetailsHeading);
        FromLabel = l.Text(TransferStrings.From);
        ToLabel = l.Text(TransferStrings.To);
        FromHint = l.Text(TransferStrings.FromHint);
        ToHint = l.Text(TransferStrings.ToHint);
        ReferenceLabel = l.Text(TransferStrings.Reference);
        NoteLabel = l.Text(TransferStrings.Note);
        ColumnProduct = l.Text(TransferStrings.ColumnProduct);
        ColumnBatch = l.Text(TransferStrings.ColumnBatch);
        ColumnQuantity = l.Text(TransferStrings.ColumnQuantity);
        ColumnLeft = l.Text(TransferStrings.ColumnLeft);
        ColumnSent = l.Text(TransferStrings.ColumnSent);
        ColumnArrived = l.Text(TransferStrings.ColumnArrived);
        ColumnMissing = l.Text(TransferStrings.ColumnMissing);
        ColumnValue = l.Text(TransferStrings.ColumnValue);
        LinesEmpty = l.Text(TransferStrings.LinesEmpty);
        ProductLabel = l.Text(TransferStrings.ProductLabel);
        QuantityLabel = l.Text(TransferStrings.QuantityLabel);
        AddLineLabel = l.Text(TransferStrings.AddLine);
        RemoveLineLabel = l.Text(TransferStrings.RemoveLine);
        BatchFixedHint = l.Text(TransferStrings.BatchFixedHint);
        SummaryLinesLabel = l.Text(TransferStrings.SummaryLines);
        SummaryValueLabel = l.Text(TransferStrings.SummaryValue);
        MovesAtCost = l.Text(TransferStrings.MovesAtCost);
        AskLabel = l.Text(TransferStrings.AskForStock);
        SaveDraftLabel = l.Text(TransferStrings.SaveDraft);
        SendNowLabel = l.Text(TransferStrings.SendNow);
        SaveChangesLabel = l.Text(TransferStrings.SaveChanges);
        CancelTransferLabel = l.Text(TransferStrings.CancelTransfer);
        DispatchLabel = l.Text(TransferStrings.Dispatch);
        BeginReceiveLabel = l.Text(TransferStrings.BeginReceive);
        ReceiveLabel = l.Text(TransferStrings.Receive);
        SaveNoteLabel = l.Text(TransferStrings.SaveNote);
        CancelLabel = l.Text(TransferStrings.Cancel);
        EscapeKey = l.Text(TransferStrings.KeyEscape);
        EnterKey = l.Text(TransferStrings.KeyEnter);
        ShortfallHeading = l.Text(TransferStrings.ShortfallHeading);
        LeaveTitle = l.Text(TransferStrings.ShortfallLeave);
        LeaveLine = l.Text(TransferStrings.ShortfallLeaveLine);
        WriteOffTitle = l.Text(TransferStrings.ShortfallWriteOff);
        WriteOffLine = l.Text(TransferStrings.ShortfallWriteOffLine);
        ReasonLabel = l.Text(TransferStrings.ReasonLabel);
        ReasonNoteLabel = l.Text(TransferStrings.ReasonNoteLabel);
        CancelReasonLabel = l.Text(TransferStrings.FactCancelledWhy);
        CancelReasonHint = l.Text(TransferStrings.CancelReasonHint);
        CancelNextLabel = l.Text(TransferStrings.CancelNext);
        CancelBackLabel = l.Text(TransferStrings.CancelBack);
        CancelConfirmText = l.Text(TransferStrings.CancelConfirmText);
        CancelKeepLabel = l.Text(TransferStrings.CancelKeep);
        CancelConfirmLabel = l.Text(TransferStrings.CancelConfirm);
        CancelChoices.Clear();
        // The false choice keeps the transfer and the true one cancels it, as ChooseCancelAsync
        // reads it.
        CancelChoices.Add(new TransferChoiceViewModel(false, CancelKeepLabel));
        CancelChoices.Add(new TransferChoiceViewModel(true, CancelConfirmLabel));
        // The titles name the document number, which is empty while the transfer is new.
        string number = stored?.DocumentNumber ?? string.Empty;
        CancelReasonTitle = page.Text(TransferStrings.CancelReasonTitle, ("number", number));
        CancelConfirmTitle = page.Text(TransferStrings.CancelConfirmTitle, ("number", number));
        string source = PlaceNameOfSource();
        ProductPlaceholder = page.Text(TransferStrings.ProductPlaceholder, ("place", source));
        ProductNoMatch = page.Text(TransferStrings.ProductNoMatch, ("place", source));
        TableChrome = TableChromeText.From(l, page.Formatter);
        // The choice is captured before the list is cleared, because a list bound to it drops its
        // selection with the old items.
        bool chosenWriteOff = writeOff;
        Dispositions.Clear();
        Dispositions.Add(new TransferDispositionViewModel(LeaveTitle, LeaveLine));
        Dispositions.Add(new TransferDispositionViewModel(WriteOffTitle, WriteOffLine));
        writeOff = chosenWriteOff;
        // The reason is captured before the list is cleared, because the old item is no longer in
        // the new list.
        TransferReasonViewModel? chosen = reason;
        Reasons.Clear();
        foreach (ResourceKey key in ReasonKeys)
            Reasons.Add(new TransferReasonViewModel(key, l.Text(key)));
        // Reason items are rebuilt with newly localised names. The choice is carried over by key
        // so a language change keeps the chosen reason, and it is set to null only when the key is
        // gone.
        reason = chosen is null ? null : Reasons.FirstOrDefault(each => each.Key == chosen.Key);
        // The places are replaced only when they genuinely changed — clearing and refilling would drop the selection.
        IReadOnlyList<TransferPlaceViewModel> freshPlaces = page.StockPlaces();
        // Places are compared by uid and name as a sequence, so a reorder or a rename also counts
        // as a change. Clearing and refilling on every resolve would make the bound combobox lose
        // its selection.
        if (!freshPlaces.Select(place => (place.Uid, place.Name)).SequenceEqual(Places.Select(place => (place.Uid, place.Name))))
        {
            Places.Clear();
            foreach (TransferPlaceViewModel place in freshPlaces) Places.Add(place);
        }
        // The places list may have just been rebuilt with new instances. Swapping the chosen
        // places for the matching instances by uid keeps the selection bound to an item in the
        // list. A place no longer offered is kept as it was, not dropped.
        from = from is null ? null : Places.FirstOrDefault(place => place.Uid == from.Uid) ?? from;
        to = to is null ? null : Places.FirstOrDefault(place => place.Uid == to.Uid) ?? to;
        ResolveHeader();
        ResolveFacts();
        ResolveSummary();
        ResolveBanner();
        LinesHeading = l.Text(TransferStrings.LinesHeading);
    }

    #region Outcomes

    /// <summary>Stores a new transfer with the given origin.</summary>
    private async Task<TransferVerdict?> CreateAsync(TransferOrigin origin, CancellationToken cancellationToken)
    {
        if (!CanSaveNew || !TryRequests(out List<TransferLineRequest> requests) || from is null || to is null) return null;
        GuardedOutcome<TransferOutcome> outcome = await page.Operations.Create(
            page.Actors.BeginActionAs(), new NewTransferDocument(from.Uid, to.Uid, origin, Reference, Note, requests), cancellationToken).ConfigureAwait(true);
        // A new transfer's uid is known only from the outcome, so the reload is keyed by the uid
        // the outcome carries.
        return await AfterAsync(outcome, outcome.Result.TransferUid,
            result => page.Text(origin == TransferOrigin.Destination ? TransferStrings.Requested : TransferStrings.Saved,
                ("number", result.DocumentNumber)), cancellationToken).ConfigureAwait(true);
    }

    /// <summary>A send that needs approval is said in the banner; anything else is handled like any outcome.</summary>
    private async Task<TransferVerdict?> AfterDispatchAsync(GuardedOutcome<TransferOutcome> outcome, CancellationToken cancellationToken)
    {
        // A send that needs approval is held back and said in the banner, not as a refusal line.
        if (outcome.Verdict == GuardVerdict.ApprovalRequired)
        {
            approvalRefusal = page.Localiser.Text(TransferStrings.RefusedApproval);
            Refresh();
            return TransferVerdict.RefusedApprovalRequired;
        }
        return await AfterAsync(outcome, outcome.Result.TransferUid,
            result => page.Text(TransferStrings.Dispatched, ("number", result.DocumentNumber)), cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    ///   Interprets an outcome: a refusal is shown, and a success is announced and the document reloaded.
    /// </summary>
    private async Task<TransferVerdict?> AfterAsync(GuardedOutcome<TransferOutcome> outcome, Guid transferUid,
        Func<TransferOutcome, string> noticeFor, CancellationToken cancellationToken)
    {
        // A guard refusal other than not-authorised sets no text of its own and only refreshes the
        // page.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            if (outcome.Verdict == GuardVerdict.LicenceLocked) Refusal = page.Localiser.Text(AccessStrings.LockedBackOffice);
            Refresh();
            return null;
        }
        TransferOutcome result = outcome.Result;
        if (result.Verdict != TransferVerdict.Applied)
        {
            // Refusal wording may name a product. The name comes from the page's lines, and an
            // unknown product gets an empty name.
            Refusal = page.RefusalFor(result, uid => Lines.FirstOrDefault(line => line.ProductUid == uid)?.ProductName ?? string.Empty,
                uid => page.Reads.Batches.Find(uid) is { } batch ? BatchTitle(batch, null) : string.Empty);
            // After a concurrent save or a transfer already done, the page holds stale data, so
            // the document is read again to show what the service now has.
            if (result.Verdict is TransferVerdict.RefusedRaced or TransferVerdict.RefusedNotPending && stored is not null)
                await ReloadAsync(stored.Uid, cancellationToken).ConfigureAwait(true);
            Refresh();
            return result.Verdict;
        }
        Say(noticeFor(result));
        Refusal = string.Empty;
        approvalRefusal = string.Empty;
        // The stored state now matches the page, so it is marked clean before the reload rebuilds
        // the lines.
        dirty = false;
        await ReloadAsync(transferUid, cancellationToken).ConfigureAwait(true);
        return result.Verdict;
    }

    /// <summary>Reads the document again after a change and rebuilds the page from it.</summary>
    public async Task ReloadAsync(Guid transferUid, CancellationToken cancellationToken = default)
    {
        UserActor actor = page.Actors.BeginActionAs();
        foreach (TransferListScope scope in new[] { TransferListScope.Pending, TransferListScope.Open, TransferListScope.All })
        {
            GuardedOutcome<IReadOnlyList<StockTransfer>> listed = await page.Operations.List(actor,
                new TalroVia.Application.Inventory.TransferListRequest(scope, ReadLimit), cancellationToken).ConfigureAwait(true);
            // A list this actor may not read is skipped rather than failing the reload; the other
            // scopes may still hold the document.
            if (listed.Verdict != GuardVerdict.Executed) continue;
            // The document is looked for in drafts, then on the road, then recent, and the first
            // match wins. Each list is capped at ReadLimit, so a transfer beyond the cap in every
            // list is not found, and the previous stored copy stays.
            if ((listed.Result ?? []).FirstOrDefault(each => each.Uid == transferUid) is { } found) { stored = found; break; }
        }
        // From and to are cleared because a stored transfer's route comes from the transfer
        // itself, through PlaceNameOfSource and the facts. Clearing them also keeps a stale
        // entry-time choice from being read as the source again.
        from = null;
        to = null;
        me = page.Me();
        // Where the transfer was not found, the typed reference and note are kept instead of being
        // blanked.
        Reference = stored?.Reference ?? Reference;
        Note = stored?.Note ?? Note;
        LoadLines();
        ResolveProducts();
        ReadPreview();
        Refresh();
    }

    #endregion

    #region Loading

    /// <summary>
    ///   Takes the page's lines from the stored transfer, in the order the service returned them.
    /// </summary>
    private void LoadLines()
    {
        if (stored is not { } transfer) return;
        Reference = transfer.Reference;
        Note = transfer.Note;
        Lines.Clear();
        // Pack levels are read once for all products on the document, and each line uses them.
        packView = page.Reads.PackStock?.Read(transfer.Lines.Select(each => each.ProductUid)) ?? PackStockView.None;
        foreach (TransferLine stored in transfer.Lines)
        {
            StockedProduct? product = page.Reads.Products.Find(stored.ProductUid);
            string serialNo = stored.SerialUid is { } serialUid
                ? page.Reads.Serials?.Find(serialUid)?.SerialNo ?? string.Empty
                : string.Empty;
            // A serial unit whose number cannot be read still loads, with an empty number.
            Lines.Add(NewLine(stored.Uid, stored.ProductUid, stored.ProductName, product,
                stored.Quantity, stored, serialUid: stored.SerialUid, serialNo: serialNo));
        }

        Notify(nameof(Reference));
        Notify(nameof(Note));
    }

    /// <summary>Builds a line for the table, from a stored line or from the entry.</summary>
    private TransferDocumentLineViewModel NewLine(Guid lineUid, Guid productUid, string name,
        StockedProduct? product, Quantity quantity, TransferLine? storedLine,
        PackStockView? levels = null, Guid? serialUid = null, string serialNo = "")
    {
        (TrackingKind kind, string label) = TrackingOf(product);
        TransferDocumentLineViewModel line = new(lineUid, productUid, name, quantity.Unit, kind, label,
            page.Formatter.Editable(quantity))
        {
            // A serial unit's quantity is one and may not be typed.
            IsQuantityEditable = CanEditLines && serialUid is null,
            CanRemove = CanEditLines,
            SerialUid = serialUid,
            SerialNo = serialNo,
            SourceOnHand = ReadOnHand(productUid)
        };
        // A batch-tracked line lists the source's batches when it is built, and the stored batch
        // stays preselected.
        if (line.TracksBatch) FillBatches(line, storedLine?.BatchUid);
        if (storedLine?.Dispatched is { } sent)
        {
            PackStockLabels words = new(levels ?? packView, page.Formatter);
            line.SentText = page.Formatter.Quantity(sent);
            line.SentPacks = words.SecondaryOf(productUid, sent);
            // Until the line is received, all of what was sent is outstanding. After receipt, only
            // the shortfall left on the road is.
            Quantity outstanding = storedLine.IsReceived ? storedLine.Shortfall : sent;
            line.Outstanding = outstanding;
            // A received line says what arrived; one being received asks for it.
            line.ArrivedText = receiving && !outstanding.IsZero
                ? page.Formatter.Editable(outstanding)
                : storedLine.Received is { } arrived ? page.Formatter.Quantity(arrived) : page.Localiser.Text(TransferStrings.NotReceived);
            line.IsArrivedEditable = receiving && !outstanding.IsZero;
            line.ArrivedPacks = !line.IsArrivedEditable && storedLine.Received is { } moved ? words.SecondaryOf(productUid, moved) : string.Empty;
            line.MissingText = storedLine.IsReceived && !storedLine.Shortfall.IsZero
                ? page.Formatter.Quantity(storedLine.Shortfall) : string.Empty;
            line.MissingPacks = storedLine.IsReceived && !storedLine.Shortfall.IsZero
                ? words.SecondaryOf(productUid, storedLine.Shortfall) : string.Empty;
            // Value is unit cost times the sent quantity in base units, for example a cost of 2.50
            // times 12 units is 30.00. It is shown only to users who may see cost.
            line.ValueText = page.CanSeeCost && storedLine.UnitCost is { } cost
                ? page.Formatter.Amount(Money.FromDecimal(cost.ToDecimal() * sent.ToBase().ToDecimal(), cost.Currency)) : string.Empty;
        }
        // An editable quantity may be typed in a pack where the product has one.
        if (line.IsQuantityEditable || line.IsArrivedEditable)
        {
            PackStockView labels = levels ?? packView;
            if (PackEntryPicker.For(labels, productUid, new PackUnitWords(page.Localiser, labels.Units)) is { } picking)
            {
                line.PackName = page.Text(TransferStrings.LineUnitName, ("product", name));
                line.UsePack(picking, DescribeBase);
            }
        }
        // Any edit marks the page unsaved and recomputes shortness, the per-product amount left,
        // and the preview's value and approval.
        line.Edited += (_, _) =>
        {
            MarkDirty(); Notify(nameof(IsShort)); RefreshLeft();
            ReadPreview(); ResolveSummary(); Notify(nameof(SummaryValue)); Notify(nameof(HasSummaryValue)); Notify(nameof(CanApprove));
        };
        return line;
    }

    /// <summary>What the source holds of the product in base units, or nothing where there is no source read.</summary>
    private Quantity? ReadOnHand(Guid productUid)
    {
        Guid source = SourceUid();
        return CanEditLines && source != Guid.Empty && page.Reads.OnHandAt is { } read
            ? read(productUid, source)?.ToBase()
            : null;
    }

    /// <summary>Re-reads what each product has at the source, after the source has changed.</summary>
    private void RefreshOnHand()
    {
        foreach (TransferDocumentLineViewModel line in Lines) line.SourceOnHand = ReadOnHand(line.ProductUid);
        RefreshLeft();
    }

    /// <summary>Shows what each product's lines would leave at the source — the whole product at once.</summary>
    private void RefreshLeft()
    {
        // "Left" is worked out for a whole product, not per line. Several serial lines, or lines
        // in different packs, all draw on one on-hand figure. For example, 10 on hand with lines
        // of 4 and 7 leaves -1, and both lines show -1 flagged as over.
        foreach (IGrouping<Guid, TransferDocumentLineViewModel> group in Lines.GroupBy(line => line.ProductUid))
        {
            // Every line of one product was given the same on-hand read, so the first line's value
            // stands for the group. With no read there is nothing to subtract from, and the column
            // is blanked rather than showing a misleading zero.
            if (group.First().SourceOnHand is not { } onHand)
            {
                foreach (TransferDocumentLineViewModel line in group) line.SetLeft(string.Empty, false);
                continue;
            }
            long moving = 0;
            foreach (TransferDocumentLineViewModel line in group)
                if (line.MovingBase() is { } quantity) moving += quantity.ScaledUnits;
            // Both figures are scaled base units, so this subtraction needs no unit conversion. It
            // may go below zero; the sign is what marks the lines as over.
            long left = onHand.ScaledUnits - moving;
            string shown = page.Formatter.Quantity(Quantity.FromScaledUnits(left, onHand.Unit));
            foreach (TransferDocumentLineViewModel line in group) line.SetLeft(shown, left < 0);
        }
    }

    /// <summary>Reads the pack picker for the entry box; a stale read for another product is dropped.</summary>
    private async Task LoadEntryPackAsync(Guid? productUid)
    {
        // The picker is cleared at once, so while the read is under way the box is in base units
        // and not in the previous product's pack.
        entryPack = null;
        entryPackView = PackStockView.None;
        entryPackFor = Guid.Empty;
        NotifyEntryPack();
        if (productUid is not { } uid || page.Reads.PackStock is not { } reader) return;
        PackStockView read;
        // Pack levels are read on a worker thread. A failed read leaves the entry in base units;
        // out-of-memory is not caught.
        try { read = await Task.Run(() => reader.Read([uid])).ConfigureAwait(true); }
        catch (Exception e) when (e is not OutOfMemoryException) { return; }
        // The read ran off the UI thread, so the user may have picked another product meanwhile. A
        // result for a product that is no longer chosen is dropped, so it never sets the picker
        // for the wrong line.
        if ((entryProduct?.Key as Guid?) != uid) return;
        entryPackView = read;
        entryPackFor = uid;
        entryPack = PackEntryPicker.For(read, uid, new PackUnitWords(page.Localiser, read.Units));
        if (entryPack is not null) entryPack.Changed += (_, _) => NotifyEntryPack();
        NotifyEntryPack();
    }

    private void NotifyEntryPack()
    {
        Notify(nameof(EntryPack));
        Notify(nameof(HasEntryPack));
        Notify(nameof(EntryUnit));
        Notify(nameof(EntryPackEquals));
        Notify(nameof(HasEntryPackEquals));
    }

    /// <summary>
    ///   Offers the source's batches with stock for a line, keeps the chosen one (or picks the first), and says
    ///   when there is none.
    /// </summary>
    private void FillBatches(TransferDocumentLineViewModel line, Guid? chosen)
    {
        line.Batches.Clear();
        Guid source = SourceUid();
        if (source != Guid.Empty)
            foreach ((Domain.Inventory.Batch batch, Quantity available) in page.Reads.BatchesAt(line.ProductUid, source))
                if (available.ScaledUnits > 0) line.Batches.Add(new TransferBatchOptionViewModel(batch.Uid,
                    BatchTitle(batch, available)));
        // Once a batch has been chosen, no other batch is picked in its place. With no choice, the
        // first batch in stock is preselected.
        TransferBatchOptionViewModel? picked = chosen is { } uid
            ? line.Batches.FirstOrDefault(each => each.Uid == uid)
            : line.Batches.FirstOrDefault();
        // A chosen batch with no stock left at the source is still shown by name. Its number or
        // expiry is read on its own, so a stored line keeps showing its batch.
        if (picked is null && chosen is { } missing
            && page.Reads.Batches.Find(missing) is { } loose)
            picked = new TransferBatchOptionViewModel(loose.Uid, BatchTitle(loose, null));
        line.Preselect(picked);
        // What the line shows when the batch is not being chosen: the chosen batch, or that there is none.
        line.FixedBatchText = picked?.Title
            ?? page.Text(TransferStrings.BatchNone, ("place", PlaceNameOfSource()));
        // Batches may be chosen only on an editable line, by a user allowed to, and only when
        // there is a batch to choose.
        line.CanChooseBatch = line.IsQuantityEditable && page.CanChooseBatch && line.Batches.Count > 0;
        // A hint takes the place of the picker where the user may type the quantity but may not
        // choose the batch.
        line.ShowsBatchHint = line.IsQuantityEditable && !page.CanChooseBatch;
    }

    /// <summary>One option for the picker — a batch with what the source holds of it, or an expiry with no batch.</summary>
    private string BatchTitle(Domain.Inventory.Batch batch, Quantity? available)
    {
        string quantity = available is { } held ? page.Formatter.Quantity(held) : string.Empty;
        bool numbered = !string.IsNullOrWhiteSpace(batch.BatchNo);
        // With no quantity read there is only the batch number or its expiry to name.
        return available is null
            ? numbered ? batch.BatchNo : batch.ExpiresOn is { } expiry ? page.Formatter.BusinessDate(expiry) : string.Empty
            : batch.ExpiresOn is not { } expiresOn ? page.Text(TransferStrings.BatchOptionNoExpiry, ("batch", batch.BatchNo), ("quantity", quantity))
            : !numbered ? page.Text(TransferStrings.BatchOptionNoNumber, ("date", page.Formatter.BusinessDate(expiresOn)), ("quantity", quantity))
            : page.Text(TransferStrings.BatchOption, ("batch", batch.BatchNo), ("date", page.Formatter.BusinessDate(expiresOn)), ("quantity", quantity));
    }

    /// <summary>Lists again what each batch-tracked line's source holds, after the source changed.</summary>
    private void RefreshBatches()
    {
        foreach (TransferDocumentLineViewModel line in Lines.Where(each => each.TracksBatch))
        {
            // The old choice is dropped because batches belong to the previous source and may not
            // exist at the new one. The first batch in stock is picked instead.
            FillBatches(line, chosen: null);
            line.RaiseAll();
        }
    }

    private static readonly ResourceKey[] ReasonKeys =
    [
        TransferStrings.ReasonDamaged,
        TransferStrings.ReasonLost,
        TransferStrings.ReasonStolen,
        TransferStrings.ReasonShortLoaded,
        TransferStrings.ReasonOther,
    ];

    /// <summary> How a product is tracked, and the label that names it. </summary>
    private (TrackingKind Kind, string Label) TrackingOf(StockedProduct? product)
    {
        if (product is not { } stocked) return (TrackingKind.None, string.Empty);
        if (stocked.SerialTracked) return (TrackingKind.Serial, page.Localiser.Text(StockStrings.TrackingSerial));
        if (stocked.BatchTracked) return (TrackingKind.Batch, page.Localiser.Text(StockStrings.TrackingBatch));
        if (stocked.ExpiryTracked) return (TrackingKind.Expiry, page.Localiser.Text(StockStrings.TrackingExpiry));
        return (TrackingKind.None, string.Empty);
    }

    #endregion

    #region Facts and figures

    private void SetEntry(PickerOption? value)
    {
        entryProduct = value;
        Notify(nameof(EntryProduct));
        Notify(nameof(EntryUnit));
        // Both reads are started without waiting. Each one checks on completion that its product
        // is still the chosen one.
        _ = LoadEntryPackAsync(value?.Key as Guid?);
        _ = LoadEntryUnitsAsync(value?.Key as Guid?);
    }

    /// <summary>Reads the serial units in stock at the source and fills the entry list with them.</summary>
    private async Task LoadEntryUnitsAsync(Guid? productUid)
    {
        EntryUnits.Clear();
        entrySerial = false;
        NotifyEntryUnits();
        if (productUid is not { } uid || page.Reads.Serials is not { } reader) return;
        Guid source = SourceUid();
        // The unit list is offered only for a serial-tracked product at a known source; every
        // other product keeps the quantity box.
        if (source == Guid.Empty || page.Reads.Products.Find(uid) is not { SerialTracked: true }) return;
        IReadOnlyList<Domain.Inventory.Serial> units;
        try
        {
            // Only units not yet sold are listed, and they are further narrowed below to those in
            // stock at the source.
            units = await Task.Run(() => reader.List(new SerialQuery(uid, IncludeSold: false))).ConfigureAwait(true);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // The list is a convenience: leave it empty and let the hint say there are no units.
            units = Array.Empty<Domain.Inventory.Serial>();
        }
        // The serial list is read off the UI thread. If the chosen product changed while it was
        // read, these units belong to the old product and are not offered.
        if (entryProduct?.Key as Guid? != uid) return;
        foreach (Domain.Inventory.Serial unit in units)
            if (unit.State == SerialState.InStock
                && unit.LocationUid == source
                && !Lines.Any(line => line.SerialUid == unit.Uid))
                EntryUnits.Add(new AdjustmentUnitOption(unit.Uid, unit.SerialNo, () => { }));
        entrySerial = true;
        NotifyEntryUnits();
    }

    private void NotifyEntryUnits()
    {
        Notify(nameof(EntryIsSerial));
        Notify(nameof(EntryHasQuantityBox));
        Notify(nameof(HasNoEntryUnits));
    }

    /// <summary>
    ///   Settles what the entry offers from the current source: stock-kept products, and the chosen product's
    ///   units and packs read again there.
    /// </summary>
    private void ResolveProducts()
    {
        ProductScope = ProductPickScope.StockTracked;
        Notify(nameof(ProductScope));
        // A closed document takes no lines, so nothing is offered; an open one re-reads its chosen product.
        if (!CanEditLines) ProductOptions.Clear();
        else if (entryProduct is not null) SetEntry(entryProduct);
    }

    /// <summary>
    ///   Reads whether the lines as they stand need approval on this route, and what they move at cost. Lines that
    ///   do not read yet, or a route not yet whole, leave no preview.
    /// </summary>
    private void ReadPreview()
    {
        Guid source = SourceUid();
        Guid destination = stored is { } transfer ? transfer.DestinationLocationUid : to?.Uid ?? Guid.Empty;
        preview = source != Guid.Empty && destination != Guid.Empty && Lines.Count > 0
            && TryRequests(out List<TransferLineRequest> requests, quiet: true)
                ? page.Reads.Preview(source, destination, requests)
                : default;
    }

    private static ProductPick PickOf(Guid uid, string name) =>
        new(uid, name, string.Empty, [], string.Empty, string.Empty, null, null, null, false, default);

    /// <summary>The header of a stored transfer: its number, what state it is in, and how long it has been on the road.</summary>
    private void ResolveHeader()
    {
        if (stored is not { } transfer)
        {
            Title = page.Localiser.Text(TransferStrings.NewTitle);
            Badge = string.Empty;
            Aside = page.Localiser.Text(TransferStrings.NewAside);
            return;
        }
        Title = transfer.DocumentNumber;
        (string status, StatusTone tone) = page.StatusOf(transfer.Status);
        Badge = status;
        BadgeTone = tone;
        Aside = transfer.DispatchedAt is { } sent && TransferLifecycle.CanReceive(transfer.Status)
            ? TransfersPageViewModel.OnRoadText(page, sent) : string.Empty;
    }

    /// <summary>The stored document's places, state, people and times.</summary>
    private void ResolveFacts()
    {
        // Facts are rebuilt from scratch, and a blank document has none. A fact with an empty
        // value is skipped.
        Facts.Clear();
        if (stored is not { } transfer) return;
        void add(ResourceKey label, string value)
        {
            if (value.Length > 0) Facts.Add(new TransferFactViewModel(page.Localiser.Text(label), value));
        }
        add(TransferStrings.From, page.PlaceName(transfer.SourceLocationUid));
        add(TransferStrings.To, page.PlaceName(transfer.DestinationLocationUid));
        add(TransferStrings.FactStatus, page.StatusOf(transfer.Status).Label);
        // The reference and note are listed as facts only once they can no longer be typed, so
        // they are not shown twice.
        if (!CanEditText)
        {
            add(TransferStrings.Reference, transfer.Reference);
            add(TransferStrings.Note, transfer.Note);
        }
        add(TransferStrings.FactRequestedBy, transfer.RequestedByUid is { } requester ? page.Reads.NameOf(requester) : string.Empty);
        add(TransferStrings.FactApprovedBy, transfer.ApproverUid is { } approver ? page.Reads.NameOf(approver) : string.Empty);
        add(TransferStrings.FactSent, transfer.DispatchedAt is { } dispatched ? page.Formatter.DateAndTime(dispatched) : string.Empty);
        add(TransferStrings.FactSentBy, transfer.DispatchedByUid is { } sentBy ? page.Reads.NameOf(sentBy) : string.Empty);
        add(TransferStrings.FactReceived, transfer.ReceivedAt is { } received ? page.Formatter.DateAndTime(received) : string.Empty);
        add(TransferStrings.FactReceivedBy, transfer.ReceivedByUid is { } receivedBy ? page.Reads.NameOf(receivedBy) : string.Empty);
        add(TransferStrings.FactCancelled, transfer.CancelledAt is { } cancelled ? page.Formatter.DateAndTime(cancelled) : string.Empty);
        add(TransferStrings.FactCancelledWhy, transfer.CancellationReason ?? string.Empty);
    }

    /// <summary>The lines' count, and what the stock moves altogether at cost.</summary>
    private void ResolveSummary()
    {
        SummaryLines = page.Formatter.Count(Lines.Count);
        // Without cost rights the value is emptied, which also hides its row through
        // HasSummaryValue.
        if (!page.CanSeeCost) { SummaryValue = string.Empty; return; }
        // After the send, the value of record is each line's cost times what was dispatched.
        // Before that, the preview's value is shown.
        if (stored is { } transfer && transfer.DispatchedAt is not null)
        {
            // After the send the cost of record is what moved; before it, the preview's value.
            Money total = Money.Zero(page.Currency);
            foreach (TransferLine line in transfer.Lines)
                if (line.Dispatched is { } moved && line.UnitCost is { } cost)
                    total += Money.FromDecimal(cost.ToDecimal() * moved.ToBase().ToDecimal(), cost.Currency);
            SummaryValue = page.Formatter.Amount(total);
            return;
        }
        // The preview's value is hidden when there are no lines or when it is not above zero.
        SummaryValue = Lines.Count > 0 && preview.Value.ScaledUnits > 0 ? page.Formatter.Amount(preview.Value) : string.Empty;
    }

    /// <summary>Carries any approval wording a refused command produced into the banner.</summary>
    private void ResolveBanner()
    {
        // The banner shows only wording that a refused approval or send left behind. A success
        // clears that wording in AfterAsync.
        ShowsBanner = false;
        BannerAction = string.Empty;
        if (approvalRefusal.Length == 0) return;
        ShowsBanner = true;
        BannerState = ApprovalBannerState.Refused;
        BannerLead = page.Localiser.Text(TransferStrings.RefusedLead);
        BannerText = approvalRefusal;
    }

    #endregion

    #region Receiving sheet

    /// <summary>The disposition the two choices resolve to.</summary>
    private ShortfallDisposition Disposition =>
        writeOff ? ShortfallDisposition.WriteOffAsLoss : ShortfallDisposition.LeaveInTransit;

    /// <summary> The place the stock leaves: the stored transfer's source, else the chosen one, else none. </summary>
    private Guid SourceUid() => stored is { } transfer ? transfer.SourceLocationUid : from?.Uid ?? Guid.Empty;

    /// <summary> The product search, with each row's on-hand figure the From place's. </summary>
    private sealed class SourcePicking(TransferDocumentViewModel owner) : IProductPicking
    {
        public async Task<ProductPickResult> SearchAsync(string text, ProductPickScope scope, CancellationToken cancellationToken = default)
        {
            ProductPickResult found = await owner.page.Reads.Picking.SearchAsync(text, scope, cancellationToken).ConfigureAwait(true);
            Guid source = owner.SourceUid();
            return found with { Picks = [.. found.Picks.Select(pick => pick with
                { OnHand = source != Guid.Empty ? owner.page.Reads.OnHandAt?.Invoke(pick.Uid, source) : null })] };
        }
    }

    /// <summary> The name of the place the stock leaves. </summary>
    private string PlaceNameOfSource() =>
        stored is { } transfer ? page.PlaceName(transfer.SourceLocationUid) : from?.Name ?? string.Empty;

    /// <summary>
    ///   The chosen reason's name, with the note after it where there is one, and the note alone for Other.
    /// </summary>
    private string RecordedReason()
    {
        if (reason is null) return string.Empty;
        string note = ReasonNote.Trim();
        // For Other, the note is the whole reason. An empty note leaves no reason, which a
        // write-off refuses.
        if (reason.Key == TransferStrings.ReasonOther)
            return note.Length == 0 ? string.Empty : note;
        // A named reason alone, or the name followed by the note.
        return note.Length == 0
            ? reason.Name
            : page.Text(TransferStrings.ReasonRecorded, ("reason", reason.Name), ("note", note));
    }

    #endregion

    /// <summary>True when the product's lines together would take more than the source holds.</summary>
    private static bool ShortOfStock(TransferDocumentLineViewModel line) => line.IsOverStock && line.SourceOnHand is not null;

    /// <summary>True when the arrived quantity typed for the line is below what is outstanding.</summary>
    private static bool IsShortLine(TransferDocumentLineViewModel line)
    {
        // Text that cannot be read is not counted as short, so the write-off choice only shows
        // once a real amount has been typed.
        if (TryRead(line.ArrivedText, out decimal arrived) && ArrivedOf(line, arrived) is { } quantity)
            return quantity.ToBase().ScaledUnits < line.Outstanding.ToBase().ScaledUnits;
        return false;
    }

    /// <summary>
    ///   The arrived quantity, read in the pack the line is shown in where it has one, or none where the
    ///   pack cannot express it.
    /// </summary>
    private static Quantity? ArrivedOf(TransferDocumentLineViewModel line, decimal arrived) =>
        line.Pack is { IsBase: false } picker
            ? picker.TryToBase(arrived, out Quantity altered) ? altered : null
            : Quantity.FromDecimal(arrived, line.Outstanding.Unit);

    /// <summary>How the form words what a pack quantity means in base units.</summary>
    private string DescribeBase(Quantity quantity) =>
        page.Text(TransferStrings.PackEquals, ("quantity", page.Formatter.Quantity(quantity)));

    /// <summary>The lines as the request the service takes, or <c>false</c> and a refusal when one
    ///   cannot be read as a quantity or is more than the source holds.</summary>
    private bool TryRequests(out List<TransferLineRequest> requests, bool quiet = false)
    {
        requests = new List<TransferLineRequest>(Lines.Count);
        foreach (TransferDocumentLineViewModel line in Lines)
        {
            // Zero is refused as a line quantity, so a stored transfer never carries an empty
            // line.
            if (!TryRead(line.QuantityText, out decimal amount) || amount <= 0)
            {
                if (!quiet) Refuse(page.Localiser.Text(TransferStrings.RefusedUnreadable));
                return false;
            }
            Quantity quantity;
            if (line.Pack is { IsBase: false } picker)
            {
                if (!picker.TryToBase(amount, out Quantity altered))
                {
                    if (!quiet) Refuse(page.Localiser.Text(TransferStrings.RefusedUnreadable));
                    return false;
                }
                quantity = altered;
            }
            else quantity = Quantity.FromDecimal(amount, line.BaseUnit);
            requests.Add(new TransferLineRequest(line.ProductUid, quantity, line.BatchUid,
                line.SerialUid is { } serial ? new[] { serial } : null));
        }
        // Over-stock is checked for the whole document only after every line has read. The quiet
        // mode skips it along with every refusal.
        if (!quiet && Lines.FirstOrDefault(ShortOfStock) is { } shortLine)
        {
            Refuse(page.Text(TransferStrings.RefusedStockShort,
                ("product", shortLine.ProductName), ("available", page.Formatter.Quantity(shortLine.SourceOnHand!.Value))));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Only plain decimals are read: no sign and no exponent, so a negative quantity cannot be
    /// typed. The invariant culture means the same text reads the same under every UI language.
    /// </summary>
    private static bool TryRead(string text, out decimal amount) => decimal.TryParse(text,
        NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands,
        CultureInfo.InvariantCulture, out amount);

    private void Say(string sentence) => page.Notifier.Info(sentence);

    private bool Refuse(string sentence) { Refusal = sentence; Refresh(); return false; }

    private void MarkDirty()
    {
        // Notifications fire only on the first change, so later edits cost nothing.
        if (dirty) return;
        dirty = true;
        Notify(nameof(IsDirty));
        Notify(nameof(StateText));
        Notify(nameof(HasStateText));
    }
}

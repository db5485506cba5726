using System.Collections.ObjectModel;
using System.ComponentModel;
using FluentIcons.Common;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The Adjustments page: a dated, filterable list of inventory corrections; the correction editor;
/// the document detail with void. Three modes on one route, changing in place. Escape steps back
/// through the leave question, the void dialogs, the editor, then the document.
/// </summary>
/// <remarks>
/// Without <see cref="Permissions.InventoryAdjust"/> the page is for reading: the list and the
/// detail stay, with no New and no Void. A guard refusal renders the sentence the guard returned,
/// so the page names no failure codes. A missing void note is the only local rejection.
/// </remarks>
public sealed class AdjustmentsPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource
{
    public const int PageSize = 25;

    private const string ChipAllKey = "all";
    private const string ChipPostedKey = "posted";
    private const string ChipVoidedKey = "voided";

    private readonly AdjustmentPageServices services;
    private readonly StockIntent? intent;
    private readonly INotifier notifier;
    private readonly DraftLeaveGuard? draftLeave;
    private IDisposable? leaveRegistration;

    /// <param name="intent">An inventory intent the page arrived with: a correction to open prefilled, or a
    /// document to show.</param>
    public AdjustmentsPageViewModel(ILocaliser localiser, IValueFormatter formatter, AdjustmentPageServices services,
        PageApprovals approvals, StockIntent? intent = null, INotifier? notifier = null, DraftLeaveGuard? draftLeave = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(approvals);
        Localiser = localiser;
        Formatter = formatter;
        this.services = services;
        Approvals = approvals;
        this.intent = intent;
        this.notifier = notifier ?? NullNotifier.Instance;
        this.draftLeave = draftLeave;
        PageKeys = new PageKeys(localiser, null, SalesCommand.PageNew);
        // Leaving from a route drops the unsaved correction before the route goes on.
        LeaveQuestion = new DraftLeaveQuestion(localiser, DiscardDraft);
        LeaveQuestion.PropertyChanged += OnLeaveQuestionChanged;
        // The list covers any date; a new period reads it again from the first page.
        Duration = new DurationPickerViewModel(localiser, formatter, services.Today,
            services.FirstDayOfWeek ?? (() => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek), null,
            [ReportPreset.Today, ReportPreset.Last7Days, ReportPreset.Last30Days, ReportPreset.ThisMonth, ReportPreset.PreviousMonth],
            ReportPreset.Last30Days, null, null, null, startsOnAnyDate: true);
        Duration.Applied += OnDurationChanged;
        BulkEdit = new DocumentBulkEditLink();
        Resolve();
    }

    public PageKeys PageKeys { get; }
    public string RequiredText => Localiser.Text(CommonStringKeys.Required);
    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }
    public PageApprovals Approvals { get; }
    public DurationPickerViewModel Duration { get; }
    public DraftLeaveQuestion LeaveQuestion { get; }
    public NavigationDestination Destination => NavigationDestination.StockAdjustments;

    // Only an editor with unsaved input asks before the page is left.
    public bool IsDirty => mode == AdjustmentsPageMode.Editor && Editor is { IsDirty: true };

    /// <summary>Asks before a route leaves the page.</summary>
    public void AskToLeave(Action proceed)
    {
        LeaveQuestion.Ask(proceed);
    }

    private AdjustmentsPageMode mode = AdjustmentsPageMode.List;

    public AdjustmentsPageMode Mode => mode;
    public bool IsList => mode == AdjustmentsPageMode.List;
    public bool IsEditor => mode == AdjustmentsPageMode.Editor;
    public bool IsDocument => mode == AdjustmentsPageMode.Document;

    /// <summary>The correction editor while Editor mode is active; null otherwise.</summary>
    public AdjustmentEditorViewModel? Editor { get; private set; }

    private bool canAdjust;

    /// <summary>Whether the signed-in user may post a correction. Absent the right, New and Void
    /// are absent and the text says the page is for reading. Re-established by
    /// <see cref="RefreshAsync"/>.</summary>
    public bool CanAdjust => canAdjust;

    // ---------------------------------------------------------------- List

    public BatchCollection<AdjustmentListRowViewModel> Rows { get; } = [];
    public ObservableCollection<ChipOption> Chips { get; } = [];
    private ChipOption? selectedChip;

    public ChipOption? SelectedChip
    {
        get => selectedChip;
        set
        {
            // A null from the binding is ignored so a list rebuild that briefly clears the
            // selection cannot blank the filter. Choosing the same chip again does not reload.
            if (Equals(selectedChip, value) || value is null)
            {
                return;
            }

            selectedChip = value;
            // While Resolve rebuilds the chips the stored choice is reassigned, and that must not
            // restart paging or fetch the list.
            if (!reconciling)
            {
                // A new filter starts from the first page because the old index may be past the
                // end of the filtered result.
                pageIndex = 0;
                _ = LoadListAsync();
            }
        }
    }

    public ObservableCollection<AdjustmentReasonChoice> ReasonFilters { get; } = [];
    private AdjustmentReasonChoice? selectedReasonFilter;

    public AdjustmentReasonChoice? SelectedReasonFilter
    {
        get => selectedReasonFilter;
        set
        {
            if (Equals(selectedReasonFilter, value) || value is null)
            {
                return;
            }

            selectedReasonFilter = value;
            if (!reconciling)
            {
                pageIndex = 0;
                _ = LoadListAsync();
            }
        }
    }

    private int pageIndex;

    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // Clamped against the current PageCount, so a value past the last page lands on the
            // last page, and a negative one on the first. An unchanged index never triggers a
            // read.
            var clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (clamped == pageIndex)
            {
                return;
            }

            pageIndex = clamped;
            _ = LoadListAsync();
        }
    }

    private bool oldestFirst;

    /// <summary>Exposed for the next shell and keyboard surface to call; this screen owns no sort control.</summary>
    public Task SortByDateAsync(bool newestFirst)
    {
        oldestFirst = !newestFirst;
        pageIndex = 0;
        return LoadListAsync();
    }

    /// <summary>
    /// Ceiling division with a floor of one page: 0 rows gives 1, 25 gives 1, 26 gives 2, 51 gives
    /// 3.
    /// </summary>
    public int PageCount => Math.Max(1, (totalRows + PageSize - 1) / PageSize);

    private int totalRows;

    public int TotalRows => totalRows;

    private bool listShowsCost;

    /// <summary>Whether cost-derived monetary columns may be shown. The derived Value column is the
    /// only one; hiding it never changes the quantity columns.</summary>
    public bool ShowsCost => listShowsCost;

    private IReadOnlyList<AdjustmentLocationChoice> locations = [];
    private bool locationsRead;

    /// <summary>
    /// Secondary context only: whether the location column is shown at all. A single-location shop
    /// sees no column of constant text.
    /// </summary>
    public bool ShowsLocations => locations.Count > 1;

    public Symbol EmptyGlyph { get; } = Symbol.ArrowTrendingLines;

    private bool listLoaded;

    /// <summary>
    /// shopHasAdjustments must be exactly false, so an unknown (null) shop never shows the
    /// first-use prompt.
    /// </summary>
    public bool IsEmptyShop =>
        listRefusal.Length == 0 && listLoaded && totalRows == 0 && shopHasAdjustments == false;

    public bool ShowsTable => listRefusal.Length == 0 && listLoaded && !IsEmptyShop;

    private string listRefusal = string.Empty;

    public string ListRefusal => listRefusal;

    public bool IsListRefused => listRefusal.Length > 0;

    /// <summary>Counts list reads so that a stale answer never overwrites a newer one.</summary>
    private int listGeneration;

    /// <summary>Counts document reads and mode changes so that a stale document answer is dropped.</summary>
    private int documentGeneration;

    /// <summary>Only All-history emptiness may replace the whole page with the first-use prompt; a
    /// filtered empty list is never that case even in a shop with history.</summary>
    private bool? shopHasAdjustments;

    // ---------------------------------------------------------------- Document

    public const int DocumentPageSize = 25;

    private AdjustmentDocumentDetail? document;
    private PackStockLabels? documentPacks;

    public string DocumentNumber => document?.Header.DocumentNumber ?? string.Empty;
    public string DocumentStatus { get; private set; } = string.Empty;
    public StatusTone DocumentStatusTone { get; private set; }
    public string DocumentReason { get; private set; } = string.Empty;
    public string DocumentNote => document?.Header.Note ?? string.Empty;
    public bool HasDocumentNote => DocumentNote.Length > 0;
    public string DocumentPosted { get; private set; } = string.Empty;
    public string DocumentBy => document?.Header.UserName ?? string.Empty;
    public string DocumentApprover { get; private set; } = string.Empty;
    public string DocumentLocation => document?.LocationName ?? string.Empty;
    public string DocumentValue { get; private set; } = string.Empty;
    public QuantitySign DocumentValueSign { get; private set; }
    public bool DocumentShowsCost => document?.ShowsCost ?? false;

    public ObservableCollection<IdentityCell> DocumentFacts { get; } = [];
    public ObservableCollection<AdjustmentDetailLineViewModel> DocumentLines => DocumentPaging.Page;
    public PagedRows<AdjustmentDetailLineViewModel> DocumentPaging { get; } = new();

    public string ReversesText { get; private set; } = string.Empty;
    public bool HasReverses => ReversesText.Length > 0;
    public string ReversedByText { get; private set; } = string.Empty;
    public bool HasReversedBy => ReversedByText.Length > 0;

    public DocumentBulkEditLink BulkEdit { get; }
    public string EditInBulkLabel => BulkEdit.Label;

    public bool EditInBulk()
        => document?.Header.Uid is { } uid && BulkEdit.Open(uid);

    /// <summary>Whether a posted loaded adjustment may be voided: the user holds the right and the
    /// header answers IsVoidable. The refusal that still arrives inside the command — someone else
    /// voided first — is handled and rendered regardless.</summary>
    public bool CanVoid => canAdjust && document?.Header.IsVoidable == true;

    private string documentRefusal = string.Empty;
    public string DocumentRefusal => documentRefusal;
    public bool HasDocumentRefusal => documentRefusal.Length > 0;

    /// <summary>The approval banner shown on the open document while a void waits for, or was
    /// refused, an approval.</summary>
    private bool voidBannerVisible;
    public bool IsVoidBannerVisible => voidBannerVisible;
    private ApprovalBannerState voidBannerState;
    public ApprovalBannerState VoidBannerState => voidBannerState;
    private string voidBannerLead = string.Empty;
    public string VoidBannerLead => voidBannerLead;
    private string voidBannerText = string.Empty;
    public string VoidBannerText => voidBannerText;

    private bool isVoidDetailsOpen;
    public bool IsVoidDetailsOpen => isVoidDetailsOpen;
    private bool isVoidConfirmOpen;
    public bool IsVoidConfirmOpen => isVoidConfirmOpen;
    private ConsequenceDialogViewModel? voidConfirm;

    /// <summary>The pending confirmation; null while none is open.</summary>
    public ConsequenceDialogViewModel? VoidConfirm => voidConfirm;

    /// <summary>Whether the leave question, the void details or the void confirmation is open:
    /// modal, so every other control is unreachable while it is.</summary>
    public bool IsAnyDialogOpen => isVoidDetailsOpen || isVoidConfirmOpen || LeaveQuestion.IsOpen;

    /// <summary>
    /// The dialog's own width, declared rather than taken from its content. The void details need
    /// room for reason, note and the consequence line, so they are wider; every other dialog keeps
    /// the ordinary width.
    /// </summary>
    public double DialogWidth => isVoidDetailsOpen ? 560d : 480d;

    /// <summary>
    /// The open dialog's own title as the region's accessible name.
    /// </summary>
    public string DialogAccessibleName => isVoidDetailsOpen
        ? VoidTitle
        : isVoidConfirmOpen
            ? VoidConfirmTitle
            : LeaveQuestion.Dialog?.Title ?? string.Empty;

    // ---------------------------------------------------------------- Void details

    public ObservableCollection<AdjustmentReasonChoice> VoidReasons { get; } = [];
    private AdjustmentReasonChoice? selectedVoidReason;

    public AdjustmentReasonChoice? SelectedVoidReason
    {
        get => selectedVoidReason;
        set
        {
            selectedVoidReason = value;
        }
    }

    private string voidNote = string.Empty;

    public string VoidNote
    {
        get => voidNote;
        set
        {
            voidNote = value ?? string.Empty;
            if (voidNoteMessage.Length > 0 && voidNote.Trim().Length > 0)
            {
                voidNoteMessage = string.Empty;
                Notify(nameof(VoidNoteMessage));
            }
        }
    }

    private string voidNoteMessage = string.Empty;
    public string VoidNoteMessage => voidNoteMessage;

    // Localised labels, resolved with the language.

    public string NewLabel { get; private set; } = string.Empty;
    public string NewKey { get; private set; } = string.Empty;
    public string EscapeKey { get; private set; } = string.Empty;
    public string EnterKey { get; private set; } = string.Empty;
    public string ChipsName { get; private set; } = string.Empty;
    public string ReasonFilterLabel { get; private set; } = string.Empty;
    public string PeriodLabel { get; private set; } = string.Empty;
    public string ColumnNumber { get; private set; } = string.Empty;
    public string ColumnDate { get; private set; } = string.Empty;
    public string ColumnReason { get; private set; } = string.Empty;
    public string ColumnLocation { get; private set; } = string.Empty;
    public string ColumnLines { get; private set; } = string.Empty;
    public string ColumnBy { get; private set; } = string.Empty;
    public string ColumnValue { get; private set; } = string.Empty;
    public string ColumnApprover { get; private set; } = string.Empty;
    public string ColumnStatus { get; private set; } = string.Empty;
    public string FilteredEmpty { get; private set; } = string.Empty;
    public string TableName { get; private set; } = string.Empty;
    public TableChromeText TableChrome { get; private set; } = null!;
    public string EmptyHeading { get; private set; } = string.Empty;
    public string EmptyText { get; private set; } = string.Empty;
    public string EmptyAction => canAdjust ? NewLabel : string.Empty;

    public string BackLabel { get; private set; } = string.Empty;
    public string VoidLabel { get; private set; } = string.Empty;
    public string FactReason { get; private set; } = string.Empty;
    public string FactNote { get; private set; } = string.Empty;
    public string FactPosted { get; private set; } = string.Empty;
    public string FactBy { get; private set; } = string.Empty;
    public string FactApprover { get; private set; } = string.Empty;
    public string FactLocation { get; private set; } = string.Empty;
    public string FactValue { get; private set; } = string.Empty;
    public string DetailsHeading { get; private set; } = string.Empty;
    public string DetailLinesHeading { get; private set; } = string.Empty;
    public string ColumnProduct { get; private set; } = string.Empty;
    public string ColumnChange { get; private set; } = string.Empty;
    public string ColumnLineValue { get; private set; } = string.Empty;
    public string DetailFeed { get; private set; } = string.Empty;
    public string VoidTitle { get; private set; } = string.Empty;
    public string VoidIntro { get; private set; } = string.Empty;
    public string VoidReasonLabel { get; private set; } = string.Empty;
    public string VoidNoteLabel { get; private set; } = string.Empty;
    public string VoidNoteHint { get; private set; } = string.Empty;
    public string VoidContinueLabel { get; private set; } = string.Empty;
    public string CancelLabel { get; private set; } = string.Empty;
    public string VoidConfirmTitle { get; private set; } = string.Empty;
    public string VoidBannerAction { get; private set; } = string.Empty;

    /// <summary>
    /// Reads the user's right to adjust, loads the locations off the UI thread and fetches the first
    /// list page, then follows an inventory intent if one came with the page.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Live at the moment of reading: the command re-derives the gate anyway, but absent the
        // right the page only reads — the list and the detail, with New and Void absent.
        canAdjust = services.Actors.BeginActionAs().Permissions.Has(Permissions.InventoryAdjust);

        // Locations are read before the first list load because RowOf resolves each row's location
        // name from this list. Rows built earlier would show an empty location.
        locations = await Task.Run(services.Locations, cancellationToken).ConfigureAwait(true);
        locationsRead = true;

        await LoadListAsync(cancellationToken);

        // An inventory intent either opens a new correction with its item placed, or shows one
        // existing document.
        if (intent is { Kind: StockIntentKind.NewAdjustment } && canAdjust)
        {
            await BeginNew().PrefillAsync(intent, cancellationToken);
        }
        else if (intent is { Kind: StockIntentKind.ShowAdjustment, DocumentUid: { } uid })
        {
            await OpenDocumentAsync(uid, cancellationToken);
        }
    }

    /// <summary>
    /// Fetches one list page for the current period, status chip and reason filter, in the chosen
    /// date order.
    /// </summary>
    public async Task LoadListAsync(CancellationToken cancellationToken = default)
    {
        var actor = services.Actors.BeginActionAs();
        var request = new AdjustmentListRequest
        {
            Status = SelectedChip?.Key switch
            {
                ChipPostedKey => AdjustmentStatus.Posted,
                ChipVoidedKey => AdjustmentStatus.Voided,
                _ => null,
            },
            Reason = SelectedReasonFilter?.Reason,
            From = Duration.Selection.Range.From,
            To = Duration.Selection.Range.To,
            PageIndex = pageIndex,
            PageSize = PageSize,
            OldestFirst = oldestFirst,
        };

        // A stale answer must not change the page; the newest read owns the grid.
        var generation = ++listGeneration;

        // The read runs off the UI thread. ConfigureAwait(true) returns to it, so every field and
        // collection below is touched on the UI thread only.
        var outcome = await Task.Run(() => services.List.InvokeAsync(actor, request, cancellationToken), cancellationToken)
            .ConfigureAwait(true);

        // The unfiltered first-use query decides the whole-page prompt only when the filtered page is empty.
        bool? shopHasEvidence = shopHasAdjustments;
        // Only an allowed, empty filtered page costs a second read. It asks for one unfiltered row
        // on page zero. Any row there means the shop has history, so the page shows the
        // filtered-empty text instead of the first-use prompt.
        if (outcome.Verdict == GuardVerdict.Executed && outcome.Result is { TotalRows: 0 })
        {
            var shoppingPage = await Task.Run(
                    () => services.List.InvokeAsync(actor, new AdjustmentListRequest { PageIndex = 0, PageSize = 1 }, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(true);
            shopHasEvidence = shoppingPage.Verdict == GuardVerdict.Executed && shoppingPage.Result is { TotalRows: > 0 };
        }
        else if (outcome.Verdict == GuardVerdict.Executed)
        {
            // An allowed answer with rows already proves history, so the unfiltered read is
            // skipped.
            shopHasEvidence = true;
        }

        // The generation is taken before both awaited reads, so a chip, reason, period or page
        // change made while either read is in flight bumps listGeneration and this answer is
        // dropped whole, including its first-use evidence.
        if (generation != listGeneration)
        {
            return;
        }

        listLoaded = true;

        // A refusal empties the grid and zeroes the total, so PageCount falls back to 1 and
        // ShowsTable and IsEmptyShop both turn false while ListRefusal is shown.
        if (outcome is not { Verdict: GuardVerdict.Executed, Result: { } page })
        {
            Rows.Clear();
            listRefusal = outcome.Verdict switch
            {
                GuardVerdict.PermissionDenied => Localiser.Text(AdjustmentsStringKeys.ListDenied),
                GuardVerdict.LicenceLocked => Localiser.Text(AccessStringKeys.LockedBackOffice),
                _ => AdjustmentsPageText.Guard(Localiser, outcome.Verdict),
            };
            totalRows = 0;
            listShowsCost = false;
            Refresh();
            return;
        }

        // Clearing the refusal here is what brings the table back after an earlier denied read or
        // a document refusal copied into listRefusal.
        listRefusal = string.Empty;
        totalRows = page.TotalRows;
        listShowsCost = page.ShowsCost;
        shopHasAdjustments = shopHasEvidence;
        // Rows are replaced through KeptPageRefresh rather than cleared and refilled, keeping the
        // grid's own state across a refresh of the same page.
        KeptPageRefresh.Replace(Rows, [.. page.Rows.Select(RowOf)]);
        Refresh();
    }

    // ---------------------------------------------------------------- Navigation

    void IPageLifecycle.OnShown(bool firstTime)
    {
        // Registered with the leave guard while the page is shown.
        leaveRegistration ??= draftLeave?.Register(this);

        // The first show is served by LoadAsync; only later shows refresh the kept page.
        if (!firstTime)
        {
            KeptPageRefresh.RunAsync(() => RefreshAsync());
        }
    }

    void IPageLifecycle.OnHidden()
    {
        leaveRegistration?.Dispose();
        leaveRegistration = null;
    }

    /// <summary>
    /// The kept-page refresh seam: re-establishes the gate, the locations and the list again without
    /// discarding an open document.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        canAdjust = services.Actors.BeginActionAs().Permissions.Has(Permissions.InventoryAdjust);

        locations = await Task.Run(services.Locations, cancellationToken).ConfigureAwait(true);
        locationsRead = true;
        await LoadListAsync(cancellationToken).ConfigureAwait(true);

        // Auto refresh must not destroy an open document. While the document is showing and no
        // dialog or banner is over it, re-read its current detail but keep the mode.
        if (mode == AdjustmentsPageMode.Document && !IsAnyDialogOpen && !voidBannerVisible
            && document is { } current)
        {
            await OpenDocumentAsync(current.Header.Uid, cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Switches to Editor mode with a fresh correction editor.
    /// </summary>
    public AdjustmentEditorViewModel BeginNew()
    {
        Editor = new AdjustmentEditorViewModel(
            Localiser,
            Formatter,
            services,
            OnPostedAsync,
            locationsRead ? locations : null,
            notifier);
        documentGeneration++;
        mode = AdjustmentsPageMode.Editor;

        Refresh();
        return Editor;
    }

    /// <summary>
    /// Switches to Document mode and renders the document's detail as a read model, including the
    /// document chain and any monetary value it carries. A refusal returns to the list and stays
    /// observable through <see cref="DocumentRefusal"/>.
    /// </summary>
    public async Task<bool> OpenDocumentAsync(Guid uid, CancellationToken cancellationToken = default)
    {
        var actor = services.Actors.BeginActionAs();
        var generation = ++documentGeneration;
        var (outcome, packs) = await Task.Run(async () =>
        {
            var result = await services.Document.InvokeAsync(actor, uid, cancellationToken).ConfigureAwait(false);
            // Pack stock is read only for an allowed, found document, and within the same
            // background task, so the lines and their pack labels come from one round trip.
            var read = services.PackStock is null || result is not { Verdict: GuardVerdict.Executed, Result: { } found }
                ? PackStockView.None
                : services.PackStock.Read(found.Lines.Select(static line => line.ProductUid));
            return (result, read);
        }, cancellationToken).ConfigureAwait(true);
        if (generation != documentGeneration)
        {
            return false;
        }

        documentPacks = new PackStockLabels(packs, Formatter);

        // Any open resets the void banner. A banner from one document must not appear on another.
        voidBannerVisible = false;
        if (outcome is not { Verdict: GuardVerdict.Executed, Result: { } loaded })
        {
            // On refusal the page falls back to the list and shows the sentence there too, through
            // listRefusal. document keeps its last value, so CanVoid and the facts still reflect
            // the last successful open.
            listRefusal = string.Empty;
            // An allowed verdict with no result means the document was not found. Any other
            // verdict is rendered as the guard's sentence.
            documentRefusal = outcome.Verdict == GuardVerdict.Executed
                ? Localiser.Text(AdjustmentsStringKeys.DetailNotFound)
                : AdjustmentsPageText.Guard(Localiser, outcome.Verdict);
            mode = AdjustmentsPageMode.List;
            listRefusal = documentRefusal;
            Refresh();
            return false;
        }

        document = loaded;
        documentRefusal = string.Empty;
        mode = AdjustmentsPageMode.Document;
        // Opening a document drops the editor, which is how a posted correction lands on its own
        // detail.
        Editor = null;
        DocumentPaging.Replace([.. loaded.Lines.Select(LineOf)]);
        Refresh();

        return true;
    }

    public Task OpenLinkedAsync(bool reversed, CancellationToken cancellationToken = default)
    {
        // reversed selects the later document that voided this one; otherwise the earlier one this
        // document reverses. With no link the call does nothing.
        if ((reversed ? document?.Header.ReversedByUid : document?.Header.ReversesUid) is not { } uid)
        {
            return Task.CompletedTask;
        }

        return OpenDocumentAsync(uid, cancellationToken);
    }

    /// <summary>
    /// Returns from Document mode to the List, reloading the current page as it was.
    /// </summary>
    public Task BackToListAsync()
    {
        documentGeneration++;
        mode = AdjustmentsPageMode.List;
        Editor = null;
        document = null;
        Refresh();
        return LoadListAsync();
    }

    /// <summary>Ask before leaving with unsaved correction input; Escape remains the keyboard route.</summary>
    public Task LeaveEditorAsync()
    {
        if (IsDirty)
        {
            // The discard runs only when the user confirms. Dismissing the question keeps the
            // editor and its input.
            LeaveQuestion.Ask(() =>
            {
                DiscardDraft();
                _ = LoadListAsync();
            });
            return Task.CompletedTask;
        }

        return BackToListAsync();
    }

    private void DiscardDraft()
    {
        documentGeneration++;
        mode = AdjustmentsPageMode.List;
        Editor = null;
        document = null;
        Refresh();
    }

    /// <summary>
    /// The body of the Escape ladder, innermost step outward: leave question, void confirm or
    /// details, editor, document. Returns whether Escape handled a step.
    /// </summary>
    public bool Escape()
    {
        // Each step handles only the innermost open layer and returns, so one Escape never closes
        // two layers.
        if (LeaveQuestion.IsOpen)
        {
            LeaveQuestion.Dismiss();
            return true;
        }

        if (isVoidConfirmOpen || isVoidDetailsOpen)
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

        return false;
    }

    // ---------------------------------------------------------------- Void

    /// <summary>
    /// Opens the void details with the first reason chosen and an empty note.
    /// </summary>
    public void BeginVoid()
    {
        // The guard repeats the CanVoid check because the command can be reached from the keyboard
        // without the button.
        if (!CanVoid)
        {
            return;
        }

        // Each void starts fresh: first listed reason, empty note, no message and no banner from
        // an earlier attempt.
        selectedVoidReason = VoidReasons.FirstOrDefault();
        voidNote = string.Empty;
        voidNoteMessage = string.Empty;
        voidBannerVisible = false;
        isVoidDetailsOpen = true;
        Refresh();
    }

    /// <summary>
    /// Continues from the details into the explicit confirmation. Refused locally while the
    /// required note is empty — the command refuses the same condition.
    /// </summary>
    public bool ContinueVoid()
    {
        // The check trims the note, so whitespace alone counts as empty. The note sent later is
        // trimmed the same way.
        if (voidNote.Trim().Length == 0)
        {
            voidNoteMessage = Localiser.Text(AdjustmentsStringKeys.VoidNoteRequired);
            Notify(nameof(VoidNoteMessage));
            return false;
        }

        var arguments = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["number"] = DocumentNumber,
        };

        voidConfirm = new ConsequenceDialogViewModel(
            Localiser,
            new ConsequenceDialogContent(
                Localiser.Text(AdjustmentsStringKeys.VoidConfirmTitle, arguments),
                Localiser.Text(AdjustmentsStringKeys.VoidConfirmQuestion, arguments) + " "
                    + Localiser.Text(AdjustmentsStringKeys.VoidConfirmConsequence),
                Localiser.Text(AdjustmentsStringKeys.VoidConfirm),
                Localiser.Text(AdjustmentsStringKeys.VoidKeep),
                null,
                null,
                true,
                null,
                null),
            async () => await ConfirmVoidAsync(),
            CancelVoid);

        // The details close as the confirmation opens, so exactly one void dialog is open at a
        // time. Cancel in the confirmation closes both.
        isVoidDetailsOpen = false;
        isVoidConfirmOpen = true;
        Refresh();
        return true;
    }

    public void CancelVoid()
    {
        isVoidDetailsOpen = false;
        isVoidConfirmOpen = false;
        voidConfirm = null;
        Refresh();
    }

    /// <summary>
    /// Runs the void after confirmation and returns its verdict. A guard refusal renders the
    /// sentence the guard returned, including the case that someone else voided the document
    /// first. When the void needs approval above the signed-in limit, the broker is asked once and
    /// the same attempt is finished with the named approver; a broker refusal or cancellation shows
    /// the void banner instead.
    /// </summary>
    public async Task<AdjustmentVoidVerdict?> ConfirmVoidAsync(
        CancellationToken cancellationToken = default)
    {
        // Without a loaded document or a reason the void is abandoned before any dialog state
        // changes, and null is returned.
        if (document is not { } current || selectedVoidReason?.Reason is not { } reason)
        {
            return null;
        }

        // The confirmation closes before the command runs, so a refusal or banner is shown on the
        // document and not under a dialog.
        isVoidConfirmOpen = false;
        voidConfirm = null;
        Refresh();

        var actor = services.Actors.BeginActionAs();
        var attempt = new VoidAdjustment(current.Header.Uid, reason, voidNote.Trim());

        var outcome = await services.Void.InvokeAsync(actor, attempt, cancellationToken);

        // Above the signed-in limit: ask the broker once, then finish the same attempt with the
        // approver it named.
        if (outcome.Verdict == GuardVerdict.ApprovalRequired)
        {
            // The banner is shown before the broker is asked so the user sees why the approval
            // prompt appears.
            ShowVoidBanner(ApprovalBannerState.NeedsApproval, LimitLead(outcome.Limit),
                Localiser.Text(AdjustmentsStringKeys.BannerNeedsSecond));

            // The request names the proposed reversal value where there is one.
            var approval = StockApprovalRequests.Void(actor, outcome.RequestedScaledUnits,
                services.Currency, current.Header.DocumentNumber);
            var prompt = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["document"] = current.Header.DocumentNumber,
            };
            if (approval.ProposedAmount is { } proposedValue)
            {
                prompt["value"] = Formatter.Amount(proposedValue);
            }

            var approved = await services.Approvals.RequestAsync(actor,
                approval with { PromptValues = prompt }, cancellationToken);
            // A cancelled request keeps the needs-approval lead already on the banner. Any other
            // failure replaces it with the broker's sentence and marks the banner unavailable. No
            // second void attempt is made either way.
            if (!approved.MayProceed || approved.ApproverUid is not { } approvedUid)
            {
                ShowVoidBanner(approved.Verdict == ApprovalVerdict.Cancelled
                        ? ApprovalBannerState.NeedsApproval : ApprovalBannerState.Refused,
                    approved.Verdict == ApprovalVerdict.Cancelled ? voidBannerLead
                        : AdjustmentsPageText.BrokerRefusal(Localiser, approved.Verdict),
                    Localiser.Text(approved.Verdict == ApprovalVerdict.Cancelled
                        ? AdjustmentsStringKeys.BannerCancelled : AdjustmentsStringKeys.BannerRefusedTail));
                return null;
            }

            // The retry reuses the same reason and note and adds only the approver. A second
            // NeedsApproval falls to the guard refusal below, not to another broker request.
            outcome = await services.Void.InvokeAsync(actor,
                attempt with { ApprovedBy = approvedUid }, cancellationToken);
        }

        // A guard refusal at this stage, including a document voided by someone else first, clears
        // the banner through SetDocumentRefusal.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            SetDocumentRefusal(AdjustmentsPageText.Guard(Localiser, outcome.Verdict));
            return null;
        }

        var voided = outcome.Result;
        if (voided.Verdict != AdjustmentVoidVerdict.Applied)
        {
            // An approver found without the right to approve is shown on the banner; every other
            // refusal is the document's own sentence.
            if (voided.Verdict == AdjustmentVoidVerdict.RefusedApproverNotEntitled)
            {
                ShowVoidBanner(ApprovalBannerState.Refused,
                    Localiser.Text(AdjustmentsStringKeys.BannerApproverNotEntitled),
                    Localiser.Text(AdjustmentsStringKeys.BannerRefusedTail));
            }
            else
            {
                SetDocumentRefusal(AdjustmentsPageText.Void(Localiser, voided,
                    current.Header.DocumentNumber));
            }

            return voided.Verdict;
        }

        var posted = Localiser.Text(AdjustmentsStringKeys.VoidedNotice, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["number"] = current.Header.DocumentNumber,
            ["void"] = voided.CompensatingNumber,
        });

        // The document is re-read before the notice, so its status and its reversed-by link
        // reflect the void.
        await OpenDocumentAsync(current.Header.Uid, cancellationToken);

        notifier.Info(posted);
        Refresh();
        return voided.Verdict;
    }

    /// <summary>
    /// Routes to the stock page to add serials for the line's product.
    /// </summary>
    public bool AddSerials(AdjustmentLineViewModel? line)
        => line is not null && services.Route(StockIntent.AddSerials(line.Facts.ProductUid));

    // ---------------------------------------------------------------- Language

    protected override void Resolve()
    {
        NewLabel = Localiser.Text(AdjustmentsStringKeys.NewAdjustment);
        NewKey = PageKeys.Label(SalesCommand.PageNew);
        // The editor's key labels depend on the same language, so they are refreshed here with the
        // page's own.
        Editor?.RefreshKeys();
        EscapeKey = Localiser.Text(AdjustmentsStringKeys.KeyEscape);
        EnterKey = Localiser.Text(AdjustmentsStringKeys.KeyEnter);
        ChipsName = Localiser.Text(AdjustmentsStringKeys.ChipsName);
        ReasonFilterLabel = Localiser.Text(AdjustmentsStringKeys.FilterReason);
        PeriodLabel = Localiser.Text(AdjustmentsStringKeys.FilterPeriod);
        ColumnNumber = Localiser.Text(AdjustmentsStringKeys.ColumnNumber);
        ColumnDate = Localiser.Text(AdjustmentsStringKeys.ColumnDate);
        ColumnReason = Localiser.Text(AdjustmentsStringKeys.ColumnReason);
        ColumnLocation = Localiser.Text(AdjustmentsStringKeys.ColumnLocation);
        ColumnLines = Localiser.Text(AdjustmentsStringKeys.ColumnLines);
        ColumnBy = Localiser.Text(AdjustmentsStringKeys.ColumnBy);
        ColumnValue = Localiser.Text(AdjustmentsStringKeys.ColumnValue);
        ColumnApprover = Localiser.Text(AdjustmentsStringKeys.ColumnApprover);
        ColumnStatus = Localiser.Text(AdjustmentsStringKeys.ColumnStatus);

        FilteredEmpty = Localiser.Text(AdjustmentsStringKeys.FilteredEmpty);
        TableName = Localiser.Text(AdjustmentsStringKeys.TableName);
        TableChrome = TableChromeText.From(Localiser, Formatter);
        EmptyHeading = Localiser.Text(AdjustmentsStringKeys.EmptyHeading);
        // The empty text depends on canAdjust, so a change of right also needs a re-resolve to
        // update this sentence.
        EmptyText = Localiser.Text(canAdjust ? AdjustmentsStringKeys.EmptyText : AdjustmentsStringKeys.EmptyTextReadOnly);

        BackLabel = Localiser.Text(AdjustmentsStringKeys.Back);
        VoidLabel = Localiser.Text(AdjustmentsStringKeys.Void);
        DetailsHeading = Localiser.Text(AdjustmentsStringKeys.DetailsHeading);
        FactReason = Localiser.Text(AdjustmentsStringKeys.FactReason);
        FactNote = Localiser.Text(AdjustmentsStringKeys.FactNote);
        FactPosted = Localiser.Text(AdjustmentsStringKeys.FactPosted);
        FactBy = Localiser.Text(AdjustmentsStringKeys.FactBy);
        FactApprover = Localiser.Text(AdjustmentsStringKeys.FactApprover);
        FactLocation = Localiser.Text(AdjustmentsStringKeys.FactLocation);
        FactValue = Localiser.Text(AdjustmentsStringKeys.FactValue);
        DetailLinesHeading = Localiser.Text(AdjustmentsStringKeys.DetailLinesHeading);
        ColumnProduct = Localiser.Text(AdjustmentsStringKeys.LineProduct);
        ColumnChange = Localiser.Text(AdjustmentsStringKeys.LineChange);
        ColumnLineValue = Localiser.Text(AdjustmentsStringKeys.LineValue);
        DetailFeed = Localiser.Text(AdjustmentsStringKeys.DetailFeed);

        VoidIntro = Localiser.Text(AdjustmentsStringKeys.VoidIntro);
        VoidReasonLabel = Localiser.Text(AdjustmentsStringKeys.VoidReasonLabel);
        VoidNoteLabel = Localiser.Text(AdjustmentsStringKeys.VoidNoteLabel);
        VoidNoteHint = Localiser.Text(AdjustmentsStringKeys.VoidNoteHint);
        VoidContinueLabel = Localiser.Text(AdjustmentsStringKeys.VoidContinue);
        CancelLabel = Localiser.Text(AdjustmentsStringKeys.Cancel);
        VoidBannerAction = Localiser.Text(AdjustmentsStringKeys.BannerAsk);

        // The titles embed the current document number. They are resolved only with the language,
        // so they carry the number from the last resolve.
        var numberArguments = new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = DocumentNumber };
        VoidTitle = Localiser.Text(AdjustmentsStringKeys.VoidTitle, numberArguments);
        VoidConfirmTitle = Localiser.Text(AdjustmentsStringKeys.VoidConfirmTitle, numberArguments);

        ReconcileChips();
        ReconcileReasons();
        ResolveDocument();
    }

    private static ResourceKey ReasonKey(MovementReason reason)
        => ResourceKey.For(MovementReasons.ResourceKeyOf(reason));

    private bool reconciling;

    private void ReconcileChips()
    {
        // Rebuilt for renaming only; the reconciling guard keeps the reassignment from reading as a
        // user choice.
        reconciling = true;
        try
        {
            var chosen = selectedChip?.Key ?? ChipAllKey;
            Chips.Clear();
            Chips.Add(new ChipOption(ChipAllKey, Localiser.Text(AdjustmentsStringKeys.ChipAll), string.Empty, StatTone.Neutral));
            Chips.Add(new ChipOption(ChipPostedKey, Localiser.Text(AdjustmentsStringKeys.ChipPosted), string.Empty, StatTone.Neutral));
            Chips.Add(new ChipOption(ChipVoidedKey, Localiser.Text(AdjustmentsStringKeys.ChipVoided), string.Empty, StatTone.Neutral));

            // First throws if the chosen key is missing. The key always is present because the
            // three fixed chips are always added.
            selectedChip = Chips.First(chip => chip.Key == chosen);
        }
        finally
        {
            reconciling = false;
        }
    }

    private void ReconcileReasons()
    {
        reconciling = true;
        try
        {
            var chosen = selectedReasonFilter?.Reason;
            ReasonFilters.Clear();
            ReasonFilters.Add(new AdjustmentReasonChoice(null, Localiser.Text(AdjustmentsStringKeys.FilterReasonAll)));
            // The filter offers the selectable reasons plus CountAdjustment and Correction, so documents
            // posted under those reasons can still be found.
            foreach (var reason in AdjustmentReasons.Selectable.Append(MovementReason.CountAdjustment).Append(MovementReason.Correction))
            {
                ReasonFilters.Add(new AdjustmentReasonChoice(reason, Localiser.Text(ReasonKey(reason))));
            }

            // A null choice matches the leading "all" entry, whose Reason is null.
            selectedReasonFilter = ReasonFilters.First(choice => choice.Reason == chosen);

            var voidChosen = selectedVoidReason?.Reason;
            VoidReasons.Clear();
            // Correction leads the void reasons, so it is what BeginVoid picks first.
            VoidReasons.Add(new AdjustmentReasonChoice(MovementReason.Correction, Localiser.Text(ReasonKey(MovementReason.Correction))));
            foreach (var reason in AdjustmentReasons.Selectable)
            {
                VoidReasons.Add(new AdjustmentReasonChoice(reason, Localiser.Text(ReasonKey(reason))));
            }

            // If the earlier void reason is no longer offered, the first entry is used instead.
            selectedVoidReason = VoidReasons.FirstOrDefault(choice => choice.Reason == voidChosen) ?? VoidReasons[0];
        }
        finally
        {
            reconciling = false;
        }
    }

    private void ResolveDocument()
    {
        if (document is not { } current)
        {
            return;
        }

        var header = current.Header;

        DocumentStatus = StatusWord(header.Status);
        DocumentStatusTone = header.Status == AdjustmentStatus.Posted ? StatusTone.Positive : StatusTone.Neutral;
        DocumentReason = Localiser.Text(ReasonKey(header.Reason));
        DocumentPosted = Formatter.DateAndTime(header.OccurredAt);
        // The approver's name is shown only when both an approver id and a non-empty name exist.
        // Otherwise the text says no approval was needed.
        DocumentApprover = header.ApproverUid is not null && header.ApproverName.Length > 0
            ? header.ApproverName
            : Localiser.Text(AdjustmentsStringKeys.FactApprovalNotNeeded);
        if (header.Value is { } value)
        {
            // The value is signed from the money itself: negative, zero or positive. A document
            // without a value shows no Value fact.
            DocumentValueSign = value.IsNegative ? QuantitySign.Decrease : value.IsZero ? QuantitySign.Zero : QuantitySign.Increase;
            DocumentValue = SignedFigures.OfMoney(Formatter, value);
        }
        else
        {
            DocumentValueSign = QuantitySign.Zero;
            DocumentValue = string.Empty;
        }

        DocumentFacts.Clear();
        DocumentFacts.Add(new IdentityCell(FactReason, DocumentReason));
        if (header.Note.Length > 0)
        {
            DocumentFacts.Add(new IdentityCell(FactNote, header.Note));
        }

        DocumentFacts.Add(new IdentityCell(FactPosted, DocumentPosted, IsLeftToRight: true));
        DocumentFacts.Add(new IdentityCell(FactBy, header.UserName));
        DocumentFacts.Add(new IdentityCell(FactApprover, DocumentApprover));
        // The location fact follows the list's rule: shown only when the shop has more than one
        // location.
        if (ShowsLocations)
        {
            DocumentFacts.Add(new IdentityCell(FactLocation, current.LocationName));
        }

        if (DocumentValue.Length > 0)
        {
            DocumentFacts.Add(new IdentityCell(FactValue, DocumentValue, IsLeftToRight: true));
        }

        ReversesText = current.ReversesNumber.Length > 0
            ? Localiser.Text(AdjustmentsStringKeys.DetailReverses, new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = current.ReversesNumber })
            : string.Empty;
        ReversedByText = current.ReversedByNumber.Length > 0
            ? Localiser.Text(AdjustmentsStringKeys.DetailReversedBy, new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = current.ReversedByNumber })
            : string.Empty;
    }

    /// <summary>
    /// Any status other than Voided and VoidsAnother reads as posted.
    /// </summary>
    private string StatusWord(AdjustmentStatus status) => Localiser.Text(status switch
    {
        AdjustmentStatus.Voided => AdjustmentsStringKeys.StatusVoided,
        AdjustmentStatus.Void => AdjustmentsStringKeys.StatusVoid,
        _ => AdjustmentsStringKeys.StatusPosted,
    });

    private AdjustmentListRowViewModel RowOf(AdjustmentListRow row)
    {
        // A row without a value is treated as zero-signed and shows empty text, so the Value
        // column never reads as a loss or gain it doesn't carry.
        var sign = row.Value is { } v ? v.IsNegative ? QuantitySign.Decrease : v.IsZero ? QuantitySign.Zero : QuantitySign.Increase : QuantitySign.Zero;
        var value = row.Value is { } money ? SignedFigures.OfMoney(Formatter, money) : string.Empty;

        return new AdjustmentListRowViewModel(
            row.Uid,
            row.DocumentNumber,
            Formatter.DateAndTime(row.OccurredAt),
            Localiser.Text(ReasonKey(row.Reason)),
            locations.FirstOrDefault(location => location.Uid == row.LocationUid)?.Name ?? string.Empty,
            Formatter.Count(row.LineCount),
            row.UserName,
            value,
            sign,
            row.ApproverName,
            StatusWord(row.Status),
            row.Status == AdjustmentStatus.Posted ? StatusTone.Positive : StatusTone.Neutral,
            row.Status == AdjustmentStatus.Voided,
            row.OccurredAt);
    }

    private AdjustmentDetailLineViewModel LineOf(AdjustmentDocumentLine line)
    {
        var sign = SignedQuantityCell.SignOf(line.Change.ToDecimal());
        // The change is shown as a magnitude with a separate sign. For example, a change of -3
        // becomes sign Negative and the plain text "3".
        var absolute = line.Change.IsNegative ? -line.Change : line.Change;
        // The second line prefers the serial, then batch with expiry, then batch, then expiry, and
        // falls back to the SKU.
        var serial = line.SerialNo.Length > 0
            ? Localiser.Text(AdjustmentsStringKeys.DetailSerial, Args(("serial", line.SerialNo)))
            : line.BatchNo.Length > 0 && line.ExpiresOn is { } batchExpiry
                ? Localiser.Text(AdjustmentsStringKeys.DetailBatchExpiry, Args(("batch", line.BatchNo), ("date", Formatter.BusinessDate(batchExpiry))))
                : line.BatchNo.Length > 0
                    ? Localiser.Text(AdjustmentsStringKeys.DetailBatch, Args(("batch", line.BatchNo)))
                    : line.ExpiresOn is { } expiry
                        ? Localiser.Text(AdjustmentsStringKeys.DetailExpiry, Args(("date", Formatter.BusinessDate(expiry))))
                        : line.Sku;

        var value = line.Value is { } money ? SignedFigures.OfMoney(Formatter, money) : string.Empty;

        return new AdjustmentDetailLineViewModel(
            line.ProductName,
            serial,
            SignedFigures.Of(sign, Formatter.QuantityPlain(absolute)),
            line.Change.Unit.Code,
            sign,
            value,
            line.Value is { } m
                ? m.IsNegative ? QuantitySign.Decrease : m.IsZero ? QuantitySign.Zero : QuantitySign.Increase
                : QuantitySign.Zero,
            SignedPackText.Of(documentPacks, line.ProductUid, line.Change));
    }

    private static Dictionary<string, string> Args(params (string Key, string Value)[] values)
        => values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

    private string LimitLead(PermissionLimit limit)
        => limit.IsHeld && !limit.IsUnbounded
            ? Localiser.Text(AdjustmentsStringKeys.VoidAboveLimit,
                Args(("limit", Formatter.Amount(Money.FromScaledUnits(limit.ScaledUnits, services.Currency)))))
            : Localiser.Text(AdjustmentsStringKeys.BannerAboveLimitPlain);

    /// <summary>
    /// Shows the page's void banner with its sentence, clearing any document refusal. Never saved;
    /// cleared when a document opens or a document refusal is shown.
    /// </summary>
    private void ShowVoidBanner(ApprovalBannerState state, string lead, string text)
    {
        voidBannerVisible = true;
        voidBannerState = state;
        voidBannerLead = lead;
        voidBannerText = text;
        // The banner and the document refusal exclude each other: showing one clears the other.
        documentRefusal = string.Empty;
        Refresh();
    }

    private void SetDocumentRefusal(string sentence)
    {
        documentRefusal = sentence;
        voidBannerVisible = false;
        Refresh();
    }

    private async Task OnPostedAsync(Guid uid, string number)
    {
        var posted = Localiser.Text(AdjustmentsStringKeys.PostedNotice, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["number"] = number,
        });

        // A successful post proves the shop has history before any list reload, so the first-use
        // prompt cannot return.
        shopHasAdjustments = true;
        await OpenDocumentAsync(uid);

        notifier.Info(posted);
        Refresh();
    }

    private void OnLeaveQuestionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The leave question lives on another object, so its open state is relayed here for the
        // page's dialog properties.
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(DialogAccessibleName));
        Notify(nameof(DialogWidth));
    }

    private void OnDurationChanged(object? sender, DurationSelection selection)
    {
        // A new period resets paging, as the filters do, because the old page index may not exist
        // in the new range.
        pageIndex = 0;
        _ = LoadListAsync();
    }
}

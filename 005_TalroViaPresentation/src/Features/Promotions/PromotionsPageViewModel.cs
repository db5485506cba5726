/*
 * Drives the promotions page as one view model that switches, through the mode field, among a
 * paged campaign list, one campaign's detail sheet and a three-step wizard. Each read goes to the
 * promotions service on a worker task and resumes on the captured context, landing only while the
 * page is not disposed and its own counter (listGeneration, detailGeneration or finderVersion)
 * still matches, so an overtaken answer is dropped. Every wizard flow starts in BeginFlow, which
 * first clears the previous draft through ClearFlow. The draft's typed name, value, dates and
 * conditions feed TryDiscount, CurrentPromotion and CurrentWindow, which price the finder and held
 * rows and build the review. A save sends one SavePromotionRequest and then opens the saved
 * campaign's page or the list, while picker names fetched alongside the list are reconciled so
 * that vanished picks are dropped and the finder runs again.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using TalroVia.Application.Catalog;
using TalroVia.Application.Features.Promotions;
using TalroVia.Application.Network;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Promotions;

/// <summary>
/// The promotions page in its three shapes. The <b>list</b> is a paged table over every
/// campaign, filtered by where it stands and searched by name; a campaign's <b>own page</b>
/// shows it with its products and lets it be stopped, duplicated or printed as labels; and
/// <b>a flow</b> of three steps — the discount and the dates, the products, then a review —
/// saves a draft or activates it. A discount that has already sold is locked while it runs.
/// </summary>
[EditionFeature(Feature.Promotions)]
public sealed partial class PromotionsPageViewModel : LocalisedViewModel, IKeyboardScreen,
    IPageLifecycle, IPageKeepGate, IDraftSource, IDisposable
{
// ---- Words ------------------------------------------------------------------------

    /// <summary>
    /// Every string the page draws, resolved in one pass by <see cref="Resolve"/> and
    /// replaced wholesale (never mutated), so a binding reads a complete pack.
    /// </summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>The rows per page of the list and of the product finder.</summary>
    public const int PageSize = 25;
}

public sealed partial class PromotionsPageViewModel
{
    /// <summary>
    /// Keys of the wizard's three steps. ShowDetails, ShowProducts and ShowReview compare
    /// Wizard.CurrentKey with these, so each must match the key given to its WizardStep in the
    /// constructor.
    /// </summary>
    private const string DetailsStep = "details";
    private const string ProductsStep = "products";
    private const string ReviewStep = "review";

    private readonly IPromotions promotions;
    private readonly IPromotionSources sources;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly INotifier notifier;
    /// <summary>
    /// Called each time an operation starts rather than cached, so a sign-out between calls is
    /// seen; a null answer makes reads refuse or return early.
    /// </summary>
    private readonly Func<UserActor?> actor;
    /// <summary>
    /// Optional guard; when given, OnShown registers the page with it, and OnHidden and Dispose
    /// release that registration.
    /// </summary>
    private readonly DraftLeaveGuard? draftLeave;
    /// <summary>
    /// Optional; when absent, LoadAsync treats the terminal as Solo.
    /// </summary>
    private readonly IWriteOwnershipQuery? writeOwnership;
    /// <summary>
    /// Told on every hide whether a save is running and given the callback that ends an open flow;
    /// it also answers MayBeShownAgain.
    /// </summary>
    private readonly StepEndingOnLeave stepEnding = new();
    /// <summary>
    /// The handle returned by draftLeave.Register; while it is non-null, OnShown does not register
    /// again, and OnHidden clears it.
    /// </summary>
    private IDisposable? leaveRegistration;
    /// <summary>
    /// Attached later through AttachPrintLabels; while it is null, CanPrintLabels is false and
    /// PrintLabels returns false.
    /// </summary>
    private Func<Guid, bool>? printLabels;
    /// <summary>
    /// Which shape is shown; only OpenAsync, BackToList, EndFlow, GoBackFromFlow, BeginFlow and
    /// AfterSavedAsync change it, and each announces the change through NotifyAll.
    /// </summary>
    private PromotionsMode mode;
    private bool disposed;
    /// <summary>
    /// Raised while a save or a stop is sent; it blocks another save or stop and turns CanEdit and
    /// CanStop off until it is released.
    /// </summary>
    private bool isSaving;
    private bool isBusy;
    /// <summary>
    /// The business day as last read from promotions.Today() by LoadAsync or OpenAsync. Statuses, a
    /// new flow's start and every missing-date fallback use it, and it keeps its default value
    /// until the first read lands.
    /// </summary>
    private DateOnly today;
    /// <summary>
    /// The campaign the detail page was last opened on. It is set even when the read was refused,
    /// so RefreshOpenAsync can try the same campaign again.
    /// </summary>
    private Guid? detailUid;
    /// <summary>
    /// Null when the campaign could not be read or no detail page is open; the Detail texts and the
    /// CanEdit, CanStop, CanDuplicate and CanPrintLabels gates all read it.
    /// </summary>
    private PromotionDetail? detail;
    /// <summary>
    /// Non-null exactly while the stop question is showing; RequestStop creates it and CloseStop
    /// clears it.
    /// </summary>
    private ConsequenceDialogViewModel? stopDialog;
    // The standing this terminal stands in, read again with every list load.
    private CoordinatorStanding standing = CoordinatorStanding.Solo;
    /// <summary>
    /// Raised by each OpenAsync. A read whose captured value no longer matches once its await
    /// resumes is thrown away, so only the latest opening paints the page.
    /// </summary>
    private int detailGeneration;
    /// <summary>
    /// Asked before an unsaved flow is left; its open state is one of the three parts of
    /// IsAnyDialogOpen.
    /// </summary>
    private readonly DraftLeaveQuestion leaveQuestion;

    /// <summary>
    /// Checks the six required services, builds the scan filter, page keys and wizard, then calls
    /// Resolve so that Words and every derived text exist before any binding reads them.
    /// draftLeave, writeOwnership and scanInput may be null.
    /// </summary>
    public PromotionsPageViewModel(IPromotions promotions, IPromotionSources sources, ILocaliser localiser,
        IValueFormatter formatter, INotifier notifier, Func<UserActor?> actor,
        DraftLeaveGuard? draftLeave = null, IWriteOwnershipQuery? writeOwnership = null,
        ScanInputSettings? scanInput = null)
    {
        ArgumentNullException.ThrowIfNull(promotions);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(actor);
        this.promotions = promotions;
        this.sources = sources;
        this.localiser = localiser;
        this.formatter = formatter;
        this.notifier = notifier;
        this.actor = actor;
        this.draftLeave = draftLeave;
        this.writeOwnership = writeOwnership;
        // With no scanInput given, a default ScanInputSettings is used.
        scanFilter = new ScanEntryFilter(scanInput ?? new ScanInputSettings(), null);
        // Resolve asks PageKeys to label exactly these five commands for the key_* words.
        PageKeys = new PageKeys(localiser, null,
        [
            SalesCommand.PageFind,
            SalesCommand.PageNew,
            SalesCommand.PageSave,
            SalesCommand.PageSaveAndAdd,
            SalesCommand.PagePrint
        ]);
        // Only the details step has a ready check (DetailsReady) gating Next; the products and
        // review steps pass null, and the review, as the last step, has no next label.
        Wizard = new WizardHostViewModel(localiser,
        [
            new WizardStep(DetailsStep, PromotionsStringKeys.StepDetails, () => DetailsReady, PromotionsStringKeys.NextProducts),
            new WizardStep(ProductsStep, PromotionsStringKeys.StepProducts, null, PromotionsStringKeys.NextReview),
            new WizardStep(ReviewStep, PromotionsStringKeys.StepReview, null, null)
        ]);
        // The step change decides which panel shows and triggers the reads each step needs, in
        // OnStepChanged.
        Wizard.StepChanged += OnStepChanged;
        // The question's own end action is EndFlow, which drops the draft and returns to the list.
        leaveQuestion = new DraftLeaveQuestion(localiser, EndFlow);
        // IsAnyDialogOpen depends on leaveQuestion.IsOpen, so every property change on the
        // question is announced again under that name.
        leaveQuestion.PropertyChanged += (_, _) => Notify(nameof(IsAnyDialogOpen));
        Resolve();
    }

    /// <summary>The page's keyboard shortcuts.</summary>
    public PageKeys PageKeys { get; }

    /// <summary>The words around the tables.</summary>
    public TableChromeText TableChrome { get; private set; }

    /// <summary>The three steps of the flow.</summary>
    public WizardHostViewModel Wizard { get; }

    /// <summary>The host routes between the list, the wizard and the campaign's own page.</summary>
    public PromotionsMode Mode => mode;

    /// <summary>True while the list is what is shown.</summary>
    public bool IsList => mode == PromotionsMode.List;

    /// <summary>True while the wizard is what is shown.</summary>
    public bool IsFlow => mode == PromotionsMode.Flow;

    /// <summary>True while a campaign's own page is what is shown.</summary>
    public bool IsDetail => mode == PromotionsMode.Detail;

    /// <summary>
    /// The business day, as the terminal last established it — the host reads this rather
    /// than asking a second question of the clock that could answer differently.
    /// </summary>
    public DateOnly Today => today;

    /// <summary>True while a save or a read is pending.</summary>
    public bool IsBusy => isBusy || isSaving;

    /// <inheritdoc />
    public NavigationDestination Destination => NavigationDestination.ProductsPromotions;

    /// <inheritdoc />
    public bool IsDirty => IsFlow && flowDirty;

    /// <inheritdoc />
    public void AskToLeave(Action proceed) => leaveQuestion.Ask(proceed);

    /// <inheritdoc />
    public bool MayBeShownAgain => stepEnding.MayBeShownAgain;

    /// <summary>Routes the shelf-label action; attached rather than injected.</summary>
    public void AttachPrintLabels(Func<Guid, bool> route)
    {
        // CanPrintLabels depends on a route being attached, so it is announced again.
        printLabels = route;
        Notify(nameof(CanPrintLabels));
    }

    /// <inheritdoc />
    public void OnShown(bool firstTime)
    {
        // The ??= keeps a single registration while the page stays shown; with no guard the handle
        // stays null.
        leaveRegistration ??= draftLeave?.Register(this);
        // The first showing skips this. Later showings mark the picker names stale and reload what
        // is shown, so the list fetches names again together with its rows.
        if (!firstTime)
        {
            namesStale = true;
            KeptPageRefresh.RunAsync(() => RefreshAsync());
        }
    }

    /// <inheritdoc />
    public void OnHidden()
    {
        // The registration is released first, so the guard stops asking this page while it is
        // hidden.
        leaveRegistration?.Dispose();
        leaveRegistration = null;
        // stepEnding is given the saving flag and a callback that discards an open flow; a hide
        // outside a flow leaves the page as it is.
        stepEnding.Hidden(isSaving, () =>
        {
            if (IsFlow) EndFlow();
        });
    }

    /// <summary>
    /// Reloads what is shown. The list reloads its rows; otherwise the names every picker
    /// reads are fetched again and an open campaign page reloads itself, while a flow keeps
    /// its own draft.
    /// </summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // The list reloads rows and, when stale, names; the detail and flow shapes go through
        // RefreshOpenAsync.
        if (IsList) return LoadAsync(cancellationToken);
        return RefreshOpenAsync(cancellationToken);
    }

    /// <summary>
    /// Starts the names fetch first, lets it run while an open detail page reloads, then awaits it.
    /// In a flow IsDetail is false, so only the names are read again and the draft is left as it
    /// is.
    /// </summary>
    private async Task RefreshOpenAsync(CancellationToken cancellationToken)
    {
        var names = RefreshNamesAsync(cancellationToken);
        if (IsDetail && detailUid is { } uid)
            await OpenAsync(uid, cancellationToken).ConfigureAwait(true);
        // Awaited last so that its exceptions surface from this task rather than being lost.
        await names.ConfigureAwait(true);
    }

    /// <summary>Stops pending reads from landing and lets the leave guard go.</summary>
    public void Dispose()
    {
        // Every async method checks this before and after its awaits, so nothing lands on a
        // disposed page.
        disposed = true;

        // A load in flight must not land on a settled page.
        listGeneration++;
        // Raising finderVersion, like listGeneration above, makes a read already in flight fail
        // its version check; the pending typing pause is cancelled and released.
        finderVersion++;
        finderPause?.Cancel();
        finderPause?.Dispose();
        finderPause = null;

        // Releasing the registration here as well covers a page disposed while still shown.
        leaveRegistration?.Dispose();
        leaveRegistration = null;
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        // A new dictionary with ordinal keys is built and assigned in one step. The keys are the
        // names the view binds to, and the key_* entries take their text from PageKeys rather than
        // from the localiser.
        Words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["lead"] = localiser.Text(PromotionsStringKeys.Lead),

            ["new"] = localiser.Text(PromotionsStringKeys.NewButton),
            ["search_placeholder"] = localiser.Text(PromotionsStringKeys.SearchPlaceholder),
            ["search_name"] = localiser.Text(PromotionsStringKeys.SearchName),
            ["search_clear"] = localiser.Text(PromotionsStringKeys.SearchClear),
            ["filter_status"] = localiser.Text(PromotionsStringKeys.FilterStatus),
            ["status_no_matches"] = localiser.Text(PromotionsStringKeys.StatusNoMatches),
            ["status_clear"] = localiser.Text(PromotionsStringKeys.StatusClear),
            ["column_name"] = localiser.Text(PromotionsStringKeys.ColumnName),
            ["column_discount"] = localiser.Text(PromotionsStringKeys.ColumnDiscount),
            ["column_dates"] = localiser.Text(PromotionsStringKeys.ColumnDates),
            ["column_products"] = localiser.Text(PromotionsStringKeys.ColumnProducts),
            ["column_status"] = localiser.Text(PromotionsStringKeys.ColumnStatus),

            ["leave_flow"] = localiser.Text(PromotionsStringKeys.LeaveFlow),
            ["leave_flow_name"] = localiser.Text(PromotionsStringKeys.LeaveFlowName),
            ["details_heading"] = localiser.Text(PromotionsStringKeys.DetailsHeading),
            ["field_name"] = localiser.Text(PromotionsStringKeys.FieldName),
            ["name_hint"] = localiser.Text(PromotionsStringKeys.NameHint),
            ["field_kind"] = localiser.Text(PromotionsStringKeys.FieldKind),
            ["field_starts"] = localiser.Text(PromotionsStringKeys.FieldStarts),
            ["dates_hint"] = localiser.Text(PromotionsStringKeys.DatesHint),
            ["field_description"] = localiser.Text(PromotionsStringKeys.FieldDescription),
            ["description_hint"] = localiser.Text(PromotionsStringKeys.DescriptionHint),
            ["required"] = localiser.Text(CommonStringKeys.Required),
            ["locked"] = localiser.Text(PromotionsStringKeys.LockedNote),

            ["find_heading"] = localiser.Text(PromotionsStringKeys.FindHeading),
            ["find_placeholder"] = localiser.Text(PromotionsStringKeys.FindPlaceholder),
            ["find_name"] = localiser.Text(PromotionsStringKeys.FindName),
            ["filter_category"] = localiser.Text(PromotionsStringKeys.FilterCategory),
            ["filter_brand"] = localiser.Text(PromotionsStringKeys.FilterBrand),
            ["filter_supplier"] = localiser.Text(PromotionsStringKeys.FilterSupplier),
            ["any_category"] = localiser.Text(PromotionsStringKeys.AnyCategory),
            ["any_brand"] = localiser.Text(PromotionsStringKeys.AnyBrand),
            ["any_supplier"] = localiser.Text(PromotionsStringKeys.AnySupplier),
            ["filter_condition"] = localiser.Text(PromotionsStringKeys.FilterCondition),
            ["any_condition"] = localiser.Text(PromotionsStringKeys.AnyCondition),
            ["filter_variant"] = localiser.Text(PromotionsStringKeys.FilterVariant),
            ["any_variant"] = localiser.Text(PromotionsStringKeys.AnyVariant),
            ["filter_location"] = localiser.Text(PromotionsStringKeys.FilterLocation),
            ["any_location"] = localiser.Text(PromotionsStringKeys.AnyLocation),
            ["filter_stock"] = localiser.Text(PromotionsStringKeys.FilterStock),
            ["any_stock"] = localiser.Text(PromotionsStringKeys.StockAny),
            ["hide_covered"] = localiser.Text(PromotionsStringKeys.HideCovered),
            ["detail_conditions"] = localiser.Text(PromotionsStringKeys.DetailConditions),
            ["filter_search"] = localiser.Text(PromotionsStringKeys.FilterSearch),
            ["filter_no_matches"] = localiser.Text(PromotionsStringKeys.FilterNoMatches),
            ["filter_clear"] = localiser.Text(PromotionsStringKeys.FilterClear),
            ["column_product"] = localiser.Text(PromotionsStringKeys.ColumnProduct),
            ["column_price"] = localiser.Text(PromotionsStringKeys.ColumnPrice),
            ["column_notes"] = localiser.Text(PromotionsStringKeys.ColumnNotes),
            ["column_pick"] = localiser.Text(PromotionsStringKeys.ColumnPick),
            ["held_search_placeholder"] = localiser.Text(PromotionsStringKeys.HeldSearchPlaceholder),
            ["held_search_name"] = localiser.Text(PromotionsStringKeys.HeldSearchName),
            ["remove"] = localiser.Text(PromotionsStringKeys.Remove),
            ["products_note"] = localiser.Text(PromotionsStringKeys.ProductsNote),

            ["review_heading"] = localiser.Text(PromotionsStringKeys.ReviewHeading),
            ["conflicts_heading"] = localiser.Text(PromotionsStringKeys.ConflictsHeading),
            ["conflicts_note"] = localiser.Text(PromotionsStringKeys.ConflictsNote),

            ["save_draft"] = localiser.Text(PromotionsStringKeys.SaveDraft),
            ["detail_back"] = localiser.Text(PromotionsStringKeys.DetailBack),
            ["detail_edit"] = localiser.Text(PromotionsStringKeys.DetailEdit),
            ["detail_stop"] = localiser.Text(PromotionsStringKeys.DetailStop),
            ["detail_duplicate"] = localiser.Text(PromotionsStringKeys.DetailDuplicate),
            ["detail_print_labels"] = localiser.Text(PromotionsStringKeys.DetailPrintLabels),
            ["detail_discount"] = localiser.Text(PromotionsStringKeys.DetailDiscount),
            ["detail_dates"] = localiser.Text(PromotionsStringKeys.DetailDates),
            ["detail_status"] = localiser.Text(PromotionsStringKeys.DetailStatus),
            ["dialog_name"] = localiser.Text(PromotionsStringKeys.DialogName),

            ["key_find"] = PageKeys.Label(SalesCommand.PageFind),
            ["key_new"] = PageKeys.Label(SalesCommand.PageNew),
            ["key_save"] = PageKeys.Label(SalesCommand.PageSave),
            ["key_next"] = PageKeys.Label(SalesCommand.PageSaveAndAdd),
            ["key_print"] = PageKeys.Label(SalesCommand.PagePrint)
        };

        // The table chrome is rebuilt from the same localiser and formatter so its words follow
        // the current language.
        TableChrome = TableChromeText.From(localiser, formatter);

        // The rebuilds that follow redraw the rows already held in the current words, without
        // reading anything again.
        ResolveList();
        ResolveFlow();
        ResolveProducts();
        RebuildListRows();
        RebuildProductRows();
        RebuildDetailText();
    }

    /// <summary>
    /// Builds the placeholder dictionary for a localiser call; ToDictionary throws on a repeated
    /// key, so each placeholder may appear only once per call.
    /// </summary>
    private static Dictionary<string, string> Args(params (string Key, string Value)[] values) =>
        values.ToDictionary(value => value.Key, value => value.Value, StringComparer.Ordinal);

    /// <summary>
    /// The single count placeholder, formatted by the formatter, shared by every plural text here.
    /// </summary>
    private Dictionary<string, string> CountArg(int count) => Args(("count", formatter.Count(count)));

    /// <summary>
    /// A stored percentage as a fraction for the formatter — the discount's text, where the
    /// sign is already spelled out by the word "off".
    /// </summary>
    private string Percent(long scaledPercentage) =>
        formatter.Percent(scaledPercentage / 1_000_000m);

    /// <summary>One discount, the way this campaign is charged.</summary>
    /// <remarks>
    /// A percentage is spelled "10 % off"; an amount is shown in the base currency.
    /// </remarks>
    private string DiscountText(PromotionKind kind, long scaledPercentage, Money? amount) => kind == PromotionKind.Percentage
        ? localiser.Text(PromotionsStringKeys.DiscountPercent, Args(("percent", Percent(scaledPercentage))))
        : localiser.Text(PromotionsStringKeys.DiscountAmount,
            Args(("amount", formatter.Amount(amount ?? Money.Zero(formatter.Profile.Currency)))));

    /// <summary>The campaign's business-date range, as the shop reads it.</summary>
    private string DatesText(DateOnly from, DateOnly to) => localiser.Text(PromotionsStringKeys.Dates,
        Args(("from", formatter.BusinessDate(from)), ("to", formatter.BusinessDate(to))));

    /// <summary>
    /// Any status other than the four named ones reads as stopped.
    /// </summary>
    private string StatusText(PromotionStatus status) => status switch
    {
        PromotionStatus.Running => localiser.Text(PromotionsStringKeys.StatusRunning),
        PromotionStatus.Scheduled => localiser.Text(PromotionsStringKeys.StatusScheduled),
        PromotionStatus.Draft => localiser.Text(PromotionsStringKeys.StatusDraft),
        PromotionStatus.Ended => localiser.Text(PromotionsStringKeys.StatusEnded),
        _ => localiser.Text(PromotionsStringKeys.StatusStopped)
    };

    /// <summary>
    /// Only running, scheduled and stopped get a tone of their own; draft, ended and any other
    /// status are neutral.
    /// </summary>
    private static StatusTone ToneOf(PromotionStatus status) => status switch
    {
        PromotionStatus.Running => StatusTone.Positive,
        PromotionStatus.Scheduled => StatusTone.Info,
        PromotionStatus.Stopped => StatusTone.Warn,
        _ => StatusTone.Neutral
    };

    /// <summary>Maps a refusal to the sentence it earns on this page.</summary>
    private string RefusedText(GuardVerdict verdict, ResourceKey otherwise) => verdict switch
    {
        GuardVerdict.NotCoordinator => CoordinatorSentence.For(standing, localiser),
        GuardVerdict.LicenceLocked => localiser.Text(AccessStringKeys.LockedBackOffice),
        GuardVerdict.PermissionDenied => localiser.Text(PromotionsStringKeys.Refused),
        _ => localiser.Text(otherwise)
    };

    /// <summary>Refuses the list when nobody is signed in.</summary>
    private void RefuseNobody() => Refuse(GuardVerdict.PermissionDenied);

    /// <summary>
    /// Hands a started but unawaited task to ViewTasks.Observe; every fire-and-forget load or
    /// search in this class goes through it.
    /// </summary>
    internal static void Observe(Task running) => ViewTasks.Observe(running);
}

public sealed partial class PromotionsPageViewModel
{
    // ---------- the campaign's own page ------------------------------------------

    /// <summary>Per page of the detail sheet's product breakdown.</summary>
    public PagedRows<PromotionProductLine> DetailProducts => detailLines;

    /// <summary>
    /// Backs DetailProducts; RebuildDetailText replaces its rows from detailProducts.
    /// </summary>
    private readonly PagedRows<PromotionProductLine> detailLines = new();
    /// <summary>
    /// The product rows read along with the last detail that landed; RebuildDetailText sorts and
    /// prices them into detailLines.
    /// </summary>
    private IReadOnlyList<PromotionProductRow> detailProducts = [];

    /// <summary>
    /// The Detail texts below are all set together in RebuildDetailText and are blanked when no
    /// campaign is shown.
    /// </summary>
    public string DetailName { get; private set; } = string.Empty;
    public string DetailDiscountText { get; private set; } = string.Empty;
    public string DetailDatesText { get; private set; } = string.Empty;

    /// <summary>
    /// The device conditions the campaign is limited to — empty when it applies to every
    /// condition.
    /// </summary>
    public string DetailConditionsText { get; private set; } = string.Empty;

    /// <summary>True when the sheet carries a line under the discount.</summary>
    public bool HasDetailConditions => DetailConditionsText.Length > 0;

    public string DetailStatusText { get; private set; } = string.Empty;
    public StatusTone DetailTone { get; private set; }
    /// <summary>
    /// The campaign's description, taken as stored.
    /// </summary>
    public string DetailNote { get; private set; } = string.Empty;

    /// <summary>True when the campaign has been written a note.</summary>
    public bool HasDetailNote => DetailNote.Length > 0;

    /// <summary>
    /// One sentence on the campaign's sales: either not sold or units and discount given.
    /// </summary>
    public string DetailSold { get; private set; } = string.Empty;
    public string DetailProductsHeading { get; private set; } = string.Empty;

    /// <summary>The sentence shown when the campaign could not be read.</summary>
    public string DetailGone { get; private set; } = string.Empty;

    /// <summary>True while the campaign on this page could be read.</summary>
    public bool HasDetail => detail is not null;

    /// <summary>True while a draft, or an activated campaign that has not ended, can be edited.</summary>
    public bool CanEdit => CanWrite && detail is { } campaign && !isSaving
        && (campaign.Promotion.State == PromotionState.Draft
            || (campaign.Promotion.State == PromotionState.Active && campaign.Promotion.EndsOn >= today));

    /// <summary>True while an activated campaign that has not ended can be stopped.</summary>
    public bool CanStop => CanWrite && detail is { } campaign && !isSaving
        && campaign.Promotion.State == PromotionState.Active && campaign.Promotion.EndsOn >= today;

    /// <summary>True while this terminal may write and a campaign is shown to copy.</summary>
    public bool CanDuplicate => CanWrite && detail is not null;

    /// <summary>True while the products can be printed as shelf labels.</summary>
    public bool CanPrintLabels => printLabels is not null && detail?.ProductUids is { Count: > 0 };

    /// <summary>The question the stop dialog is showing, or null when none is.</summary>
    public ConsequenceDialogViewModel? StopDialog => stopDialog;

    /// <summary>True while the stop dialog is open.</summary>
    public bool IsStopOpen => stopDialog is not null;

    /// <summary>True while any dialog of the page is open.</summary>
    public bool IsAnyDialogOpen => leaveQuestion.IsOpen || IsAddAllOpen || IsStopOpen;

    /// <summary>
    /// Reads one campaign and its products; every outcome is a state to paint, never an
    /// exception. Only the latest read lands, so an older result cannot settle a page the
    /// terminal has since moved away from.
    /// </summary>
    public async Task OpenAsync(Guid uid, CancellationToken cancellationToken = default)
    {
        // A disposed page starts no read.
        if (disposed) return;
        // This read's generation. A later OpenAsync raises detailGeneration, so this result is
        // dropped at the check after the await.
        int mine = ++detailGeneration;
        var who = actor();
        // With nobody signed in, the list's refusal is set and nothing is read; the page's mode
        // does not change.
        if (who is null) { RefuseNobody(); return; }
        // Paired with SetBusy(false) in the finally, which runs on every exit, including the
        // returns for a stale result.
        SetBusy(true);
        try
        {
            // The day, the campaign and its products are read on a worker thread. The products are
            // read only when the campaign came back with at least one product, and they are
            // described under the campaign's own window.
            var (now, answer, productsRead) = await Task.Run(async () =>
            {
                var day = promotions.Today();
                var fetched = await promotions.View.InvokeAsync(who, uid, cancellationToken).ConfigureAwait(false);

                IReadOnlyList<PromotionProductRow> products = [];
                if (fetched.Verdict == GuardVerdict.Executed
                    && fetched.Result is { ProductUids.Count: > 0 } campaign)
                {
                    // The window is built from the campaign's own dates, uid and condition mask.
                    var window = new PromotionWindow(campaign.Promotion.StartsOn, campaign.Promotion.EndsOn,
                        campaign.Promotion.Uid, campaign.Promotion.DeviceConditions);
                    var read = await promotions.ReadProducts.InvokeAsync(who,
                        new PromotionFinderAsk(PromotionFinderAskKind.Describe, null, window, campaign.ProductUids, string.Empty),
                        cancellationToken).ConfigureAwait(false);
                    // A refused products read leaves the list empty rather than failing the page.
                    products = read.Result ?? [];
                }
                return (day, fetched, products);
            }, cancellationToken).ConfigureAwait(true);
            // Checked only after the await: the page may have been disposed or reopened on another
            // campaign meanwhile.
            if (disposed || mine != detailGeneration) return;

            today = now;
            // Set even on a refusal, so a later refresh tries the same campaign again.
            detailUid = uid;
            // A refusal paints its reason; an executed read with no result means the campaign is
            // gone and paints the gone sentence.
            if (answer.Verdict != GuardVerdict.Executed)
            {
                detail = null;
                DetailGone = RefusedText(answer.Verdict, PromotionsStringKeys.Failed);
            }
            else
            {
                detail = answer.Result;
                DetailGone = detail is null ? localiser.Text(PromotionsStringKeys.DetailGone) : string.Empty;
            }
            // The products go in whatever the verdict; they are empty unless the campaign was read
            // with products.
            detailProducts = productsRead;
            mode = PromotionsMode.Detail;
            RebuildDetailText();
            // The whole page changed shape, so every binding is told at once.
            NotifyAll();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any failure other than running out of memory paints the failed sentence, under the
            // same staleness check as a success; a cancellation changes nothing.
            if (disposed || mine != detailGeneration) return;
            detail = null;
            DetailGone = localiser.Text(PromotionsStringKeys.Failed);
            mode = PromotionsMode.Detail;
            RebuildDetailText();
            NotifyAll();
        }
        finally { SetBusy(false); }
    }

    /// <summary>The page back to the list, reloaded under its own filters and page.</summary>
    public void BackToList()
    {
        // Clears the detail, switches to the list and reloads it under the filter, search and page
        // index that the detail page left untouched.
        detailUid = null;
        detail = null;
        mode = PromotionsMode.List;
        NotifyAll();
        Observe(LoadAsync());
    }

    public async Task EditAsync()
    {
        // Works from the detail as it was last read, and only while CanEdit holds.
        var found = detail;
        if (found is null || !CanEdit) return;
        // BeginFlow seeds the draft from the campaign; the products are then held and described
        // under the draft's window.
        BeginFlow(found, null);
        // CancellationToken.None: this read is not tied to any caller's token.
        await LoadHeldAsync(found.ProductUids, CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// Does nothing when no campaign uid is set.
    /// </summary>
    public Task DuplicateThisAsync() => detailUid is { } uid
        ? DuplicateAsync(uid)
        : Task.CompletedTask;

    /// <summary>
    /// Prints this campaign's products without leaving the page. False when no print route
    /// is attached or no campaign is shown.
    /// </summary>
    public bool PrintLabels() => detailUid is { } uid && printLabels?.Invoke(uid) is true;

    /// <summary>Stopping takes its question beside the campaign's name.</summary>
    public void RequestStop()
    {
        // The shown campaign is captured, so the dialog's confirm stops that campaign even if the
        // page changes before it is pressed.
        var found = detail;
        if (found is null || !CanStop) return;
        var name = found.Promotion.Name;
        // Confirm runs StopAsync with the captured uid and name; cancel runs CloseStop.
        stopDialog = new ConsequenceDialogViewModel(localiser, new ConsequenceDialogContent(
            localiser.Text(PromotionsStringKeys.StopTitle, Args(("name", name))),
            localiser.Text(PromotionsStringKeys.StopConsequence),
            localiser.Text(PromotionsStringKeys.StopConfirm),
            localiser.Text(PromotionsStringKeys.StopCancel),
            null, null, true, null, null),
            () => StopAsync(found.Promotion.Uid, name),
            CloseStop);
        // StopDialog, IsStopOpen and IsAnyDialogOpen all depend on stopDialog, so all three are
        // announced.
        Notify(nameof(StopDialog));
        Notify(nameof(IsStopOpen));
        Notify(nameof(IsAnyDialogOpen));
    }

    public void CloseStop()
    {
        // Clearing stopDialog is what closes the dialog; the three dependants are announced again.
        stopDialog = null;
        Notify(nameof(StopDialog));
        Notify(nameof(IsStopOpen));
        Notify(nameof(IsAnyDialogOpen));
    }

    private async Task StopAsync(Guid uid, string name)
    {
        // The dialog closes first. A save already running, or no signed-in user, ends the stop
        // here without a warning.
        CloseStop();
        if (isSaving || actor() is not { } who) return;
        // isSaving also blocks SaveAsync and turns CanEdit and CanStop off until it is released.
        isSaving = true;
        Notify(nameof(IsBusy));
        try
        {
            // A stop is sent through the same Save command as a draft or an activation, as
            // SavePromotionRequest.StopOf; the default token means it cannot be cancelled from
            // here.
            var answer = await Task.Run(() => promotions.Save.InvokeAsync(who,
                SavePromotionRequest.StopOf(uid), default)).ConfigureAwait(true);
            if (disposed) return;
            // A refused command, or an executed one without an outcome, warns with the refusal
            // sentence and leaves the page unread.
            if (answer.Verdict != GuardVerdict.Executed || answer.Result is not { } outcome)
            {
                notifier.Warning(RefusedText(answer.Verdict, PromotionsStringKeys.Failed));
                return;
            }
            // Applied and NoChange are announced as information; any other verdict warns with
            // VerdictText's sentence.
            switch (outcome.Verdict)
            {
                case SavePromotionVerdict.Applied:
                    notifier.Info(localiser.Text(PromotionsStringKeys.ToastStopped, Args(("name", name))));
                    break;
                case SavePromotionVerdict.NoChange:
                    notifier.Info(localiser.Text(PromotionsStringKeys.ToastNoChange));
                    break;
                default:
                    notifier.Warning(VerdictText(outcome.Verdict));
                    break;
            }
            // Released before reopening, so the reloaded page computes CanEdit and CanStop as not
            // saving; the finally sets it to false again and announces IsBusy.
            isSaving = false;
            // The campaign is reopened whatever the verdict, so the page shows its state after the
            // attempt.
            await OpenAsync(uid).ConfigureAwait(true);
        }
        finally
        {
            isSaving = false;
            Notify(nameof(IsBusy));
        }
    }

    private void RebuildDetailText()
    {
        // With no detail, every text is blanked and the product lines are emptied.
        if (detail is not { } view)
        {
            DetailName = DetailDiscountText = DetailDatesText = DetailStatusText
                = DetailNote = DetailSold = DetailProductsHeading = DetailConditionsText = string.Empty;
            detailLines.Clear();
            return;
        }
        var promotion = view.Promotion;
        // The status is computed against the terminal's today, not read as stored.
        var status = promotion.StatusOn(today);
        DetailName = promotion.Name;
        DetailDiscountText = DiscountText(promotion.Kind, promotion.ScaledPercentage, promotion.AmountPerUnit);
        DetailDatesText = DatesText(promotion.StartsOn, promotion.EndsOn);
        // A zero mask means the campaign is not limited to any condition and shows no line;
        // otherwise the named conditions are joined into one sentence.
        DetailConditionsText = promotion.DeviceConditions == 0
            ? string.Empty
            : localiser.Text(PromotionsStringKeys.DetailConditionsValue,
                Args(("conditions", ConditionNames(promotion.DeviceConditions))));
        DetailStatusText = StatusText(status);
        DetailTone = ToneOf(status);
        DetailNote = promotion.Description;
        // Reads as not sold only when both units and the discount given are zero or less; the
        // units are passed to the formatter with three decimals.
        DetailSold = view.Sales.Units <= 0m && view.Sales.DiscountGiven.ScaledUnits <= 0
            ? localiser.Text(PromotionsStringKeys.DetailNotSold)
            : localiser.Text(PromotionsStringKeys.DetailSold,
                Args(("units", formatter.Number(view.Sales.Units, 3)),
                     ("amount", formatter.Amount(view.Sales.DiscountGiven))));
        // The heading counts the campaign's product uids, not the rows described, so it can differ
        // when some products could not be read.
        DetailProductsHeading = localiser.Text(PromotionsStringKeys.DetailProducts, CountArg(view.ProductUids.Count));

        // The campaign as a line discount; PriceOf prices each product under it.
        var line = promotion.ToLine();
        // Rows are sorted by name, ignoring case in the current culture, and each one shows its
        // price and whether its minimum price held it up.
        detailLines.Replace(detailProducts.OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(row =>
            {
                var (price, atMinimum) = PriceOf(row, line);
                return new PromotionProductLine(row.ProductUid, row.Name, DetailLine(row), price,
                    atMinimum ? localiser.Text(PromotionsStringKeys.HeldAtMinimum) : string.Empty,
                    atMinimum);
            }).ToList(), true);
    }

}

public sealed partial class PromotionsPageViewModel
{
    /// <summary>
    /// The uid of the campaign being edited; null for a new campaign or a duplicate. It is also
    /// sent with each save and decides where leaving the flow returns.
    /// </summary>
    private Guid? editingUid;
    /// <summary>
    /// The edited campaign's state; null for a new one. Null or Draft allows Save draft, and Active
    /// switches the activate label to saving changes.
    /// </summary>
    private PromotionState? editingState;
    /// <summary>
    /// Set when an active campaign with sales is edited; SetDays then keeps its saved start, and
    /// CanEditValue turns false.
    /// </summary>
    private bool valueLocked;
    /// <summary>
    /// The flow's unsaved mark; IsDirty reads it only while in the flow. Every edit sets it, and it
    /// is cleared only when a flow ends or is saved.
    /// </summary>
    private bool flowDirty;
    private PromotionKindChoice? selectedKind;
    /// <summary>
    /// Raised while the code sets a picker itself, so the setters of SelectedKind, SelectedStatus,
    /// SelectedLocation, SelectedStock and the page indexes ignore a binding's echo.
    /// </summary>
    private bool reconciling;
    private string nameText = string.Empty;
    private string descriptionText = string.Empty;
    private string valueText = string.Empty;
    /// <summary>
    /// Every cleared draft starts as a percentage.
    /// </summary>
    private PromotionKind flowKind = PromotionKind.Percentage;

    /// <summary>The flow's heading: a new campaign, or the name of the one being edited.</summary>
    public string FlowTitle { get; private set; } = string.Empty;

    /// <summary>The discount kinds the flow offers.</summary>
    public IReadOnlyList<PromotionKindChoice> KindChoices { get; private set; } = [];

    /// <summary>The question the page is asking before it leaves the flow.</summary>
    public DraftLeaveQuestion LeaveQuestion => leaveQuestion;

    /// <summary><see cref="IsFlow"/> and the discount step is showing.</summary>
    public bool ShowDetails => IsFlow && Wizard.CurrentKey == DetailsStep;

    /// <summary><see cref="IsFlow"/> and the products step is showing.</summary>
    public bool ShowProducts => IsFlow && Wizard.CurrentKey == ProductsStep;

    /// <summary><see cref="IsFlow"/> and the review step is showing.</summary>
    public bool ShowReview => IsFlow && Wizard.CurrentKey == ReviewStep;

    /// <summary>
    /// True on the discount and products steps. The review brings its own buttons —
    /// Save draft and Activate are words the shell's Back and Next cannot say.
    /// </summary>
    public bool ShowWizardBar => !ShowReview;

    /// <summary>
    /// Empty except on the details step while it is not ready, where it carries the first reason
    /// DetailsReason finds.
    /// </summary>
    public string NextDisabledReason =>
        ShowDetails && !DetailsReady ? DetailsReason() : string.Empty;

    public string NameText
    {
        // Returns the text as last set, untrimmed; trimming happens where it is checked and where
        // it is saved.
        get => nameText;
        set
        {
            // A null from the view is kept as empty text.
            var normalised = value ?? string.Empty;
            // Identical text is ignored, so a binding's echo does not mark the flow dirty.
            if (string.Equals(nameText, normalised, StringComparison.Ordinal)) return;
            nameText = normalised;
            Changed(nameof(NameText), nameof(NameMessage));
        }
    }

    /// <summary>
    /// Warns only above 80 characters after trimming. An empty name has no message here, but
    /// DetailsReason still refuses it.
    /// </summary>
    public string NameMessage => nameText.Trim().Length > 80
        ? localiser.Text(PromotionsStringKeys.NameTooLong,
            Args(("max", formatter.Count(80))))
        : string.Empty;

    public string DescriptionText
    {
        get => descriptionText;
        // Unlike the name, every set marks the flow dirty, even one with the same text.
        set { descriptionText = value ?? string.Empty; Changed(nameof(DescriptionText)); }
    }

    /// <summary>The discount kind; the value beside it is cleared on a change of kind.</summary>
    public PromotionKindChoice? SelectedKind
    {
        get => selectedKind;
        set
        {
            // A null, a reconciling set or the same kind is ignored. A real change clears the
            // value, since a percentage and an amount are read differently.
            if (value is null || reconciling || Equals(value, selectedKind)) return;
            selectedKind = value;
            flowKind = value.Kind;
            valueText = string.Empty;
            Changed(nameof(SelectedKind), nameof(ValueText), nameof(ValueMessage), nameof(IsPercentKind),
                nameof(IsAmountKind), nameof(ValueLabel), nameof(ValueHint));
        }
    }

    /// <summary>
    /// Both flags follow flowKind, which SelectedKind and BeginFlow set.
    /// </summary>
    public bool IsPercentKind => flowKind == PromotionKind.Percentage;
    public bool IsAmountKind => flowKind == PromotionKind.Amount;

    /// <summary>
    /// The field's label and hint switch with the kind.
    /// </summary>
    public string ValueLabel => localiser.Text(IsPercentKind
        ? PromotionsStringKeys.FieldValuePercent : PromotionsStringKeys.FieldValueAmount);

    public string ValueHint => localiser.Text(IsPercentKind
        ? PromotionsStringKeys.ValueHintPercent : PromotionsStringKeys.ValueHintAmount);

    public string ValueText
    {
        get => valueText;
        set
        {
            var normalised = value ?? string.Empty;
            // Identical text is ignored, so an echo neither marks the flow dirty nor reprices the
            // rows.
            if (string.Equals(valueText, normalised, StringComparison.Ordinal)) return;
            valueText = normalised;
            Changed(nameof(ValueText), nameof(ValueMessage));

            // Each row's price after the discount follows the value.
            RebuildProductRows();
        }
    }

    /// <summary>
    /// Empty text shows no message; only text that TryDiscount cannot read is flagged, in the
    /// wording of the current kind.
    /// </summary>
    public string ValueMessage => valueText.Trim().Length > 0 && !TryDiscount(out _, out _)
        ? localiser.Text(IsPercentKind ? PromotionsStringKeys.ValueOutOfRange : PromotionsStringKeys.AmountOutOfRange)
        : string.Empty;

    /// <summary>The currency the amount is typed in.</summary>
    public MoneyAffix Affix => MoneyAffix.From(formatter);

    /// <summary>
    /// Built anew by BeginFlow for each flow; its Applied event feeds SetDays.
    /// </summary>
    private DurationPickerViewModel? duration;
    /// <summary>
    /// Both are set by BeginFlow and changed by SetDays; ClearFlow returns both to null.
    /// </summary>
    private DateOnly? startsOn, endsOn;

    public DurationPickerViewModel? Duration => duration;

    public DateOnly? StartsOn => startsOn;
    public DateOnly? EndsOn => endsOn;

    /// <summary>Stores the window named by a duration picked in the card.</summary>
    public void SetDays(DateOnly from, DateOnly to)
    {
        // While the value is locked the start cannot move: the start is forced back to the saved
        // one.
        if (valueLocked && startsOn is { } locked) from = locked;
        // An end before the start collapses to a one-day window on the start day.
        if (to < from) to = from;

        // The picker is moved to the corrected range when it differs from what it holds, so it
        // shows what is stored.
        if (duration is not null
            && (duration.Selection.Range.From != from || duration.Selection.Range.To != to))
            duration.SelectRange(new ReportRange(from, to));
        // An unchanged window stops here, after the picker has been corrected.
        if (startsOn == from && endsOn == to) return;

        startsOn = from;
        endsOn = to;
        // Marks the flow dirty and re-checks the details step through Changed.
        Changed(nameof(StartsOn), nameof(EndsOn));

        // The window decides the prices and clashes each row shows.
        RebuildProductRows();
    }

    /// <summary>True while the discount can still be changed.</summary>
    public bool CanEditValue => !valueLocked;

    /// <summary>True when this campaign's discount is carrying sales and must not be changed.</summary>
    public bool IsValueLocked => valueLocked;

    /// <summary>True when the name, the discount and the dates are all acceptable.</summary>
    public bool DetailsReady => DetailsReason().Length == 0;

    /// <summary>
    /// A fresh draft: no campaign being edited and no seed, starting today.
    /// </summary>
    public void StartNew() => BeginFlow(editing: null, seed: null);

    /// <summary>
    /// Starts a flow seeded from a past campaign: its name, discount, description,
    /// conditions and products, starting today.
    /// </summary>
    public async Task DuplicateAsync(Guid sourceUid, CancellationToken cancellationToken = default)
    {
        // Does nothing, silently, when nobody is signed in.
        if (actor() is not { } who) return;
        SetBusy(true);
        try
        {
            // The copy is made by the service's Duplicate command on a worker thread.
            var answer = await Task.Run(() => promotions.Duplicate.InvokeAsync(who, sourceUid, cancellationToken),
                cancellationToken).ConfigureAwait(true);
            if (disposed) return;
            // A refusal warns and leaves the page as it was.
            if (answer.Verdict != GuardVerdict.Executed)
            {
                notifier.Warning(RefusedText(answer.Verdict, PromotionsStringKeys.Failed));
                return;
            }
            // An executed answer with no seed means the source campaign is gone.
            if (answer.Result is not { } seed)
            {
                notifier.Warning(localiser.Text(PromotionsStringKeys.DetailGone));
                return;
            }

            // The seed starts a new campaign (editing is null), so saving creates a campaign
            // rather than changing the source.
            BeginFlow(editing: null, seed);
            // The seed's products are held, then described under the new window that starts today.
            await LoadHeldAsync(seed.ProductUids, cancellationToken).ConfigureAwait(true);
        }
        finally { SetBusy(false); }
    }

    // ---------- leaving -----------------------------------------------------------

    /// <summary>
    /// Asks before the flow is left; true when it was left at once. A flow begun from an
    /// open campaign's page returns to that page rather than to the list.
    /// </summary>
    public bool RequestLeaveFlow()
    {
        // Outside a flow there is nothing to leave.
        if (!IsFlow) return false;
        // A clean flow leaves at once through GoBackFromFlow and reports true.
        if (!IsDirty) { GoBackFromFlow(); return true; }
        // The edited uid is captured now, before leaving clears it; the callback passed to Ask
        // reopens that campaign when there is one.
        var back = editingUid;
        leaveQuestion.Ask(() => { if (back is { } uid) Observe(OpenAsync(uid)); });
        return false;
    }

    /// <summary>Lets the flow go immediately and returns to the list.</summary>
    public void EndFlow()
    {
        // The dirty mark is cleared together with the draft, so the leave guard sees a clean page
        // once the list shows.
        flowDirty = false;
        ClearFlow();
        mode = PromotionsMode.List;
        NotifyAll();
        // The list is reloaded under its own filter, search and page.
        Observe(LoadAsync());
    }

    /// <summary>
    /// The flow's own Back: to the campaign's page when it began there, since abandoning
    /// an edit should put the operator back where the edit began, and to the list
    /// otherwise.
    /// </summary>
    private void GoBackFromFlow()
    {
        // Captured before ClearFlow resets editingUid.
        var back = editingUid;
        flowDirty = false;
        ClearFlow();
        if (back is { } uid) Observe(OpenAsync(uid));
        else { mode = PromotionsMode.List; NotifyAll(); Observe(LoadAsync()); }
    }

    /// <summary>
    /// Opens a flow: a draft started fresh, an existing campaign being edited (its value
    /// locked when it is activated and has sold), or a <b>duplicate</b> seeded from a past
    /// campaign (<paramref name="seed"/>).
    /// </summary>
    private void BeginFlow(PromotionDetail? editing, PromotionSeed? seed)
    {
        // Starts from a cleared draft, so no product, filter or pick of a previous flow carries
        // over.
        ClearFlow();

        if (editing is { } campaign)
        {
            var promotion = campaign.Promotion;
            editingUid = promotion.Uid;
            editingState = promotion.State;
            // The value locks only for an active campaign with sales; a draft or an active
            // campaign with no sales stays fully editable.
            valueLocked = campaign.Sales.HasSales && promotion.State == PromotionState.Active;
            nameText = promotion.Name;
            descriptionText = promotion.Description;
            flowKind = promotion.Kind;
            // A percentage is shown as a typed number, for example a scaled 255000 becomes 25.5;
            // an amount goes through the formatter's editable form, with zero when none is stored.
            valueText = promotion.Kind == PromotionKind.Percentage
                ? EditablePercent(promotion.ScaledPercentage)
                : formatter.Editable(promotion.AmountPerUnit ?? Money.Zero(formatter.Profile.Currency));
            startsOn = promotion.StartsOn;
            endsOn = promotion.EndsOn;
            // Sets the condition mask and its picks directly, without rerunning the finder.
            SetConditions(promotion.DeviceConditions);
        }
        else if (seed is { } copied)
        {
            // The copy's name is built by the DuplicateName text around the source name, and its
            // dates are not copied: it starts today and ends as the code below decides.
            nameText = localiser.Text(PromotionsStringKeys.DuplicateName, Args(("name", copied.Name)));
            descriptionText = copied.Description;
            flowKind = copied.Kind;
            valueText = copied.Kind == PromotionKind.Percentage
                ? EditablePercent(copied.ScaledPercentage)
                : formatter.Editable(copied.AmountPerUnit ?? Money.Zero(formatter.Profile.Currency));
            startsOn = today;
            SetConditions(copied.DeviceConditions);
            // Marked dirty at once, so leaving a fresh duplicate asks first; a new or edit flow
            // only becomes dirty on a change.
            flowDirty = true;
        }
        else
            startsOn = today;

        // The campaign's saved days, else today alone; the picker opens on them.
        var start = startsOn ?? today;
        // The end is kept only when it is on or after the start, otherwise the window is one day;
        // a duplicate, which has no end, starts and ends today.
        var end = endsOn is { } existing && existing >= start ? existing : start;
        startsOn = start;
        endsOn = end;
        // A fresh picker for each flow, offering this week and this month, with weeks starting on
        // Monday, opened on the window just set.
        duration = new DurationPickerViewModel(localiser, formatter, () => today,
            () => DayOfWeek.Monday, null,
            [
                ReportPreset.ThisWeek,
                ReportPreset.ThisMonth
            ], ReportPreset.ThisWeek, new ReportRange(start, end), null, null, 2, false, true);
        // A range applied in the picker goes through SetDays, which applies the lock and the
        // one-day floor.
        duration.Applied += (_, picked) => SetDays(picked.Range.From, picked.Range.To);
        // selectedKind is set on the field under reconciling, so a binding's echo of the new pick
        // cannot run the setter, which would clear the seeded value.
        reconciling = true;
        selectedKind = KindChoices.FirstOrDefault(choice => choice.Kind == flowKind) ?? KindChoices[0];
        reconciling = false;
        // New and duplicate flows share the new title; only an edit shows the campaign's name.
        FlowTitle = editing is null
            ? localiser.Text(PromotionsStringKeys.FlowTitleNew)
            : localiser.Text(PromotionsStringKeys.FlowTitleEdit, Args(("name", editing.Promotion.Name)));
        mode = PromotionsMode.Flow;
        // Restarting the wizard begins again at the details step; NotifyAll then refreshes every
        // binding for the new mode.
        Wizard.Restart();
        NotifyAll();
    }

    /// <summary>Back to a campaign's editable default.</summary>
    private void ClearFlow()
    {
        // Resets the draft fields and the products step; mode and flowDirty are left for the
        // caller to set.
        editingUid = null;
        editingState = null;
        valueLocked = false;
        nameText = descriptionText = valueText = string.Empty;
        flowKind = PromotionKind.Percentage;
        startsOn = endsOn = null;
        clashLines = [];
        ClearProducts();
    }

    /// <summary>A scaled percentage as the operator types one — <c>25.5</c>, with no sign and no scale exposed.</summary>
    private string EditablePercent(long scaledPercentage) => formatter.Number(scaledPercentage / 10_000m, 4);

    /// <summary>
    /// Reads the typed value as the flow's kind of discount: a percentage, scaled so that 1% is
    /// 10,000, within the rules' range; or a positive amount per unit no larger than the rules
    /// allow. False, with zero and no amount, while the text is neither.
    /// </summary>
    private bool TryDiscount(out long percentage, out Money? amount)
    {
        // Both outputs are reset first, so a false answer always leaves a percentage of 0 and no
        // amount.
        percentage = 0;
        amount = null;
        var text = valueText.Trim();
        // Empty text is not a discount, and DetailsReason reports it as a value problem.
        if (text.Length == 0) return false;
        if (flowKind == PromotionKind.Percentage)
        {
            // The number is parsed under the formatter's profile, then scaled by 10,000, so 25.5
            // becomes 255000.
            if (!NumericInput.TryParse(text, formatter.Profile, out var typed)) return false;
            var scaled = typed * 10_000m;
            // A figure finer than the scale can hold is refused rather than rounded.
            if (decimal.Round(scaled) != scaled
                || scaled < PromotionRules.MinScaledPercentage || scaled > PromotionRules.MaxScaledPercentage) return false;
            // The cast loses nothing, since only whole scaled values passed the check above.
            percentage = (long)scaled;
            return true;
        }
        // An amount must be above zero and no larger than PromotionRules.MaxScaledAmount, compared
        // in scaled units.
        if (!formatter.TryParseAmount(text, out var money)
            || money.ScaledUnits <= 0 || money.ScaledUnits > PromotionRules.MaxScaledAmount) return false;
        amount = money;
        return true;
    }

    /// <summary>Why the discount step cannot be left, or empty when it can.</summary>
    private string DetailsReason()
    {
        // Checked in the order name, discount, dates, so only the first problem is reported; the
        // 80-character limit matches NameMessage.
        var name = nameText.Trim();
        if (name.Length == 0 || name.Length > 80)
            return localiser.Text(PromotionsStringKeys.ReasonName);
        if (!TryDiscount(out _, out _))
            return localiser.Text(PromotionsStringKeys.ReasonValue);
        // Both dates must be set and the end must not be before the start.
        if (startsOn is { } from && endsOn is { } to && to >= from)
            return string.Empty;
        return localiser.Text(PromotionsStringKeys.ReasonDates);
    }

    /// <summary>
    /// Every step change re-announces which panel shows and whether Next can be pressed.
    /// </summary>
    private void OnStepChanged(object? sender, EventArgs e)
    {
        Notify(nameof(ShowDetails));
        Notify(nameof(ShowProducts));
        Notify(nameof(ShowReview));
        Notify(nameof(ShowWizardBar));
        Notify(nameof(NextDisabledReason));

        // The products step reads its page; the review recounts what is held under the
        // current window, so both wait for the held products to be read again.
        if (ShowProducts || ShowReview) Observe(EnterStepAsync(ShowProducts));
    }

    /// <summary>
    /// The held rows are described again first, skipped when the window has not changed. The
    /// products step then reads the finder page it was on, while the review is built from the
    /// refreshed held rows.
    /// </summary>
    private async Task EnterStepAsync(bool products)
    {
        await RefreshHeldAsync().ConfigureAwait(true);
        if (products) await FindAsync(foundPageIndex).ConfigureAwait(true);
        else BuildReview();
    }

    /// <summary>
    /// Every field edit passes through here: it marks the flow dirty and re-checks the details
    /// step, so Next's enabled state and reason follow the typing.
    /// </summary>
    private void Changed(params string[] names)
    {
        flowDirty = true;
        foreach (var name in names) Notify(name);
        Notify(nameof(DetailsReady));
        Notify(nameof(NextDisabledReason));
        // Asks the wizard to re-read the step's ready check.
        Wizard.Invalidate();
    }

    private void ResolveFlow()
    {
        // The amount choice names the currency taken from the formatter.
        KindChoices =
        [
            new PromotionKindChoice(PromotionKind.Percentage,
                localiser.Text(PromotionsStringKeys.KindPercent)),
            new PromotionKindChoice(PromotionKind.Amount,
                localiser.Text(PromotionsStringKeys.KindAmount,
                    Args(("currency", MoneyAffix.From(formatter).Text))))
        ];
        // The current kind is picked again from the rebuilt list, falling back to the first choice
        // (percentage).
        selectedKind = KindChoices.FirstOrDefault(choice => choice.Kind == flowKind) ?? KindChoices[0];
    }

    private void SetBusy(bool value)
    {
        // Only the read flag; IsBusy also counts isSaving.
        isBusy = value;
        Notify(nameof(IsBusy));
    }

    /// <summary>
    /// Every notification at once — the page's whole contract changed rather than any one
    /// part of it. An empty name tells every binding that everything changed.
    /// </summary>
    private void NotifyAll() => Notify(string.Empty);
}

public sealed partial class PromotionsPageViewModel
{
    // ---------- review and saving -------------------------------------------------

    private List<PromotionClashLine> clashLines = [];

    /// <summary>
    /// The review texts are set by BuildReview and are empty before the review step first builds.
    /// </summary>
    public string ReviewSummary { get; private set; } = string.Empty;
    public string ReviewConditions { get; private set; } = string.Empty;
    public string ReviewHeld { get; private set; } = string.Empty;
    public string ReviewNoProducts { get; private set; } = string.Empty;

    public bool HasReviewConditions => ReviewConditions.Length > 0;
    public bool HasReviewHeld => ReviewHeld.Length > 0;
    public bool HasReviewNoProducts => ReviewNoProducts.Length > 0;

    /// <summary>The products that clash with another campaign over the same days.</summary>
    public IReadOnlyList<PromotionClashLine> ClashLines => clashLines;

    /// <summary>
    /// True while there are clash lines, from the review or from a save refused for conflicts.
    /// </summary>
    public bool HasClashes => clashLines.Count > 0;

    /// <summary>True for a new campaign or a draft; an activated one is only saved as it stands.</summary>
    public bool CanSaveDraft => editingState is null or PromotionState.Draft;

    /// <summary>
    /// An active campaign is saved as changes; anything else is activated.
    /// </summary>
    public string ActivateLabel => localiser.Text(editingState == PromotionState.Active
        ? PromotionsStringKeys.SaveChanges : PromotionsStringKeys.Activate);

    /// <summary>
    /// Needs at least one held product and no clash lines; the clash lines come from BuildReview or
    /// from a save refused with conflicts.
    /// </summary>
    public bool CanActivate => !IsBusy && held.Count > 0 && clashLines.Count == 0;

    /// <summary>
    /// The missing products are reported before the clashes, so only the first reason shows.
    /// </summary>
    public string ActivateReason => held.Count == 0
        ? localiser.Text(PromotionsStringKeys.ReasonNoProducts)
        : clashLines.Count > 0 ? localiser.Text(PromotionsStringKeys.ReasonConflicts) : string.Empty;

    /// <summary>
    /// Builds the review from the draft as it stands, with the dates falling back to today and the
    /// end to the start.
    /// </summary>
    private void BuildReview()
    {
        TryDiscount(out var percentage, out var amount);
        var from = startsOn ?? today;
        var to = endsOn ?? from;
        // The plural form is chosen by the held count.
        ReviewSummary = localiser.Plural(PromotionsStringKeys.ReviewSummary, held.Count,
            Args(("discount", DiscountText(flowKind, percentage, amount)),
                 ("count", formatter.Count(held.Count)),
                 ("dates", DatesText(from, to))));

        // Counts the held products whose minimum price stops the full discount, priced under the
        // current draft.
        var atMinimum = heldData.Values.Count(IsHeldAtMinimum);
        ReviewHeld = atMinimum > 0
            ? localiser.Plural(PromotionsStringKeys.ReviewHeld, atMinimum, CountArg(atMinimum))
            : string.Empty;
        // A zero mask means no condition limit, so no line.
        ReviewConditions = deviceConditions == 0
            ? string.Empty
            : localiser.Text(PromotionsStringKeys.ReviewConditions,
                Args(("conditions", ConditionNames(deviceConditions))));
        // The no-products sentence shows only while nothing is held.
        ReviewNoProducts = held.Count == 0 ? localiser.Text(PromotionsStringKeys.ReviewNoProducts) : string.Empty;

        // Clashes are read from the held rows as last described under the current window, sorted
        // by product name.
        var clashing = heldData.Values.Where(row => row.Conflict is not null)
            .OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        // At most ten lines are shown and one more counts the rest; for example, 13 clashes give
        // 10 lines and a line saying 3 more.
        var lines = clashing.Take(10).Select(row => new PromotionClashLine(localiser.Text(PromotionsStringKeys.ConflictLine,
            Args(("product", row.Name),
                 ("promotion", row.Conflict!.PromotionName),
                 ("from", formatter.BusinessDate(row.Conflict.StartsOn)),
                 ("to", formatter.BusinessDate(row.Conflict.EndsOn)))))).ToList();
        if (clashing.Length > 10)
        {
            var more = clashing.Length - 10;
            lines.Add(new PromotionClashLine(localiser.Plural(PromotionsStringKeys.ConflictMore, more, CountArg(more))));
        }
        // Replaces whatever clash lines an earlier save had reported.
        clashLines = lines;

        // Every review text and the activate state are announced, since the draft may have changed
        // since the last visit.
        Notify(nameof(ReviewSummary));
        Notify(nameof(ReviewHeld));
        Notify(nameof(HasReviewHeld));
        Notify(nameof(ReviewConditions));
        Notify(nameof(HasReviewConditions));
        Notify(nameof(ReviewNoProducts));
        Notify(nameof(HasReviewNoProducts));
        Notify(nameof(ClashLines));
        Notify(nameof(HasClashes));
        Notify(nameof(CanSaveDraft));
        Notify(nameof(ActivateLabel));
        Notify(nameof(CanActivate));
        Notify(nameof(ActivateReason));
    }

    /// <summary>
    /// Both entry points share SaveAsync and differ only in the intent sent.
    /// </summary>
    public Task SaveDraftAsync(CancellationToken cancellationToken = default) =>
        SaveAsync(PromotionSaveIntent.SaveDraft, cancellationToken);

    public Task ActivateAsync(CancellationToken cancellationToken = default) =>
        SaveAsync(PromotionSaveIntent.Activate, cancellationToken);

    private async Task SaveAsync(PromotionSaveIntent intent, CancellationToken cancellationToken)
    {
        // Ignored while a save runs, outside a flow, or while the details step is not ready.
        if (isSaving || !IsFlow || !DetailsReady) return;
        // Activation also needs CanActivate: something held, no clash lines, nothing busy.
        if (intent == PromotionSaveIntent.Activate && !CanActivate) return;
        // A save with nobody signed in warns, unlike the silent early returns above.
        if (actor() is not { } who)
        {
            notifier.Warning(localiser.Text(PromotionsStringKeys.Refused));
            return;
        }

        // Read again so the request carries the values that DetailsReady accepted.
        TryDiscount(out var percentage, out var amount);
        // Name and description are trimmed; a missing end falls back to the start and then to
        // today, and the held set is copied into the request.
        var request = new SavePromotionRequest(editingUid, intent, nameText.Trim(), descriptionText.Trim(),
            flowKind, percentage, amount, startsOn ?? today, endsOn ?? startsOn ?? today,
            [.. held], deviceConditions);

        // Raised before the send, so CanActivate turns false and a second press is ignored.
        isSaving = true;
        Notify(nameof(IsBusy));
        Notify(nameof(CanActivate));
        try
        {
            // Sent on a worker thread and resumed on the captured context, where the answer is
            // painted.
            var answer = await Task.Run(() => promotions.Save.InvokeAsync(who, request, cancellationToken),
                cancellationToken).ConfigureAwait(true);
            // A page disposed during the save takes no answer.
            if (disposed) return;
            // A refused command warns with the refusal sentence and keeps the flow open as it is.
            if (answer.Verdict != GuardVerdict.Executed || answer.Result is not { } outcome)
            {
                notifier.Warning(RefusedText(answer.Verdict, PromotionsStringKeys.Failed));
                return;
            }
            // The outcome decides between leaving the flow, showing clashes or warning.
            await AnswerAsync(outcome, intent, request.Name, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any failure other than running out of memory warns with the failed sentence and
            // keeps the draft.
            if (!disposed) notifier.Warning(localiser.Text(PromotionsStringKeys.Failed));
        }
        finally
        {
            // Released on every exit, including after AnswerAsync has opened the saved campaign's
            // page.
            isSaving = false;
            if (!disposed)
            {
                Notify(nameof(IsBusy));
                Notify(nameof(CanActivate));
                // The saved campaign's page opens while the save runs, so Edit and Stop are announced as it ends.
                Notify(nameof(CanEdit));
                Notify(nameof(CanStop));
            }
        }
    }

    private async Task AnswerAsync(SavePromotionOutcome result, PromotionSaveIntent intent, string name,
        CancellationToken cancellationToken)
    {
        switch (result.Verdict)
        {
            // Applied names the outcome, then leaves the flow for the saved campaign.
            case SavePromotionVerdict.Applied:
                notifier.Info(AppliedText(intent, name));
                await AfterSavedAsync(result.PromotionUid, cancellationToken).ConfigureAwait(true);
                break;
            case SavePromotionVerdict.NoChange:
                notifier.Info(localiser.Text(PromotionsStringKeys.ToastNoChange));
                // NoChange may come back without a uid; the edited campaign's uid is used then,
                // and with neither the list is shown.
                await AfterSavedAsync(result.PromotionUid ?? editingUid, cancellationToken).ConfigureAwait(true);
                break;
            case SavePromotionVerdict.Conflicts:
                // Conflicts keep the flow open on the review with the clash lines from the answer.
                ShowConflicts(result);
                break;
            // Any other verdict warns and keeps the draft open for correction.
            default:
                notifier.Warning(VerdictText(result.Verdict));
                break;
        }
    }

    private string AppliedText(PromotionSaveIntent intent, string name)
    {
        // A draft save says it was saved as a draft; activating a campaign that was not active
        // names its window; an already active campaign just says it changed.
        if (intent == PromotionSaveIntent.SaveDraft)
            return localiser.Text(PromotionsStringKeys.ToastDraft, Args(("name", name)));
        if (editingState != PromotionState.Active)
            return localiser.Text(PromotionsStringKeys.ToastActivated,
                Args(("name", name),
                     ("from", formatter.BusinessDate(startsOn ?? today)),
                     ("to", formatter.BusinessDate(endsOn ?? startsOn ?? today))));
        return localiser.Text(PromotionsStringKeys.ToastChanged, Args(("name", name)));
    }

    /// <summary>
    /// Replaces the clash lines with those the save returned. When fewer are listed than the total,
    /// one extra line counts the rest; a total of 25 with 10 listed adds a line for 15.
    /// </summary>
    private void ShowConflicts(SavePromotionOutcome result)
    {
        var lines = result.Conflicts.Select(conflict => new PromotionClashLine(localiser.Text(PromotionsStringKeys.ConflictLine,
            Args(("product", conflict.ProductName),
                 ("promotion", conflict.Other.PromotionName),
                 ("from", formatter.BusinessDate(conflict.Other.StartsOn)),
                 ("to", formatter.BusinessDate(conflict.Other.EndsOn)))))).ToList();
        if (result.ConflictTotal > result.Conflicts.Count)
        {
            var more = result.ConflictTotal - result.Conflicts.Count;
            lines.Add(new PromotionClashLine(localiser.Plural(PromotionsStringKeys.ConflictMore, more, CountArg(more))));
        }
        clashLines = lines;
        // The warning counts every conflict, listed or not.
        notifier.Warning(localiser.Plural(PromotionsStringKeys.ToastConflicts, result.ConflictTotal,
            CountArg(result.ConflictTotal)));
        Notify(nameof(ClashLines));
        Notify(nameof(HasClashes));
        // CanActivate and its reason follow the new clash lines, so Activate stays off until the
        // review is built again.
        Notify(nameof(CanActivate));
        Notify(nameof(ActivateReason));
    }

    /// <summary>
    /// The 80 and 5000 here are the same limits that the name checks and AddRows use.
    /// </summary>
    private string VerdictText(SavePromotionVerdict verdict) => verdict switch
    {
        SavePromotionVerdict.NameRequired or SavePromotionVerdict.NameTooLong =>
            localiser.Text(PromotionsStringKeys.VerdictName, Args(("max", formatter.Count(80)))),
        SavePromotionVerdict.DiscountInvalid => localiser.Text(PromotionsStringKeys.VerdictDiscount),
        SavePromotionVerdict.DatesInvalid => localiser.Text(PromotionsStringKeys.VerdictDates),
        SavePromotionVerdict.NoProducts => localiser.Text(PromotionsStringKeys.VerdictNoProducts),
        SavePromotionVerdict.TooManyProducts =>
            localiser.Text(PromotionsStringKeys.TooManyToast, Args(("max", formatter.Count(5000)))),
        SavePromotionVerdict.NotFound => localiser.Text(PromotionsStringKeys.VerdictNotFound),
        SavePromotionVerdict.PromotionStopped => localiser.Text(PromotionsStringKeys.VerdictStopped),
        SavePromotionVerdict.NotADraft => localiser.Text(PromotionsStringKeys.VerdictNotDraft),
        SavePromotionVerdict.EndedAlready => localiser.Text(PromotionsStringKeys.VerdictEnded),
        SavePromotionVerdict.ValueLocked => localiser.Text(PromotionsStringKeys.VerdictLocked),
        SavePromotionVerdict.CannotStop => localiser.Text(PromotionsStringKeys.VerdictCannotStop),
        _ => localiser.Text(PromotionsStringKeys.Failed)
    };

    /// <summary>After a save: to the saved campaign's page, or to the list when none came back.</summary>
    private async Task AfterSavedAsync(Guid? uid, CancellationToken cancellationToken)
    {
        // The dirty mark and the draft are cleared before navigating, so the leave guard sees a
        // clean page.
        flowDirty = false;
        ClearFlow();
        // A saved uid opens its page; without one, the list is shown and reloaded.
        if (uid is { } saved)
            await OpenAsync(saved, cancellationToken).ConfigureAwait(true);
        else
        {
            mode = PromotionsMode.List;
            NotifyAll();
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
    }

    // ---------- the list ----------------------------------------------------------

    private readonly BatchCollection<PromotionListItem> listRows = new();
    /// <summary>
    /// The last page that landed; null while refused or failed, which also blanks the rows, footer
    /// and empty text.
    /// </summary>
    private PromotionListPage? listPage;
    /// <summary>
    /// Raised by each LoadAsync and by Dispose; only the read holding the latest value lands.
    /// </summary>
    private int listGeneration;
    /// <summary>
    /// Zero-based index of the shown page; reset to 0 by a new status or search.
    /// </summary>
    private int listPageIndex;
    private PromotionListFilter statusFilter;
    private PickerOption? selectedStatus;
    /// <summary>
    /// Holds what is typed; the list reads searched, which SearchAsync copies from here, so typing
    /// alone does not reload.
    /// </summary>
    private string searchText = string.Empty;
    private string searched = string.Empty;
    /// <summary>
    /// Empty while the list can be read; otherwise the sentence that explains why it cannot.
    /// </summary>
    private string refusal = string.Empty;
    /// <summary>
    /// True until the first names read lands, and again after each later showing; LoadAsync fetches
    /// names only while it is set.
    /// </summary>
    private bool namesStale = true;

    public BatchCollection<PromotionListItem> Rows => listRows;

    public ObservableCollection<PickerOption> StatusOptions { get; } = new();

    public string Footer { get; private set; } = string.Empty;
    public string EmptyText { get; private set; } = string.Empty;

    public PickerOption? SelectedStatus
    {
        get => selectedStatus;
        set
        {
            // An echo or the same pick is ignored. A null pick falls back to all campaigns, and a
            // change returns to the first page and reloads.
            if (reconciling || Equals(value, selectedStatus)) return;
            selectedStatus = value;
            statusFilter = value?.Key is PromotionListFilter filter ? filter : PromotionListFilter.All;
            Notify(nameof(SelectedStatus));
            listPageIndex = 0;
            Notify(nameof(ListPageIndex));
            Observe(LoadAsync());
        }
    }

    public string SearchText
    {
        get => searchText;
        // No notification and no reload here; SearchAsync applies the text.
        set => searchText = value ?? string.Empty;
    }

    public int ListPageIndex
    {
        get => listPageIndex;
        set
        {
            // Clamped into the known pages: asking for page 7 of 4 lands on index 3, and with no
            // page count the only index is 0.
            var clamped = Math.Clamp(value, 0, Math.Max(0, ListPageCount - 1));
            if (clamped == listPageIndex || reconciling) return;
            listPageIndex = clamped;
            Notify(nameof(ListPageIndex));
            Observe(LoadAsync());
        }
    }

    /// <summary>The pages of the list, or zero while everything fits on one.</summary>
    public int ListPageCount => listPage is { } page && page.Total > PageSize
        ? (page.Total + PageSize - 1) / PageSize
        : 0;

    /// <summary>
    /// Zero while no page has landed.
    /// </summary>
    public int ListTotal => listPage?.Total ?? 0;

    /// <summary>Why the list cannot be read right now, or empty while it can.</summary>
    public string Refusal => refusal;

    /// <summary>
    /// IsRefused and IsReadable are opposite sides of the same refusal text.
    /// </summary>
    public bool IsRefused => refusal.Length > 0;
    public bool IsReadable => !IsRefused;

    /// <summary>True while this terminal is the one that may write campaigns.</summary>
    public bool CanWrite => standing.ThisTerminalOriginates;

    /// <summary>
    /// New campaigns need a readable list and a terminal that may write.
    /// </summary>
    public bool CanStartNew => IsReadable && CanWrite;

    /// <summary>Reads the list under its filter, search and page; only the latest read lands.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // A disposed page starts no read.
        if (disposed) return;
        int mine = ++listGeneration;
        // Whether names are due is decided before the read, so the names fetched here are the ones
        // applied.
        var needNames = namesStale;
        try
        {
            // With nobody signed in the list is refused in place of a read.
            if (actor() is not { } who) { RefuseNobody(); return; }
            // The filter, search and page are captured before the worker runs, so later edits do
            // not mix into this read.
            var filter = statusFilter;
            var search = searched;
            var pageIndex = listPageIndex;
            var (owning, now, names, answer) = await Task.Run(async () =>
            {
                // The standing, the day, the names when due and the page are read together on a
                // worker thread.
                var standingRead = writeOwnership?.Read() ?? CoordinatorStanding.Solo;
                var day = promotions.Today();
                var fetched = needNames ? FetchNames() : NamesRead.None;
                var read = await promotions.List.InvokeAsync(who,
                    new PromotionListQuery(filter, search, day, pageIndex, PageSize), cancellationToken).ConfigureAwait(false);
                return (standingRead, day, fetched, read);
            }, cancellationToken).ConfigureAwait(true);
            // A newer load or a dispose since the start drops this answer entirely, standing and
            // names included.
            if (disposed || mine != listGeneration) return;

            // The standing decides CanWrite and CanStartNew, which RebuildListRows announces.
            standing = owning;
            today = now;
            if (needNames)
            {
                // Names are applied even when the list itself is then refused.
                ApplyNames(names);
                namesStale = false;
            }
            // A refusal, or an executed read with no page, clears the list and shows why.
            if (answer.Verdict != GuardVerdict.Executed || answer.Result is not { } page)
            {
                Refuse(answer.Verdict);
                return;
            }
            refusal = string.Empty;
            listPage = page;
            // An empty page past the end, while campaigns exist, moves to the last page and reads
            // again; for example, 30 campaigns while on index 2 give a page count of 2, so index 1
            // is read.
            if (page.Rows.Count == 0 && listPageIndex > 0 && page.Total > 0)
            {
                listPageIndex = Math.Max(0, ListPageCount - 1);
                // The repeated load takes a new generation; the names are already applied, so it
                // does not fetch them again.
                await LoadAsync(cancellationToken).ConfigureAwait(true);
                return;
            }
            RebuildListRows();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A failure clears the list only if this was still the latest load.
            if (!disposed && mine == listGeneration)
            {
                listPage = null;
                refusal = localiser.Text(PromotionsStringKeys.Failed);
                RebuildListRows();
            }
        }
    }

    /// <summary>
    /// Reads only the names, for a shown detail or flow; only the disposed check guards it, not a
    /// generation.
    /// </summary>
    private async Task RefreshNamesAsync(CancellationToken cancellationToken)
    {
        if (disposed) return;
        // The six sources are read on a worker thread.
        var names = await Task.Run(FetchNames, cancellationToken).ConfigureAwait(true);
        if (disposed) return;
        ApplyNames(names);
        namesStale = false;
    }

    /// <summary>
    /// Six synchronous reads from the sources, each caller runs it on a worker thread.
    /// </summary>
    private NamesRead FetchNames() => new(sources.Categories(), sources.Brands(), sources.Suppliers(),
        sources.Locations(), sources.VariantValues(), sources.SellsDevices());

    public Task SearchAsync(CancellationToken cancellationToken = default)
    {
        // The typed text is trimmed into the searched term; the list goes back to its first page
        // before reading.
        searched = searchText.Trim();
        listPageIndex = 0;
        Notify(nameof(ListPageIndex));
        return LoadAsync(cancellationToken);
    }

    public Task OpenRowAsync(PromotionListItem row)
    {
        // A null row throws; otherwise the campaign's page opens.
        ArgumentNullException.ThrowIfNull(row);
        return OpenAsync(row.Uid);
    }

    private void ResolveList()
    {
        // Under reconciling, a picker's echo while the options are rebuilt cannot change the
        // filter or start a load.
        reconciling = true;
        try
        {
            StatusOptions.Clear();
            foreach (var (filter, key) in new (PromotionListFilter, ResourceKey)[]
                     {
                         (PromotionListFilter.All, PromotionsStringKeys.StatusAll),
                         (PromotionListFilter.Running, PromotionsStringKeys.StatusRunning),
                         (PromotionListFilter.Scheduled, PromotionsStringKeys.StatusScheduled),
                         (PromotionListFilter.Draft, PromotionsStringKeys.StatusDraft),
                         (PromotionListFilter.Ended, PromotionsStringKeys.StatusEnded),
                         (PromotionListFilter.Stopped, PromotionsStringKeys.StatusStopped)
                     })
                StatusOptions.Add(new PickerOption(filter, localiser.Text(key)));
            // The current filter is picked again in the new words, falling back to the first
            // option (all).
            selectedStatus = StatusOptions.FirstOrDefault(option =>
                option.Key is PromotionListFilter chosen && chosen == statusFilter) ?? StatusOptions[0];
        }
        finally { reconciling = false; }
    }

    private void RebuildListRows()
    {
        if (listPage is { } page)
        {
            // Every row's status is computed against the same day, captured once.
            var day = today;
            KeptPageRefresh.Replace(listRows, [.. page.Rows.Select(row =>
            {
                var status = row.Promotion.StatusOn(day);
                return new PromotionListItem(row.Promotion.Uid, row.Promotion.Name,
                    DiscountText(row.Promotion.Kind, row.Promotion.ScaledPercentage, row.Promotion.AmountPerUnit),
                    DatesText(row.Promotion.StartsOn, row.Promotion.EndsOn),
                    localiser.Plural(PromotionsStringKeys.ProductsCount, row.ProductCount, CountArg(row.ProductCount)),
                    StatusText(status), ToneOf(status));
            })]);
            // The footer counts every campaign matched, not only this page.
            Footer = localiser.Plural(PromotionsStringKeys.Footer, page.Total, CountArg(page.Total));
            // Two empty sentences: one when nothing exists at all, one when a filter or search
            // hides everything.
            EmptyText = page.Rows.Count > 0
                ? string.Empty
                : localiser.Text(statusFilter == PromotionListFilter.All && searched.Length == 0
                    ? PromotionsStringKeys.Empty : PromotionsStringKeys.EmptyFiltered);
        }
        else
        {
            // With no page the rows, footer and empty text are all blanked; the refusal text, if
            // any, takes their place.
            listRows.Clear();
            Footer = string.Empty;
            EmptyText = string.Empty;
        }
        // Announced on every rebuild, since a standing, refusal or total change all arrive through
        // here.
        Notify(nameof(ListPageCount));
        Notify(nameof(ListTotal));
        Notify(nameof(Footer));
        Notify(nameof(EmptyText));
        Notify(nameof(Refusal));
        Notify(nameof(IsRefused));
        Notify(nameof(IsReadable));
        Notify(nameof(CanWrite));
        Notify(nameof(CanStartNew));
    }

    private void Refuse(GuardVerdict verdict)
    {
        listPage = null;
        refusal = RefusedText(verdict, PromotionsStringKeys.Refused);
        RebuildListRows();
    }

    // ---------- the products step -------------------------------------------------

    private const int AddAllAsksAbove = 200;
    /// <summary>
    /// The typing pause before a preview search; each keystroke cancels the previous pause. Add all
    /// asks first above AddAllAsksAbove (200) matches.
    /// </summary>
    private static readonly TimeSpan FinderPause = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Watches the finder text to tell a scanner's burst from typing; CommitFinderAsync asks it
    /// whether the last entry was a scan.
    /// </summary>
    private readonly ScanEntryFilter scanFilter;
    private PickerOption? selectedLocation;
    private PickerOption? selectedStock;
    private bool hideCovered;
    /// <summary>
    /// Set from the names read; it shows or hides the condition filter.
    /// </summary>
    private bool sellsDevices;
    /// <summary>
    /// The mask of picked device conditions, 0 for no limit; it goes into the finder query, the
    /// held window and the saved campaign.
    /// </summary>
    private int deviceConditions;
    /// <summary>
    /// The finder page that last landed; null before any search, after a refusal or failure, and
    /// after ClearProducts.
    /// </summary>
    private PromotionFinderPage? foundPage;
    private int foundPageIndex;
    /// <summary>
    /// Raised by each FindAsync, ClearProducts and Dispose; only the read holding the latest value
    /// lands.
    /// </summary>
    private int finderVersion;
    /// <summary>
    /// The pending pause's source; cancelled by the next keystroke, by Enter and by ClearProducts.
    /// </summary>
    private CancellationTokenSource? finderPause;
    /// <summary>
    /// The window the held rows were last described under; a stale-only refresh is skipped while it
    /// equals the current window.
    /// </summary>
    private PromotionWindow? describedWindow;
    private ConsequenceDialogViewModel? addAllDialog;
    /// <summary>
    /// True while a finder read runs; CanAddAll, AddFoundPage and the selection bar are off
    /// meanwhile.
    /// </summary>
    private bool isFinding;
    /// <summary>
    /// Built on first use by RowSelection and told of each change afterwards.
    /// </summary>
    private TableSelection? rowSelection;
    /// <summary>
    /// The uids chosen for the campaign, capped at 5000 by AddRows. Their rows in heldData can lag,
    /// since uids held by LoadHeldAsync have none until the describe lands.
    /// </summary>
    private readonly HashSet<Guid> held = new();
    private readonly Dictionary<Guid, PromotionProductRow> heldData = new();
    /// <summary>
    /// The rows of the current finder page by uid, so ticking a row can add its full data.
    /// </summary>
    private readonly Dictionary<Guid, PromotionProductRow> foundData = new();
    private readonly BatchCollection<PromotionProductRowModel> foundRows = new();
    private readonly PagedRows<PromotionProductRowModel> heldRows = new();
    private IReadOnlyList<PickerOption> categoryOptions = [];
    private IReadOnlyList<PickerOption> brandOptions = [];
    private IReadOnlyList<PickerOption> supplierOptions = [];
    private IReadOnlyList<PickerOption> filterCategories = [];
    private IReadOnlyList<PickerOption> filterBrands = [];
    private IReadOnlyList<PickerOption> filterSuppliers = [];
    private IReadOnlyList<PickerOption> filterConditions = [];
    private IReadOnlyList<PickerOption> variantOptions = [];
    private IReadOnlyList<PickerOption> filterVariants = [];
    /// <summary>
    /// Maps each variant value uid to its attribute uid, so VariantGroups can group the picks by
    /// attribute.
    /// </summary>
    private Dictionary<Guid, Guid> attributeOfValue = new();
    private string finderText = string.Empty;
    private string heldSearch = string.Empty;

    /// <summary>
    /// Built by ResolveProducts from every device condition, in the current words.
    /// </summary>
    public IReadOnlyList<PickerOption> ConditionOptions { get; private set; } = [];
    public ObservableCollection<PickerOption> LocationOptions { get; } = new();
    public ObservableCollection<PickerOption> StockOptions { get; } = new();
    public string FoundCaption { get; private set; } = string.Empty;
    public string FoundEmpty { get; private set; } = string.Empty;
    public string HeldEmpty { get; private set; } = string.Empty;

    public IReadOnlyList<PickerOption> CategoryOptions => categoryOptions;
    public IReadOnlyList<PickerOption> BrandOptions => brandOptions;
    public IReadOnlyList<PickerOption> SupplierOptions => supplierOptions;

    public IReadOnlyList<PickerOption> FilterCategories
    {
        get => filterCategories;
        // Narrow ignores a set with the same keys in the same order; any other set reruns the
        // finder from the first page.
        set => Narrow(ref filterCategories, value, nameof(FilterCategories));
    }

    public IReadOnlyList<PickerOption> FilterBrands
    {
        get => filterBrands;
        set => Narrow(ref filterBrands, value, nameof(FilterBrands));
    }

    public IReadOnlyList<PickerOption> FilterSuppliers
    {
        get => filterSuppliers;
        set => Narrow(ref filterSuppliers, value, nameof(FilterSuppliers));
    }

    /// <summary>True when the shop sells devices, whose condition a campaign may be limited to.</summary>
    public bool ShowsConditionFilter => sellsDevices;

    /// <summary>The device conditions picked; they limit both the finder and the campaign.</summary>
    public IReadOnlyList<PickerOption> FilterConditions
    {
        get => filterConditions;
        set
        {
            // Unlike the other filters, this one also sets the campaign's condition mask, so it
            // marks the flow dirty and announces the note, IsDirty and CanActivate.
            var picked = value ?? Array.Empty<PickerOption>();
            if (filterConditions.Select(option => option.Key).SequenceEqual(picked.Select(option => option.Key))) return;
            filterConditions = picked;
            // Every pick's key is cast back to a device condition and folded into the mask.
            deviceConditions = PromotionConditions.Of(picked.Select(option => (DeviceCondition)option.Key));
            flowDirty = true;
            Notify(nameof(FilterConditions));
            Notify(nameof(ConditionsNote));
            Notify(nameof(HasConditionsNote));
            Notify(nameof(IsDirty));
            Notify(nameof(CanActivate));
            foundPageIndex = 0;
            // The finder reruns from page one under the new conditions.
            Observe(FindAsync(0));
            // The held rows are described again, since the conditions are part of the window.
            Observe(RefreshHeldAsync());
        }
    }

    /// <summary>
    /// The note names the picked conditions and is empty while none is picked.
    /// </summary>
    public string ConditionsNote => deviceConditions != 0
        ? localiser.Text(PromotionsStringKeys.ConditionsNote, Args(("conditions", ConditionNames(deviceConditions))))
        : string.Empty;

    public bool HasConditionsNote => deviceConditions != 0;

    public IReadOnlyList<PickerOption> VariantOptions => variantOptions;

    /// <summary>
    /// Shown only when the shop has variant values to pick from.
    /// </summary>
    public bool ShowsVariantFilter => variantOptions.Count > 0;

    public IReadOnlyList<PickerOption> FilterVariants
    {
        get => filterVariants;
        set => Narrow(ref filterVariants, value, nameof(FilterVariants));
    }

    /// <summary>
    /// Shown only when there is more than one location to choose between.
    /// </summary>
    public bool ShowsLocationFilter => LocationOptions.Count > 1;

    public PickerOption? SelectedLocation
    {
        get => selectedLocation;
        set
        {
            // An echo or the same pick is ignored; a change renames the stock column after the
            // location and reruns the finder from page one.
            if (reconciling || Equals(value, selectedLocation)) return;
            selectedLocation = value;
            Notify(nameof(SelectedLocation));
            Notify(nameof(StockColumnHeading));
            foundPageIndex = 0;
            Observe(FindAsync(0));
        }
    }

    public PickerOption? SelectedStock
    {
        get => selectedStock;
        set
        {
            // An echo or the same pick is ignored; a change reruns the finder from page one.
            if (reconciling || Equals(value, selectedStock)) return;
            selectedStock = value;
            Notify(nameof(SelectedStock));
            foundPageIndex = 0;
            Observe(FindAsync(0));
        }
    }

    /// <summary>Hides the products another campaign already covers over the same days.</summary>
    public bool HideCovered
    {
        get => hideCovered;
        set
        {
            // A change reruns the finder from page one.
            if (hideCovered == value) return;
            hideCovered = value;
            Notify(nameof(HideCovered));
            foundPageIndex = 0;
            Observe(FindAsync(0));
        }
    }

    /// <summary>
    /// With no location the stock column has the plain heading.
    /// </summary>
    public string StockColumnHeading => selectedLocation is not { } location
        ? localiser.Text(PromotionsStringKeys.ColumnStock)
        : localiser.Text(PromotionsStringKeys.ColumnStockAt, Args(("location", location.Title)));

    public BatchCollection<PromotionProductRowModel> FoundRows => foundRows;

    /// <summary>
    /// The finder's text. A short pause after typing runs the search when the term can be
    /// previewed; clearing it shows the first page at once.
    /// </summary>
    public string FinderText
    {
        get => finderText;
        set
        {
            // A null from the view is kept as empty text, and identical text is ignored.
            var normalised = value ?? string.Empty;
            if (string.Equals(finderText, normalised, StringComparison.Ordinal)) return;
            finderText = normalised;
            // Every change goes to the scan filter, which Enter later consults.
            scanFilter.Observe(normalised);
            Notify(nameof(FinderText));
            // Any pending pause is cancelled, so only the last keystroke's search runs.
            CancelPause();
            var term = normalised.Trim();
            // An emptied box searches at once, from the first page.
            if (term.Length == 0)
            {
                foundPageIndex = 0;
                Observe(FindAsync(0));
                return;
            }
            // A term that is not previewable waits for Enter and CommitFinderAsync.
            if (ProductSearchModes.IsPreviewable(term))
            {
                // The new source is stored so that the next keystroke, Enter or ClearProducts can
                // cancel it.
                var pause = new CancellationTokenSource();
                finderPause = pause;
                foundPageIndex = 0;
                Observe(FindAfterPauseAsync(pause.Token));
            }
        }
    }

    public int FoundPageIndex
    {
        get => foundPageIndex;
        set
        {
            // Clamped into the known pages, like ListPageIndex; the page is then read.
            var clamped = Math.Clamp(value, 0, Math.Max(0, FoundPageCount - 1));
            if (clamped == foundPageIndex || reconciling) return;
            foundPageIndex = clamped;
            Notify(nameof(FoundPageIndex));
            Observe(FindAsync(clamped));
        }
    }

    /// <summary>The pages of the finder, or zero while everything fits on one.</summary>
    public int FoundPageCount => foundPage is { } page && page.Total > PageSize
        ? (page.Total + PageSize - 1) / PageSize
        : 0;

    /// <summary>
    /// Zero while no finder page has landed.
    /// </summary>
    public int FoundTotal => foundPage?.Total ?? 0;

    /// <summary>The table's selection bar over the held products.</summary>
    public ITableSelection RowSelection => rowSelection ??= new TableSelection(
        () => held.Count,
        () => !isFinding && !IsAddAllOpen,
        AddFoundPage,
        () => Observe(AddAllAsync()),
        ClearHeld);

    /// <summary>
    /// False while a finder read runs, while nothing is found, or once 5000 products are held.
    /// </summary>
    public bool CanAddAll => !isFinding && FoundTotal > 0 && held.Count < 5000;

    public ConsequenceDialogViewModel? AddAllDialog => addAllDialog;

    public bool IsAddAllOpen => addAllDialog is not null;

    public PagedRows<PromotionProductRowModel> HeldRows => heldRows;

    /// <summary>
    /// Counts the held uids, so it is right even before their rows are described.
    /// </summary>
    public string HeldHeading => localiser.Text(PromotionsStringKeys.HeldHeading, CountArg(held.Count));

    public string HeldSearch
    {
        get => heldSearch;
        set
        {
            // Filters the held table locally, with no read; the table is rebuilt without keeping
            // its current page.
            heldSearch = value ?? string.Empty;
            Notify(nameof(HeldSearch));
            BuildHeldRows(false);
        }
    }

    /// <summary>Reads one page of the finder; only the latest read lands.</summary>
    public async Task FindAsync(int pageIndex)
    {
        // Outside a flow the finder has nothing to fill.
        if (disposed || !IsFlow) return;
        // The version is raised before the user check, so even a call that stops there keeps an
        // older read from landing.
        int mine = ++finderVersion;
        if (actor() is not { } who) return;
        // The query is built from the filters now, before the await.
        var query = QueryFor(pageIndex);
        // isFinding turns CanAddAll and the selection bar off while the read runs.
        isFinding = true;
        Notify(nameof(CanAddAll));
        rowSelection?.Changed();
        try
        {
            // Sent with the default token: finder reads are overtaken through finderVersion rather
            // than cancelled.
            var answer = await Task.Run(() => promotions.Find.InvokeAsync(who, query, default)).ConfigureAwait(true);
            if (disposed || mine != finderVersion) return;
            // A refusal clears the page and its rows and shows the reason where the found list
            // would be.
            if (answer.Verdict != GuardVerdict.Executed || answer.Result is not { } page)
            {
                foundPage = null;
                foundRows.Clear();
                FoundEmpty = RefusedText(answer.Verdict, PromotionsStringKeys.Failed);
                return;
            }
            foundPage = page;
            // The landed page's index is recorded, and foundData is rebuilt for this page only.
            foundPageIndex = pageIndex;
            foundData.Clear();
            foreach (var row in page.Rows) foundData[row.ProductUid] = row;
            BuildFoundRows();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (!disposed && mine == finderVersion)
            {
                foundPage = null;
                foundRows.Clear();
                // A failure shows the failed sentence under the same version check.
                FoundEmpty = localiser.Text(PromotionsStringKeys.Failed);
            }
        }
        finally
        {
            // Only the latest read clears isFinding and announces the found state; an older read
            // leaves both to the newer one.
            if (!disposed && mine == finderVersion)
            {
                isFinding = false;
                NotifyFound();
            }
        }
    }

    /// <summary>
    /// Enter in the finder: a scanned code adds its one product at once; anything else
    /// searches from the first page.
    /// </summary>
    public async Task CommitFinderAsync(CancellationToken cancellationToken = default)
    {
        // Enter cancels any pending pause, so a preview search and this one do not both run.
        CancelPause();
        // Whether the text came from a scan is read before the text is stripped.
        var scanned = scanFilter.IsScanRun;
        // The scan filter strips what the scanner added and the term is trimmed; the box is
        // updated when that changed it.
        var term = scanFilter.Strip(finderText).Trim();
        if (!string.Equals(term, finderText, StringComparison.Ordinal))
        {
            finderText = term;
            Notify(nameof(FinderText));
        }
        // A scanned code is looked up as a code under the current window; exactly one match is
        // added and the box is cleared.
        if (scanned && term.Length > 0 && actor() is { } who)
        {
            var window = CurrentWindow();
            var answer = await Task.Run(() => promotions.ReadProducts.InvokeAsync(who,
                new PromotionFinderAsk(PromotionFinderAskKind.Code, null, window, null, term), cancellationToken),
                cancellationToken).ConfigureAwait(true);
            if (disposed) return;
            if (answer.Verdict == GuardVerdict.Executed && answer.Result is { Count: 1 } rows)
            {
                AddRows(rows);
                finderText = string.Empty;
                Notify(nameof(FinderText));
            }
            else
            {
                // Zero or several matches count as unresolved, and the operator is warned.
                scanFilter.ReportUnresolved(scanned);
                notifier.Warning(localiser.Text(PromotionsStringKeys.ScanNotFound));
            }
            return;
        }
        // Anything else searches from the first page.
        foundPageIndex = 0;
        await FindAsync(0).ConfigureAwait(true);
    }

    /// <summary>Adds every product the finder matches, asking first when they are many.</summary>
    public async Task AddAllAsync()
    {
        // Nothing is added while CanAddAll is false or before any finder page has landed.
        if (!CanAddAll || foundPage is not { } page) return;
        // Above 200 matches the operator is asked first, 200 or fewer are added at once; 250
        // matches open the dialog.
        if (page.Total > AddAllAsksAbove)
        {
            var count = formatter.Count(page.Total);
            // Confirm runs ConfirmAddAllAsync, which closes the dialog and then reads; cancel runs
            // CloseAddAll.
            addAllDialog = new ConsequenceDialogViewModel(localiser, new ConsequenceDialogContent(
                localiser.Text(PromotionsStringKeys.AddAllTitle, Args(("count", count))),
                localiser.Text(PromotionsStringKeys.AddAllConsequence),
                localiser.Text(PromotionsStringKeys.AddAllConfirm),
                localiser.Text(PromotionsStringKeys.AddAllCancel),
                null, null, false, null, null),
                ConfirmAddAllAsync,
                CloseAddAll);
            Notify(nameof(AddAllDialog));
            Notify(nameof(IsAddAllOpen));
            Notify(nameof(IsAnyDialogOpen));
            return;
        }
        await ReadAndAddAllAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Clearing addAllDialog closes it; the three dependants are announced again.
    /// </summary>
    public void CloseAddAll()
    {
        addAllDialog = null;
        Notify(nameof(AddAllDialog));
        Notify(nameof(IsAddAllOpen));
        Notify(nameof(IsAnyDialogOpen));
    }

    private async Task ConfirmAddAllAsync()
    {
        CloseAddAll();
        await ReadAndAddAllAsync().ConfigureAwait(true);
    }

    private async Task ReadAndAddAllAsync()
    {
        // With nobody signed in nothing is added, silently.
        if (actor() is not { } who) return;
        // Everything the finder's filters match is read, not just the shown page; the read is an
        // All kind, not a page.
        var query = QueryFor(0);
        SetBusy(true);
        try
        {
            // Read with the All kind, passing the page-0 query for its filters and its window;
            // AddRows then caps the held set at 5000.
            var answer = await Task.Run(() => promotions.ReadProducts.InvokeAsync(who,
                new PromotionFinderAsk(PromotionFinderAskKind.All, query, query.Window, null, string.Empty),
                default)).ConfigureAwait(true);
            if (disposed) return;
            if (answer.Verdict != GuardVerdict.Executed || answer.Result is not { } rows)
            {
                // A refusal warns and leaves the held set as it was.
                notifier.Warning(RefusedText(answer.Verdict, PromotionsStringKeys.Failed));
                return;
            }
            AddRows(rows);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// An unknown uid changes nothing; otherwise the product leaves both held sets and its tick
    /// clears on the found page.
    /// </summary>
    public void Remove(Guid productUid)
    {
        if (!held.Remove(productUid)) return;
        heldData.Remove(productUid);
        flowDirty = true;
        foreach (var each in foundRows.Where(row => row.ProductUid == productUid))
            each.SetPicked(false);
        AfterHeldChanged();
    }

    /// <summary>
    /// A tick adds the full row from the current finder page, so a product no longer on that page
    /// is not added; unticking removes it.
    /// </summary>
    private void OnPicked(PromotionProductRowModel row, bool picked)
    {
        if (picked)
        {
            if (foundData.TryGetValue(row.ProductUid, out var found))
                AddRows([found]);
        }
        else
            Remove(row.ProductUid);
    }

    /// <summary>Holds the rows, up to five thousand products; the rest are refused with a warning.</summary>
    private void AddRows(IReadOnlyList<PromotionProductRow> rows)
    {
        // Counts the new rows refused by the cap; with 4998 held and 5 new rows, 2 are added and 3
        // are refused under one warning.
        int refused = 0;
        foreach (var row in rows)
        {
            // A product already held only has its row refreshed and does not count toward the cap.
            if (held.Contains(row.ProductUid))
                heldData[row.ProductUid] = row;
            else if (held.Count >= 5000)
                refused++;
            else
            {
                held.Add(row.ProductUid);
                heldData[row.ProductUid] = row;
            }
        }
        if (refused > 0)
            notifier.Warning(localiser.Text(PromotionsStringKeys.TooManyToast, Args(("max", formatter.Count(5000)))));
        // Marks the flow dirty even when every row was already held or refused.
        flowDirty = true;
        // Re-ticks every found row from the held set.
        foreach (var each in foundRows) each.SetPicked(held.Contains(each.ProductUid));
        AfterHeldChanged();
    }

    private void AfterHeldChanged()
    {
        // The held table keeps its current page; the heading, gates and selection bar follow the
        // new count.
        BuildHeldRows(true);
        Notify(nameof(HeldHeading));
        Notify(nameof(CanAddAll));
        Notify(nameof(CanActivate));
        Notify(nameof(IsDirty));
        rowSelection?.Changed();
    }

    public void ClearHeld()
    {
        // An empty set changes nothing and does not mark the flow dirty.
        if (held.Count == 0) return;
        held.Clear();
        heldData.Clear();
        flowDirty = true;
        foreach (var each in foundRows) each.SetPicked(false);
        AfterHeldChanged();
    }

    public void AddFoundPage()
    {
        // Ignored while a finder read runs; otherwise every row of the shown page is added, under
        // the cap.
        if (foundPage is { } page && !isFinding)
            AddRows([.. page.Rows]);
    }

    private void BuildHeldRows(bool keepPage)
    {
        var search = heldSearch.Trim();
        // Rows are priced under the draft's discount, or at the regular price while the discount
        // is not valid.
        var promotion = CurrentPromotion();
        IEnumerable<PromotionProductRow> rows = heldData.Values;
        // The search matches the name or the SKU, ignoring case in the current culture.
        if (search.Length > 0)
            rows = rows.Where(row => row.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || row.Sku.Contains(search, StringComparison.CurrentCultureIgnoreCase));
        heldRows.Replace([.. rows.OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(row => ModelOf(row, promotion, true))], keepPage);
        // Two empty sentences: nothing held, or held but nothing matches the search.
        HeldEmpty = held.Count == 0
            ? localiser.Text(PromotionsStringKeys.HeldEmpty)
            : heldRows.TotalRows == 0 ? localiser.Text(PromotionsStringKeys.HeldNoMatches) : string.Empty;
        Notify(nameof(HeldEmpty));
    }

    private void BuildFoundRows()
    {
        var promotion = CurrentPromotion();
        // Each found row is ticked when its product is held.
        foundRows.ReplaceAll(foundPage is { } page
            ? page.Rows.Select(row => ModelOf(row, promotion, held.Contains(row.ProductUid)))
            : Array.Empty<PromotionProductRowModel>());
    }

    private void RebuildProductRows()
    {
        // Skipped when the products step has nothing to redraw; otherwise both tables are
        // repriced, as after a change of value or dates.
        if (!IsFlow && foundPage is null && held.Count == 0) return;
        BuildFoundRows();
        BuildHeldRows(true);
        Notify(nameof(FoundRows));
    }

    private PromotionProductRowModel ModelOf(PromotionProductRow row, LinePromotion? promotion, bool picked)
    {
        // The price text and the minimum flag come from the same PriceOf used by the detail page.
        var (price, atMinimum) = PriceOf(row, promotion);
        var conflict = row.Conflict;
        // A clash with another campaign names it and its dates on the row.
        return new PromotionProductRowModel(row.ProductUid, row.Name, row.Sku, DetailLine(row), price,
            atMinimum ? localiser.Text(PromotionsStringKeys.HeldAtMinimum) : string.Empty,
            conflict is not null
                ? localiser.Text(PromotionsStringKeys.ConflictIn,
                    Args(("promotion", conflict.PromotionName),
                         ("from", formatter.BusinessDate(conflict.StartsOn)),
                         ("to", formatter.BusinessDate(conflict.EndsOn))))
                : string.Empty,
            picked,
            localiser.Text(PromotionsStringKeys.PickName, Args(("product", row.Name))),
            localiser.Text(PromotionsStringKeys.RemoveName, Args(("product", row.Name))),
            localiser.Text(PromotionsStringKeys.Remove),
            OnPicked)
        {
            Stock = StockText(row)
        };
    }

    /// <summary>
    /// Whole stock shows no decimals and fractional stock shows three, so 4 is shown with 0 and 2.5
    /// with 3; a row without a stock figure shows nothing.
    /// </summary>
    private string StockText(PromotionProductRow row) => row.StockOnHand is { } stock
        ? formatter.Number(stock, stock == Math.Truncate(stock) ? 0 : 3)
        : string.Empty;

    private static string DetailLine(PromotionProductRow row)
    {
        // Joins variant, SKU, category and brand, skipping the empty ones; a row with only a SKU
        // and a brand shows those two separated by a middle dot.
        var parts = new List<string>();
        if (row.Variant.Length > 0) parts.Add(row.Variant);
        if (row.Sku.Length > 0) parts.Add(row.Sku);
        if (row.CategoryName.Length > 0) parts.Add(row.CategoryName);
        if (row.BrandName.Length > 0) parts.Add(row.BrandName);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// A row's price under the discount, and whether its minimum price held it up. A row
    /// without a regular price is priced at the sale.
    /// </summary>
    private (string Price, bool AtMinimum) PriceOf(PromotionProductRow row, LinePromotion? promotion)
    {
        // With no regular price the row reads as priced at the sale and is never at the minimum.
        if (row.RegularPrice is not { } regular)
            return (localiser.Text(PromotionsStringKeys.PriceAtSale), false);
        // With no valid discount, only the regular price shows.
        if (promotion is not { } line)
            return (formatter.Amount(regular), false);
        // The discounted unit price uses the service's rounding mode and the row's minimum price,
        // and the flag says whether the minimum held it up.
        var (now, atMinimum) = PromotionBenefit.UnitPriceAfter(regular, line, promotions.RoundingMode, row.MinimumPrice);
        // An unchanged price shows once; a changed one shows both the regular price and the new
        // one.
        return (now == regular
            ? formatter.Amount(regular)
            : localiser.Text(PromotionsStringKeys.PriceChange,
                Args(("regular", formatter.Amount(regular)), ("now", formatter.Amount(now)))), atMinimum);
    }

    /// <summary>
    /// Priced under the current draft each time it is asked.
    /// </summary>
    private bool IsHeldAtMinimum(PromotionProductRow row) => PriceOf(row, CurrentPromotion()).AtMinimum;

    /// <summary>The discount as typed, or null while it is not a valid one.</summary>
    private LinePromotion? CurrentPromotion()
    {
        // An invalid value gives no discount, so the rows show regular prices.
        if (!TryDiscount(out var percentage, out var amount)) return null;
        // The line ends on the draft's last day: the end, else the start, else today.
        var lastDay = endsOn ?? startsOn ?? today;
        return flowKind == PromotionKind.Percentage
            ? LinePromotion.OfPercentage(Guid.Empty, nameText, percentage, lastDay)
            : LinePromotion.OfAmount(Guid.Empty, nameText, amount!.Value, lastDay);
    }

    private PromotionWindow CurrentWindow()
    {
        // The window starts on the start day or today, and its end is clamped to the start.
        var from = startsOn ?? today;
        var to = endsOn is { } end && end >= from ? end : from;
        // Carries the edited campaign's uid (null for a new draft) and the condition mask.
        return new PromotionWindow(from, to, editingUid, deviceConditions);
    }

    /// <summary>
    /// Picker keys are cast back to Guid and to the stock enum; no location means null, and no
    /// stock pick means Any.
    /// </summary>
    private PromotionFinderQuery QueryFor(int pageIndex) => new(
        finderText.Trim(),
        [.. filterCategories.Select(option => (Guid)option.Key)],
        [.. filterBrands.Select(option => (Guid)option.Key)],
        [.. filterSuppliers.Select(option => (Guid)option.Key)],
        CurrentWindow(),
        pageIndex,
        PageSize,
        deviceConditions,
        selectedLocation?.Key is Guid location ? location : null,
        selectedStock?.Key is PromotionStockFilter stock ? stock : PromotionStockFilter.Any,
        VariantGroups(),
        hideCovered);

    /// <summary>The picked variant values, grouped by the attribute each belongs to.</summary>
    private IReadOnlyList<IReadOnlyList<Guid>> VariantGroups() =>
    [
        .. filterVariants.Select(option => (Guid)option.Key)
            .GroupBy(value => attributeOfValue.TryGetValue(value, out var attribute) ? attribute : value)
            .Select(IReadOnlyList<Guid> (group) => [.. group])
    ];

    /// <summary>
    /// The mask is expanded to its named conditions, each in the current words, joined with commas.
    /// </summary>
    private string ConditionNames(int mask) =>
        string.Join(", ", PromotionConditions.Named(mask).Select(condition => localiser.Text(ConditionKey(condition))));

    /// <summary>
    /// Any condition not named here reads as refurbished.
    /// </summary>
    private static ResourceKey ConditionKey(DeviceCondition condition) => condition switch
    {
        DeviceCondition.NewSealed => DeviceStringKeys.ConditionNewSealed,
        DeviceCondition.NewOpenBox => DeviceStringKeys.ConditionNewOpenBox,
        DeviceCondition.Used => DeviceStringKeys.ConditionUsed,
        _ => DeviceStringKeys.ConditionRefurbished
    };

    /// <summary>
    /// Sets the mask and the matching picks on the fields, bypassing the FilterConditions setter,
    /// so seeding a flow neither reruns the finder nor marks it dirty.
    /// </summary>
    private void SetConditions(int mask)
    {
        deviceConditions = mask;
        filterConditions = [.. ConditionOptions.Where(option =>
            PromotionConditions.Named(mask).Contains((DeviceCondition)option.Key))];
    }

    private void Narrow(ref IReadOnlyList<PickerOption> field, IReadOnlyList<PickerOption>? value, string name)
    {
        // A null list counts as no picks.
        var picked = value ?? Array.Empty<PickerOption>();
        // The same keys in the same order count as no change.
        if (field.Select(option => option.Key).SequenceEqual(picked.Select(option => option.Key))) return;
        field = picked;
        Notify(name);
        foundPageIndex = 0;
        Observe(FindAsync(0));
    }

    /// <summary>
    /// A cancelled pause ends quietly without a search.
    /// </summary>
    private async Task FindAfterPauseAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(FinderPause, token).ConfigureAwait(true);
            await FindAsync(0).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { }
    }

    private void CancelPause()
    {
        // Cancels and releases the pending pause, if there is one.
        finderPause?.Cancel();
        finderPause?.Dispose();
        finderPause = null;
    }

    private void NotifyFound()
    {
        // The caption counts every match, not only this page, and is empty when there are none.
        FoundCaption = foundPage is { Total: > 0 } page
            ? localiser.Plural(PromotionsStringKeys.FoundCount, page.Total, CountArg(page.Total))
            : string.Empty;
        // A page with a zero total says none found; with no page, a refusal or failure sentence
        // already in FoundEmpty is kept; otherwise the text is blanked.
        FoundEmpty = foundPage is { Total: 0 }
            ? localiser.Text(PromotionsStringKeys.NoneFound)
            : FoundEmpty.Length > 0 && foundPage is null ? FoundEmpty : string.Empty;
        Notify(nameof(FoundCaption));
        Notify(nameof(FoundEmpty));
        Notify(nameof(FoundTotal));
        Notify(nameof(FoundPageCount));
        Notify(nameof(FoundPageIndex));
        Notify(nameof(CanAddAll));
        Notify(nameof(FoundRows));
        // The selection bar re-reads its state after every landed read.
        rowSelection?.Changed();
    }

    private async Task LoadHeldAsync(IReadOnlyList<Guid> uids, CancellationToken cancellationToken)
    {
        // The uids are held at once, before their rows are read, so the held count is right while
        // the describe is pending; the describe is forced rather than skipped when stale.
        foreach (var uid in uids) held.Add(uid);
        await RefreshHeldAsync(uids, false, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Describes every held uid again, but only when the window has changed since the last read.
    /// </summary>
    private Task RefreshHeldAsync(CancellationToken cancellationToken = default) =>
        RefreshHeldAsync([.. held], true, cancellationToken);

    /// <summary>
    /// Reads the held products again under the current window, dropping those that no
    /// longer exist; skipped when the window has not changed since the last read.
    /// </summary>
    private async Task RefreshHeldAsync(IReadOnlyCollection<Guid> uids, bool onlyWhenStale = false,
        CancellationToken cancellationToken = default)
    {
        var window = CurrentWindow();
        // Nothing to read, nobody signed in, or a stale-only refresh under an unchanged window
        // just redraws the table.
        if (uids.Count == 0 || actor() is not { } who || (onlyWhenStale && describedWindow == window))
        {
            // An empty set counts as described under this window.
            if (uids.Count == 0) describedWindow = window;
            BuildHeldRows(true);
            return;
        }
        try
        {
            var answer = await Task.Run(() => promotions.ReadProducts.InvokeAsync(who,
                new PromotionFinderAsk(PromotionFinderAskKind.Describe, null, window, uids, string.Empty), cancellationToken),
                cancellationToken).ConfigureAwait(true);
            // A refusal, a missing result or a disposed page leaves the held set as it was.
            if (disposed || answer.Verdict != GuardVerdict.Executed || answer.Result is not { } rows) return;

            // Uids missing from the answer are dropped from both held sets.
            var found = rows.Select(row => row.ProductUid).ToHashSet();
            foreach (var gone in uids.Where(uid => !found.Contains(uid)).ToArray())
            {
                held.Remove(gone);
                heldData.Remove(gone);
            }
            // The described rows replace the old ones, carrying prices and clashes for the new
            // window.
            foreach (var row in rows) heldData[row.ProductUid] = row;
            describedWindow = window;
            AfterHeldChanged();
        }
        catch (OperationCanceledException) { }
    }

    private void ClearProducts()
    {
        CancelPause();
        // Raising the version keeps a finder read in flight from landing in the new flow.
        finderVersion++;
        held.Clear();
        heldData.Clear();
        foundData.Clear();
        foundRows.Clear();
        heldRows.Clear();
        foundPage = null;
        foundPageIndex = 0;
        finderText = string.Empty;
        heldSearch = string.Empty;
        filterCategories = [];
        filterBrands = [];
        filterSuppliers = [];
        filterConditions = [];
        filterVariants = [];
        deviceConditions = 0;
        selectedLocation = null;
        // The stock filter resets to in stock, not to any stock.
        selectedStock = StockOptions.FirstOrDefault(option => Equals(option.Key, PromotionStockFilter.InStock));
        hideCovered = false;
        describedWindow = null;
        addAllDialog = null;
        isFinding = false;
        HeldEmpty = string.Empty;
        FoundCaption = string.Empty;
        FoundEmpty = string.Empty;
    }

    private void ResolveProducts()
    {
        // The held empty sentence is written in the new words only while a flow holds nothing.
        HeldEmpty = IsFlow && held.Count == 0 ? localiser.Text(PromotionsStringKeys.HeldEmpty) : HeldEmpty;
        // Rebuilt from every device condition; the picks are found again from the current mask.
        ConditionOptions = [.. PromotionConditions.All.Select(condition =>
            new PickerOption(condition, localiser.Text(ConditionKey(condition))))];
        filterConditions = [.. ConditionOptions.Where(option =>
            PromotionConditions.Named(deviceConditions).Contains((DeviceCondition)option.Key))];

        reconciling = true;
        try
        {
            StockOptions.Clear();
            StockOptions.Add(new PickerOption(PromotionStockFilter.InStock, localiser.Text(PromotionsStringKeys.StockIn)));
            StockOptions.Add(new PickerOption(PromotionStockFilter.OutOfStock, localiser.Text(PromotionsStringKeys.StockOut)));
            // The stock pick is found again by key in the new words; with no earlier pick it stays
            // null.
            selectedStock = StockOptions.FirstOrDefault(option =>
                selectedStock is not null && Equals(option.Key, selectedStock.Key));
        }
        finally { reconciling = false; }

        Notify(nameof(ConditionOptions));
        Notify(nameof(FilterConditions));
        Notify(nameof(ConditionsNote));
        Notify(nameof(StockColumnHeading));
    }

    /// <summary>
    /// Lays the names every picker reads over the ones it had, keeping the picks that still
    /// exist; when a pick is dropped the finder searches again.
    /// </summary>
    private void ApplyNames(NamesRead names)
    {
        // Categories by uid, so a child can find its parent's name.
        var byUid = names.Categories.ToDictionary(category => category.Uid);

        // A category under a known parent reads as parent › child; a missing parent, or one
        // pointing to itself, gives the name alone.
        string CategoryTitle(PromotionCategory category) =>
            category.ParentUid is { } parentUid && byUid.TryGetValue(parentUid, out var parent) && parent.Uid != category.Uid
                ? parent.Name + " › " + category.Name
                : category.Name;

        // Each list is reconciled in turn, and changed collects whether any pick was dropped.
        var changed = ReconcileOptions(ref categoryOptions,
            [.. names.Categories.OrderBy(CategoryTitle, StringComparer.CurrentCultureIgnoreCase)
                .Select(category => new PickerOption(category.Uid, CategoryTitle(category)))],
            ref filterCategories, nameof(CategoryOptions), nameof(FilterCategories));
        changed |= ReconcileOptions(ref brandOptions,
            [.. names.Brands.OrderBy(brand => brand.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(brand => new PickerOption(brand.Uid, brand.Name))],
            ref filterBrands, nameof(BrandOptions), nameof(FilterBrands));
        changed |= ReconcileOptions(ref supplierOptions,
            [.. names.Suppliers.OrderBy(supplier => supplier.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(supplier => new PickerOption(supplier.Uid, supplier.Name))],
            ref filterSuppliers, nameof(SupplierOptions), nameof(FilterSuppliers));

        sellsDevices = names.SellsDevices;
        // Rebuilt from the names read, for VariantGroups.
        attributeOfValue = names.VariantValues.ToDictionary(value => value.Uid, value => value.AttributeUid);
        changed |= ReconcileOptions(ref variantOptions,
            [.. names.VariantValues.Select(value => new PickerOption(value.Uid,
                localiser.Text(PromotionsStringKeys.VariantOptionName,
                    Args(("attribute", value.AttributeName), ("value", value.Name)))))],
            ref filterVariants, nameof(VariantOptions), nameof(FilterVariants));

        var places = names.Locations.OrderBy(place => place.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(place => new PickerOption(place.Uid, place.Name)).ToList();
        // Locations are compared as a whole list, and the observable collection is rebuilt only
        // when it differs.
        var placesChanged = !LocationOptions.SequenceEqual(places);
        reconciling = true;
        try
        {
            if (placesChanged)
            {
                LocationOptions.Clear();
                foreach (var place in places) LocationOptions.Add(place);
            }
            // The chosen location is matched again by key; when it is gone the pick clears and
            // counts as a change.
            if (selectedLocation is { } chosen)
            {
                var kept = LocationOptions.FirstOrDefault(option => Equals(option.Key, chosen.Key));
                changed |= kept is null;
                selectedLocation = kept;
                if (placesChanged || kept is null)
                {
                    Notify(nameof(SelectedLocation));
                    Notify(nameof(StockColumnHeading));
                }
            }
        }
        finally { reconciling = false; }

        Notify(nameof(ShowsConditionFilter));
        Notify(nameof(ShowsVariantFilter));
        Notify(nameof(ShowsLocationFilter));
        // The finder reruns from page one only when a pick was dropped.
        if (changed)
        {
            foundPageIndex = 0;
            Observe(FindAsync(0));
        }
    }

    /// <summary>
    /// Replaces the offered options when they changed and keeps only the picks still
    /// offered; true when a pick was dropped.
    /// </summary>
    private bool ReconcileOptions(ref IReadOnlyList<PickerOption> offered, IReadOnlyList<PickerOption> next,
        ref IReadOnlyList<PickerOption> chosen, string offeredName, string chosenName)
    {
        // New options replace the old only when they differ, in order.
        if (!offered.SequenceEqual(next))
        {
            offered = next;
            Notify(offeredName);
        }
        // With nothing picked there is nothing to drop.
        if (chosen.Count == 0) return false;

        // Kept picks are replaced by the new option objects, so a renamed option shows its new
        // title.
        var byKey = offered.ToDictionary(option => option.Key);
        IReadOnlyList<PickerOption> kept = [.. chosen.Where(pick => byKey.ContainsKey(pick.Key))
            .Select(pick => byKey[pick.Key])];
        // Any pick no longer offered is dropped and reported.
        var dropped = kept.Count != chosen.Count;
        chosen = kept;
        if (dropped) Notify(chosenName);
        return dropped;
    }

    /// <summary>The names every picker of the products step reads, fetched together.</summary>
    private sealed record NamesRead(
        IReadOnlyList<PromotionCategory> Categories,
        IReadOnlyList<PromotionNamed> Brands,
        IReadOnlyList<PromotionNamed> Suppliers,
        IReadOnlyList<PromotionNamed> Locations,
        IReadOnlyList<PromotionVariantValue> VariantValues,
        bool SellsDevices)
    {
        /// <summary>
        /// Used instead of a fetch while names are not due; LoadAsync applies names only when it
        /// fetched them.
        /// </summary>
        internal static NamesRead None { get; } = new([], [], [], [], [], false);
    }
}

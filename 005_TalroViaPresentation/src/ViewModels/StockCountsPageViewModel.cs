using System.ComponentModel;
using System.Collections.ObjectModel;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.StockCount)]
public sealed partial class StockCountsPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource
{
    /// <summary>Counts per page of the index.</summary>
    public const int PageSize = 12;

    /// <summary>Counted lines per page of the open sheet.</summary>
    public const int LinePageSize = 25;

    /// <summary>Newest counts kept in memory for the chips. Edition bounds belong on the server.</summary>
    private const int ListLimit = 200;

    private const string ChipAll = "all";
    private const string ChipCounting = "counting";
    private const string ChipReview = "review";
    private const string ChipApplied = "applied";
    private const string ChipCancelled = "cancelled";

    private const int ScanAdds = 0;
    private const int ScanReplaces = 1;
    private const int LeaveUncounted = 0;
    private const int ZeroUncounted = 1;
    private const int FindByCode = 0;
    private const int FindByName = 1;

    private readonly StockCountsPageServices services;
    private readonly ScanEntryFilter scanFilter;
    private readonly INotifier notifier;
    private readonly DraftLeaveGuard? draftLeave;
    private IDisposable? leaveRegistration;
    private ChipOption? selectedChip;
    private int pageIndex;

    /// <summary>The date column's direction; the chips and the page restart at the first page when it flips.</summary>
    private bool oldestFirst;

    /// <summary>Guard for programmatic chip selection.</summary>
    private bool reconciling;

    /// <summary>Starts afresh on every load so a superseded read cannot paint over a newer one.</summary>
    private int loadGeneration;

    /// <summary>A count named on the shell that has not arrived yet.</summary>
    private Guid? pendingCount;

    /// <summary>Whether a read of the list has finished; until then the table is hidden rather than shown empty.</summary>
    private bool listLoaded;

    private bool isNewOpen;
    private CountChoiceViewModel? scopeKind;
    private StockCount? sheet;
    private (Guid, Guid?)? justCounted;
    private PackStockLabels? packLabels;
    private PackUnitWords? packWords;
    private CountChoiceViewModel? uncountedChoice;
    private Quantity? pendingQuantity;
    private bool pendingAccumulates;

    /// <summary>The product whose line is being completed, so the replayed scan cannot land on a neighbouring line with the same code.</summary>
    private Guid pendingProduct;

    private bool findsByName;
    private ProductPick? pickedProduct;
    private ProductPickerWords? productWords;
    private HashSet<Guid>? narrowedTo;
    private IInputRule? scanQuantityRule;
    private readonly List<StockCount> all = new();
    private string refusal = string.Empty;
    private readonly Dictionary<Guid, Quantity> disclosure = new();

    /// <summary>Packagings of the open sheet's products; none until a sheet is open.</summary>
    private PackStockView packs = PackStockView.None;

    private bool scanAccumulates = true;
    private string pendingCode = string.Empty;
    private readonly PagedRows<CountLineViewModel> pagedLines = new();
    private string scanText = string.Empty;
    private IReadOnlyList<PickerOption> selectedSubjects = Array.Empty<PickerOption>();
    private IReadOnlyList<PickerOption> filterCategories = Array.Empty<PickerOption>();
    private IReadOnlyList<PickerOption> filterBrands = Array.Empty<PickerOption>();
    private IReadOnlyList<PickerOption> filterSuppliers = Array.Empty<PickerOption>();
    private readonly HashSet<CountLineViewModel> unrecorded = new();

    /// <summary>The three approval fields, alive only while the dialog that owns them is open.</summary>
    public PageApprovals Approvals { get; } = new();

    /// <summary>Rows of the index for the view; replaced in one notification when the list loads.</summary>
    public BatchCollection<CountRowViewModel> Rows { get; } = new();

    public ObservableCollection<ChipOption> Chips { get; } = new();

    /// <summary>The header field of the form below; the same word the server falls back to when left empty.</summary>
    public string Name { get; set; } = string.Empty;

    public ObservableCollection<CountChoiceViewModel> ScopeKinds { get; } = new();

    /// <summary>The values of the chosen kind, loaded when the window opens. Full needs none.</summary>
    public ObservableCollection<CountChoiceViewModel> Subjects { get; } = new();

    /// <summary>The subjects for the combo's item source, refreshed when the kind changes.</summary>
    public IReadOnlyList<PickerOption> SubjectOptions { get; private set; } = Array.Empty<PickerOption>();

    public string SubjectMessage { get; private set; } = string.Empty;

    public ObservableCollection<CountChoiceViewModel> LocationChoices { get; } = new();

    /// <summary>Refusal of the new count itself; the new window has no status line of the page.</summary>
    public string NewRefusal { get; private set; } = string.Empty;

    /// <summary>The lines of the open sheet as painted; the list shows one page of them.</summary>
    public ObservableCollection<CountLineViewModel> Lines { get; } = new();

    public ObservableCollection<IdentityCell> Facts { get; } = new();

    /// <summary>The bulk-edit entry point; carries the open sheet so the host jumps straight into it.</summary>
    public DocumentBulkEditLink BulkEdit { get; } = new();

    /// <summary>Quantity typed beside a scan; optional.</summary>
    public string ScanQuantity { get; set; } = string.Empty;

    /// <summary>Pack added by the last scan, in words.</summary>
    public string ScanInfoLead { get; private set; } = string.Empty;
    public string ScanInfoText { get; private set; } = string.Empty;

    public ObservableCollection<CountChoiceViewModel> ScanModes { get; } = new();
    public ObservableCollection<CountChoiceViewModel> FindModes { get; } = new();

    /// <summary>Which products the picker may offer; the open sheet's own products.</summary>
    public ProductPickScope ProductScope { get; private set; } = ProductPickScope.Any;

    public IReadOnlyList<PickerOption> CategoryOptions { get; private set; } = Array.Empty<PickerOption>();
    public IReadOnlyList<PickerOption> BrandOptions { get; private set; } = Array.Empty<PickerOption>();
    public IReadOnlyList<PickerOption> SupplierOptions { get; private set; } = Array.Empty<PickerOption>();

    public string BatchLead { get; private set; } = string.Empty;
    public ObservableCollection<CountBatchChoiceViewModel> BatchChoices { get; } = new();
    public string ApplySentence { get; private set; } = string.Empty;
    public ObservableCollection<CountChoiceViewModel> UncountedChoices { get; } = new();
    public string CancelSentence { get; private set; } = string.Empty;
    public string UncountedHeading { get; private set; } = string.Empty;

    public StockCountsPageViewModel(ILocaliser localiser, IValueFormatter formatter, StockCountsPageServices services, INotifier? notifier = null, DraftLeaveGuard? draftLeave = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(services);
        Localiser = localiser;
        Formatter = formatter;
        this.services = services;
        this.notifier = notifier ?? NullNotifier.Instance;
        this.draftLeave = draftLeave;
        // The scan filter watches every change to ScanText so it can tell a scanner's burst from
        // typing.
        scanFilter = new ScanEntryFilter(services.ScanInput, null);
        LeaveQuestion = new DraftLeaveQuestion(localiser, DiscardEntries);
        // The overlay's own changes are forwarded, so bindings on the shared dialog properties see
        // the leave question open and close.
        LeaveQuestion.PropertyChanged += (_, _) =>
        {
            Notify(nameof(IsAnyDialogOpen));
            Notify(nameof(DialogAccessibleName));
            Notify(nameof(DialogPlacement));
            Notify(nameof(DialogWidth));
        };
        PageKeys = new PageKeys(localiser, "counts", new[] { SalesCommand.PageNew, SalesCommand.PageSaveAndAdd, SalesCommand.CountToggleMode, SalesCommand.CountRecount });
        // Resolve runs before the first render so the mode lists and table chrome exist when
        // bindings first read them.
        Resolve();
        RenderChips();
        RenderRows();
        Refresh();
    }

    public PageKeys PageKeys { get; }
    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }

    /// <summary>Which shared mode the counter paints in; counts are editable only while counting.</summary>
    public StockCountsMode Mode { get; private set; }

    public bool IsList => Mode == StockCountsMode.List;
    public bool IsCounting => Mode == StockCountsMode.Counting;
    public bool IsReview => Mode == StockCountsMode.Review;
    public bool IsFinished => Mode == StockCountsMode.Finished;
    public bool IsRecord => Mode == StockCountsMode.Record;
    public bool IsSheet => Mode != StockCountsMode.List;

    public bool CanCreate => services.Permissions.Has(Permissions.InventoryCountCreate);
    public bool CanReview => services.Permissions.Has(Permissions.InventoryCountReview);
    public bool CanApply => services.Permissions.Has(Permissions.InventoryCountApply);
    public bool ShowsCost => services.Permissions.Has(Permissions.ProductViewCost);

    /// <summary>The accuracy report belongs to inventory reporting; a clerk who only counts never sees the link.</summary>
    public bool CanOpenAccuracy => services.Permissions.Has(Permissions.ReportViewInventory);

    public string Refusal => refusal;
    public bool HasRefusal => refusal.Length > 0;

    /// <summary>Plain status for the shell.</summary>
    public string Status => refusal;
    public bool HasStatus => Status.Length > 0;

    /// <summary>The host overlay, forwarded so PageHost reads one question, not per-page flags.</summary>
    public DraftLeaveQuestion LeaveQuestion { get; }

    /// <summary>What a required field says beside itself, read by the host.</summary>
    public string RequiredText => Localiser.Text(CommonStringKeys.Required);

    public NavigationDestination Destination => NavigationDestination.StockCounts;

    /// <summary>Readings the store has not acknowledged yet; only a counting sheet takes readings.</summary>
    public bool IsDirty => IsCounting && unrecorded.Count > 0;

    /// <summary>Asks before leaving, through the host overlay.</summary>
    public void AskToLeave(Action proceed) => LeaveQuestion.Ask(proceed);

    public ChipOption? SelectedChip
    {
        get => selectedChip;
        set
        {
            // A null value, the chip already chosen or a rebuild in progress leaves everything as
            // it is. Any real change goes back to the first page.
            if (value is null || reconciling || Equals(value, selectedChip))
            {
                return;
            }
            selectedChip = value;
            pageIndex = 0;
            RenderRows();
        }
    }

    /// <summary>The date column's arrow; the list restarts at its first page.</summary>
    public void SortByDate(bool newestFirst)
    {
        oldestFirst = !newestFirst;
        pageIndex = 0;
        RenderRows();
    }

    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // The page is clamped to the range that exists. With 30 rows and 12 per page there are
            // 3 pages, so a request for page 7 lands on index 2.
            int clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (clamped == pageIndex || reconciling)
            {
                return;
            }
            pageIndex = clamped;
            RenderRows();
        }
    }

    public int TotalRows { get; private set; }

    /// <summary>
    /// This is ceiling division with a floor of one page, so an empty list still reports 1 page.
    /// For example, 25 rows give (25 + 11) / 12 = 3 pages.
    /// </summary>
    public int PageCount => Math.Max(1, (TotalRows + PageSize - 1) / PageSize);

    /// <summary>Whether the store holds no shelf count at all; nothing to window over, so the empty state speaks and the list does not.</summary>
    public bool IsEmpty => listLoaded && all.Count == 0;

    public bool HasCounts => all.Count > 0;

    /// <summary>Whether more than one location exists, so each index row names one.</summary>
    public bool ShowsLocations => LocationChoices.Count > 1;

    public bool IsNewOpen => isNewOpen;

    public bool IncludeZeroStock { get; set; }

    public CountChoiceViewModel? ScopeKind
    {
        get => scopeKind;
        set
        {
            if (value is null || Equals(value, scopeKind))
            {
                return;
            }
            scopeKind = value;
            LoadSubjects();
            Notify(nameof(ScopeKind));
            Notify(nameof(Subjects));
            Notify(nameof(SubjectOptions));
            Notify(nameof(SelectedSubjects));
            Notify(nameof(Subject));
            Notify(nameof(HasSubjects));
            Notify(nameof(SubjectLabel));
        }
    }

    /// <summary>The ticked subjects, the hub's own one source of truth.</summary>
    public IReadOnlyList<PickerOption> SelectedSubjects
    {
        get => selectedSubjects;
        set
        {
            selectedSubjects = value ?? Array.Empty<PickerOption>();
            if (SubjectMessage.Length > 0)
            {
                SubjectMessage = string.Empty;
                Notify(nameof(SubjectMessage));
            }
            Notify(nameof(SelectedSubjects));
        }
    }

    /// <summary>The single subject of this sheet's scope; the first of the ticked ones.</summary>
    public CountChoiceViewModel? Subject
    {
        // The subject is the first ticked option, looked up among the current Subjects. It is null
        // when nothing is ticked or when the kind has changed since it was ticked.
        get => selectedSubjects.Count == 0 ? null : Subjects.FirstOrDefault(choice => choice.Uid.Equals(selectedSubjects[0].Key));
        set => SelectedSubjects = value is null
            ? Array.Empty<PickerOption>()
            : SubjectOptions.Where(option => option.Key.Equals(value.Uid)).ToArray();
    }

    public bool HasSubjects => Subjects.Count > 0;

    public string SubjectLabel => scopeKind?.Key switch
    {
        (int)CountScopeKind.Category => Localiser.Text(StockCountStringKeys.ScopeCategory),
        (int)CountScopeKind.Brand => Localiser.Text(StockCountStringKeys.ScopeBrand),
        (int)CountScopeKind.Supplier => Localiser.Text(StockCountStringKeys.ScopeSupplier),
        _ => string.Empty,
    };

    public CountChoiceViewModel? Location { get; set; }

    public bool HasNewRefusal => NewRefusal.Length > 0;

    /// <summary>Why the product filters are disabled, shown next to them.</summary>
    public string BlindSentence => Localiser.Text(StockCountStringKeys.BlindOff);

    public bool IsAnyDialogOpen => isNewOpen || IsApplyOpen || IsCancelOpen || IsBatchOpen || LeaveQuestion.IsOpen;

    /// <summary>Where the hub puts the open overlay. The new-count form opens as a side panel; the destructive confirmations stay modal.</summary>
    public ModalDialogPlacement DialogPlacement => isNewOpen ? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;

    /// <summary>The form sheet's width; the confirmation beside it, unchanged.</summary>
    public double DialogWidth => isNewOpen ? 520 : 560;

    /// <summary>Same title the host overlay shows, kept here so it has an authored place.</summary>
    public string DialogAccessibleName =>
        isNewOpen ? NewTitle
        : IsApplyOpen ? ApplyTitle
        : IsCancelOpen ? CancelTitle
        : IsBatchOpen ? BatchTitle
        : (LeaveQuestion.Dialog?.Title ?? string.Empty);

    /// <summary>The new-count sheet. Nothing changes until OpenAsync succeeds.</summary>
    public void BeginNew()
    {
        if (!CanCreate)
        {
            return;
        }
        Name = string.Empty;
        IncludeZeroStock = false;
        NewRefusal = string.Empty;
        SubjectMessage = string.Empty;
        LoadScopes();
        isNewOpen = true;
        Refresh();
    }

    /// <summary>Leaves without creating; nothing was started so nothing needs saying.</summary>
    public void CloseNew()
    {
        isNewOpen = false;
        Refresh();
    }

    public void Dismiss()
    {
        if (LeaveQuestion.IsOpen)
        {
            LeaveQuestion.Dismiss();
            return;
        }
        if (IsBatchOpen)
        {
            CancelBatch();
            return;
        }
        isNewOpen = false;
        IsApplyOpen = false;
        IsCancelOpen = false;
        Refresh();
    }

    public void Back()
    {
        // Unsaved readings ask first. A confirmed leave goes through LeaveSheet after
        // DiscardEntries.
        if (IsDirty)
        {
            LeaveQuestion.Ask(LeaveSheet);
            return;
        }
        LeaveSheet();
    }

    private void LeaveSheet()
    {
        // Leaving drops the sheet and everything read for it, then rereads the list so its
        // statuses are current.
        sheet = null;
        Mode = StockCountsMode.List;
        disclosure.Clear();
        Lines.Clear();
        unrecorded.Clear();
        ClearMessages();
        Reload();
    }

    /// <summary>Opens the accuracy report; true when there was anywhere to go.</summary>
    public bool OpenAccuracy() => CanOpenAccuracy && services.OpenReports.Invoke();

    /// <summary>Routing entry; nothing else is asked of the page when the shell sends the operator here.</summary>
    public void Take(StockIntent intent)
    {
        if (intent?.Kind == StockIntentKind.ShowCount && intent.DocumentUid is { } uid)
        {
            pendingCount = uid;
        }
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Each load takes a new generation number. If a later load has started by the time the
        // read returns, this one's result is dropped.
        int mine = ++loadGeneration;
        var (counts, places) = await Task.Run(
            () => (services.Counts.List(ListLimit), services.Locations.ListOf(services.BranchUid)),
            cancellationToken).ConfigureAwait(true);
        // This check runs after the await. A slower earlier read that returns late must not
        // replace the rows of a newer one.
        if (mine != loadGeneration)
        {
            return;
        }
        Apply(counts, places);
        // A count asked for through Take is opened only once the list has arrived. The field is
        // cleared first so a second load does not open it again.
        if (pendingCount is { } uid)
        {
            pendingCount = null;
            await SelectAsync(uid).ConfigureAwait(true);
        }
    }

    void IPageLifecycle.OnShown(bool firstTime)
    {
        // Registration happens once per showing. OnHidden disposes it and sets it to null, so the
        // next OnShown registers afresh.
        leaveRegistration ??= draftLeave?.Register(this);
        if (!firstTime)
        {
            // The first showing is loaded by the host. A kept page reloads on each later return so
            // its list is not stale.
            KeptPageRefresh.RunAsync(() => LoadAsync());
        }
    }

    void IPageLifecycle.OnHidden()
    {
        leaveRegistration?.Dispose();
        leaveRegistration = null;
    }

    /// <summary>Re-reads the store after an open or a save; the one read the view model makes by itself.</summary>
    private void Reload()
    {
        ++loadGeneration;
        Apply(services.Counts.List(ListLimit), services.Locations.ListOf(services.BranchUid));
    }

    /// <summary>Shows counts and locations already read off the UI thread.</summary>
    private void Apply(IReadOnlyList<StockCount> counts, IReadOnlyList<Location> places)
    {
        listLoaded = true;
        all.Clear();
        all.AddRange(counts);
        ShowLocations(places);
        RenderChips();
        RenderRows();
        Refresh();
    }

    private void RenderChips()
    {
        // The guard stops the chip setter from reacting while the collection is rebuilt and the
        // selection is restored.
        reconciling = true;
        // The chip key is taken before the chips are rebuilt, so the same filter stays selected
        // after a reload. With no chip selected it falls back to all.
        string key = selectedChip?.Key ?? ChipAll;
        int In(string chip) => all.Count(InChip(chip));
        Chips.Clear();
        Chips.Add(new ChipOption(ChipAll, Localiser.Text(StockCountStringKeys.ChipAll), Formatter.Count(all.Count), StatTone.Neutral));
        Chips.Add(new ChipOption(ChipCounting, Localiser.Text(StockCountStringKeys.ChipCounting), Formatter.Count(In(ChipCounting)), StatTone.Neutral));
        Chips.Add(new ChipOption(ChipReview, Localiser.Text(StockCountStringKeys.ChipReview), Formatter.Count(In(ChipReview)), StatTone.Warn));
        Chips.Add(new ChipOption(ChipApplied, Localiser.Text(StockCountStringKeys.ChipApplied), Formatter.Count(In(ChipApplied)), StatTone.Neutral));
        Chips.Add(new ChipOption(ChipCancelled, Localiser.Text(StockCountStringKeys.ChipCancelled), Formatter.Count(In(ChipCancelled)), StatTone.Neutral));
        // First never throws here, because the key is always one of the five chips just added.
        selectedChip = Chips.First(chip => chip.Key == key);
        reconciling = false;
    }

    /// <summary>How a header status lands in its chip; each open chip holds two statuses.</summary>
    private static Func<StockCount, bool> InChip(string key) => key switch
    {
        ChipCounting => count => count.Status is StockCountStatus.Draft or StockCountStatus.InProgress,
        ChipReview => count => count.Status is StockCountStatus.Counted or StockCountStatus.Reviewed,
        ChipApplied => count => count.Status == StockCountStatus.Applied,
        ChipCancelled => count => count.Status == StockCountStatus.Cancelled,
        _ => _ => true,
    };

    /// <summary>Header status only, so sorting the index never loads the sheet; newest day first.</summary>
    private void RenderRows()
    {
        // Rows are sorted newest day first, then reversed when the date arrow asks for oldest
        // first.
        var chosen = all
            .Where(InChip(selectedChip?.Key ?? ChipAll))
            .OrderByDescending(count => count.BusinessDay)
            .ToArray();
        if (oldestFirst)
        {
            Array.Reverse(chosen);
        }
        TotalRows = chosen.Length;
        // The page is clamped again because the new filter may hold fewer rows than the page that
        // was on view.
        pageIndex = Math.Clamp(pageIndex, 0, Math.Max(0, PageCount - 1));
        var rows = new List<CountRowViewModel>();
        // For example, page index 2 skips 24 rows and takes up to 12.
        foreach (var count in chosen.Skip(pageIndex * PageSize).Take(PageSize))
        {
            string place = ShowsLocations
                ? LocationChoices.FirstOrDefault(choice => choice.Uid == count.LocationUid)?.Title ?? string.Empty
                : string.Empty;
            rows.Add(new CountRowViewModel(
                count.Uid,
                count.DocumentNumber,
                count.Name.Length > 0 ? count.Name : count.DocumentNumber,
                count.Status,
                StatusNameOf(count.Status),
                ToneOf(count.Status),
                place,
                Formatter.BusinessDate(count.BusinessDay),
                count.BusinessDay));
        }
        KeptPageRefresh.Replace(Rows, rows);
        Notify(nameof(PageIndex));
        Notify(nameof(PageCount));
        Notify(nameof(TotalRows));
    }

    private void LoadScopes()
    {
        ScopeKinds.Clear();
        ScopeKinds.Add(new CountChoiceViewModel((int)CountScopeKind.Location, Guid.Empty, Localiser.Text(StockCountStringKeys.ScopeLocation), Localiser.Text(StockCountStringKeys.ScopeLocationLine)));
        ScopeKinds.Add(new CountChoiceViewModel((int)CountScopeKind.Full, Guid.Empty, Localiser.Text(StockCountStringKeys.ScopeFull), Localiser.Text(StockCountStringKeys.ScopeFullLine)));
        ScopeKinds.Add(new CountChoiceViewModel((int)CountScopeKind.Category, Guid.Empty, Localiser.Text(StockCountStringKeys.ScopeCategory), string.Empty));
        ScopeKinds.Add(new CountChoiceViewModel((int)CountScopeKind.Brand, Guid.Empty, Localiser.Text(StockCountStringKeys.ScopeBrand), string.Empty));
        ScopeKinds.Add(new CountChoiceViewModel((int)CountScopeKind.Supplier, Guid.Empty, Localiser.Text(StockCountStringKeys.ScopeSupplier), string.Empty));
        scopeKind = ScopeKinds[0];
        LoadSubjects();
        LoadLocations();
    }

    private void LoadSubjects()
    {
        Subjects.Clear();
        switch (scopeKind?.Key)
        {
            case (int)CountScopeKind.Category:
                foreach (var subject in services.Categories.List())
                {
                    Subjects.Add(new CountChoiceViewModel((int)CountScopeKind.Category, subject.Uid, subject.Name, string.Empty));
                }
                break;
            case (int)CountScopeKind.Brand:
                foreach (var subject in services.Brands.List())
                {
                    Subjects.Add(new CountChoiceViewModel((int)CountScopeKind.Brand, subject.Uid, subject.Name, string.Empty));
                }
                break;
            case (int)CountScopeKind.Supplier:
                foreach (var subject in services.Suppliers.List(TalroVia.Application.Procurement.SupplierQuery.Active(500)))
                {
                    Subjects.Add(new CountChoiceViewModel((int)CountScopeKind.Supplier, subject.Uid, subject.Name, string.Empty));
                }
                break;
        }
        var options = new List<PickerOption>();
        options.AddRange(Subjects.Select(choice => new PickerOption(choice.Uid, choice.Title)));
        SubjectOptions = options;
        // A new kind empties the ticked subjects, because the old keys belong to another list.
        selectedSubjects = Array.Empty<PickerOption>();
    }

    /// <summary>Lists the branch's locations. The sheet's scope is the location here; the warehouse behind it is derived the same way the server derives it for a new sheet.</summary>
    private void LoadLocations()
    {
        ShowLocations(services.Locations.ListOf(services.BranchUid));
    }

    private void ShowLocations(IReadOnlyList<Location> places)
    {
        // The chosen location is kept by uid across reloads. If it is gone, the first location is
        // taken, or none when the list is empty.
        var kept = Location?.Uid;
        LocationChoices.Clear();
        foreach (var location in places)
        {
            // Archived locations and shrinkage locations are never offered for counting.
            if (!location.IsArchived && location.Kind != (int)LocationKind.Damaged)
            {
                LocationChoices.Add(new CountChoiceViewModel(location.Kind, location.Uid, location.Name, string.Empty));
            }
        }
        Location = LocationChoices.FirstOrDefault(choice => choice.Uid == kept) ?? LocationChoices.FirstOrDefault();
    }

    /// <summary>The status's word on the index and the sheet's badge; a draft still reads as being counted.</summary>
    private string StatusNameOf(StockCountStatus status) => Localiser.Text(status switch
    {
        StockCountStatus.Draft or StockCountStatus.InProgress => StockCountStringKeys.StatusCounting,
        StockCountStatus.Counted => StockCountStringKeys.StatusCounted,
        StockCountStatus.Reviewed => StockCountStringKeys.StatusReviewed,
        StockCountStatus.Applied => StockCountStringKeys.StatusApplied,
        _ => StockCountStringKeys.StatusCancelled,
    });

    private static StatusTone ToneOf(StockCountStatus status) => status switch
    {
        StockCountStatus.InProgress => StatusTone.Info,
        StockCountStatus.Counted or StockCountStatus.Reviewed => StatusTone.Warn,
        StockCountStatus.Applied => StatusTone.Positive,
        _ => StatusTone.Neutral,
    };

    /// <summary>Outcomes of finishing, applying and cancelling, which the shell refuses one at a time rather than listing on screen.</summary>
    private string GuardSentence(GuardVerdict verdict) => verdict switch
    {
        GuardVerdict.NotCoordinator => Localiser.Text(StockCountStringKeys.RefusedNotCoordinator),
        GuardVerdict.LicenceLocked => Localiser.Text(StockCountStringKeys.RefusedLocked),
        _ => Localiser.Text(StockCountStringKeys.RefusedPermission),
    };

    private static Dictionary<string, string> Named(params (string Placeholder, string Text)[] values)
    {
        var dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (placeholder, text) in values)
        {
            dictionary[placeholder] = text;
        }
        return dictionary;
    }

    private void Say(string sentence)
    {
        refusal = string.Empty;
        notifier.Info(sentence);
        Refresh();
    }

    private void Refuse(string sentence)
    {
        refusal = sentence;
        Refresh();
    }

    private void ClearMessages()
    {
        refusal = string.Empty;
    }

    /// <summary>Identity of the sheet on screen, for the keyboard router; match on this, since the sheet is read afresh each time.</summary>
    public Guid OpenSheetUid => sheet?.Uid ?? Guid.Empty;

    /// <summary>The current page of those lines, the only ones the list shows.</summary>
    public ObservableCollection<CountLineViewModel> PageLines => pagedLines.Page;

    /// <summary>The page on the list now, counted from zero.</summary>
    public int LinePageIndex
    {
        get => pagedLines.PageIndex;
        set
        {
            if (value == pagedLines.PageIndex)
            {
                return;
            }
            // Readings typed on the current page are stored before the page turns. Turning the
            // page swaps the rows on view, and unrecorded readings would otherwise be lost.
            FlushUnrecorded();
            pagedLines.PageIndex = value;
            Notify(nameof(LinePageIndex));
        }
    }

    /// <summary>How many pages the sheet's lines fill.</summary>
    public int LinePageCount => pagedLines.PageCount;

    /// <summary>How many lines the sheet shows across all pages.</summary>
    public int LineTotalRows => pagedLines.TotalRows;

    /// <summary>Moves the page so a line is on screen, for the move the operator asked for; false when the line is not on this sheet.</summary>
    public bool ShowLine(CountLineViewModel line)
    {
        ArgumentNullException.ThrowIfNull(line);
        int at = Lines.IndexOf(line);
        if (at < 0)
        {
            return false;
        }
        // Integer division gives the page. For example, the line at index 60 falls on page 2 of 25
        // lines each.
        LinePageIndex = at / LinePageSize;
        return true;
    }

    private void FlushUnrecorded()
    {
        foreach (var line in unrecorded.ToArray())
        {
            RecordQuietly(line);
        }
    }

    /// <summary>Whether expected quantities are hidden while counting.</summary>
    public bool IsBlind { get; private set; }

    public bool ShowsExpected => IsCounting && !IsBlind;
    public bool ShowsBlindLines => IsCounting && IsBlind;
    public bool ShowsFacts => IsReview || IsRecord;
    public bool ShowsCostDifferences => ShowsDifferences && ShowsCost;
    public bool ShowsPlainDifferences => ShowsDifferences && !ShowsCost;
    public bool HasDisclosure => disclosure.Count > 0 || (sheet is not null && (IsReview || IsRecord));
    public bool HasDifferences => Lines.Count > 0;
    public bool IsMatched => (IsReview || IsRecord) && Lines.Count == 0;
    public bool ShowsDifferences => (IsReview || IsRecord) && Lines.Count > 0;
    public bool CanFinish => sheet is { AcceptsReadings: true };
    public bool CanRecount => CanReview && sheet is { Status: StockCountStatus.Counted or StockCountStatus.Reviewed } && Lines.Count > 0;
    public bool ShowsApply => CanApply && IsReview && sheet is { IsOpen: true };
    public bool ShowsCancel => CanCreate && sheet is { IsOpen: true };
    public bool CanImport => sheet is { AcceptsReadings: true };
    public bool CanExport => sheet is not null;

    /// <summary>Whether an adjustment stands on this applied sheet, so the deep-link to its record makes sense.</summary>
    public bool HasAdjustment => sheet is { Status: StockCountStatus.Applied, AdjustmentUid: not null };

    /// <summary>Bulk-edit link label, read by the host each time the sheet changes.</summary>
    public string EditInBulkLabel => BulkEdit.Label;

    /// <summary>Whether the bulk-edit link is offered: only on a sheet, and only where a route to the grid is attached.</summary>
    public bool CanEditInBulk => CanExport && BulkEdit.IsAttached;

    /// <summary>Opens this sheet in the editable cell grid and reports whether the grid took it.</summary>
    public bool EditInBulk()
    {
        if (sheet?.Uid is not { } uid)
        {
            return false;
        }
        return BulkEdit.Open(uid);
    }

    /// <summary>The title of the open sheet, which is also its document number until a name is typed.</summary>
    public string SheetTitle => sheet is null ? string.Empty : sheet.Name.Length > 0 ? sheet.Name : sheet.DocumentNumber;

    /// <summary>Where the sheet stands now, named beside its number in the band and on its row in the index.</summary>
    public string SheetBadge => sheet is null ? string.Empty : StatusNameOf(sheet.Status);
    public StatusTone SheetBadgeTone => sheet is null ? StatusTone.Neutral : ToneOf(sheet.Status);

    public string SheetAside => sheet is null
        ? string.Empty
        : Localiser.Text(StockCountStringKeys.Aside, Named(("number", sheet.DocumentNumber), ("date", Formatter.BusinessDate(sheet.BusinessDay))));

    /// <summary>Counted against everything the sheet records, the one measure the operator checks against the paper.</summary>
    public string CountedOfTotal => sheet is null
        ? string.Empty
        : Localiser.Text(StockCountStringKeys.CountedOfTotal, Named(("counted", Formatter.Count(sheet.CountedLines)), ("total", Formatter.Count(sheet.Sheet.Count))));

    public string ScanText
    {
        get => scanText;
        set { scanText = value ?? string.Empty; scanFilter.Observe(scanText); }
    }

    public bool HasScanInfo => ScanInfoLead.Length > 0;

    public bool HasPackProducts => packs.Products.Count > 0;

    /// <summary>How the open sheet's products name other packagings; <see cref="PackStockLabels.Plain"/> until a sheet is open.</summary>
    private PackStockLabels Labels => packLabels ??= PackStockLabels.Plain(Formatter);

    /// <summary>Scan mode: true adds to what is counted, false replaces it.</summary>
    public bool ScanAccumulates
    {
        get => scanAccumulates;
        set { scanAccumulates = value; Notify(nameof(ScanAccumulates)); Notify(nameof(SelectedScanMode)); }
    }

    public CountChoiceViewModel? SelectedScanMode
    {
        // The getter relies on ScanModes holding exactly the two modes, adds first. Until then it
        // gives null.
        get => ScanModes.Count == 2 ? ScanModes[scanAccumulates ? 0 : 1] : null;
        set { if (value is not null) { ScanAccumulates = value.Key == ScanAdds; } }
    }

    /// <summary>Set when opening counting and when verdict calls for scan focus; raised as an edge.</summary>
    public bool FocusScan { get; set; }

    /// <summary>Which way a product is found; either way the focus goes back to the entry.</summary>
    public CountChoiceViewModel? SelectedFindMode
    {
        get => FindModes.Count == 2 ? FindModes[findsByName ? FindByName : FindByCode] : null;
        set
        {
            // Choosing the mode already in force does nothing. Focus goes back to the entry only
            // on a real change.
            if (value is null || value.Key == FindByName == findsByName)
            {
                return;
            }
            findsByName = value.Key == FindByName;
            FocusScan = true;
            Notify(nameof(SelectedFindMode));
            Notify(nameof(FindsByName));
            Notify(nameof(FindsByCode));
            Notify(nameof(FindLabel));
        }
    }

    public bool FindsByCode => !findsByName;
    public bool FindsByName => findsByName && Picking is not null;

    /// <summary>Whether a product can be found by its name at all; false only where there is no picking service.</summary>
    public bool CanFindByName => Picking is not null;

    public string FindLabel => findsByName ? Localiser.Text(StockCountStringKeys.FindByNameLabel) : Localiser.Text(StockCountStringKeys.ScanLabel);
    public string FindModeLabel => Localiser.Text(StockCountStringKeys.FindModeLabel);

    /// <summary>The picker's source.</summary>
    public IProductPicking? Picking => services.Picking;

    /// <summary>The picker's strings.</summary>
    public ProductPickerWords ProductWords => productWords ?? (productWords = new ProductPickerWords(Localiser, Formatter, null, null, null, false));
    public string PickerPlaceholder => Localiser.Text(StockCountStringKeys.FindByNamePlaceholder);
    public string PickerName => Localiser.Text(StockCountStringKeys.FindByNameLabel);
    public string PickerClear => Localiser.Text(StockCountStringKeys.FindByNameClear);

    /// <summary>The product picked in the dropdown; picking one counts it the same way a scanned code does.</summary>
    public ProductPick? PickedProduct
    {
        get => pickedProduct;
        set
        {
            if (Equals(pickedProduct, value))
            {
                return;
            }
            pickedProduct = value;
            if (value is not null)
            {
                RecordPicked(value.Uid);
                // The pick is cleared after a yield. The dropdown then empties once the current
                // selection change has finished, and picking the same product again counts it
                // again.
                ClearPickedAsync();
            }
        }
    }

    private async Task ClearPickedAsync()
    {
        await Task.Yield();
        pickedProduct = null;
        Notify(nameof(PickedProduct));
    }

    /// <summary>Counts by product reference, the pick path; false on a sheet that does not accept readings.</summary>
    public bool RecordPicked(Guid productUid)
    {
        if (sheet is not { AcceptsReadings: true })
        {
            return false;
        }
        FocusScan = true;
        Quantity? quantity = null;
        // A typed quantity that cannot be read stops the pick, so nothing is counted with a figure
        // the operator did not mean.
        if (ScanQuantity.Trim().Length > 0 && !TryReadQuantity(ScanQuantity, sheet, out quantity, productUid))
        {
            Refuse(Localiser.Text(StockCountStringKeys.Unreadable));
            return false;
        }
        var result = services.Scanner.SubmitProduct(sheet.Uid, productUid, scanAccumulates, quantity);
        switch (result.Verdict)
        {
            case CountScanVerdict.Recorded:
                ScanQuantity = string.Empty;
                justCounted = (result.ProductUid, sheet.Sheet.FirstOrDefault(line => line.ProductUid == result.ProductUid)?.BatchUid);
                ClearScanInfo();
                AfterRecord(sheet.Uid);
                return true;
            case CountScanVerdict.NeedsBatch:
                OpenBatchChooser(string.Empty, quantity, result);
                return false;
            default:
                Refuse(ScanSentence(result));
                return false;
        }
    }

    public bool ShowsFilters => IsCounting && services.Filter is not null;

    public IReadOnlyList<PickerOption> FilterCategories
    {
        get => filterCategories;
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

    /// <summary>Whether the list is cut down by the filter.</summary>
    public bool IsNarrowed => narrowedTo is not null;

    public string FilterCategoryLabel => Localiser.Text(StockCountStringKeys.ScopeCategory);
    public string FilterBrandLabel => Localiser.Text(StockCountStringKeys.ScopeBrand);
    public string FilterSupplierLabel => Localiser.Text(StockCountStringKeys.ScopeSupplier);
    public string AnyCategoryLabel => Localiser.Text(StockCountStringKeys.AnyCategory);
    public string AnyBrandLabel => Localiser.Text(StockCountStringKeys.AnyBrand);
    public string AnySupplierLabel => Localiser.Text(StockCountStringKeys.AnySupplier);
    public string SubjectSearchLabel => Localiser.Text(StockCountStringKeys.SubjectSearch);
    public string SubjectNoMatches => Localiser.Text(StockCountStringKeys.SubjectNoMatches);
    public string SubjectClearLabel => Localiser.Text(StockCountStringKeys.SubjectClear);
    public string SubjectPlaceholder => Localiser.Text(StockCountStringKeys.SubjectPlaceholder);

    /// <summary>Shown lines and total lines, so a filtered list is never mistaken for the whole count.</summary>
    public string NarrowedText => narrowedTo is not null && sheet is not null
        ? Localiser.Text(
            StockCountStringKeys.NarrowedTo,
            Named(("shown", Formatter.Count(Lines.Count)), ("total", Formatter.Count(sheet.Sheet.Count))))
        : string.Empty;

    public bool HasNarrowedText => NarrowedText.Length > 0;

    private void Narrow(ref IReadOnlyList<PickerOption> field, IReadOnlyList<PickerOption>? value, string name)
    {
        field = value ?? Array.Empty<PickerOption>();
        Notify(name);
        if (sheet is null || services.Filter is null)
        {
            return;
        }
        // A re-render discards any legible value, so pending readings are recorded first.
        FlushUnrecorded();
        var narrowed = new CountFilter(
            filterCategories.Select(option => (Guid)option.Key).ToArray(),
            filterBrands.Select(option => (Guid)option.Key).ToArray(),
            filterSuppliers.Select(option => (Guid)option.Key).ToArray());
        // An empty filter means no narrowing at all (null), not a match of nothing. The match is
        // run against the sheet's own location.
        narrowedTo = narrowed.IsEmpty ? null : services.Filter.Match(narrowed, sheet.LocationUid).ToHashSet();

        // The pager is emptied before the repaint so the narrowed list starts again at its first
        // page.
        pagedLines.Clear();
        RenderSheet();
    }

    private void ResetFilters()
    {
        filterCategories = Array.Empty<PickerOption>();
        filterBrands = Array.Empty<PickerOption>();
        filterSuppliers = Array.Empty<PickerOption>();
        narrowedTo = null;
        Notify(nameof(FilterCategories));
        Notify(nameof(FilterBrands));
        Notify(nameof(FilterSuppliers));
    }

    private void LoadFilterOptions()
    {
        if (services.Filter is null)
        {
            return;
        }
        CategoryOptions = services.Categories.List().Select(category => new PickerOption(category.Uid, category.Name)).ToArray();
        BrandOptions = services.Brands.List().Select(brand => new PickerOption(brand.Uid, brand.Name)).ToArray();
        SupplierOptions = services.Suppliers.List(TalroVia.Application.Procurement.SupplierQuery.Active(500)).Select(supplier => new PickerOption(supplier.Uid, supplier.Name)).ToArray();
        Notify(nameof(CategoryOptions));
        Notify(nameof(BrandOptions));
        Notify(nameof(SupplierOptions));
    }

    /// <summary>Whether the line is counted but not yet recorded.</summary>
    public bool IsUnrecorded(CountLineViewModel line) => unrecorded.Contains(line);

    /// <summary>The counted line before or after it on the surface, for the page's own arrow keys; the neighbour may lie on another page.</summary>
    public CountLineViewModel? NeighbourOf(CountLineViewModel line, int step)
    {
        ArgumentNullException.ThrowIfNull(line);
        int at = Lines.IndexOf(line);
        int next = at + step;
        // This returns null at either end of the list, or when the line is not shown at all.
        return at >= 0 && next >= 0 && next < Lines.Count ? Lines[next] : null;
    }

    public bool IsBatchOpen { get; private set; }
    public CountBatchChoiceViewModel? SelectedBatch { get; set; }

    public bool IsApplyOpen { get; private set; }

    public bool HasUncounted => UncountedChoices.Count > 0;

    public CountChoiceViewModel? SelectedUncounted
    {
        get => uncountedChoice;
        set
        {
            if (value is null)
            {
                return;
            }
            uncountedChoice = value;
            // The zeroing flag follows the choice. A null choice from the view leaves the last one
            // in place.
            UncountedToZero = value.Key == ZeroUncounted;
        }
    }

    public bool UncountedToZero { get; set; }

    public bool IsCancelOpen { get; private set; }

    public void Select(Guid uid)
    {
        SelectAsync(uid);
    }

    /// <summary>
    /// Starts the count the new-count sheet describes — its location, name, scope and whether zero stock is listed —
    /// and opens it for counting. A refusal stays on the sheet; a scope that needs a subject asks for one first.
    /// </summary>
    public async Task OpenAsync(CancellationToken cancellationToken = default)
    {
        if (!isNewOpen || !CanCreate)
        {
            return;
        }
        if (Location is not { } place)
        {
            NewRefusal = Localiser.Text(StockCountStringKeys.LocationLabel);
            Refresh();
            return;
        }
        var kind = (CountScopeKind)(scopeKind?.Key ?? (int)CountScopeKind.Location);
        CountScope scope;
        if (kind is CountScopeKind.Category or CountScopeKind.Brand or CountScopeKind.Supplier)
        {
            // These scopes count the products of one or more chosen subjects.
            if (selectedSubjects.Count == 0)
            {
                SubjectMessage = Localiser.Text(StockCountStringKeys.ChooseSubject);
                Refresh();
                return;
            }
            var subjects = selectedSubjects.Select(option => option.Key).OfType<Guid>().ToArray();
            scope = new CountScope(kind, subjects.FirstOrDefault(), subjects);
        }
        else
        {
            scope = new CountScope(kind);
        }
        var actor = services.Actor.Invoke();
        if (actor is null)
        {
            return;
        }
        var outcome = await services.Open.InvokeAsync(actor,
            new NewStockCount(place.Uid, Name.Trim(), Array.Empty<Guid>(), false, scope, IncludeZeroStock), cancellationToken).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            NewRefusal = GuardSentence(outcome.Verdict);
            Refresh();
            return;
        }
        if (!outcome.Result.Applied)
        {
            NewRefusal = CountSentence(outcome.Result);
            Refresh();
            return;
        }
        isNewOpen = false;
        NewRefusal = string.Empty;
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        await SelectAsync(outcome.Result.CountUid).ConfigureAwait(true);
        Say(Localiser.Text(StockCountStringKeys.Opened));
    }

    /// <summary>Marks a counted sheet as reviewed and reads it again; a refusal is said and the sheet stays as it is.</summary>
    private async Task MarkReviewedAsync(Guid countUid)
    {
        var actor = services.Actor.Invoke();
        if (actor is null)
        {
            return;
        }
        var outcome = await services.MarkReviewed.InvokeAsync(actor, CountTransition.Of(countUid), CancellationToken.None).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Refuse(GuardSentence(outcome.Verdict));
            return;
        }
        if (!outcome.Result.Applied)
        {
            Refuse(CountSentence(outcome.Result));
            return;
        }
        await SelectAsync(countUid).ConfigureAwait(true);
    }

    /// <summary>Opens a sheet in the mode its status calls for.</summary>
    public Task SelectAsync(Guid uid)
    {
        // Messages, disclosure, the last counted line and the scan panel are all reset before the
        // sheet is read, so nothing from the previous sheet stays on screen.
        ClearMessages();
        disclosure.Clear();
        justCounted = null;
        sheet = services.Counts.Find(uid);
        ClearScanInfo();
        // An unknown uid drops the page back to the list with a refusal. The mode is set before
        // Refuse repaints.
        if (sheet is null)
        {
            Mode = StockCountsMode.List;
            Refuse(Localiser.Text(StockCountStringKeys.UnknownCount));
            return Task.CompletedTask;
        }
        LoadPacks(sheet);
        ResetFilters();
        LoadFilterOptions();
        pagedLines.Clear();
        findsByName = false;
        pickedProduct = null;
        // The name picker is limited to the products already on this sheet.
        ProductScope = new ProductPickScope(ProductSearchScope.All, true, false, 0, sheet.Sheet.Select(line => line.ProductUid).ToHashSet(), false);
        Notify(nameof(SelectedFindMode));
        Notify(nameof(FindsByName));
        Notify(nameof(FindsByCode));
        Notify(nameof(FindLabel));
        Notify(nameof(ProductScope));
        // A sheet under review opens read-only as Finished for operators who may not review.
        // Applied and cancelled sheets open as a record.
        Mode = sheet.Status switch
        {
            StockCountStatus.InProgress => StockCountsMode.Counting,
            StockCountStatus.Counted or StockCountStatus.Reviewed => CanReview ? StockCountsMode.Review : StockCountsMode.Finished,
            _ => StockCountsMode.Record,
        };
        // The disclosure must be read before RenderSheet, because the difference rows and their
        // values are built from it.
        if (Mode is StockCountsMode.Review or StockCountsMode.Record)
        {
            ReadDisclosure();
        }
        if (Mode == StockCountsMode.Counting)
        {
            FocusScan = true;
        }
        RenderSheet();
        // Opening a sheet that is UnderReview in review mode marks it reviewed. A sheet that is
        // already Corrected is not marked again.
        if (Mode == StockCountsMode.Review && sheet.Status == StockCountStatus.Counted)
        {
            return MarkReviewedAsync(sheet.Uid);
        }
        return Task.CompletedTask;
    }

    /// <summary>Counts the code in the scan box, with the typed quantity when there is one.</summary>
    public bool Scan()
    {
        // Readings typed but not yet stored are recorded first, because the scan repaints the sheet.
        FlushUnrecorded();
        if (sheet is not { AcceptsReadings: true } current)
        {
            return false;
        }
        // The scan-run flag is read before the text is stripped and cleared. It is passed back
        // only when the code does not resolve.
        bool scanRun = scanFilter.IsScanRun;
        string code = scanFilter.Strip(ScanText);
        ScanText = string.Empty;
        FocusScan = true;
        Quantity? quantity = null;
        // The typed quantity is checked only when the code resolves to a product for the current
        // actor. Otherwise the scan goes ahead without a quantity and the scanner's verdict
        // decides.
        if (ScanQuantity.Trim().Length > 0
            && services.Actor.Invoke() is { } actor
            && services.Scanner.ResolveScan(actor, code) is { } target)
        {
            // A scanned pack reads the typed number as packs of that level. A plain code reads it
            // by the product's unit.
            bool read = target.Pack is { } pack
                ? TryReadPacks(ScanQuantity, pack, target.ProductUid, current, out quantity)
                : TryReadQuantity(ScanQuantity, current, out quantity, target.ProductUid);
            if (!read)
            {
                Refuse(Localiser.Text(StockCountStringKeys.Unreadable));
                return false;
            }
        }
        var result = services.Scanner.Submit(current.Uid, code, scanAccumulates, quantity);
        switch (result.Verdict)
        {
            case CountScanVerdict.Recorded:
                ScanQuantity = string.Empty;
                // The line marked as just counted is the first sheet line of that product. Where a
                // product has several batch lines, that is the earliest of them.
                justCounted = (result.ProductUid, current.Sheet.FirstOrDefault(line => line.ProductUid == result.ProductUid)?.BatchUid);
                SayPackScan(result);
                AfterRecord(current.Uid);
                return true;
            case CountScanVerdict.NeedsBatch:
                OpenBatchChooser(code, quantity, result);
                return false;
            // Empty input is refused silently; the page only repaints.
            case CountScanVerdict.Ignored:
                Refresh();
                return false;
            default:
                scanFilter.ReportUnresolved(scanRun);
                Refuse(ScanSentence(result));
                return false;
        }
    }

    /// <summary>
    /// Counts the scan the batch chooser was opened for against the chosen batch, with the code, quantity and mode
    /// in force when it was scanned; false while there is nothing to record.
    /// </summary>
    public bool RecordBatch()
    {
        if (!IsBatchOpen || SelectedBatch is not { } choice || sheet is not { AcceptsReadings: true } current)
        {
            return false;
        }
        var result = pendingCode.Length > 0
            ? services.Scanner.Submit(current.Uid, pendingCode, pendingAccumulates, pendingQuantity, choice.BatchUid)
            : services.Scanner.SubmitProduct(current.Uid, pendingProduct, pendingAccumulates, pendingQuantity, choice.BatchUid);
        IsBatchOpen = false;
        FocusScan = true;
        if (result.Verdict != CountScanVerdict.Recorded)
        {
            Refuse(ScanSentence(result));
            return false;
        }
        ScanQuantity = string.Empty;
        justCounted = (result.ProductUid, choice.BatchUid);
        SayPackScan(result);
        AfterRecord(current.Uid);
        return true;
    }

    public void CancelBatch()
    {
        IsBatchOpen = false;
        FocusScan = true;
        Refresh();
    }

    /// <summary>Records one line and repaints the sheet.</summary>
    public bool Record(CountLineViewModel line) => RecordCore(line, true);

    /// <summary>Records one line the moment a reading is legible; silent, unlike <see cref="Record"/>, because moving the focus off the line decides that.</summary>
    public bool RecordQuietly(CountLineViewModel line) => RecordCore(line, false);

    /// <summary>
    /// Both record paths share this body. The redraw path repaints every line, which drops whatever
    /// the operator has typed on other rows. The quiet path touches only this row: it re-reads the
    /// sheet, drops the row from the unrecorded set and shows its difference.
    /// </summary>
    private bool RecordCore(CountLineViewModel line, bool redraw)
    {
        ArgumentNullException.ThrowIfNull(line);
        if (sheet is not { AcceptsReadings: true } current)
        {
            return false;
        }
        Quantity? quantity = null;
        if (line.HasBoxes)
        {
            if (!line.TryReadBoxes(out quantity))
            {
                Refuse(Localiser.Text(StockCountStringKeys.Unreadable));
                return false;
            }
        }
        else if (line.Entry.Trim().Length > 0)
        {
            if (!TryReadQuantity(line.Entry, current, out quantity, line.ProductUid))
            {
                Refuse(Localiser.Text(StockCountStringKeys.Unreadable));
                return false;
            }
        }

        // A null quantity goes through as it is. Lines with no boxes and a blank entry send no
        // figure at all, and the store decides what an empty reading means. A false result means
        // the sheet no longer accepts readings.
        if (!services.Counts.Record(new CountEntry(current.Uid, line.ProductUid, quantity, services.Actor.Invoke()?.UserUid ?? Guid.Empty, false, line.BatchUid)))
        {
            Refuse(Localiser.Text(StockCountStringKeys.NotOpen));
            return false;
        }
        justCounted = (line.ProductUid, line.BatchUid);
        if (redraw)
        {
            AfterRecord(current.Uid);
            return true;
        }
        // The disclosure is cleared because a new reading changes the differences it was read for.
        // It is read again on the next review or apply.
        disclosure.Clear();
        refusal = string.Empty;
        // This keeps the old sheet if the re-read finds nothing, so the quiet path never leaves
        // the page with a null sheet while counting.
        sheet = services.Counts.Find(current.Uid) ?? current;
        // Removing the row here is what lets IsDirty fall back to false once every typed row has
        // been stored.
        unrecorded.Remove(line);
        ShowCountingDifference(line, sheet.Sheet.FirstOrDefault(each => each.ProductUid == line.ProductUid && each.BatchUid == line.BatchUid));
        Refresh();
        return true;
    }

    /// <summary>Finishing keeps the operator's session: the action names which permission it asks for, so the identity is carried without reading it again at the call.</summary>
    public async Task<StockCountVerdict> FinishAsync(CancellationToken cancellationToken = default)
    {
        if (sheet is not { } current)
        {
            return StockCountVerdict.UnknownCount;
        }
        // Readings typed but not yet stored are recorded before the count closes.
        FlushUnrecorded();
        var actor = services.Actor.Invoke();
        if (actor is null)
        {
            return StockCountVerdict.UnknownCount;
        }
        var outcome = await services.Finish.InvokeAsync(actor, CountTransition.Of(current.Uid), cancellationToken).ConfigureAwait(true);
        // A refusal by the guard is reported as NotOpen to the caller. The sentence shown says the
        // real reason.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Refuse(GuardSentence(outcome.Verdict));
            return StockCountVerdict.NotOpen;
        }
        if (!outcome.Result.Applied)
        {
            Refuse(CountSentence(outcome.Result));
            return outcome.Result.Verdict;
        }
        await SelectAsync(current.Uid).ConfigureAwait(true);
        Say(Localiser.Text(StockCountStringKeys.Finished));
        return outcome.Result.Verdict;
    }

    /// <summary>Reads the same snapshot back: the disclosure at its server-frozen instant; nothing moves.</summary>
    public bool Review()
    {
        if (sheet is null || !CanReview)
        {
            return false;
        }
        Mode = sheet.IsOpen ? StockCountsMode.Review : StockCountsMode.Record;
        ReadDisclosure();
        RenderSheet();
        return true;
    }

    /// <summary>Back to counting with the lines that differ; everything else stays as counted.</summary>
    public async Task<StockCountVerdict> RecountAsync(CancellationToken cancellationToken = default)
    {
        if (sheet is not { } current)
        {
            return StockCountVerdict.UnknownCount;
        }
        var actor = services.Actor.Invoke();
        if (actor is null)
        {
            return StockCountVerdict.UnknownCount;
        }
        // Only counted lines whose difference is not zero go back for recount. Products with
        // several batch lines are listed once.
        var products = current.Sheet
            .Where(line => line.Counted is not null && !line.DifferenceFor(false).IsZero)
            .Select(line => line.ProductUid)
            .Distinct()
            .ToArray();
        var outcome = await services.Recount
            .InvokeAsync(actor, new CountTransition(current.Uid, products), cancellationToken)
            .ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Refuse(GuardSentence(outcome.Verdict));
            return StockCountVerdict.NotOpen;
        }
        if (!outcome.Result.Applied)
        {
            Refuse(CountSentence(outcome.Result));
            return outcome.Result.Verdict;
        }
        await SelectAsync(current.Uid).ConfigureAwait(true);
        Say(Localiser.Text(StockCountStringKeys.RecountOpened, Named(("lines", Formatter.Count(outcome.Result.MovedLines)))));
        return outcome.Result.Verdict;
    }

    public void BeginApply()
    {
        if (!CanApply || sheet is not { IsOpen: true })
        {
            return;
        }
        // The disclosure is read only if it is not already held. The apply summary below needs
        // movement since each line's snapshot.
        if (disclosure.Count == 0)
        {
            ReadDisclosure();
        }

        int changed = 0;
        var net = Money.Zero(services.Currency);
        foreach (var line in sheet.Sheet.Where(line => line.Counted is not null))
        {
            // The delta to apply is the difference less what moved while the line was being
            // counted. A line explained by sales moves nothing.
            var delta = line.AppliedDeltaFor(false, MovedUnder(line));
            if (!delta.IsZero)
            {
                changed++;
                net += ValueOf(line, delta);
            }
        }
        ApplySentence = ShowsCost
            ? Localiser.Plural(
                StockCountStringKeys.ApplySentence, changed,
                Named(("lines", Formatter.Count(changed)), ("net", Formatter.Amount(net))))
            : Localiser.Plural(StockCountStringKeys.ApplySentenceNoCost, changed, Named(("lines", Formatter.Count(changed))));

        UncountedChoices.Clear();
        // Uncounted lines that expect zero are left out. Zeroing them would change nothing.
        var uncounted = sheet.Sheet.Where(line => line.Counted is null && !line.Expected.IsZero).ToArray();
        if (uncounted.Length > 0)
        {
            var removed = Money.Zero(services.Currency);
            foreach (var line in uncounted)
            {
                // Zeroing removes all expected stock. For example, 4 units at a cost of 2.50 come
                // to −10.00 in the net.
                removed += ValueOf(line, -line.Expected.ToBase());
            }
            string removedUnits = SumByUnit(uncounted.Select(line => line.Expected.ToBase()));
            string second = ShowsCost
                ? Localiser.Text(StockCountStringKeys.ZeroLine, Named(("units", removedUnits), ("value", Formatter.Amount(removed))))
                : Localiser.Text(StockCountStringKeys.ZeroLineNoCost, Named(("units", removedUnits)));
            UncountedChoices.Add(new CountChoiceViewModel(LeaveUncounted, Guid.Empty, Localiser.Text(StockCountStringKeys.LeaveTitle), Localiser.Text(StockCountStringKeys.LeaveLine)));
            UncountedChoices.Add(new CountChoiceViewModel(ZeroUncounted, Guid.Empty, Localiser.Text(StockCountStringKeys.ZeroTitle), second));
        }
        // Each apply dialog starts on "leave uncounted", the first choice, whatever was picked
        // last time.
        UncountedToZero = false;
        uncountedChoice = UncountedChoices.FirstOrDefault();
        UncountedHeading = Localiser.Plural(
            StockCountStringKeys.UncountedHeading,
            uncounted.Length,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["lines"] = Formatter.Count(uncounted.Length) });
        IsApplyOpen = true;
        Refresh();
    }

    public async Task<StockCountVerdict> ApplyAsync(CancellationToken cancellationToken = default)
    {
        if (sheet is not { } current)
        {
            return StockCountVerdict.UnknownCount;
        }
        var actor = services.Actor.Invoke();
        if (actor is null)
        {
            return StockCountVerdict.UnknownCount;
        }
        // The dialog closes before the await, so a second Enter cannot apply twice.
        IsApplyOpen = false;
        Refresh();
        var result = await services.Apply
            .Invoke(actor, new ApplyStockCount(current.Uid, UncountedToZero), cancellationToken)
            .ConfigureAwait(true);
        var outcome = result.Outcome;
        // An apply that needed approval but did not get it explains the approval outcome rather
        // than the permission.
        if (outcome.Verdict == GuardVerdict.ApprovalRequired)
        {
            Refuse(ApprovalSentence(result.Approval));
            return StockCountVerdict.UnknownCount;
        }
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Refuse(GuardSentence(outcome.Verdict));
            return StockCountVerdict.UnknownCount;
        }
        var applied = outcome.Result;
        if (!applied.Applied)
        {
            // When the apply is refused, the sheet is re-read so its status and lines show what
            // the server holds now.
            sheet = services.Counts.Find(current.Uid) ?? current;
            RenderSheet();
            Refuse(CountSentence(applied));
            return applied.Verdict;
        }
        // The list is reloaded before the sheet is reopened, so the chip counts already reflect
        // the new status.
        Reload();
        await SelectAsync(current.Uid).ConfigureAwait(true);
        Say(Localiser.Text(StockCountStringKeys.Applied, Named(("adjustment", applied.AdjustmentNumber))));
        return applied.Verdict;
    }

    public void BeginCancel()
    {
        if (!CanCreate || sheet is not { IsOpen: true } open)
        {
            return;
        }
        CancelSentence = Localiser.Text(
            StockCountStringKeys.CancelSentence,
            Named(("counted", Formatter.Count(open.CountedLines))));
        IsCancelOpen = true;
        Refresh();
    }

    public async Task<StockCountVerdict> CancelAsync(CancellationToken cancellationToken = default)
    {
        if (sheet is not { } current)
        {
            return StockCountVerdict.UnknownCount;
        }
        var actor = services.Actor.Invoke();
        if (actor is null)
        {
            return StockCountVerdict.UnknownCount;
        }
        // The cancel dialog is closed before the await, for the same reason as apply.
        IsCancelOpen = false;
        var outcome = await services.Cancel.InvokeAsync(actor, CountTransition.Of(current.Uid), cancellationToken).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Refuse(GuardSentence(outcome.Verdict));
            return StockCountVerdict.NotOpen;
        }
        if (!outcome.Result.Applied)
        {
            Refuse(CountSentence(outcome.Result));
            return outcome.Result.Verdict;
        }
        Reload();
        await SelectAsync(current.Uid).ConfigureAwait(true);
        Say(Localiser.Text(StockCountStringKeys.Cancelled, Named(("number", current.DocumentNumber))));
        return outcome.Result.Verdict;
    }

    public async Task<CountExportOutcome> ExportAsync(CancellationToken cancellationToken = default)
    {
        if (sheet is not { } current)
        {
            return CountExportOutcome.Refused(CountExportVerdict.UnknownCount);
        }
        var actor = services.Actor.Invoke();
        if (actor is null)
        {
            return CountExportOutcome.Refused(CountExportVerdict.UnknownCount);
        }
        var outcome = await services.Export.InvokeAsync(actor, current.Uid, cancellationToken).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Refuse(GuardSentence(outcome.Verdict));
            return CountExportOutcome.Refused(CountExportVerdict.UnknownCount);
        }
        // Anything other than an export with lines is shown as nothing to export. An export with
        // lines is said once its file is saved (SayExported).
        if (outcome.Result.Verdict != CountExportVerdict.Exported)
        {
            Refuse(Localiser.Text(StockCountStringKeys.NothingToExport));
        }
        return outcome.Result;
    }

    /// <summary>Says how many lines the sheet saved, once its file is written.</summary>
    public void SayExported(CountExportOutcome sheet) =>
        Say(Localiser.Text(StockCountStringKeys.Exported, Named(("lines", Formatter.Count(sheet.Lines)))));

    public async Task<CountImportVerdict> ImportAsync(string text, CancellationToken cancellationToken = default)
    {
        if (sheet is not { } current)
        {
            return CountImportVerdict.UnknownCount;
        }
        var actor = services.Actor.Invoke();
        if (actor is null)
        {
            return CountImportVerdict.UnknownCount;
        }
        var outcome = await services.Import
            .InvokeAsync(actor, new CountImportRequest(current.Uid, text ?? string.Empty), cancellationToken)
            .ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Refuse(GuardSentence(outcome.Verdict));
            return CountImportVerdict.NotOpen;
        }
        // The sheet is reopened whether or not the import wrote, so anything it did store is
        // shown.
        await SelectAsync(current.Uid).ConfigureAwait(true);
        string sentence = ImportSentence(outcome.Result);
        if (outcome.Result.Wrote)
        {
            Say(sentence);
        }
        else
        {
            Refuse(sentence);
        }
        return outcome.Result.Verdict;
    }

    /// <summary>Opens the adjustment that an applied sheet produced; false on a sheet that moved nothing or when Adjustments cannot be resolved.</summary>
    public bool OpenAdjustment()
    {
        if (sheet is { AdjustmentUid: { } uid })
        {
            return services.Route(StockIntent.Adjustment(uid));
        }
        return false;
    }

    public async Task<CountCommand> HandleAsync(ShortcutChord chord, CancellationToken cancellationToken = default)
    {
        bool none = chord.Modifiers == ShortcutModifiers.None;
        // While the leave question is open, no shortcut reaches the page.
        if (LeaveQuestion.IsOpen)
        {
            return CountCommand.None;
        }
        if (isNewOpen)
        {
            if (Is(SalesCommand.PageSaveAndAdd, chord))
            {
                await OpenAsync(cancellationToken).ConfigureAwait(true);
                return CountCommand.Start;
            }
        }
        else if (IsApplyOpen)
        {
            if (none && chord.Key == ShortcutKey.Enter)
            {
                await ApplyAsync(cancellationToken).ConfigureAwait(true);
                return CountCommand.Apply;
            }
        }
        else if (IsCancelOpen)
        {
            if (none && chord.Key == ShortcutKey.Enter)
            {
                await CancelAsync(cancellationToken).ConfigureAwait(true);
                return CountCommand.ConfirmCancel;
            }
        }
        else if (IsBatchOpen)
        {
            // The batch chooser takes only a bare Enter. Every other key is swallowed while it is
            // open.
            return none && chord.Key == ShortcutKey.Enter && RecordBatch() ? CountCommand.RecordBatch : CountCommand.None;
        }
        else if (Mode == StockCountsMode.List && Is(SalesCommand.PageNew, chord) && CanCreate)
        {
            BeginNew();
            return CountCommand.NewCount;
        }
        else if (Mode == StockCountsMode.Counting && Is(SalesCommand.CountToggleMode, chord))
        {
            ScanAccumulates = !ScanAccumulates;
            return CountCommand.ToggleMode;
        }
        else if (Mode == StockCountsMode.Counting && Is(SalesCommand.PageSaveAndAdd, chord))
        {
            await FinishAsync(cancellationToken).ConfigureAwait(true);
            return CountCommand.Finish;
        }
        else if (Mode == StockCountsMode.Review && Is(SalesCommand.CountRecount, chord) && CanRecount)
        {
            await RecountAsync(cancellationToken).ConfigureAwait(true);
            return CountCommand.Recount;
        }
        else if (Mode == StockCountsMode.Review && Is(SalesCommand.PageSaveAndAdd, chord) && ShowsApply)
        {
            BeginApply();
            return CountCommand.BeginApply;
        }
        else if (Mode != StockCountsMode.List && none && chord.Key == ShortcutKey.Escape)
        {
            Back();
            return CountCommand.Back;
        }
        return CountCommand.None;
    }

    private bool Is(SalesCommand command, ShortcutChord chord) => PageKeys.Map.Matches(command, chord);

    /// <summary>Clears the disclosure and reloads the sheet after a reading so no stale figures stay on screen.</summary>
    private void AfterRecord(Guid countUid)
    {
        disclosure.Clear();
        refusal = string.Empty;
        sheet = services.Counts.Find(countUid);
        RenderSheet();
    }

    /// <summary>Confirmed discard of unsaved readings: the sheet is repainted from the store's copy.</summary>
    private void DiscardEntries()
    {
        unrecorded.Clear();
        if (sheet is not null)
        {
            RenderSheet();
        }
    }

    /// <summary>Paints the open sheet as the current mode shows it; stock quantities are read only while counting or reviewing and are nowhere else retained.</summary>
    private void RenderSheet()
    {
        // Clearing the unrecorded set here means any repaint throws away readings that were not
        // stored. Callers that want to keep them flush first.
        unrecorded.Clear();
        Lines.Clear();
        Facts.Clear();
        if (sheet is not { } current)
        {
            pagedLines.Clear();
            Refresh();
            return;
        }

        string unknownQuantity = Localiser.Text(StockCountStringKeys.NotCounted);
        string entry = Localiser.Text(StockCountStringKeys.EntryName);

        switch (Mode)
        {
            case StockCountsMode.Counting:
                // Counters who may not review count blind. Expected quantities and per-line
                // differences stay hidden from them.
                IsBlind = !CanReview;
                foreach (var line in current.Sheet)
                {
                    if (narrowedTo is null || narrowedTo.Contains(line.ProductUid))
                    {
                        Lines.Add(CountingRow(
                            current,
                            line.ProductUid,
                            line.BatchUid,
                            line.ProductName,
                            line.Counted,
                            IsBlind ? string.Empty : Formatter.Quantity(line.Expected),
                            unknownQuantity,
                            entry,
                            line));
                    }
                }
                break;
            case StockCountsMode.Review or StockCountsMode.Record:
                IsBlind = false;
                RenderDifferences(current);
                break;
            // A finished sheet the operator may not review paints no lines and stays blind.
            default:
                IsBlind = true;
                break;
        }
        // The pager gets a copy of the lines. Lines is then free to be cleared by the next repaint
        // without emptying the page on view.
        pagedLines.Replace(Lines.ToArray(), true);
        Notify(nameof(LinePageIndex));
        Notify(nameof(LinePageCount));
        Notify(nameof(LineTotalRows));
        Refresh();
    }

    /// <summary>The single line's difference under the legible row; quiet while blind or for an uncounted line.</summary>
    private void ShowCountingDifference(CountLineViewModel row, StockCountLine? line)
    {
        // The difference is kept quiet for blind counters and for lines not counted yet, so the
        // expected figure cannot be worked out from it.
        if (IsBlind || line is null || line.Counted is null)
        {
            row.Difference = string.Empty;
            row.DifferenceSign = QuantitySign.Zero;
            return;
        }
        var difference = line.DifferenceFor(false);
        row.Difference = Signed(difference);
        row.DifferenceSign = SignedQuantityCell.SignOf(difference.ToDecimal());
    }

    /// <summary>
    /// One line of the counting table: what is counted so far (or the not-counted word), the expected figure unless
    /// counting blind, and the entry box in the product's base unit; packagings are named beside the figures.
    /// </summary>
    private CountLineViewModel CountingRow(StockCount current, Guid productUid, Guid? batchUid, string productName,
        Quantity? counted, string expected, string notCounted, string entryName, StockCountLine line)
    {
        var unit = services.Stocked.Find(productUid)?.BaseUnit ?? line.Expected.Unit;
        var row = new CountLineViewModel(productUid, batchUid, productName, DetailOf(current, line),
            counted is { } found ? CountedWords(productUid, found) : notCounted, string.Empty)
        {
            Expected = expected,
            ExpectedPacks = expected.Length == 0 ? string.Empty : Labels.SecondaryOf(productUid, line.Expected),
            CountedPacks = counted is { } each ? Labels.SecondaryOf(productUid, each) : string.Empty,
            EntryName = entryName,
            EntryPlaceholder = unit.Code,
            EntryRule = CountRuleFor(unit),
            IsJustCounted = justCounted is { } last && last.Item1 == productUid && last.Item2 == batchUid,
            JustCounted = justCounted is { } recent && recent.Item1 == productUid && recent.Item2 == batchUid
                ? Localiser.Text(StockCountStringKeys.JustCounted) : string.Empty,
        };
        row.Edited += (_, _) =>
        {
            unrecorded.Add(row);
            Notify(nameof(IsDirty));
        };
        return row;
    }

    /// <summary>
    /// Reads a typed count of <paramref name="productUid"/> in its base unit (the sheet's unit where the product is
    /// not found); false while the text is not a count.
    /// </summary>
    private bool TryReadQuantity(string text, StockCount current, out Quantity? quantity, Guid productUid)
    {
        quantity = null;
        var unit = services.Stocked.Find(productUid)?.BaseUnit
            ?? current.Sheet.FirstOrDefault(line => line.ProductUid == productUid)?.Expected.Unit;
        if (!CountRuleFor(unit).TryRead(text.Trim(), out var value) || value < 0m)
        {
            return false;
        }
        quantity = Quantity.FromDecimal(value, unit ?? Unit.CreateBase("pc", 0));
        return true;
    }

    /// <summary>Reads a typed number of <paramref name="pack"/> packs of the product, as its base quantity.</summary>
    private bool TryReadPacks(string text, PackLevel pack, Guid productUid, StockCount current, out Quantity? quantity)
    {
        quantity = null;
        var productUnit = packs.Products.TryGetValue(productUid, out var levels) ? levels.ProductUnit
            : services.Stocked.Find(productUid)?.BaseUnit
            ?? current.Sheet.FirstOrDefault(line => line.ProductUid == productUid)?.Expected.Unit;
        if (productUnit is null
            || !NumericRule.WholeNumber(Formatter.Profile, minimum: 0).TryRead(text.Trim(), out var count) || count < 0m)
        {
            return false;
        }
        quantity = Quantity.FromDecimal(count, pack.AsUnit(productUnit)).ToBase();
        return true;
    }

    /// <summary>A line's counted quantity as the operator reads it beside its difference; in packs when it is given in one.</summary>
    private string CountedWords(Guid productUid, Quantity counted)
        => packs.Products.ContainsKey(productUid) && packWords is { } words
            ? Formatter.QuantityPlain(counted) + " " + words.Words(counted.Unit.Code, counted.ToDecimal() == 1m)
            : Formatter.Quantity(counted);

    /// <summary>Packaging lookup for the paint methods, kept once per sheet so the per-line callbacks need no second service.</summary>
    private void LoadPacks(StockCount current)
    {
        packs = services.PackStock?.Read(current.Sheet.Select(line => line.ProductUid)) ?? PackStockView.None;
        packLabels = new PackStockLabels(packs, Formatter);
        packWords = new PackUnitWords(Localiser, packs.Units);
    }

    private void ClearScanInfo()
    {
        ScanInfoLead = string.Empty;
        ScanInfoText = string.Empty;
    }

    /// <summary>Names what a coded scan counted when the operator scanned a packaging rather than the base unit; base-only scans leave the panel quiet.</summary>
    private void SayPackScan(CountScanResult result)
    {
        var level = result.Pack;
        if (level is null)
        {
            ClearScanInfo();
            return;
        }

        // If no sheet packs are loaded, an empty unit list is used, so the wording falls back to
        // the bare unit codes' own words.
        var words = packWords ?? new PackUnitWords(Localiser, Array.Empty<UnitDefinition>());
        string unit = words.Singular(level.UnitCode);
        string @base = result.Counted is { } counted ? words.Singular(counted.Unit.Code) : string.Empty;
        ScanInfoLead = Text(
            StockCountStringKeys.ScanPackLead,
            ("unit", words.NameOf(level.UnitCode)),
            ("factor", Formatter.Count(level.Factor)),
            ("product", result.ProductName));
        ScanInfoText = level.IsArchived
            ? Text(StockCountStringKeys.ScanPackArchived, ("unit", unit))
            : Text(StockCountStringKeys.ScanPackAdded, ("unit", unit), ("base", @base));
    }

    /// <summary>The typed-number rule for a count: by the product's base unit when it is known, whole numbers otherwise.</summary>
    private NumericRule CountRuleFor(Unit? unit) => unit is not null
        ? NumericRule.Quantity(Formatter.Profile, unit, allowNegative: false, allowZero: true)
        : NumericRule.WholeNumber(Formatter.Profile, minimum: 0);

    /// <summary>Always present, so the view's steer is quiet until an unknown product makes the by-unit check matter; the format itself is the same either way.</summary>
    public IInputRule ScanQuantityRule => scanQuantityRule ??= NumericRule.Quantity(Formatter.Profile, Unit.CreateBase("pc", 3), allowNegative: false, allowZero: true);

    private string DetailOf(StockCount current, StockCountLine? line)
    {
        if (line is null)
        {
            return string.Empty;
        }
        if (line.BatchLabel.Length > 0)
        {
            return line.BatchLabel;
        }
        // The "no batch" label appears only when the product has more than one line on the sheet.
        // A single line needs no batch label.
        return current.Sheet.Count(each => each.ProductUid == line.ProductUid) > 1 ? Localiser.Text(StockCountStringKeys.NoBatch) : string.Empty;
    }

    /// <summary>Lists the differing lines, largest first, and the facts beside them.</summary>
    private void RenderDifferences(StockCount current)
    {
        // Applied differences count uncounted lines as zero only if the sheet was applied with
        // zeroing.
        bool applied = current.Status == StockCountStatus.Applied && current.UncountedToZero;
        var rows = new List<(StockCountLine Line, Quantity Difference, Quantity Applied, Money Value)>();
        foreach (var line in current.Sheet)
        {
            var difference = line.DifferenceFor(applied);
            if (!difference.IsZero)
            {
                var adjustment = line.AppliedDeltaFor(applied, MovedUnder(line));
                rows.Add((line, difference, adjustment, ValueOf(line, adjustment)));
            }
        }
        // With cost visible, rows are ordered by the size of their value; otherwise by the size of
        // the quantity. Ties go by product name, ordinally, so the order is stable.
        foreach (var (line, difference, adjustment, value) in (ShowsCost
            ? rows.OrderByDescending(row => Math.Abs(row.Value.ScaledUnits))
            : rows.OrderByDescending(row => Math.Abs(row.Difference.ToDecimal())))
            .ThenBy(row => row.Line.ProductName, StringComparer.Ordinal))
        {
            var moved = MovedUnder(line);
            Lines.Add(new CountLineViewModel(
                line.ProductUid,
                line.BatchUid,
                line.ProductName,
                DetailOf(current, line),
                line.Counted is { } counted ? Formatter.Quantity(counted) : Localiser.Text(StockCountStringKeys.NotCounted),
                string.Empty)
            {
                Expected = Formatter.Quantity(line.Expected),
                ExpectedPacks = Labels.SecondaryOf(line.ProductUid, line.Expected),
                CountedPacks = line.Counted is { } countedQuantity ? Labels.SecondaryOf(line.ProductUid, countedQuantity) : string.Empty,
                Difference = Signed(difference),
                DifferenceSign = SignedQuantityCell.SignOf(difference.ToDecimal()),
                DifferencePercent = PercentOf(difference, line.Expected),
                SoldUnder = moved.IsZero ? string.Empty : Formatter.Quantity(moved),
                Unexplained = Signed(adjustment),
                UnexplainedSign = SignedQuantityCell.SignOf(adjustment.ToDecimal()),
                Value = ShowsCost ? Formatter.Amount(value) : string.Empty,
                IsExplained = adjustment.IsZero,
            });
        }
        var net = Money.Zero(services.Currency);
        foreach (var row in rows)
        {
            net += row.Value;
        }
        var soldUnder = current.Sheet.Select(MovedUnder).Where(quantity => !quantity.IsZero);
        Facts.Add(new IdentityCell(Localiser.Text(StockCountStringKeys.FactCounted), Localiser.Text(StockCountStringKeys.CountedOfTotal, Named(("counted", Formatter.Count(current.CountedLines)), ("total", Formatter.Count(current.Sheet.Count)))), true));
        Facts.Add(new IdentityCell(Localiser.Text(StockCountStringKeys.FactDiffer), Formatter.Count(rows.Count), true));
        Facts.Add(new IdentityCell(Localiser.Text(StockCountStringKeys.FactSold), SumByUnit(soldUnder), true));
        if (ShowsCost)
        {
            Facts.Add(new IdentityCell(Localiser.Text(current.Status == StockCountStatus.Applied ? StockCountStringKeys.FactNetApplied : StockCountStringKeys.FactNet), Formatter.Amount(net), true));
        }
        // Uncounted lines are all lines less the counted ones. For example, 40 lines with 37
        // counted leave 3.
        int uncounted = current.Sheet.Count - current.CountedLines;
        Facts.Add(current.Status == StockCountStatus.Applied
            ? new IdentityCell(Localiser.Text(StockCountStringKeys.FactUncountedApplied), Localiser.Text(current.UncountedToZero ? StockCountStringKeys.UncountedWereZeroed : StockCountStringKeys.UncountedWereLeft), false)
            : new IdentityCell(Localiser.Text(StockCountStringKeys.FactUncounted), Formatter.Count(uncounted), true));
    }

    /// <summary>Fetches the movement behind every differing counted line once, between its snapshot and the moment it was counted.</summary>
    private void ReadDisclosure()
    {
        disclosure.Clear();
        if (sheet is not { } current)
        {
            return;
        }
        foreach (var line in current.Sheet)
        {
            // Movement is fetched only for counted lines that differ. Uncounted or matching lines
            // have nothing to explain.
            if (line.CountedAt is not { } instant || line.DifferenceFor(false).IsZero)
            {
                continue;
            }
            // Movement is measured in the stocked product's base unit, or in the expected
            // quantity's unit when the product is no longer found.
            var unit = services.Stocked.Find(line.ProductUid)?.BaseUnit ?? line.Expected.Unit;
            disclosure[line.Uid] = services.Ledger.MovementBetween(line.ProductUid, current.LocationUid, line.BatchUid, line.SnapshotAt, instant, unit);
        }
    }

    /// <summary>
    /// A line with no disclosure counts as having had no movement, in its base unit.
    /// </summary>
    private Quantity MovedUnder(StockCountLine line) => disclosure.TryGetValue(line.Uid, out var moved) ? moved : Quantity.Zero(line.Expected.ToBase().Unit);
    /// <summary>
    /// Without the cost permission every value is zero, so no total can give cost away.
    /// </summary>
    private Money ValueOf(StockCountLine line, Quantity quantity) => (ShowsCost ? line.UnitCost : null)?.Multiply(quantity.ToBase().ToDecimal()) ?? Money.Zero(services.Currency);
    private string Signed(Quantity quantity) => quantity.IsZero ? Formatter.Quantity(quantity) : quantity.IsNegative ? Formatter.Quantity(quantity) : Localiser.Text(StockCountStringKeys.Increase, Named(("quantity", Formatter.Quantity(quantity))));

    /// <summary>The difference as a share of what was expected; nothing expected has no share to print.</summary>
    private string PercentOf(Quantity difference, Quantity expected)
    {
        // Percentages are taken in base units. For example, −3 against 40 expected is −0.075,
        // which prints as 7.5% with the decrease wording.
        decimal baseExpected = expected.ToBase().ToDecimal();
        if (baseExpected == 0m)
        {
            return Localiser.Text(StockCountStringKeys.PercentNone);
        }
        // The ratio is rounded to three places away from zero, so a midpoint such as 0.0125
        // becomes 0.013.
        decimal ratio = decimal.Round(difference.ToBase().ToDecimal() / baseExpected, 3, MidpointRounding.AwayFromZero);
        string share = Formatter.Percent(Math.Abs(ratio));
        return ratio > 0 ? Localiser.Text(StockCountStringKeys.Increase, Named(("quantity", share))) : ratio < 0 ? Localiser.Text(StockCountStringKeys.Decrease, Named(("quantity", share))) : share;
    }

    /// <summary>A pack unit found among the ones in play on this page, to speak a mixed total in a whole packaging as well as the base one.</summary>
    private PackUnitNames? UnitNamesOfPage(string code)
    {
        var unit = packs.Units.FirstOrDefault(unit => string.Equals(unit.Code, code, StringComparison.Ordinal));
        return unit is null ? null : new PackUnitNames(unit.Abbreviation, unit.Name, unit.Class == UnitClass.Countable);
    }

    /// <summary>Sums with the result's own units, so packs and pieces counted in one band speak both.</summary>
    private string SumByUnit(IEnumerable<Quantity> quantities)
    {
        var sums = new Dictionary<Unit, Quantity>();
        foreach (var quantity in quantities)
        {
            var baseQuantity = quantity.ToBase();
            // Magnitudes are summed, so gains and losses in one unit do not cancel out. −2 and +3
            // pieces are said as 5.
            var magnitude = baseQuantity.IsNegative ? -baseQuantity : baseQuantity;
            sums[baseQuantity.Unit] = sums.TryGetValue(baseQuantity.Unit, out var sum) ? sum + magnitude : magnitude;
        }
        return sums.Count == 0
            ? Localiser.Text(StockCountStringKeys.None)
            : string.Join(Localiser.Text(StockCountStringKeys.ListSeparator), sums.Values.Select(sum =>
                QuantityInSentence.Say(Localiser, Formatter, sum, UnitNamesOfPage)));
    }

    /// <summary>Offers the batches an ambiguous scan could land on, so the operator picks the line.</summary>
    private void OpenBatchChooser(string code, Quantity? quantity, CountScanResult result)
    {
        pendingCode = code;
        pendingQuantity = quantity;
        // The product, code, quantity and mode in force at the moment of the scan are kept. The
        // batch pick replays the scan with them even if the operator changes mode meanwhile.
        pendingAccumulates = scanAccumulates;
        pendingProduct = result.ProductUid;
        BatchChoices.Clear();
        foreach (var choice in result.Choices)
        {
            BatchChoices.Add(new CountBatchChoiceViewModel(choice.BatchUid, choice.Label.Length > 0 ? choice.Label : Localiser.Text(StockCountStringKeys.NoBatch)));
        }
        SelectedBatch = BatchChoices.FirstOrDefault();
        BatchLead = Localiser.Text(StockCountStringKeys.BatchLead, Named(("product", result.ProductName)));
        // The chooser opens only when there is a batch to offer.
        IsBatchOpen = BatchChoices.Count > 0;
        Refresh();
    }

    private string ScanSentence(CountScanResult result) => result.Verdict switch
    {
        CountScanVerdict.Unresolved => Localiser.Text(StockCountStringKeys.ScanUnresolved),
        CountScanVerdict.OutOfScope => Localiser.Text(StockCountStringKeys.ScanOutOfScope, Named(("product", result.ProductName))),
        CountScanVerdict.NoOpenSheet => Localiser.Text(StockCountStringKeys.NotOpen),
        _ => Localiser.Text(StockCountStringKeys.ScanUnavailable),
    };

    private string CountSentence(StockCountOutcome outcome) => outcome.Verdict switch
    {
        StockCountVerdict.NoDifferences => Localiser.Text(StockCountStringKeys.NoDifferences),
        StockCountVerdict.NotOpen => Localiser.Text(StockCountStringKeys.NotOpen),
        StockCountVerdict.ApproverNotEntitled => Localiser.Text(StockCountStringKeys.ApproverNotEntitled),
        StockCountVerdict.RefusedByAdjustment => Localiser.Text(StockCountStringKeys.RefusedByAdjustment, Named(("reason", AdjustmentSentence(outcome.Inner, outcome.Subject)))),
        StockCountVerdict.NothingInScope => Localiser.Text(StockCountStringKeys.NothingInScope),
        StockCountVerdict.NoNumberingSeries => Localiser.Text(StockCountStringKeys.NoSeries),
        StockCountVerdict.UnknownProduct => Localiser.Text(StockCountStringKeys.UnknownProduct),
        _ => Localiser.Text(StockCountStringKeys.UnknownCount),
    };

    /// <summary>The distinct inner verdicts of the shared adjustment post, in this domain's wording.</summary>
    private string AdjustmentSentence(AdjustmentVerdict inner, string subject) => inner switch
    {
        AdjustmentVerdict.RefusedNoNumberingSeries => Localiser.Text(StockCountStringKeys.InnerNoSeries),
        AdjustmentVerdict.RefusedBatchShort => Localiser.Text(StockCountStringKeys.InnerBatchShort),
        AdjustmentVerdict.RefusedBatchRequired or AdjustmentVerdict.RefusedUnknownBatch
            => Localiser.Text(StockCountStringKeys.InnerBatch),
        AdjustmentVerdict.RefusedSerialRequired or AdjustmentVerdict.RefusedSerialNotInStockHere
            => Localiser.Text(StockCountStringKeys.InnerSerial, Named(("product", subject))),
        AdjustmentVerdict.RefusedUnknownDocument => Localiser.Text(StockCountStringKeys.InnerMoved),
        AdjustmentVerdict.RefusedUnknownProduct => Localiser.Text(StockCountStringKeys.InnerUnknownProduct),
        AdjustmentVerdict.RefusedStockShort or AdjustmentVerdict.RefusedApproverNotEntitled
            => Localiser.Text(StockCountStringKeys.InnerApproval),
        _ => Localiser.Text(StockCountStringKeys.InnerOther),
    };

    /// <summary>A refused or self-approval, explained; null when no dialog was ever shown.</summary>
    private string ApprovalSentence(ApprovalVerdict? verdict) => verdict switch
    {
        ApprovalVerdict.Cancelled => Localiser.Text(StockCountStringKeys.ApprovalCancelled),
        ApprovalVerdict.Denied => Localiser.Text(StockCountStringKeys.ApprovalDenied),
        ApprovalVerdict.RefusedApproverLacksPermission => Localiser.Text(StockCountStringKeys.ApprovalLacksPermission),
        ApprovalVerdict.RefusedApproverLimitTooLow => Localiser.Text(StockCountStringKeys.ApprovalLimitTooLow),
        ApprovalVerdict.RefusedSelfApproval => Localiser.Text(StockCountStringKeys.ApprovalSelf),
        ApprovalVerdict.RefusedUnavailable => Localiser.Text(StockCountStringKeys.RefusedPermission),
        _ => Localiser.Text(StockCountStringKeys.ApprovalUnavailable),
    };

    /// <summary>Each import verdict and the row inside its two placeholders, so a wrong file is told rather than guessed at.</summary>
    private string ImportSentence(CountImportOutcome outcome)
    {
        var values = Named(
            ("row", Formatter.Count(outcome.RowNumber)),
            ("code", outcome.Code),
            ("lines", Formatter.Count(outcome.Rows)));
        return outcome.Verdict switch
        {
            CountImportVerdict.Imported => Localiser.Text(StockCountStringKeys.Imported, values),
            CountImportVerdict.AlreadyImported => Localiser.Text(StockCountStringKeys.ImportRepeated),
            CountImportVerdict.UnknownCode => Localiser.Text(StockCountStringKeys.ImportUnknownCode, values),
            CountImportVerdict.OutOfScope => Localiser.Text(StockCountStringKeys.ImportOutOfScope, values),
            CountImportVerdict.UnreadableQuantity => Localiser.Text(StockCountStringKeys.ImportBadQuantity, values),
            CountImportVerdict.MissingCode or CountImportVerdict.NoHeader => Localiser.Text(StockCountStringKeys.ImportBadRow, values),
            CountImportVerdict.NotOpen => Localiser.Text(StockCountStringKeys.NotOpen),
            _ => Localiser.Text(StockCountStringKeys.ImportUnreadable),
        };
    }

    // Elements bound by the content page; laid out where the window is used.
    public TableChromeText TableChrome { get; private set; } = null!;
    public string NewCountLabel => Text(StockCountStringKeys.NewCount);
    public string NewKey => PageKeys.Label(SalesCommand.PageNew);
    public string ChipsName => Text(StockCountStringKeys.ChipsName);
    public string AccuracyLabel => Text(StockCountStringKeys.AccuracyLink);
    public string ColumnCount => Text(StockCountStringKeys.ColumnCount);
    public string ColumnStatus => Text(StockCountStringKeys.ColumnStatus);
    public string SheetFileName => sheet is null ? string.Empty : Text(StockCountStringKeys.FileName, ("number", sheet.DocumentNumber));
    public string SheetFileKind => Text(StockCountStringKeys.FileKind);
    public string ColumnOpened => Text(StockCountStringKeys.ColumnOpened);
    public string EmptyText => Text(StockCountStringKeys.ChipEmpty);
    public string EmptyHeading => Text(StockCountStringKeys.EmptyHeading);
    public string EmptyBody => Text(StockCountStringKeys.EmptyBody);
    public string NewTitle => Text(StockCountStringKeys.NewTitle);
    public string NewSubtitle => Text(StockCountStringKeys.NewSubtitle);
    public string NameLabel => Text(StockCountStringKeys.NameLabel);
    public string ScopeLabel => Text(StockCountStringKeys.ScopeLabel);
    public string LocationLabel => Text(StockCountStringKeys.LocationLabel);
    public string IncludeZeroStockLabel => Text(StockCountStringKeys.IncludeZeroStock);
    public string StartLabel => Text(StockCountStringKeys.Start);
    public string CloseLabel => Text(StockCountStringKeys.Close);
    public string EscapeKey => Text(StockCountStringKeys.KeyEscape);
    public string EnterKey => Text(StockCountStringKeys.KeyEnter);
    public string RecordLabel => Text(StockCountStringKeys.Record);
    public string ControlEnterKey => PageKeys.Label(SalesCommand.PageSaveAndAdd);
    public string ModeKey => PageKeys.Label(SalesCommand.CountToggleMode);
    public string RecountKey => PageKeys.Label(SalesCommand.CountRecount);
    public string BackLabel => Text(StockCountStringKeys.Back);
    public string ScanLabel => Text(StockCountStringKeys.ScanLabel);
    public string ScanPlaceholder => Text(StockCountStringKeys.ScanPlaceholder);
    public string QuantityLabel => Text(StockCountStringKeys.QuantityLabel);
    public string QuantityPlaceholder => Text(StockCountStringKeys.QuantityPlaceholder);
    public string ModeLabel => Text(StockCountStringKeys.ModeLabel);
    public string FinishLabel => Text(StockCountStringKeys.Finish);
    public string ExportLabel => Text(StockCountStringKeys.Export);
    public string ImportLabel => Text(StockCountStringKeys.Import);
    public string CancelCountLabel => Text(StockCountStringKeys.CancelCount);
    public string CountedHeading => Text(StockCountStringKeys.CountedHeading);
    public string ColumnProduct => Text(StockCountStringKeys.ColumnProduct);
    public string ColumnExpected => Text(StockCountStringKeys.ColumnExpected);
    public string ColumnCounted => Text(StockCountStringKeys.ColumnCounted);
    public string ColumnSoldSince => Text(StockCountStringKeys.ColumnSoldSince);
    public string ColumnDifference => Text(StockCountStringKeys.ColumnDifference);
    public string ColumnPercent => Text(StockCountStringKeys.ColumnPercent);
    public string ColumnUnexplained => Text(StockCountStringKeys.ColumnUnexplained);
    public string ColumnValue => Text(StockCountStringKeys.ColumnValue);
    public string CountingFeed => HasPackProducts
        ? (IsBlind ? Text(StockCountStringKeys.CountingFeedBlind) : Text(StockCountStringKeys.CountingFeed)) + " " + Text(StockCountStringKeys.CountingFeedPacks)
        : IsBlind ? Text(StockCountStringKeys.CountingFeedBlind) : Text(StockCountStringKeys.CountingFeed);
    public string HintRecord => Text(StockCountStringKeys.HintRecord);
    public string HintMode => Text(StockCountStringKeys.HintMode);
    public string HintFinish => Text(StockCountStringKeys.HintFinish);
    public string HintBack => Text(StockCountStringKeys.HintBack);
    public string RecountLabel => Text(StockCountStringKeys.Recount);
    public string ApplyLabel => Text(StockCountStringKeys.Apply);
    public string ReviewLead => Text(StockCountStringKeys.ReviewLead);
    public string ReviewText => Text(StockCountStringKeys.ReviewText);
    public string DifferencesHeading => Text(StockCountStringKeys.DifferencesHeading);
    public string DifferencesFeed => Text(IsRecord ? StockCountStringKeys.RecordFeed : StockCountStringKeys.ReviewFeed);
    public string MatchedHeading => Text(StockCountStringKeys.MatchedHeading);
    public string MatchedText => Text(StockCountStringKeys.MatchedText);
    public string FinishedHeading => Text(StockCountStringKeys.FinishedHeading);
    public string FinishedText => Text(StockCountStringKeys.FinishedText);
    public string OpenAdjustmentLabel => Text(StockCountStringKeys.OpenAdjustment);
    public string ApplyTitle => sheet is null ? string.Empty : Text(StockCountStringKeys.ApplyTitle, ("number", sheet.DocumentNumber));
    public string ApplyNote => Text(StockCountStringKeys.ApplyNote);
    public string ApplyConfirmLabel => Text(StockCountStringKeys.ApplyConfirm);
    public string NotYetLabel => Text(StockCountStringKeys.NotYet);
    public string CancelTitle => sheet is null ? string.Empty : Text(StockCountStringKeys.CancelTitle, ("number", sheet.DocumentNumber));
    public string KeepLabel => Text(StockCountStringKeys.Keep);
    public string ConfirmCancelLabel => Text(StockCountStringKeys.ConfirmCancel);
    public string BatchTitle => Text(StockCountStringKeys.BatchTitle);
    public string BatchConfirmLabel => Text(StockCountStringKeys.BatchConfirm);

    protected override void Resolve()
    {
        TableChrome = TableChromeText.From(Localiser, Formatter);
        // Modes are rebuilt on each call. Resolve runs again on a language change, and the lists must
        // keep exactly two items, which the selected-mode getters rely on.
        ScanModes.Clear();
        FindModes.Clear();
        if (ScanModes.Count == 0)
        {
            ScanModes.Add(new CountChoiceViewModel(ScanAdds, Guid.Empty, Text(StockCountStringKeys.ModeAdds), string.Empty));
            ScanModes.Add(new CountChoiceViewModel(ScanReplaces, Guid.Empty, Text(StockCountStringKeys.ModeReplaces), string.Empty));
        }
        if (FindModes.Count == 0)
        {
            FindModes.Add(new CountChoiceViewModel(FindByCode, Guid.Empty, Text(StockCountStringKeys.FindModeCode), string.Empty));
            FindModes.Add(new CountChoiceViewModel(FindByName, Guid.Empty, Text(StockCountStringKeys.FindModeName), string.Empty));
        }
        Notify(nameof(SelectedScanMode));
        Notify(nameof(SelectedFindMode));
    }

    private string Text(ResourceKey key) => Localiser.Text(key);
    private string Text(ResourceKey key, params (string Placeholder, string Text)[] values) => Localiser.Text(key, Named(values));
}

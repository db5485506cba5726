using System.Collections.ObjectModel;
using FluentIcons.Common;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Devices: the serial-numbered units, with the unit drawer and the arrivals form on the same page.</summary>
[EditionFeature(Feature.Inventory)]
public sealed partial class SerialNumbersPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource
{
    public const int PageSize = 25;
    internal static readonly TimeSpan UpdatingAfter = TimeSpan.FromMilliseconds(400);
    internal static readonly TimeSpan LiveSearchAfter = TimeSpan.FromMilliseconds(250);
    private const int SelectAllCap = 5000;
    private const string KeyAll = "all";
    private const string KeyIncomplete = "incomplete";
    private readonly ViewSerialListOperation list;
    private readonly ISerialPageSources sources;
    private readonly IActorSource actors;
    private readonly IPermissionSet permissions;
    private readonly IWriteOwnershipQuery? ownership;
    private readonly INotifier notifier;
    private readonly DraftLeaveGuard? draftLeave;
    private readonly DeviceFactsFormatter facts;
    private IDisposable? leaveRegistration;
    private int version;
    private SerialPageMode mode;
    private SerialState? state = SerialState.InStock;
    private bool incompleteOnly;
    private string searchText = string.Empty;
    private string searched = string.Empty;
    private SerialState? stateBeforeSearch;
    private bool incompleteBeforeSearch;
    private bool searchScopeSaved;
    private bool oldestFirst;
    private SerialListPage? last;
    private bool reconciling;

    public string SearchPlaceholder { get; private set; } = string.Empty;
    public string SearchName { get; private set; } = string.Empty;
    public string SearchClearLabel { get; private set; } = string.Empty;
    public string FindKey { get; private set; } = string.Empty;
    public string AddKey { get; private set; } = string.Empty;
    public string AddLabel { get; private set; } = string.Empty;

    /// <summary>"Filters" - the text on the button that opens them.</summary>
    public string FiltersLabel { get; private set; } = string.Empty;

    /// <summary>The filter popover's name.</summary>
    public string FiltersName { get; private set; } = string.Empty;

    /// <summary>Shown above the results while the search is still answering.</summary>
    public string UpdatingText { get; private set; } = string.Empty;

    /// <summary>The status chips' group name.</summary>
    public string ChipsName { get; private set; } = string.Empty;
    public ObservableCollection<ChipOption> Chips { get; } = [];

    // One question to ask about each fact a device can claim to know - condition is the enumeration, the carrier and PTA answers are yes and no, never a third.
    public IReadOnlyList<PickerOption> ConditionOptions { get; private set; } = [];
    public IReadOnlyList<PickerOption> CarrierOptions { get; private set; } = [];
    public IReadOnlyList<PickerOption> PtaOptions { get; private set; } = [];

    /// <summary>Underneath each selection list - "search this list", so an answer can be found by typing rather than by scrolling.</summary>
    public string FilterSearchText { get; private set; } = string.Empty;
    public string FilterNoMatchesText { get; private set; } = string.Empty;
    public string FilterClearText { get; private set; } = string.Empty;
    public string FilterAnyText { get; private set; } = string.Empty;
    public string ConditionFilterLabel { get; private set; } = string.Empty;
    public string CarrierFilterLabel { get; private set; } = string.Empty;
    public string PtaFilterLabel { get; private set; } = string.Empty;

    public BatchCollection<SerialRowViewModel> Rows { get; } = new();

    private readonly List<Guid> selectedOrder = [];
    private readonly Dictionary<Guid, Guid> selectedProducts = [];
    private Dictionary<Guid, ProductRowMark> marks = [];
    private string selectionNote = string.Empty;

    public SerialNumbersPageViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        ViewSerialListOperation list,
        SerialUnitViewModel unit,
        AddSerialsViewModel add,
        ISerialPageSources sources,
        IActorSource actors,
        IPermissionSet permissions,
        IWriteOwnershipQuery? ownership = null,
        INotifier? notifier = null,
        DraftLeaveGuard? draftLeave = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(add);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(permissions);
        Localiser = localiser;
        Formatter = formatter;
        this.list = list;
        this.sources = sources;
        this.actors = actors;
        this.permissions = permissions;
        this.ownership = ownership;
        this.notifier = notifier ?? NullNotifier.Instance;
        this.draftLeave = draftLeave;
        facts = new DeviceFactsFormatter(localiser, formatter);

        Unit = unit;
        Add = add;
        Unit.BackRequested += (_, _) => ShowListAsync();
        Add.Left += (_, _) => ShowListAsync();
        Add.Completed += (_, done) => { this.notifier.Info(done); _ = ShowListAsync(); };
        PageKeys = new PageKeys(localiser, "devices", SalesCommand.PageFind, SalesCommand.PageNew, SalesCommand.DeviceCheck, SalesCommand.PagePrint);
        // A device code scanned into the arrivals form opens that unit; when something is being typed the change is never taken silently.
        Add.OpenDeviceRequested += (_, code) =>
        {
            // While the arrivals form has work, the user is asked before the unit opens. The
            // scanned code is kept in the closure until an answer is given.
            if (Add.HasWork) Add.LeaveQuestion.Ask(() => _ = OpenUnitAsync(code));
            else _ = OpenUnitAsync(code);
        };
        Resolve();
    }

    public event EventHandler? LayoutChanged;

    public PageKeys PageKeys { get; }
    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }
    public SerialUnitViewModel Unit { get; }
    public AddSerialsViewModel Add { get; }

    public SerialPageMode Mode => mode;
    public bool IsList => mode == SerialPageMode.List;
    public bool IsUnit => mode == SerialPageMode.Unit;
    public bool IsAdd => mode == SerialPageMode.Add;

    /// <summary>Whether serials may be added here - without the grant the button is gone, not greyed.</summary>
    public bool CanAdd => permissions.Has(Permissions.InventorySerialManage);

    public TableChromeText TableChrome { get; private set; } = null!;

    private bool isUpdating;
    public bool IsUpdating => isUpdating;

    /// <summary>The search box's text. Typing narrows the list after a pause; Enter looks the code up at once.</summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            var next = value ?? string.Empty;
            if (string.Equals(next, searchText, StringComparison.Ordinal)) return;
            searchText = next;
            ScheduleLiveSearch();
        }
    }

    /// <summary>Whether the list is narrowed by a search.</summary>
    public bool IsSearching => searched.Length > 0;

    private ChipOption? selectedChip;
    public ChipOption? SelectedChip
    {
        get => selectedChip;
        set
        {
            // Reconciling assigns the backing field directly, so a chip bound back from the view
            // during that time is ignored and no load starts.
            if (value is null || reconciling || Equals(value, selectedChip)) return;
            selectedChip = value;
            // Picking a chip by hand discards any scope saved before a search. Clearing the search
            // afterwards then leaves this chip in place.
            searchScopeSaved = false;
            var incomplete = value.Key == KeyIncomplete;
            var next = incomplete ? null : StateOf(value.Key);
            // A chip that maps to the state and flag already in use changes nothing, so no fetch
            // happens. One case is "All" while a search has already set state to null.
            if (next == state && incomplete == incompleteOnly) return;
            state = next;
            incompleteOnly = incomplete;
            pageIndex = 0;
            _ = LoadAsync();
        }
    }

    public bool IsFiltersOpen => isFiltersOpen;

    public bool HasActiveFilters
        => conditionFilters.Count > 0 || carrierFilters.Count > 0 || ptaFilters.Count > 0;

    private IReadOnlyList<PickerOption> conditionFilters = [];
    public IReadOnlyList<PickerOption> ConditionFilters
    {
        get => conditionFilters;
        set => Narrow(ref conditionFilters, value, nameof(ConditionFilters));
    }

    private IReadOnlyList<PickerOption> carrierFilters = [];
    public IReadOnlyList<PickerOption> CarrierFilters
    {
        get => carrierFilters;
        set => Narrow(ref carrierFilters, value, nameof(CarrierFilters));
    }

    private IReadOnlyList<PickerOption> ptaFilters = [];
    public IReadOnlyList<PickerOption> PtaFilters
    {
        get => ptaFilters;
        set => Narrow(ref ptaFilters, value, nameof(PtaFilters));
    }

    private int pageIndex;
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // The index is clamped to the pages the last answer reported. Before any answer
            // arrives, PageCount is 0 and the only allowed value is 0.
            var next = System.Math.Clamp(value, 0, System.Math.Max(0, PageCount - 1));
            if (next == pageIndex || reconciling) return;
            pageIndex = next;
            _ = LoadAsync();
        }
    }
    /// <summary>Newest arrivals first by default; otherwise the oldest first.</summary>
    public Task SortByReceivedAsync(bool newestFirst)
    {
        // Changing the sort order always goes back to the first page, because the old index points
        // at different rows in the new order.
        oldestFirst = !newestFirst;
        pageIndex = 0;
        return LoadAsync();
    }
    public int PageCount
        => last is null ? 0 : (int)System.Math.Ceiling(last.TotalRows / (double)PageSize);

    public int TotalRows => last?.TotalRows ?? 0;

    /// <summary>Whether the shop has more than one location - only then is the column worth its width.</summary>
    public bool ShowsLocation { get; private set; }

    /// <summary>Whether the page carries PTA knowledge - only then is the column worth its width.</summary>
    public bool ShowsPta => last?.ShowsPta ?? false;

    /// <summary>Whether the page carries what the units cost - only then is the column worth its width.</summary>
    public bool ShowsCost => last?.ShowsCost ?? false;

    private bool columnsForIncomplete;

    /// <summary>Whether the rows now on screen were answered with a unit-less page's columns. Kept apart from the live <see cref="incompleteOnly"/> flag, which has already moved by the time the reload behind it comes back.</summary>
    public bool ShowsIncompleteColumns => columnsForIncomplete;

    /// <summary>The incomplete-devices notice, shown only under a table of incomplete devices.</summary>
    public bool ShowsIncompleteNotice => columnsForIncomplete && ShowsTable;

    public string ColumnProduct { get; private set; } = string.Empty;
    public string ColumnNumber { get; private set; } = string.Empty;
    public string ColumnCondition { get; private set; } = string.Empty;
    public string ColumnPrice { get; private set; } = string.Empty;
    public string ColumnBattery { get; private set; } = string.Empty;
    public string ColumnPta { get; private set; } = string.Empty;
    public string ColumnCost { get; private set; } = string.Empty;
    public string ColumnState { get; private set; } = string.Empty;
    public string ColumnReceived { get; private set; } = string.Empty;
    public string ColumnCreatedBy { get; private set; } = string.Empty;
    public string ColumnSelect { get; private set; } = string.Empty;

    /// <summary>The names a row is still missing, under its product.</summary>
    public string ColumnLeft { get; private set; } = string.Empty;

    /// <summary>What a row already carries, under its missing names.</summary>
    public string ColumnCameIn { get; private set; } = string.Empty;

    /// <summary>The word shown where a device has nothing left to add.</summary>
    public string CompleteText { get; private set; } = string.Empty;

    /// <summary>"This is not the whole list." - under the rows of the incomplete devices.</summary>
    public string IncompleteNotice { get; private set; } = string.Empty;

    /// <summary>The complete-device line for a row, naming it.</summary>
    public string CompleteNameOf(SerialRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return Localiser.Text(IncompleteDeviceStringKeys.CompleteName, new Dictionary<string, string> { ["name"] = row.Name });
    }

    /// <summary>Narrows the next load to the incomplete devices, across every state.</summary>
    public void ShowIncomplete()
    {
        // These fields are set without loading anything. The caller is expected to call LoadAsync
        // next.
        state = null;
        incompleteOnly = true;
        pageIndex = 0;
    }

    public string EmptyText { get; private set; } = string.Empty;
    public string EmptyHeading { get; private set; } = string.Empty;
    public string EmptyCardText { get; private set; } = string.Empty;

    /// <summary>Why the last request was refused - shown in place of what the screen cannot say truthfully.</summary>
    public string Refusal { get; private set; } = string.Empty;

    /// <summary>Puts the page back at where it always opens - in stock, nothing typed, nothing narrowed. The fields are set directly, so nothing is fetched on the way.</summary>
    private void ResetToInStock()
    {
        state = SerialState.InStock;
        incompleteOnly = false;
        searchScopeSaved = false;
        searched = string.Empty;
        searchText = string.Empty;
        // Bumping the generation stops any live search already waiting from applying text that has
        // just been cleared.
        liveSearchGeneration++;
        conditionFilters = [];
        carrierFilters = [];
        ptaFilters = [];
        pageIndex = 0;
        Notify(nameof(SearchText));
        Notify(nameof(IsSearching));
        Notify(nameof(ConditionFilters));
        Notify(nameof(CarrierFilters));
        Notify(nameof(PtaFilters));
        Notify(nameof(HasActiveFilters));
    }

    /// <summary>Searching ranges over everything stocked, so the chip scope is set aside while there is text. Clearing the box restores the chip and incomplete flag set before the search.</summary>
    private void ApplySearchScope(string text)
    {
        if (text.Length > 0)
        {
            // The chip scope is saved only on the first keystroke of a search. Later keystrokes
            // would otherwise save the null scope the search itself set.
            if (!searchScopeSaved)
            {
                stateBeforeSearch = state;
                incompleteBeforeSearch = incompleteOnly;
                searchScopeSaved = true;
            }
            // While text is in the box the search covers every state, and the incomplete-only flag
            // is turned off.
            state = null;
            incompleteOnly = false;
        }
        else if (searchScopeSaved)
        {
            state = stateBeforeSearch;
            incompleteOnly = incompleteBeforeSearch;
            searchScopeSaved = false;
        }
    }

    /// <summary>Nothing on the shelf at all - the empty card stands in for the table.</summary>
    public bool IsEmptyShop
        => last is { Counts.Total: 0 } && searched.Length == 0 && !HasActiveFilters && !IsRefused;

    /// <summary>Whether the page behind the chips is the answer to anything at all - a refusal is the refusal, a shop with nothing in it is the empty card, and only a page that has something to say gets a table put to it.</summary>
    public bool ShowsTable => last is not null && !IsEmptyShop && !IsRefused;

    public string EmptyAddText => CanAdd ? AddLabel : string.Empty;
    public bool IsRefused => Refusal.Length > 0;

    /// <summary>The navigation destination this page renders.</summary>
    public NavigationDestination Destination => NavigationDestination.ProductsDevices;

    public bool IsDirty => mode switch
    {
        SerialPageMode.Add => Add.HasWork,
        SerialPageMode.Unit => Unit.HasUnsavedDrawer,
        _ => false,
    };

    public void AskToLeave(Action proceed)
    {
        // When the unit drawer has unsaved edits, it asks its own question. In every other case
        // the arrivals form's leave question is asked.
        if (mode == SerialPageMode.Unit && Unit.HasUnsavedDrawer) { Unit.AskToLeave(proceed); return; }
        Add.LeaveQuestion.Ask(proceed);
    }

    /// <summary>How a state is worn on its status dot.</summary>
    public static StatusTone ToneOf(SerialState state) => DeviceScreenWords.ToneOf(state);

    /// <summary>Returning to the list puts it back where it always opens and reloads it; a unit on screen is reloaded too.</summary>
    public void OnShown(bool firstTime)
    {
        // The draft guard registration is taken once each time the page is shown and released in
        // OnHidden. The ??= stops a second registration if OnShown runs twice.
        leaveRegistration ??= draftLeave?.Register(this);
        Add.ApplyCountry();
        if (!firstTime)
        {
            // The page resets to in stock only in list mode. An open unit or arrivals form keeps
            // the filters that were set behind it.
            if (mode == SerialPageMode.List) ResetToInStock();
            _ = LoadAsync();
            if (mode == SerialPageMode.Unit) _ = Unit.ReloadAsync();
        }
    }

    public void OnHidden()
    {
        leaveRegistration?.Dispose(); leaveRegistration = null;
        Add.OnHidden();
    }


    /// <summary>Loads the page behind whatever chip, search, filters and page number are set, under the guard's verdict - a refusal is reported as such and shows no data. An answer from an older request is dropped. Only a page whose answer is not back inside <see cref="UpdatingAfter"/> shows the "updating" line, and it leaves the moment the answer lands.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Each load takes a new version number; any answer that comes back after a newer load has
        // begun fails the check below and is dropped, so a slow early request can never overwrite
        // a later one.
        var mine = ++version;
        var who = actors.BeginActionAs();
        var request = new SerialListRequest
        {
            State = state,
            Search = searched,
            PageIndex = pageIndex,
            PageSize = PageSize,
            OldestFirst = oldestFirst,
            IncompleteOnly = incompleteOnly,
            Conditions = [.. conditionFilters.Select(option => (DeviceCondition)option.Key)],
            CarrierLockedAnswers = [.. carrierFilters.Select(option => (bool)option.Key)],
            PtaApprovedAnswers = [.. ptaFilters.Select(option => (bool)option.Key)],
        };
        // The location count is read off the UI thread alongside the list, and only when the list was allowed.
        var task = Task.Run(async () =>
        {
            var outcome = await list.InvokeAsync(who, request, cancellationToken).ConfigureAwait(false);
            // If the list was refused, the location count is left at 0 and the locations source is
            // never queried.
            return (Outcome: outcome, Locations: outcome.Verdict == GuardVerdict.Executed && outcome.Result is not null ? sources.Locations().Count : 0);
        }, cancellationToken);

        // Only a list already on screen says it is updating, and only when the answer outlasts the pause, so nothing flickers.
        if (Rows.Count > 0)
        {
            using var updating = new CancellationTokenSource();
            // The timer races the request. The updating line appears only if the timer wins and
            // this load is still the newest one, so a quick answer never makes the line flash.
            if (await Task.WhenAny(task, Task.Delay(UpdatingAfter, updating.Token)) != task
                && mine == version) SetUpdating(true);
            // The pending delay is cancelled once the answer is in, so it does not keep running
            // after this load has finished.
            await updating.CancelAsync();
        }
        var (result, locations) = await task;
        // From this point only the newest load may touch the screen. An older load returns here
        // without clearing the updating flag, because the newer load owns it.
        if (mine != version) return;
        SetUpdating(false);
        // ShowsPta is read from the page before it is replaced. Below, it is compared with the new
        // page to decide whether the layout changed and needs LayoutChanged.
        var columns = ShowsPta;

        if (result.Verdict != GuardVerdict.Executed || result.Result is null)
        {
            last = null;
            Refusal = SerialRefusals.For(result.Verdict, Localiser, ownership);
            Rows.Clear();
            Refresh();
            LayoutChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        Refusal = string.Empty;
        last = result.Result;
        ShowsLocation = locations > 1;

        // The chip arithmetic can leave a short page behind a narrower count; one gesture returns to the last page holding anything rather than leaving the screen blank.
        if (last.Rows.Count == 0 && pageIndex > 0 && last.TotalRows > 0)
        {
            pageIndex = PageCount - 1;
            await LoadAsync(cancellationToken);
            return;
        }

        var wereColumns = columnsForIncomplete;
        // The column flag follows the page that has just landed, not whatever incompleteOnly was
        // when this request was sent. That keeps the columns matching the rows on screen.
        columnsForIncomplete = incompleteOnly;
        Refresh();
        if (columns != ShowsPta || wereColumns != columnsForIncomplete) LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Answers the search box: a code that opens a device opens its drawer; anything else narrows this list the same way the filter button and the chips do.</summary>
    public async Task SearchAsync(CancellationToken cancellationToken = default)
    {
        var text = searchText.Trim();
        // A code that opens a unit switches to the drawer and leaves the search state untouched.
        // Only text that does not open a unit narrows the list.
        if (text.Length > 0 && await Unit.OpenAsync(text, cancellationToken))
        {
            SetMode(SerialPageMode.Unit);
            return;
        }
        searched = text;
        ApplySearchScope(text);
        pageIndex = 0;
        await LoadAsync(cancellationToken);
    }

    /// <summary>Opens a row's device in the drawer, by the identity the row carries.</summary>
    public Task OpenRowAsync(SerialRowViewModel row, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        return OpenDeviceAsync(row.Source.SerialUid, cancellationToken);
    }

    /// <summary>Opens a unit by a scanned or typed code; a code that opens nothing is reported and the list reloaded.</summary>
    public async Task OpenUnitAsync(string code, CancellationToken cancellationToken = default)
    {
        if (await Unit.OpenAsync(code, cancellationToken)) { SetMode(SerialPageMode.Unit); return; }
        await FailedToOpenAsync(cancellationToken);
    }

    /// <summary>Opens a unit the list already knows by identity.</summary>
    public async Task OpenDeviceAsync(Guid serialUid, CancellationToken cancellationToken = default)
    {
        if (await Unit.OpenAsync(serialUid, cancellationToken)) { SetMode(SerialPageMode.Unit); return; }
        await FailedToOpenAsync(cancellationToken);
    }

    /// <summary>Opens the arrivals form, at a product when one is given.</summary>
    public void BeginAdd(Guid? productUid = null) => BeginAdd(productUid is { } uid ? [uid] : []);

    /// <summary>Opens the arrivals form at the given products, in the order given; nothing happens without the grant.</summary>
    public void BeginAdd(IReadOnlyList<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        if (!CanAdd) return;
        // The task this starts is not awaited. The mode switches to Add at once, while the form
        // fills in.
        Add.BeginAsync(productUids);
        SetMode(SerialPageMode.Add);
    }

    /// <summary>"Check this phone" in the unit drawer's menu - does nothing outside the drawer.</summary>
    public Task CheckDeviceAsync()
        => mode == SerialPageMode.Unit ? Unit.BeginCheckAsync() : Task.CompletedTask;

    private bool isFiltersOpen;
    /// <summary>The button's own toggle - closes the popover it opened.</summary>
    public void ToggleFilters()
    {
        isFiltersOpen = !isFiltersOpen;
        Notify(nameof(IsFiltersOpen));
    }

    public Task ShowListAsync()
    {
        if (mode == SerialPageMode.Unit) Unit.Close();
        SetMode(SerialPageMode.List);
        return LoadAsync();
    }

    protected override void Resolve()
    {
        TableChrome = TableChromeText.From(Localiser, Formatter);
        SearchPlaceholder = Localiser.Text(SerialPageStringKeys.Search);
        SearchName = Localiser.Text(SerialPageStringKeys.SearchName);
        SearchClearLabel = Localiser.Text(SerialPageStringKeys.SearchClear);
        FindKey = PageKeys.Label(SalesCommand.PageFind);
        AddKey = PageKeys.Label(SalesCommand.PageNew);
        Unit.RefreshKeys();
        Add.RefreshKeys();
        AddLabel = Localiser.Text(SerialPageStringKeys.Add);
        FiltersLabel = Localiser.Text(DeviceScreenStringKeys.FiltersButton);
        FiltersName = Localiser.Text(DeviceScreenStringKeys.FiltersName);
        UpdatingText = Localiser.Text(DeviceScreenStringKeys.Updating);
        ChipsName = Localiser.Text(SerialPageStringKeys.Chips);
        ColumnProduct = Localiser.Text(SerialPageStringKeys.ColumnProduct);
        ColumnNumber = Localiser.Text(SerialPageStringKeys.ColumnNumber);
        ColumnCondition = Localiser.Text(DeviceScreenStringKeys.ColumnCondition);
        ColumnPrice = Localiser.Text(SerialPageStringKeys.ColumnPrice);
        ColumnBattery = Localiser.Text(SerialPageStringKeys.ColumnBattery);
        ColumnPta = Localiser.Text(DeviceScreenStringKeys.ColumnPta);
        ColumnCost = Localiser.Text(DeviceScreenStringKeys.ColumnCost);
        ColumnState = Localiser.Text(SerialPageStringKeys.ColumnState);
        ColumnReceived = Localiser.Text(SerialPageStringKeys.ColumnReceived);
        ColumnCreatedBy = Localiser.Text(DeviceScreenStringKeys.ColumnCreatedBy);
        ColumnLeft = Localiser.Text(IncompleteDeviceStringKeys.ColumnLeft);
        ColumnCameIn = Localiser.Text(IncompleteDeviceStringKeys.ColumnCameIn);
        CompleteText = Localiser.Text(IncompleteDeviceStringKeys.Complete);
        IncompleteNotice = Localiser.Text(IncompleteDeviceStringKeys.Notice);
        // The select column header stays blank until a print route is attached. AttachPrintLabels
        // sets the header later.
        ColumnSelect = CanSelect ? Localiser.Text(DeviceScreenStringKeys.ColumnSelect) : string.Empty;
        FilterSearchText = Localiser.Text(DeviceScreenStringKeys.FilterSearch);
        FilterNoMatchesText = Localiser.Text(DeviceScreenStringKeys.FilterNoMatches);
        FilterClearText = Localiser.Text(DeviceScreenStringKeys.FilterClear);
        FilterAnyText = Localiser.Text(DeviceScreenStringKeys.FilterAny);
        EmptyHeading = Localiser.Text(SerialPageStringKeys.EmptyHeading);
        EmptyCardText = Localiser.Text(SerialPageStringKeys.EmptyText);
        ConditionFilterLabel = facts.ConditionLabel;
        CarrierFilterLabel = facts.Label(DeviceFactKey.CarrierLocked);
        PtaFilterLabel = facts.Label(DeviceFactKey.PtaApproved);
        // Filters and chips are rebuilt before the rows, because rebuilding the chips reads the
        // current state and counts.
        ReconcileFilters();
        ReconcileChips();
        ReconcileRows();
        // No empty text is shown before the first answer or when there are rows. Otherwise the
        // text chosen explains the reason: only incomplete devices shown, a search term, or a
        // chip.
        EmptyText = last is null || last.TotalRows > 0 ? string.Empty
            : columnsForIncomplete ? Localiser.Text(IncompleteDeviceStringKeys.Empty)
            : searched.Length > 0 ? Localiser.Text(SerialPageStringKeys.EmptySearch, new Dictionary<string, string> { ["term"] = searched })
            : Localiser.Text(SerialPageStringKeys.EmptyState);
    }

    private void Narrow(ref IReadOnlyList<PickerOption> field, IReadOnlyList<PickerOption> value, string name)
    {
        value ??= [];
        // Two filter lists count as the same when their keys match in order, even if their labels
        // differ. Equal keys do not trigger a reload, and nothing is loaded while reconciling.
        if (reconciling || field.Select(option => option.Key).SequenceEqual(value.Select(option => option.Key))) return;
        field = value;
        pageIndex = 0;
        Notify(name);
        Notify(nameof(HasActiveFilters));
        _ = LoadAsync();
    }

    private void ReconcileFilters()
    {
        // While this flag is set, changes bound back to the filter pickers cannot start loads. The
        // finally block makes sure the flag is cleared even if a text lookup throws.
        reconciling = true;
        try
        {
            string yes = Localiser.Text(DeviceStringKeys.AnswerYes), no = Localiser.Text(DeviceStringKeys.AnswerNo);
            var options = new List<PickerOption>();
            options.AddRange(Enum.GetValues<DeviceCondition>().Select(condition => new PickerOption(condition, facts.ConditionName(condition), "")));
            ConditionOptions = options;
            CarrierOptions = [new PickerOption(true, yes, ""), new PickerOption(false, no, "")];
            PtaOptions = [new PickerOption(true, yes, ""), new PickerOption(false, no, "")];
            // The chosen filters are swapped for the new option objects so they show the
            // relabelled text after a language change.
            conditionFilters = Renamed(conditionFilters, ConditionOptions);
            carrierFilters = Renamed(carrierFilters, CarrierOptions);
            ptaFilters = Renamed(ptaFilters, PtaOptions);
        }
        finally { reconciling = false; }
        Notify(nameof(ConditionOptions)); Notify(nameof(CarrierOptions)); Notify(nameof(PtaOptions));
        Notify(nameof(ConditionFilters)); Notify(nameof(CarrierFilters)); Notify(nameof(PtaFilters));
    }

    private static IReadOnlyList<PickerOption> Renamed(IReadOnlyList<PickerOption> chosen, IReadOnlyList<PickerOption> offered)
    {
        var kept = new List<PickerOption>();
        // Any chosen key that is no longer offered is dropped, because OfType removes the null
        // results.
        kept.AddRange(chosen.Select(each => offered.FirstOrDefault(option => Equals(option.Key, each.Key))).OfType<PickerOption>());
        return kept;
    }

    /// <summary>Typing into the box narrows the list after a pause; only the list is asked again, the unit drawer is never opened on a half-typed code.</summary>
    private int liveSearchGeneration;

    private void ScheduleLiveSearch()
    {
        var generation = ++liveSearchGeneration;
        _ = NarrowAfterPauseAsync(generation);
    }

    private async Task NarrowAfterPauseAsync(int generation)
    {
        // The delay continues on the captured context, so the fields read below are touched on the
        // thread that sets them.
        await Task.Delay(LiveSearchAfter).ConfigureAwait(true);
        // Only the pause that follows the newest keystroke goes ahead. Earlier pauses find a
        // larger generation number and stop here.
        if (generation != liveSearchGeneration) return;
        var text = searchText.Trim();
        // Only the list narrows as you type.
        if (mode != SerialPageMode.List || string.Equals(text, searched, StringComparison.Ordinal)) return;
        searched = text;
        ApplySearchScope(text);
        pageIndex = 0;
        await LoadAsync().ConfigureAwait(true);
    }

    public bool CanSelect => printLabels is not null; // a selection exists only to print from

    public bool ShowsSelectionBar => CanSelect && ShowsTable;
    public bool CanPrintLabels => printLabels is not null && (selectedOrder.Count > 0 || Rows.Count > 0);
    public string PrintLabelsLabel => printLabelsLabel?.Invoke() ?? string.Empty;
    public int SelectedCount => selectedOrder.Count;

    private Func<string>? printLabelsLabel;
    private Func<IReadOnlyList<Guid>, bool>? printLabels;
    private TableSelection? rowSelection;
    /// <summary><see langword="true"/> while <see cref="SelectAllAsync"/> is asking what the filter answers with, so a second one cannot begin.</summary>
    private bool selectingAll;

    /// <summary><see langword="null"/> until a print route is attached - a selection exists only to print from, so without one the gutter simply goes.</summary>
    public ITableSelection? RowSelection => CanSelect
        ? rowSelection ??= new TableSelection(() => selectedOrder.Count, () => !selectingAll, SelectPage, () => ViewTasks.Observe(SelectAllAsync()), ClearSelection)
        : null;

    public string SelectionNote => selectionNote;
    public bool HasSelectionNote => selectionNote.Length > 0;

    /// <summary>Turns the per-row marks on and hands the print route to the arrivals form as well.</summary>
    public void AttachPrintLabels(Func<string> label, Func<IReadOnlyList<Guid>, bool> route)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(route);
        printLabelsLabel = label;
        printLabels = route;
        Add.AttachPrintLabels(route);
        ColumnSelect = Localiser.Text(DeviceScreenStringKeys.ColumnSelect);
        Notify(nameof(CanSelect)); Notify(nameof(RowSelection)); Notify(nameof(ShowsSelectionBar)); Notify(nameof(CanPrintLabels)); Notify(nameof(PrintLabelsLabel));
        Notify(nameof(ColumnSelect));
        ReconcileRows(); // rows already built pick up their marks
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The whole selection when one is being made, otherwise whatever is on this page.</summary>
    public void PrintLabels()
    {
        if (printLabels is not { } route) return;
        // Ticked units are printed in the order they were ticked. With nothing ticked, the rows on
        // the current page are printed instead.
        if (selectedOrder.Count > 0) route([.. selectedOrder]);
        else if (Rows.Count > 0) route([.. Rows.Select(row => row.Source.SerialUid)]);
    }

    /// <summary>Ticks every row on this page.</summary>
    public void SelectPage()
    {
        foreach (var row in Rows)
        {
            // Rows without a mark are skipped. Rows get a mark only once a print route exists.
            if (row.Mark is { } mark) mark.IsSelected = true;
        }
    }

    /// <summary>Every device the current filter answers with, not just what the page is showing, up to the cap. A selection already being made is not started twice.</summary>
    public async Task SelectAllAsync(CancellationToken cancellationToken = default)
    {
        // This flag also greys out the select-all command through the callback given to
        // TableSelection. The finally block clears it and refreshes that callback.
        if (selectingAll) return;
        var who = actors.BeginActionAs();
        var request = new SerialListRequest
        {
            State = state, Search = searched, PageIndex = 0, PageSize = 1, IncludeMatchingUnits = true, IncompleteOnly = incompleteOnly,
            Conditions = [.. conditionFilters.Select(option => (DeviceCondition)option.Key)],
            CarrierLockedAnswers = [.. carrierFilters.Select(option => (bool)option.Key)],
            PtaApprovedAnswers = [.. ptaFilters.Select(option => (bool)option.Key)],
        };
        selectingAll = true;
        rowSelection?.Changed();
        try
        {
            var outcome = await Task.Run(() => list.InvokeAsync(who, request, cancellationToken), cancellationToken);
            if (outcome.Verdict != GuardVerdict.Executed || outcome.Result?.MatchingUnits is null) return;
            // Never more than the cap, whatever the filter answers with.
            foreach (var matching in outcome.Result.MatchingUnits.Take(SelectAllCap))
            {
                // Units already in the selection are not added twice, so selecting all on top of a
                // manual selection keeps the earlier ones first.
                if (selectedProducts.TryAdd(matching.SerialUid, matching.ProductUid)) selectedOrder.Add(matching.SerialUid);
            }
            // The capped note is shown only when the filter really matched more than the cap. A
            // filter matching exactly 5000 units shows no note.
            selectionNote = outcome.Result.MatchingUnits.Count >= SelectAllCap && outcome.Result.TotalRows > SelectAllCap
                ? Localiser.Text(DeviceScreenStringKeys.SelectAllCapped, new Dictionary<string, string> { ["count"] = Formatter.Count(SelectAllCap) })
                : string.Empty;
            ShowMarks();
            NotifySelection();
        }
        finally
        {
            selectingAll = false;
            rowSelection?.Changed();
        }
    }

    /// <summary>Turns every checkbox back off; waits for nothing.</summary>
    public void ClearSelection()
    {
        selectedOrder.Clear();
        selectedProducts.Clear();
        selectionNote = string.Empty;
        // Marks are cleared only for rows on the current page. Rows built later get their state
        // again from ReconcileRows through the shared selection.
        foreach (var mark in marks.Values) mark.Show(false);
        NotifySelection();
    }

    private void ShowMarks()
    {
        foreach (var (serialUid, mark) in marks) mark.Show(selectedProducts.ContainsKey(serialUid));
    }

    private void Tick(Guid serialUid, bool on)
    {
        bool wasTicked;
        if (on)
        {
            // The row under it carries the product the unit belongs to, recorded now with the selection.
            var row = Rows.FirstOrDefault(row => row.Source.SerialUid == serialUid);
            // A unit can be ticked only if its row is on the current page, because the product it
            // belongs to is taken from that row.
            wasTicked = row is not null && selectedProducts.TryAdd(serialUid, row.Source.ProductUid);
            if (wasTicked) selectedOrder.Add(serialUid);
        }
        else
        {
            wasTicked = selectedProducts.Remove(serialUid);
            if (wasTicked) selectedOrder.Remove(serialUid);
        }
        NotifySelection();
    }

    private void NotifySelection()
    {
        Notify(nameof(SelectedCount));
        rowSelection?.Changed();
        Notify(nameof(SelectionNote)); Notify(nameof(HasSelectionNote));
        Notify(nameof(CanPrintLabels));
    }

    private void ReconcileChips()
    {
        reconciling = true;
        try
        {
            var counts = last?.Counts;
            Chips.Clear();
            string Text(int value) => counts is null ? string.Empty : Formatter.Count(value);
            Chips.Add(new ChipOption(KeyAll, Localiser.Text(SerialPageStringKeys.ChipAll), Text(counts?.Total ?? 0), StatTone.Neutral));
            Chips.Add(new ChipOption(KeyOf(SerialState.InStock), Localiser.Text(SerialPageStringKeys.StateInStock), Text(counts?.InStock ?? 0), StatTone.Neutral));
            Chips.Add(new ChipOption(KeyOf(SerialState.ToCheck), Localiser.Text(SerialPageStringKeys.StateToCheck), Text(counts?.ToCheck ?? 0), StatTone.Warn));
            // The incomplete chip is kept while it is the chip in use even when its count drops to
            // 0. Otherwise no chip would match the selection below.
            if ((counts is not null && counts.Incomplete > 0) || incompleteOnly)
            {
                Chips.Add(new ChipOption(KeyIncomplete, Localiser.Text(IncompleteDeviceStringKeys.Chip), Text(counts?.Incomplete ?? 0), StatTone.Warn));
            }
            Chips.Add(new ChipOption(KeyOf(SerialState.WithSupplier), Localiser.Text(DeviceScreenStringKeys.ChipWithSupplier), Text(counts?.WithSupplier ?? 0), StatTone.Neutral));
            Chips.Add(new ChipOption(KeyOf(SerialState.Sold), Localiser.Text(SerialPageStringKeys.StateSold), Text(counts?.Sold ?? 0), StatTone.Neutral));
            Chips.Add(new ChipOption(KeyOf(SerialState.WrittenOff), Localiser.Text(SerialPageStringKeys.StateWrittenOff), Text(counts?.WrittenOff ?? 0), StatTone.Neutral));
            // Returned to supplier: offered only when there are any, or when it is the chip in use
            if ((counts is not null && counts.ReturnedToSupplier > 0) || state == SerialState.ReturnedToSupplier)
            {
                Chips.Add(new ChipOption(KeyOf(SerialState.ReturnedToSupplier), Localiser.Text(DeviceScreenStringKeys.ChipReturnedToSupplier), Text(counts?.ReturnedToSupplier ?? 0), StatTone.Neutral));
            }
            // First() relies on a chip existing for the current state. Both conditional chips stay
            // offered while they are in use, which guarantees this.
            selectedChip = incompleteOnly ? Chips.First(chip => chip.Key == KeyIncomplete) : Chips.First(chip => StateOf(chip.Key) == state);
        }
        finally { reconciling = false; }
        Notify(nameof(SelectedChip));
    }

    /// <summary>
    /// One device as the list draws it: its product and variant, its main code (with a mark when it has more), its
    /// condition, lock, battery and approval facts, where it stands and is, when it came in, its price and — to a
    /// viewer who may see it — its cost. A print route gives the row a tick mark.
    /// </summary>
    private SerialRowViewModel RowOf(SerialListRow row)
    {
        var (stateWord, tone) = row.State switch
        {
            SerialState.InStock => (Localiser.Text(SerialPageStringKeys.StateInStock), StatusTone.Positive),
            SerialState.Sold => (Localiser.Text(SerialPageStringKeys.StateSold), StatusTone.Neutral),
            SerialState.ToCheck or SerialState.InRepair => (Localiser.Text(SerialPageStringKeys.StateToCheck), StatusTone.Warn),
            SerialState.WithSupplier => (Localiser.Text(DeviceScreenStringKeys.ChipWithSupplier), StatusTone.Info),
            SerialState.ReturnedToSupplier => (Localiser.Text(DeviceScreenStringKeys.ChipReturnedToSupplier), StatusTone.Neutral),
            _ => (Localiser.Text(SerialPageStringKeys.StateWrittenOff), StatusTone.Neutral),
        };
        var cost = row.Cost ?? row.ReceivedCost;
        return new SerialRowViewModel(
            row,
            row.ParentProductName.Length > 0 ? row.ParentProductName : row.ProductName,
            row.VariantLabel,
            row.SerialNo,
            row.OtherCodes.Count > 0 ? Localiser.Text(DeviceScreenStringKeys.CodeMoreImeis) : string.Empty,
            row.Condition is { } condition ? facts.ConditionName(condition) : string.Empty,
            row.Facts.CarrierLocked == true ? Localiser.Text(DeviceScreenStringKeys.ShortCarrierLocked) : string.Empty,
            row.BatteryHealthPercent is { } battery ? Formatter.Count(battery) + "%" : string.Empty,
            facts.Answer(row.Facts.PtaApproved),
            row.Facts.PtaApproved == false,
            stateWord,
            tone,
            row.LocationName ?? string.Empty,
            Formatter.DateAndTime(row.ReceivedAt),
            row.SellingPrice is { } price ? Formatter.Amount(price) : Localiser.Text(SerialPageStringKeys.PriceFromProduct),
            row.SellingPrice is not null,
            ShowsCost && cost is { } paid ? Formatter.Amount(paid) : string.Empty,
            CreatedBy: row.CreatedBy,
            Mark: printLabels is null ? null
                : new ProductRowMark(row.SerialUid, true, selectedProducts.ContainsKey(row.SerialUid), Tick),
            ProductChip: row.ProductIsIncomplete ? Localiser.Text(IncompleteDeviceStringKeys.Chip) : string.Empty);
    }

    private void ReconcileRows()
    {
        if (last is null) { Rows.Clear(); return; }
        // Rows that survive a refresh keep their instance and their mark (see KeptPageRefresh.Replace).
        KeptPageRefresh.Replace(Rows, [.. last.Rows.Select(RowOf)]);
        // Marks are re-read after the rows are replaced, so they point to the row instances
        // actually on screen.
        marks = Rows.Where(row => row.Mark is not null).ToDictionary(row => row.Source.SerialUid, row => row.Mark!);
        NotifySelection();
    }

    private async Task FailedToOpenAsync(CancellationToken cancellationToken)
    {
        notifier.Warning(Unit.Refusal.Length > 0 ? Unit.Refusal : Localiser.Text(SerialPageStringKeys.UnitNotFound));
        await LoadAsync(cancellationToken);
    }

    private void SetUpdating(bool value)
    {
        if (isUpdating == value) return;
        isUpdating = value;
        Notify(nameof(IsUpdating));
    }

    private void SetMode(SerialPageMode next)
    {
        mode = next;
        Notify(nameof(Mode)); Notify(nameof(IsList)); Notify(nameof(IsUnit)); Notify(nameof(IsAdd));
        Refresh();
    }

    /// <summary>
    /// Any other state falls back to "in-stock". The key strings must match the table in StateOf
    /// exactly.
    /// </summary>
    private static string KeyOf(SerialState value) => value switch
    {
        SerialState.Sold => "sold",
        SerialState.ToCheck => "to-check",
        SerialState.WrittenOff => "written-off",
        SerialState.WithSupplier => "with-supplier",
        SerialState.ReturnedToSupplier => "returned-to-supplier",
        _ => "in-stock",
    };

    private static SerialState? StateOf(string key) => key switch
    {
        "sold" => SerialState.Sold,
        "to-check" => SerialState.ToCheck,
        "written-off" => SerialState.WrittenOff,
        "with-supplier" => SerialState.WithSupplier,
        "returned-to-supplier" => SerialState.ReturnedToSupplier,
        "in-stock" => SerialState.InStock,
        _ => null, // KeyAll and KeyIncomplete - chips that cut across states instead of being one
    };
}

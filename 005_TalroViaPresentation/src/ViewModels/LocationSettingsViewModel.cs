/*
 * Runs the settings screen that manages one branch's stock locations. It lists them as rows, with
 * a count of products held when the user may view inventory, and lets the user add, edit, archive
 * and restore them. An add/edit form stores its inputs in the public Name, Code, Address, Kind and
 * IsSellableFrom properties. The form's starting values are kept in the opened* fields, and
 * IsFormDirty compares against them. The editing field chooses between the create and update
 * commands. A generation counter lets background refreshes give way to synchronous rebuilds. One
 * Status string feeds the form message, the page message and the name-field message, and
 * nameRefused picks which of them shows it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.ViewModels.Locations;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.MultipleLocations)]
public sealed class LocationSettingsViewModel : LocalisedViewModel, IHostedSettingsScreen
{
    /// <summary>
    /// CanManage checks this permission, and every edit, archive or restore flag on a row needs it.
    /// </summary>
    private static readonly PermissionKey ManageLocations = PermissionKey.For("location.manage");

    private readonly ILocationStore locations;
    private readonly BusinessConfiguration business;
    private readonly Func<UserActor> actor;
    /// <summary>
    /// Scopes the ListOf reads and is stamped onto new locations; updates do not send it.
    /// </summary>
    private readonly Guid branchUid;
    private readonly IPermissionSet permissions;
    /// <summary>
    /// Returns product counts keyed by location uid. It is only called when the user may view
    /// inventory, and RefreshAsync may call it on a thread-pool thread.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<Guid, int>> productsHeld;
    /// <summary>
    /// Null means the form is adding a location and a uid means it is editing that location.
    /// SaveAsync uses it to pick create or update, and Resolve uses it to pick the form title.
    /// </summary>
    private Guid? editing;
    /// <summary>
    /// The opened* fields are the form values captured by MarkOpened, which IsFormDirty compares
    /// against.
    /// </summary>
    private int openedKind;
    private bool openedSellable;
    /// <summary>
    /// True when the last result was NameRequired. The Status text then shows through NameMessage
    /// beside the name field instead of as a form-level status.
    /// </summary>
    private bool nameRefused;
    /// <summary>
    /// Bumped by every synchronous BuildRows. RefreshAsync records it before its background read
    /// and throws the result away if it changed meanwhile.
    /// </summary>
    private int generation;
    /// <summary>
    /// Marks that Status holds a refresh-failure message, so the next successful refresh clears
    /// only that message and leaves save results alone.
    /// </summary>
    private bool refreshFailed;
    /// <summary>
    /// The stored name at the moment editing began, so the form title does not follow what the user
    /// types.
    /// </summary>
    private string editingName = string.Empty;
    private string openedName = string.Empty;
    private string openedCode = string.Empty;
    private string openedAddress = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;

    public string Status { get; private set; } = string.Empty;

    public string CloseLabel { get; private set; } = string.Empty;

    public LocationSettingsViewModel(
        ILocaliser localiser,
        ILocationStore locations,
        BusinessConfiguration business,
        Func<UserActor> actor,
        Guid branchUid,
        IPermissionSet permissions,
        Func<IReadOnlyDictionary<Guid, int>> productsHeld)
    {
        // branchUid is a value type, so it is the only argument not checked here.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(locations);
        ArgumentNullException.ThrowIfNull(business);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(productsHeld);

        Localiser = localiser;
        this.locations = locations;
        this.business = business;
        this.actor = actor;
        this.branchUid = branchUid;
        this.permissions = permissions;
        this.productsHeld = productsHeld;

        Rows = new ObservableCollection<LocationRowViewModel>();
        // Changes on either dialog are forwarded to NotifyDialogs, because the placement, width
        // and name properties are computed from their state and have no setters that would raise
        // changes.
        Confirm = new ConfirmationGate(() => Localiser);
        Confirm.PropertyChanged += (_, _) => NotifyDialogs();
        LeaveQuestion = new DraftLeaveQuestion(localiser, CloseForm);
        LeaveQuestion.PropertyChanged += (_, _) => NotifyDialogs();
        Kinds = new ObservableCollection<LocationKindChoiceViewModel>();

        // Gives each non-nullable text property a value before Resolve fills it from the
        // localiser.
        Title = string.Empty;
        Intro = string.Empty;
        SingleNotice = string.Empty;
        NameLabel = string.Empty;
        CodeLabel = string.Empty;
        KindLabel = string.Empty;
        AddressLabel = string.Empty;
        SellableLabel = string.Empty;
        AddLabel = string.Empty;
        SaveLabel = string.Empty;
        EditLabel = string.Empty;
        ArchiveLabel = string.Empty;
        RestoreLabel = string.Empty;
        ColumnName = string.Empty;
        ColumnCode = string.Empty;
        ColumnKind = string.Empty;
        ColumnSells = string.Empty;
        ColumnHeld = string.Empty;
        SellableBadge = string.Empty;
        ArchivedBadge = string.Empty;
        KeptByTransfers = string.Empty;
        FormTitle = string.Empty;

        // Fills the texts, the kind choices and the rows once at construction.
        Resolve();
    }

    public ILocaliser Localiser { get; }

    public string Title { get; private set; }

    public string Intro { get; private set; }

    public string SingleNotice { get; private set; }

    public bool HasSingleNotice { get; private set; }

    public ObservableCollection<LocationRowViewModel> Rows { get; }

    public ConfirmationGate Confirm { get; }

    public ObservableCollection<LocationKindChoiceViewModel> Kinds { get; }

    public LocationKindChoiceViewModel Kind { get; set; }

    public bool IsSellableFrom { get; set; }

    public bool HasStatus => Status.Length > 0;

    /// <summary>
    /// A name refusal is shown only through NameMessage, so it is excluded here to avoid showing it
    /// twice.
    /// </summary>
    public bool HasFormStatus => HasStatus && IsFormOpen && !nameRefused;

    /// <summary>
    /// The page-level status shows only while the form is closed, so a form message never leaks
    /// onto the list.
    /// </summary>
    public bool HasPageStatus => HasStatus && !IsFormOpen;

    public string NameMessage => nameRefused && IsFormOpen ? Status : string.Empty;

    public string RequiredText => Localiser.Text(CommonStringKeys.Required);

    public DraftLeaveQuestion LeaveQuestion { get; }

    /// <summary>
    /// Comparisons are ordinal and case-sensitive. For example, opening with Name "Back" and typing
    /// "back" makes the form dirty. A closed form is never dirty.
    /// </summary>
    public bool IsFormDirty =>
        IsFormOpen
        && !(string.Equals(Name, openedName, StringComparison.Ordinal)
            && string.Equals(Code, openedCode, StringComparison.Ordinal)
            && string.Equals(Address, openedAddress, StringComparison.Ordinal)
            && Kind.Kind == openedKind
            && IsSellableFrom == openedSellable);

    /// <summary>
    /// The form is hidden while the leave question is up, so only one dialog is visible at a time.
    /// </summary>
    public bool ShowsForm => IsFormOpen && !LeaveQuestion.IsOpen;

    /// <summary>
    /// The title comes from the form when it shows, else from the leave question, else from the
    /// confirmation prompt, else it is empty.
    /// </summary>
    public string DialogName =>
        ShowsForm
            ? FormTitle
            : LeaveQuestion.Dialog?.Title ?? Confirm.Prompt?.Title ?? string.Empty;

    public bool CanManage => permissions.Has(ManageLocations);

    public string NameLabel { get; private set; }

    public string CodeLabel { get; private set; }

    public string KindLabel { get; private set; }

    public string AddressLabel { get; private set; }

    public string SellableLabel { get; private set; }

    public string AddLabel { get; private set; }

    public string SaveLabel { get; private set; }

    public string EditLabel { get; private set; }

    public string ArchiveLabel { get; private set; }

    public string RestoreLabel { get; private set; }

    public string ColumnName { get; private set; }

    public string ColumnCode { get; private set; }

    public string ColumnKind { get; private set; }

    public string ColumnSells { get; private set; }

    public string ColumnHeld { get; private set; }

    public bool ShowHeldColumn { get; private set; }

    public string SellableBadge { get; private set; }

    public string ArchivedBadge { get; private set; }

    public string KeptByTransfers { get; private set; }

    public string FormTitle { get; private set; }

    public bool IsFormOpen { get; private set; }

    public bool IsAnyDialogOpen => IsFormOpen || Confirm.IsOpen || LeaveQuestion.IsOpen;

    public ModalDialogPlacement DialogPlacement =>
        ShowsForm ? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;

    /// <summary>
    /// Minimum and maximum width are equal, so the dialog has a fixed width: 460 for the form and
    /// 620 for the other dialogs.
    /// </summary>
    public double DialogMinWidth => DialogMaxWidth;

    public double DialogMaxWidth => ShowsForm ? 460d : 620d;

    /// <summary>
    /// Any open dialog, a confirmation prompt included, counts as unsaved edits, and RefreshAsync
    /// does nothing while this holds.
    /// </summary>
    public bool HoldsUnsavedEdits => IsAnyDialogOpen;

    /// <summary>
    /// Resets the form to the first kind with selling switched on. The snapshot is taken after
    /// these defaults, so an untouched new form is not dirty.
    /// </summary>
    public void BeginAdd()
    {
        editing = null;
        Name = string.Empty;
        Code = string.Empty;
        Address = string.Empty;
        Kind = Kinds[0];
        IsSellableFrom = true;
        Status = string.Empty;
        nameRefused = false;
        MarkOpened();
        IsFormOpen = true;
        Refresh();
    }

    /// <summary>
    /// An unknown uid leaves the form closed and only sets a page status.
    /// </summary>
    public void BeginEdit(Guid uid)
    {
        var location = locations.Find(uid);
        if (location is null)
        {
            Status = Localiser.Text(SettingsStringKeys.LocationsUnknown);
            Refresh();
            return;
        }

        editing = uid;
        editingName = location.Name;
        Name = location.Name;
        Code = location.Code;
        Address = location.Address;
        // Matches the stored kind number against the choices that Resolve built.
        Kind = Kinds.FirstOrDefault(choice => choice.Kind == location.Kind);
        IsSellableFrom = location.IsSellableFrom;
        Status = string.Empty;
        nameRefused = false;
        MarkOpened();
        IsFormOpen = true;
        Refresh();
    }

    /// <summary>
    /// Reads Kind.Kind, so Kind must already be set, as both callers do.
    /// </summary>
    private void MarkOpened()
    {
        openedName = Name;
        openedCode = Code;
        openedAddress = Address;
        openedKind = Kind.Kind;
        openedSellable = IsSellableFrom;
    }

    /// <summary>
    /// Clearing Status and nameRefused stops a form message from reappearing as a page status once
    /// the form is gone.
    /// </summary>
    public void CloseForm()
    {
        IsFormOpen = false;
        Status = string.Empty;
        nameRefused = false;
        Refresh();
    }

    /// <summary>
    /// Each call peels off one layer: the leave question, then the confirmation prompt, then a
    /// dirty form, which triggers the leave question instead of closing. For example, on a dirty
    /// form the first call asks the question and a second call dismisses it, leaving the form open.
    /// </summary>
    public void RequestClose()
    {
        if (LeaveQuestion.IsOpen)
        {
            LeaveQuestion.Dismiss();
            return;
        }

        if (Confirm.IsOpen)
        {
            Confirm.Close();
            return;
        }

        if (IsFormDirty)
        {
            LeaveQuestion.Ask(() => { });
            return;
        }

        CloseForm();
    }

    /// <summary>
    /// Raises a change for every computed dialog property, since all of them depend on IsFormOpen,
    /// Confirm or LeaveQuestion.
    /// </summary>
    private void NotifyDialogs()
    {
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(ShowsForm));
        Notify(nameof(DialogPlacement));
        Notify(nameof(DialogMinWidth));
        Notify(nameof(DialogMaxWidth));
        Notify(nameof(DialogName));
    }

    /// <summary>
    /// The form closes only when the guard executed the command and the result is Applied. Any
    /// other outcome keeps the form open, and Applied writes the matching Status.
    /// ConfigureAwait(true) resumes on the captured context, so the property changes that follow
    /// happen there.
    /// </summary>
    public async Task<BusinessConfigVerdict> SaveAsync(CancellationToken cancellationToken = default)
    {
        var user = actor();
        if (user is null)
            return BusinessConfigVerdict.NameRequired;

        GuardedOutcome<BusinessConfigOutcome> outcome;
        if (editing is Guid uid)
        {
            outcome = await business.UpdateLocation.InvokeAsync(user, new EditLocation
            {
                Uid = uid,
                Name = Name,
                Code = Code,
                Kind = Kind.Kind,
                IsSellableFrom = IsSellableFrom,
                Address = Address
            }, cancellationToken).ConfigureAwait(true);
        }
        else
        {
            outcome = await business.CreateLocation.InvokeAsync(user, new NewLocation
            {
                BranchUid = branchUid,
                Name = Name,
                Code = Code,
                Kind = Kind.Kind,
                IsSellableFrom = IsSellableFrom,
                Address = Address
            }, cancellationToken).ConfigureAwait(true);
        }

        if (outcome.Verdict == GuardVerdict.Executed
            && outcome.Result.Verdict == BusinessConfigVerdict.Applied)
        {
            IsFormOpen = false;
            // Clearing editing makes the next form that opens without BeginEdit behave as an add.
            editing = null;
        }

        // Sets Status and nameRefused from the outcome and returns the verdict to the caller.
        return Applied(outcome);
    }

    /// <summary>
    /// Restoring runs at once. Archiving only opens the confirmation prompt and reports
    /// ConfirmationRequired, and the command runs later when the prompt invokes the callback, with
    /// the cancellation token captured in the closure.
    /// </summary>
    public Task<BusinessConfigVerdict> ArchiveAsync(Guid uid, bool archive, CancellationToken cancellationToken = default)
    {
        if (!archive)
            return ArchiveConfirmedAsync(uid, false, cancellationToken);

        Confirm.Ask(
            ConfirmableAction.ArchiveLocation,
            NameOf(uid),
            () => ArchiveConfirmedAsync(uid, true, cancellationToken),
            null);

        return Task.FromResult(BusinessConfigVerdict.ConfirmationRequired);
    }

    /// <summary>
    /// The prompt is closed after the command whatever its outcome, so no prompt stays open over
    /// the result message.
    /// </summary>
    private async Task<BusinessConfigVerdict> ArchiveConfirmedAsync(Guid uid, bool archive, CancellationToken cancellationToken)
    {
        var user = actor();
        if (user is null)
        {
            Confirm.Close();
            return BusinessConfigVerdict.UnknownLocation;
        }

        var outcome = await business.ArchiveLocation
            .InvokeAsync(user, (uid, archive), cancellationToken)
            .ConfigureAwait(true);

        Confirm.Close();
        return Applied(outcome);
    }

    /// <summary>
    /// Searches the displayed rows, not the store, so a location missing from Rows yields an empty
    /// name.
    /// </summary>
    private string NameOf(Guid uid)
    {
        foreach (var row in Rows)
        {
            if (row.Uid == uid)
                return row.Name ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Reloads every text and rebuilds the kind choices without InTransit, so that kind can never
    /// be picked in the form. Kind is then re-pointed at the new choice with the same number, so
    /// the selection survives the rebuild.
    /// </summary>
    protected override void Resolve()
    {
        Title = Localiser.Text(SettingsStringKeys.LocationsTitle);
        Intro = Localiser.Text(SettingsStringKeys.LocationsIntro);
        SingleNotice = Localiser.Text(SettingsStringKeys.LocationsSingle);
        NameLabel = Localiser.Text(SettingsStringKeys.LocationsName);
        CodeLabel = Localiser.Text(SettingsStringKeys.LocationsCode);
        KindLabel = Localiser.Text(SettingsStringKeys.LocationsKind);
        AddressLabel = Localiser.Text(SettingsStringKeys.LocationsAddress);
        SellableLabel = Localiser.Text(SettingsStringKeys.LocationsSellable);
        AddLabel = Localiser.Text(SettingsStringKeys.LocationsAdd);
        SaveLabel = Localiser.Text(SettingsStringKeys.LocationsSave);
        EditLabel = Localiser.Text(SettingsStringKeys.LocationsEdit);
        CloseLabel = Localiser.Text(ModalStringKeys.Close);
        ArchiveLabel = Localiser.Text(SettingsStringKeys.LocationsArchive);
        RestoreLabel = Localiser.Text(SettingsStringKeys.LocationsRestore);
        ColumnName = Localiser.Text(SettingsStringKeys.LocationsColumnName);
        ColumnCode = Localiser.Text(SettingsStringKeys.LocationsColumnCode);
        ColumnKind = Localiser.Text(SettingsStringKeys.LocationsColumnKind);
        ColumnSells = Localiser.Text(SettingsStringKeys.LocationsColumnSells);
        ColumnHeld = Localiser.Text(SettingsStringKeys.LocationsColumnHeld);
        SellableBadge = Localiser.Text(SettingsStringKeys.LocationsSellableBadge);
        ArchivedBadge = Localiser.Text(SettingsStringKeys.LocationsArchivedBadge);
        KeptByTransfers = Localiser.Text(SettingsStringKeys.LocationsKeptByTransfers);

        Kinds.Clear();
        foreach (var kind in Enum.GetValues<LocationKind>())
        {
            if (kind != LocationKind.InTransit)
                Kinds.Add(new LocationKindChoiceViewModel((int)kind, KindNameOf((int)kind)));
        }

        // An empty kind name is treated as no selection, and the defaults that BeginAdd uses are
        // applied.
        if (string.IsNullOrEmpty(Kind.Name))
        {
            Kind = Kinds[0];
            IsSellableFrom = true;
        }
        else
        {
            Kind = Kinds.FirstOrDefault(choice => choice.Kind == Kind.Kind);
        }

        FormTitle = editing.HasValue ? editingName : AddLabel;
        BuildRows();
    }

    /// <summary>
    /// Reads synchronously and bumps generation first, so any background refresh already in flight
    /// discards its older result. The inventory permission is read again on every build.
    /// </summary>
    private void BuildRows()
    {
        generation++;
        bool showHeld = permissions.Has(Permissions.InventoryView);
        ApplyRows(ReadRows(showHeld), showHeld);
    }

    /// <summary>
    /// Without the permission an empty map stands in for the counts, so the productsHeld callback
    /// is not invoked.
    /// </summary>
    private LocationRead ReadRows(bool showHeld)
    {
        var all = locations.ListOf(branchUid);
        IReadOnlyDictionary<Guid, int> held = showHeld
            ? productsHeld()
            : new Dictionary<Guid, int>();
        return new LocationRead(all, held);
    }

    /// <summary>
    /// Held text is blank for in-transit rows or when counts are hidden. It is an "empty" text for
    /// zero, and otherwise a plural form with the count formatted by N0. For example, 1250 in an
    /// English culture gives "1,250".
    /// </summary>
    private void ApplyRows(LocationRead read, bool showHeld)
    {
        bool canManage = CanManage;
        var held = read.Held;
        ShowHeldColumn = showHeld;
        var all = read.All;

        var rows = new List<LocationRowViewModel>();
        foreach (var location in all)
        {
            bool inTransit = location.Kind == (int)LocationKind.InTransit;
            int count = held.TryGetValue(location.Uid, out var value) ? value : 0;
            string heldText = !showHeld || inTransit
                ? string.Empty
                : count == 0
                    ? Localiser.Text(SettingsStringKeys.LocationsEmpty)
                    : Localiser.Plural(
                        SettingsStringKeys.LocationsProductsHeld,
                        count,
                        new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["count"] = count.ToString("N0", CultureInfo.CurrentCulture)
                        });

            // Each of the last three flags needs the manage permission and a non-in-transit
            // location. The first two also need the location to be active, and the third needs it
            // to be archived.
            rows.Add(new LocationRowViewModel(
                location.Uid,
                location.Name,
                location.Code,
                location.Address,
                KindNameOf(location.Kind),
                location.IsSellableFrom,
                location.IsArchived,
                inTransit,
                heldText,
                canManage && !inTransit && !location.IsArchived,
                canManage && !inTransit && !location.IsArchived,
                canManage && !inTransit && location.IsArchived));
        }

        // Updates Rows in place: positions that differ by Equals are replaced, new ones are
        // appended and extra ones are trimmed from the end. Unchanged rows therefore raise no
        // collection change.
        for (int i = 0; i < rows.Count; i++)
        {
            if (i >= Rows.Count)
                Rows.Add(rows[i]);
            else if (!Rows[i].Equals(rows[i]))
                Rows[i] = rows[i];
        }

        while (Rows.Count > rows.Count)
            Rows.RemoveAt(Rows.Count - 1);

        // True when exactly one location is both active and not in transit. For example, one shop
        // floor plus an in-transit location and an archived warehouse gives true.
        HasSingleNotice = all.Count(location =>
            !location.IsArchived && location.Kind != (int)LocationKind.InTransit) == 1;
    }

    /// <summary>
    /// Skips the work while a dialog is open. The rows are read off the UI context, and the result
    /// is dropped if BuildRows ran or a dialog opened during the read. Any failure except running
    /// out of memory becomes a page status rather than an exception.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (HoldsUnsavedEdits)
            return;

        int seen = generation;
        bool showHeld = permissions.Has(Permissions.InventoryView);
        try
        {
            var read = await Task.Run(() => ReadRows(showHeld)).ConfigureAwait(true);
            if (seen != generation || HoldsUnsavedEdits)
                return;

            ApplyRows(read, showHeld);
            // Only a message left by a failed refresh is cleared here, so save and archive
            // messages survive a successful refresh.
            if (refreshFailed)
            {
                refreshFailed = false;
                Status = string.Empty;
            }

            NotifyAfterRefresh();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            refreshFailed = true;
            Status = Localiser.Text(SetupStringKeys.FrameLoadFailed);
            NotifyAfterRefresh();
        }
    }

    /// <summary>
    /// Says that a location action could not be carried out because something failed underneath (the store, the
    /// disk), rather than because a rule refused it; the page keeps what it shows.
    /// </summary>
    public void NoteActionFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        Status = Localiser.Text(SetupStringKeys.FrameLoadFailed);
        // A failure is never shown as a name-field message, so it appears as a form or page status
        // instead.
        nameRefused = false;
        NotifyAfterRefresh();
    }

    /// <summary>
    /// Rows raises its own collection changes, so only the scalar properties that ApplyRows and
    /// Status touch are announced here.
    /// </summary>
    private void NotifyAfterRefresh()
    {
        Notify(nameof(HasSingleNotice));
        Notify(nameof(ShowHeldColumn));
        Notify(nameof(Status));
        Notify(nameof(HasStatus));
        Notify(nameof(HasFormStatus));
        Notify(nameof(HasPageStatus));
    }

    /// <summary>
    /// When the guard did not execute the command, a licence lock gets its own message and any
    /// other guard verdict gets the not-allowed message, and the caller receives UnknownLocation.
    /// Otherwise the command's own verdict is passed through.
    /// </summary>
    private BusinessConfigVerdict Applied(GuardedOutcome<BusinessConfigOutcome> outcome)
    {
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Status = Localiser.Text(outcome.Verdict == GuardVerdict.LicenceLocked
                ? AccessStringKeys.LockedBackOffice
                : SettingsStringKeys.LocationsNotAllowed);
            nameRefused = false;
            Refresh();
            return BusinessConfigVerdict.UnknownLocation;
        }

        var verdict = outcome.Result.Verdict;
        Status = SentenceFor(verdict);
        nameRefused = verdict == BusinessConfigVerdict.NameRequired;
        Refresh();
        return verdict;
    }

    /// <summary>
    /// Applied maps to an empty string, so HasStatus turns false after a successful save. Any
    /// verdict not listed, ConfirmationRequired among them, falls back to the not-saved text.
    /// </summary>
    private string SentenceFor(BusinessConfigVerdict verdict) => verdict switch
    {
        BusinessConfigVerdict.Applied => string.Empty,
        BusinessConfigVerdict.NameRequired => Localiser.Text(SettingsStringKeys.LocationsNameRequired),
        BusinessConfigVerdict.HoldsStock => Localiser.Text(SettingsStringKeys.LocationsHoldsStock),
        BusinessConfigVerdict.LastSellableLocation => Localiser.Text(SettingsStringKeys.LocationsLastSellable),
        BusinessConfigVerdict.InTransitLocation => Localiser.Text(SettingsStringKeys.LocationsInTransit),
        BusinessConfigVerdict.UnknownKind => Localiser.Text(SettingsStringKeys.LocationsUnknownKind),
        BusinessConfigVerdict.UnknownLocation => Localiser.Text(SettingsStringKeys.LocationsUnknown),
        BusinessConfigVerdict.NoChange => Localiser.Text(SettingsStringKeys.LocationsNoChange),
        _ => Localiser.Text(SettingsStringKeys.LocationsNotSaved)
    };

    /// <summary>
    /// An unrecognised kind number is shown as its digits; for example, 42 shows as "42".
    /// </summary>
    private string KindNameOf(int kind) => kind switch
    {
        (int)LocationKind.ShopFloor => Localiser.Text(SettingsStringKeys.LocationKindShopFloor),
        (int)LocationKind.Storeroom => Localiser.Text(SettingsStringKeys.LocationKindStoreroom),
        (int)LocationKind.Warehouse => Localiser.Text(SettingsStringKeys.LocationKindWarehouse),
        (int)LocationKind.InTransit => Localiser.Text(SettingsStringKeys.LocationKindInTransit),
        (int)LocationKind.Damaged => Localiser.Text(SettingsStringKeys.LocationKindDamaged),
        (int)LocationKind.Quarantine => Localiser.Text(SettingsStringKeys.LocationKindQuarantine),
        (int)LocationKind.Virtual => Localiser.Text(SettingsStringKeys.LocationKindVirtual),
        _ => kind.ToString(CultureInfo.CurrentCulture)
    };

    /// <summary>
    /// Bundles the list and the counts from one read, so the synchronous and background paths can
    /// both hand their result to ApplyRows.
    /// </summary>
    private sealed record LocationRead(IReadOnlyList<Location> All, IReadOnlyDictionary<Guid, int> Held);
}

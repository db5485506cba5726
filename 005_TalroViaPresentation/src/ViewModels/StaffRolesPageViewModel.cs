using System.Collections.ObjectModel;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Staff roles — list, new-role, edit and save. <c>Staff_Roles.xaml</c> is the
/// screen made live.
/// </summary>
[EditionFeature(Feature.Rbac)]
public sealed class StaffRolesPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource, IDisposable
{
    /// <summary>How far the table's buttons step, counted in rows — the scale the form showed.</summary>
    public const int RolePageSize = 25;

    /// <summary>Loaded history is capped so a pathological edit loop cannot grow without bound.</summary>
    private const int HistoryLimit = 100;

    private readonly StaffRolesServices services;
    private readonly StaffRoleWording words;

    /// <summary>One loaded read of every role, with its history kept for the detail.</summary>
    private sealed record RolesRead(
        CoordinatorStanding Standing,
        IReadOnlyList<Role> Roles,
        Dictionary<Guid, RoleHistory> Histories,
        Dictionary<Guid, IReadOnlyList<Guid>> HoldersByRole,
        Dictionary<Guid, User> PeopleByUid);

    private enum Dialog
    {
        None = 0,
        Save = 1,
        Archive = 2,
        InUse = 3,
        New = 4,
    }

    private int generation;
    private CoordinatorStanding standing = CoordinatorStanding.Solo;

    private IReadOnlyList<Role> roles = [];
    private Dictionary<Guid, RoleHistory> histories = new();
    private Dictionary<Guid, IReadOnlyList<Guid>> holdersByRole = new();
    private Dictionary<Guid, User> peopleByUid = new();

    private int listTab;                                    // the page's int convention
    private Dialog dialog = Dialog.None;
    private string notice = string.Empty;
    private string refusal = string.Empty;
    private string dialogRefusal = string.Empty;
    private RoleChangePreview? preview;
    private string newName = string.Empty;
    private RoleChoiceRow? newSource;
    private IDisposable? leaveRegistration;
    private bool disposed;

    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();
    public string EscapeKey { get; private set; } = string.Empty;
    public string EnterKey { get; private set; } = string.Empty;
    public string SaveKey { get; private set; } = string.Empty;
    public string NewKey { get; private set; } = string.Empty;
    public string FindKey { get; private set; } = string.Empty;

    /// <summary>One page of roles.</summary>
    public PagedRows<StaffRoleRow> RolePaging { get; } = new();

    /// <summary>Rendered rows — built shipped, new, archived.</summary>
    public ObservableCollection<StaffRoleRow> Rows => RolePaging.Page;

    /// <summary>The caption above the table.</summary>
    public string Caption { get; private set; } = string.Empty;

    public TableChromeText TableChrome { get; private set; } = default!;

    /// <summary>When the open role was last changed.</summary>
    public string LastChangedText { get; private set; } = string.Empty;

    public ObservableCollection<AffectedPersonRow> AffectedPeople { get; } = new();

    public string AuditHead { get; private set; } = string.Empty;
    public string AuditBody { get; private set; } = string.Empty;
    public string InUseCount { get; private set; } = string.Empty;
    public ObservableCollection<RolePersonRow> InUsePeople { get; } = new();
    public ObservableCollection<RoleChoiceRow> NewChoices { get; } = new();

    public DraftLeaveQuestion LeaveQuestion { get; }
    public ApprovalLimitsViewModel? Limits { get; private set; }
    public StaffRoleEditorViewModel? Role { get; private set; }

    public bool IsList => Role is null;
    public bool IsRole => Role is not null;

    /// <summary>
    /// Pages hold <c>int ListTab</c> in this codebase. 0 = Roles &amp;
    /// permissions, 1 = Approval limits. The shipped page's flat list had none;
    /// the tabs are the overlay.
    /// </summary>
    public int ListTab
    {
        get => listTab;
        set
        {
            if (listTab == value) return;
            listTab = value;
            Notify();
            Notify(nameof(IsLimitsTab));
            Notify(nameof(ShowsNewRole));
            Notify(nameof(ShowsLimitsSave));
        }
    }

    public bool IsLimitsTab => listTab == 1;

    public bool IsWriteAllowed => standing.ThisTerminalOriginates;

    public string CoordinatorNotice => CoordinatorSentence.For(standing, services.Localiser);
    public bool HasCoordinatorNotice => CoordinatorNotice.Length > 0;

    /// <summary>New-role exists only beside the roles table.</summary>
    public bool ShowsNewRole => IsWriteAllowed && !IsLimitsTab;
    public bool ShowsLimitsSave => IsWriteAllowed && IsLimitsTab;
    public bool CanSaveLimits => Limits?.HasChanges == true;

    public bool ShowsRoleSave => Role is { IsEditable: true };
    public bool CanSaveRole => Role is { IsEditable: true, HasChanges: true };
    public bool ShowsArchive => Role is { IsFixed: false, IsArchived: false } && IsWriteAllowed;

    /// <summary>The people tile's pill — the devices tile's role exactly.</summary>
    public string PeoplePill =>
        Role is { } role ? words.Plural(StaffRolesStringKeys.PeoplePill, role.People.Count) : string.Empty;

    public string Notice => notice;
    public bool HasNotice => notice.Length > 0;
    public string Refusal => refusal;
    public bool HasMessages => HasCoordinatorNotice || HasRefusal;
    public bool HasRefusal => refusal.Length > 0;

    /// <summary>MainWindow reads this — the Sales/Devices idiom exactly.</summary>
    public bool IsAnyDialogOpen => dialog != Dialog.None || LeaveQuestion.IsOpen;

    public bool IsSaveOpen => dialog == Dialog.Save && !LeaveQuestion.IsOpen;
    public bool IsArchiveOpen => dialog == Dialog.Archive && !LeaveQuestion.IsOpen;
    public bool IsInUseOpen => dialog == Dialog.InUse && !LeaveQuestion.IsOpen;
    public bool IsNewOpen => dialog == Dialog.New && !LeaveQuestion.IsOpen;
    public ModalDialogPlacement DialogPlacement => IsNewOpen ? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;
    /// <summary>
    /// The new-role panel is 620 wide, the leave question and archive confirm 480, the others 640.
    /// </summary>
    public double DialogWidth => IsNewOpen ? 620 : LeaveQuestion.IsOpen || dialog == Dialog.Archive ? 480 : 640;
    public string DialogAccessibleName => LeaveQuestion.IsOpen
        ? LeaveQuestion.Dialog.Title
        : dialog switch
        {
            Dialog.Save => SaveTitle,
            Dialog.Archive => ArchiveTitle,
            Dialog.InUse => InUseTitle,
            Dialog.New => Words.GetValueOrDefault("new_title", string.Empty),
            _ => string.Empty,
        };
    public string DialogRefusal => dialogRefusal;
    public bool HasDialogRefusal => dialogRefusal.Length > 0;
    public string SaveTitle => Role is { } role ? words.T(StaffRolesStringKeys.SaveTitle, ("role", role.Name)) : string.Empty;
    public string SaveAffects => preview is null
        ? string.Empty
        : AffectedPeople.Count == 0
            ? words.T(StaffRolesStringKeys.SaveNobody)
            : words.Plural(StaffRolesStringKeys.SaveAffects, AffectedPeople.Count);
    public bool HasAffectedPeople => AffectedPeople.Count > 0;
    public string ArchiveTitle => Role is { } role ? words.T(StaffRolesStringKeys.ArchiveTitle, ("role", role.Name)) : string.Empty;
    public string InUseTitle => Role is { } role ? words.T(StaffRolesStringKeys.InUseTitle, ("role", role.Name)) : string.Empty;

    // --- New role ---

    public string NewName
    {
        get => newName;
        set { newName = value ?? string.Empty; Notify(); Notify(nameof(NewSentence)); Notify(nameof(CanMakeRole)); }
    }

    public RoleChoiceRow? NewSource
    {
        get => newSource;
        set { newSource = value; Notify(); Notify(nameof(NewSentence)); Notify(nameof(CanMakeRole)); }
    }

    public string NewSentence => newSource is null
        ? string.Empty
        : words.Plural(StaffRolesStringKeys.NewSentence, newSource.OnCount,
            ("name", newName.Trim().Length > 0 ? newName.Trim() : words.T(StaffRolesStringKeys.NewDefaultName)),
            ("source", newSource.Name));

    /// <summary><c>New_Role_Confirm</c>'s binding, on the viewmodel.</summary>
    public bool CanMakeRole => newName.Trim().Length > 0 && newSource is not null;

    public StaffRolesPageViewModel(StaffRolesServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        words = new StaffRoleWording(services);
        Affix = MoneyAffix.From(services.Formatter);
        PageKeys = new PageKeys(services.Localiser, null, SalesCommand.PageFind, SalesCommand.PageNew, SalesCommand.PageSave);
        LeaveQuestion = new DraftLeaveQuestion(services.Localiser, DiscardDraft);
        // Any change in the leave question can alter dialog visibility, width and accessible name,
        // so every binding is refreshed.
        LeaveQuestion.PropertyChanged += (_, _) => Notify(string.Empty);
        Resolve();
    }

    /// <summary>
    /// The screen's unsaved state. New-role is a draft typed on this screen
    /// (Staff_Roles.xaml "New role"); the role editor and the approval limits
    /// follow the same Edited/HasChanges contract every other editor here uses.
    /// </summary>
    public bool IsDirty =>
        (dialog == Dialog.New && newName.Trim().Length > 0)
        || (Role?.HasChanges ?? false)
        || (Limits?.HasChanges ?? false);

    public Navigation.NavigationDestination Destination => Navigation.NavigationDestination.StaffRoles;

    public void AskToLeave(Action proceed) => LeaveQuestion.Ask(proceed);

    /// <summary>
    /// Goes back, asking first when an open role has unsaved changes — new-role
    /// is a dialog over the list, never navigation, so ending it goes straight
    /// back with no prompt.
    /// </summary>
    public void RequestBack()
    {
        if (Role is { HasChanges: true }) AskToLeave(BackToList);
        else BackToList();
    }

    private void DiscardDraft()
    {
        preview = null;
        if (dialog != Dialog.None) Close();
        newName = string.Empty;
        Role?.Undo();
        if (Limits is { HasChanges: true }) ResetLimits();
        ClearMessages();
        Notify(string.Empty);
    }

    public PageKeys PageKeys { get; }

    /// <summary>Raised after a dialog closes — <c>MainWindow.Capture.cs</c> returns keyboard focus to the screen.</summary>
    public event EventHandler? FocusRequested;

    public MoneyAffix Affix { get; }

    // ----- Page lifecycle ---------------------------------------------------

    public void OnShown(bool firstTime)
    {
        // Registers only once per showing and never after Dispose; OnHidden releases the
        // registration so a hidden page does not answer leave questions.
        if (!disposed && services.DraftLeave is { } guard && leaveRegistration is null)
            leaveRegistration = guard.Register(this);

        // Neither the first showing nor a return to a screen with an open dialog or unsaved edits
        // reloads; a reload would rebuild the limits copy and the role editor and lose the draft.
        if (firstTime || IsAnyDialogOpen || Role is { HasChanges: true } || Limits is { HasChanges: true }) return;
        _ = LoadAsync();
    }

    public void OnHidden()
    {
        leaveRegistration?.Dispose();
        leaveRegistration = null;
    }

    public void Dispose()
    {
        disposed = true;
        leaveRegistration?.Dispose();
        leaveRegistration = null;
    }

    // ----- Reads and writes -------------------------------------------------

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Each load takes a new generation number; a read that finishes after a later load started
        // is dropped, so an older read never overwrites a newer one.
        var mine = ++generation;
        var actor = services.Actors.BeginActionAs();

        // The read runs off the UI thread; ConfigureAwait(true) brings the continuation back so
        // the fields and bound collections are set on the UI thread.
        var read = await Task.Run(() => ReadAsync(actor, cancellationToken), cancellationToken)
            .ConfigureAwait(true);

        // A newer LoadAsync began while this read was running; its result wins, so this one is
        // discarded without touching any state.
        if (mine != generation) return;

        standing = read.Standing;
        roles = read.Roles;
        histories = read.Histories;
        holdersByRole = read.HoldersByRole;
        peopleByUid = read.PeopleByUid;
        Rebuild();
    }

    private async Task<RolesRead> ReadAsync(UserActor actor, CancellationToken cancellationToken)
    {
        // Every Read this screen needs is a plain Read — nothing to claim.
        var nowStanding = services.WriteOwnership?.Read() ?? CoordinatorStanding.Solo;
        var ordered = Ordered(services.Roles.List());

        var held = new Dictionary<Guid, IReadOnlyList<Guid>>();
        var people = new Dictionary<Guid, User>();
        var readHistories = new Dictionary<Guid, RoleHistory>();

        foreach (var role in ordered)
        {
            var uids = services.Assignments.HoldersOf(role.Uid);
            held[role.Uid] = uids;
            foreach (var uid in uids)
            {
                // A person holding several roles is looked up once per load.
                if (people.ContainsKey(uid)) continue;
                if (services.Users.Find(uid) is { } user) people[uid] = user;
            }
            // A history the guard does not allow is simply left out; that role then shows the
            // not-held dash for its last change and no history rows.
            var outcome = await services.History.InvokeAsync(actor, new RoleHistoryRequest(role.Uid, HistoryLimit), cancellationToken)
                .ConfigureAwait(false);
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result is { } history)
                readHistories[role.Uid] = history;
        }

        return new RolesRead(nowStanding, ordered, readHistories, held, people);
    }

    /// <summary>Shipped roles in the page's order, then new roles A→Z, then archived A→Z.</summary>
    private static IReadOnlyList<Role> Ordered(IReadOnlyList<Role> all)
    {
        var shipped = ShippedRoles.All().Select(role => role.Uid).ToList();
        // Archived roles sort last; within each group shipped roles keep their catalogue order and
        // every other role, with index int.MaxValue, falls after them A→Z. Retired shipped roles
        // never appear.
        return [.. all
            .Where(role => !ShippedRoles.IsRetired(role.Uid))
            .OrderBy(role => role.IsArchived)
            .ThenBy(role => shipped.IndexOf(role.Uid) is var index and >= 0 ? index : int.MaxValue)
            .ThenBy(role => role.Name, StringComparer.CurrentCulture)];
    }

    private void Rebuild()
    {
        var rows = new List<StaffRoleRow>(roles.Count);
        foreach (var role in roles)
        {
            var holders = holdersByRole.TryGetValue(role.Uid, out var uids) ? uids : [];
            // Archived accounts are left out of the count and the first-name list, matching the
            // save preview's rule that they count on no role.
            var people = People(holders, fromLoad: true).Where(person => !person.IsArchived).ToList();
            var isOwner = StaffRoleWording.IsOwner(role);

            string lastChanged;
            // The owner role always shows the dash, as do roles with no loaded history or no last
            // change.
            if (!isOwner && histories.TryGetValue(role.Uid, out var history) && history.LastChanged is { } last)
                lastChanged = services.Formatter.DateAndTime(last.When);
            else
                lastChanged = words.T(StaffRolesStringKeys.NotHeld);

            // The owner counts as seeing cost even without the permission entry.
            var seesCost = isOwner
                || (role.Permissions.TryGetValue(PermissionKey.For("product.view_cost"), out var cost) && cost.IsHeld);

            rows.Add(new StaffRoleRow(
                role.Uid,
                words.RoleName(role),
                words.RoleLine(role),
                words.Plain(people.Count),
                string.Join(words.T(StaffRolesStringKeys.JoinSeparator),
                    people.Select(person => FirstName(person.Name))),
                Line(PermissionLimitKind.Discount),
                Line(PermissionLimitKind.MoneyBack),
                Line(PermissionLimitKind.StockChange),
                words.T(seesCost ? StaffRolesStringKeys.CostShown : StaffRolesStringKeys.CostHidden),
                lastChanged,
                isOwner,
                role.IsArchived,
                words.T(StaffRolesStringKeys.Archived)));

            // The owner role shows no limit in every limit column, whatever its stored permissions
            // say.
            string Line(PermissionLimitKind kind)
                => isOwner
                    ? words.T(StaffRolesStringKeys.NoLimit)
                    : words.LimitText(kind, PermissionLabelMap.LimitOf(role.Permissions, kind));
        }

        // The page is kept across a reload, so the row in view stays in view.
        RolePaging.Replace(rows, keepPage: true);
        Caption = words.Plural(StaffRolesStringKeys.TableCaption, rows.Count);
        // Every rebuild discards an unsaved approval-limits copy; OnShown avoids reaching here
        // while that copy has changes.
        ResetLimits();

        // An open role is rebuilt from the fresh read, so its unsaved edits are lost; a role that
        // no longer exists leaves the old editor showing.
        if (Role is { } open && services.Roles.Find(open.Role.Uid) is { } fresh)
            ShowRole(fresh);

        Notify(string.Empty);
    }

    /// <summary>
    /// The Approval-limits tab edits a copy of every role's two ceilings; a fresh
    /// read discards an unsaved copy.
    /// </summary>
    private void ResetLimits()
    {
        // The old copy is unhooked so a replaced editor cannot keep raising change notices.
        if (Limits is not null) Limits.Edited -= OnLimitsEdited;
        Limits = new ApprovalLimitsViewModel(roles, words, IsWriteAllowed, (Affix.Text, Affix.Before));
        Limits.Edited += OnLimitsEdited;
    }

    private void ShowRole(Role role)
    {
        // Unhooks the previous editor so only the one now shown drives CanSaveRole.
        if (Role is not null) Role.Edited -= OnRoleEdited;

        var people = People(services.Assignments.HoldersOf(role.Uid));
        Role = new StaffRoleEditorViewModel(role, people, words, IsWriteAllowed, (Affix.Text, Affix.Before))
        {
            CountThresholdText = Limits?.CountFigure ?? string.Empty,
            FindKey = FindKey,
        };
        Role.Edited += OnRoleEdited;

        LastChangedText = words.T(StaffRolesStringKeys.MadeAtSetup);
        if (histories.TryGetValue(role.Uid, out var history))
        {
            // A role whose only last event is its creation keeps the made-at-setup wording.
            if (history.LastChanged is { } last && last.Kind != RoleHistoryEventKind.Created)
            {
                LastChangedText = last.ActorName.Length > 0
                    ? words.T(StaffRolesStringKeys.LastChanged,
                        ("date", services.Formatter.DateOf(last.When)), ("person", last.ActorName))
                    : words.T(StaffRolesStringKeys.LastChangedDate, ("date", services.Formatter.DateOf(last.When)));
            }
            Role.ShowHistory(HistoryRows(history));
        }

        Notify(string.Empty);
    }

    /// <summary>
    /// Six columns per entry — the sheet's. Each entry is a header with one
    /// indented row under it per change it recorded, so four changes read as small
    /// as four changes.
    /// </summary>
    private IEnumerable<RoleHistoryRow> HistoryRows(RoleHistory history)
    {
        var first = true;
        var dash = words.T(StaffRolesStringKeys.NotHeld);

        // Newest first; the flag marks only the very first row overall, not the first of each
        // entry.
        foreach (var entry in history.Entries.OrderByDescending(each => each.When))
        {
            var when = services.Formatter.DateAndTime(entry.When);
            var who = entry.ActorName.Length > 0 ? entry.ActorName
                : entry.Kind == RoleHistoryEventKind.Created ? words.T(StaffRolesStringKeys.HistorySetup)
                : words.T(StaffRolesStringKeys.HistorySomeone);
            var computer = entry.Computer.Length > 0 ? entry.Computer : dash;
            var subject = entry.SubjectName.Length > 0 ? entry.SubjectName : words.T(StaffRolesStringKeys.HistorySomeone);
            var role = Role?.Name ?? string.Empty;

            IEnumerable<(string What, string Was, string Now)> columns;
            switch (entry.Kind)
            {
                case RoleHistoryEventKind.Created:
                    columns = [(words.T(entry.ActorName.Length > 0
                        ? StaffRolesStringKeys.HistoryCreated
                        : StaffRolesStringKeys.HistoryCreatedSetup), dash, dash)];
                    break;
                case RoleHistoryEventKind.Archived:
                    columns = [(words.T(StaffRolesStringKeys.HistoryArchived),
                        dash, words.T(StaffRolesStringKeys.Archived))];
                    break;
                case RoleHistoryEventKind.Assigned:
                    columns = [(words.T(StaffRolesStringKeys.HistoryAssigned,
                        ("person", subject)), dash, role)];
                    break;
                case RoleHistoryEventKind.Unassigned:
                    columns = [(words.T(StaffRolesStringKeys.HistoryUnassigned,
                        ("person", subject)), role, dash)];
                    break;
                default:
                    // Any other kind expands to one row per recorded item, so an entry with no
                    // items yields no rows at all.
                    columns = entry.Items.Select(words.HistoryColumns);
                    break;
            }

            foreach (var (what, was, now) in columns)
            {
                yield return new RoleHistoryRow(when, who, what, was, now, computer, first);
                first = false;
            }
        }
    }

    /// <summary>A load resolves held people against the read taken in this generation first.</summary>
    private List<RolePersonRow> People(IEnumerable<Guid> uids, bool fromLoad = false)
    {
        return uids
            .Select(uid => fromLoad && peopleByUid.TryGetValue(uid, out var cached) ? cached : services.Users.Find(uid))
            .OfType<User>()
            .Select(user => new RolePersonRow(user.Uid, StaffRoleWording.PersonName(user), user.Status == UserStatus.Archived))
            .OrderBy(person => person.Name, StringComparer.CurrentCulture)
            .ToList();
    }

    private string Me()
        => services.Users.Find(services.Actors.BeginActionAs().UserUid) is { } user
            ? StaffRoleWording.PersonName(user)
            : words.T(StaffRolesStringKeys.HistorySomeone);

    /// <summary>The first whole word, so a long name does not open the list.</summary>
    private static string FirstName(string name)
    {
        var space = name.IndexOf(' ', StringComparison.Ordinal);
        // A leading space (index 0) or no space keeps the whole name.
        return space > 0 ? name[..space] : name;
    }

    // ----- Command wiring ---------------------------------------------------

    public void OpenRole(Guid uid)
    {
        if (services.Roles.Find(uid) is not { } role) return;
        ClearMessages();
        ShowRole(role);
    }

    public void BackToList()
    {
        if (Role is not null) Role.Edited -= OnRoleEdited;
        Role = null;
        Notify(string.Empty);
        FocusRequested?.Invoke(this, EventArgs.Empty);
    }

    public void UndoRole()
    {
        Role?.Undo();
        ClearMessages();
        Notify(string.Empty);
    }

    /// <summary>Save shows the preview first. No built-in confirm.</summary>
    public void BeginSave()
    {
        // Read-only roles and a second save while any dialog is open are ignored.
        if (Role is not { IsEditable: true } role || dialog != Dialog.None) return;
        ClearMessages();

        if (!role.HasChanges)
        {
            SetRefusal(words.T(StaffRolesStringKeys.NothingChanged));
            return;
        }

        // Null is the refusal a typed limit carries — never a reset to none.
        var edits = role.Edits();
        // Null from Edits means a typed limit failed to parse; InvalidRow says whether the message
        // should speak of a percentage or of money.
        if (edits is null)
        {
            SetRefusal(words.T(role.InvalidRow.Line.Limit == PermissionLimitKind.Discount
                ? StaffRolesStringKeys.InvalidPercent : StaffRolesStringKeys.InvalidMoney));
            return;
        }

        // The preview is built on the stored role, not the editor's copy, so it reflects any save
        // made elsewhere since the role opened.
        if (services.Roles.Find(role.Role.Uid) is not { } current)
        {
            SetRefusal(words.T(StaffRolesStringKeys.RefusedUnknown));
            return;
        }

        var after = RolePermissionEditor.Apply(current.Permissions, edits, NewCeiling);
        preview = RoleChangePreview.Build(current, after, services.Assignments);

        AffectedPeople.Clear();
        var who = words.PersonPill(preview.Items);
        // The roster line shows what this edit stops requiring — so an archived
        // account, who counts on no role, is left out, or the
        // preview names more people than the role actually ends up covering.
        foreach (var person in People(preview.Affected).Where(person => !person.IsArchived))
            AffectedPeople.Add(new AffectedPersonRow(person.Name, who));

        var now = services.Now();
        var computer = services.ComputerName();
        var me = Me();
        AuditHead = words.T(StaffRolesStringKeys.AuditHead,
            ("date", services.Formatter.DateOf(now)), ("time", services.Formatter.TimeOf(now)),
            ("person", me), ("computer", computer.Length > 0 ? computer : words.T(StaffRolesStringKeys.ThisComputer)));
        AuditBody = words.T(StaffRolesStringKeys.AuditChanged, ("role", role.Name))
            + Environment.NewLine
            + string.Join(Environment.NewLine, words.ChangeLines(preview.Items));

        Open(Dialog.Save);
    }

    public async Task ConfirmSaveAsync(CancellationToken cancellationToken = default)
    {
        if (dialog != Dialog.Save || preview is null || Role is not { } open) return;

        // By identity, both ways through the suspension: this generation's preview
        // can be replaced by the next one, and a second confirm must not
        // edit on a stale one.
        var sent = preview;
        // The preview is cleared before the await, so a second confirm while the edit is in flight
        // finds it null and returns at the guard instead of sending the same edit twice.
        preview = null;

        var outcome = await services.Administration.EditPermissions
            .InvokeAsync(services.Actors.BeginActionAs(), new EditRolePermissions(sent.RoleUid, sent.After), cancellationToken);
        // The dialog closes whatever the outcome, so a refusal shows on the page rather than
        // inside a dialog that has already gone.
        Close();

        if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == RoleEditVerdict.Applied)
        {
            // After the dialog closes, in one window.
            await LoadAsync(cancellationToken);
            // OpenRole clears messages, so the notice is set after it or it would be wiped at
            // once.
            OpenRole(sent.RoleUid);
            SetNotice(words.T(StaffRolesStringKeys.Saved, ("role", open.Name)));
        }
        else
        {
            SetRefusal(RefusalOf(outcome));
        }
    }

    /// <summary>
    /// Saves the approval-limits grid: every changed role's permissions with the edited ceilings, one edit per
    /// role. A value that does not read stops the save before anything is written; a refusal part-way says which
    /// role and leaves the roles already saved as they are. The page reads the roles again afterwards.
    /// </summary>
    public async Task SaveLimitsAsync(CancellationToken cancellationToken = default)
    {
        if (Limits is not { } limits || !CanSaveLimits) return;
        ClearMessages();
        var changes = limits.Changes(uid => services.Roles.Find(uid), out PermissionLimitKind? invalid);
        if (changes is null)
        {
            SetRefusal(words.T(invalid == PermissionLimitKind.Discount ? StaffRolesStringKeys.InvalidPercent : StaffRolesStringKeys.InvalidMoney));
            return;
        }
        var saved = new List<string>();
        foreach (var (role, permissions) in changes)
        {
            var outcome = await services.Administration.EditPermissions
                .InvokeAsync(services.Actors.BeginActionAs(), new EditRolePermissions(role.Uid, permissions), cancellationToken);
            if (outcome.Verdict != GuardVerdict.Executed || outcome.Result.Verdict != RoleEditVerdict.Applied)
            {
                await LoadAsync(cancellationToken);
                SetRefusal(RefusalOf(outcome));
                return;
            }
            saved.Add(role.Name);
        }
        await LoadAsync(cancellationToken);
        if (saved.Count > 0) SetNotice(words.T(StaffRolesStringKeys.LimitsSaved, ("name", string.Join(", ", saved))));
    }

    public void BeginArchive()
    {
        if (Role is not { } role || !ShowsArchive) return;
        ClearMessages();

        // A role still held by anyone goes to the in-use list instead of the archive confirm, so
        // it is never archived from here while assigned.
        if (role.AllHolders.Count > 0) ShowInUse(role.AllHolders);
        else Open(Dialog.Archive);
    }

    public async Task ConfirmArchiveAsync(CancellationToken cancellationToken = default)
    {
        if (dialog != Dialog.Archive || Role is not { } open) return;

        var outcome = await services.Administration.Archive
            .InvokeAsync(services.Actors.BeginActionAs(), open.Role.Uid, cancellationToken);
        Close();

        // The role can pick up a holder between the check in BeginArchive and this call; the
        // service's own refusal then shows the current holders instead of a plain error.
        if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == RoleEditVerdict.RoleInUse)
        {
            ShowInUse(People(services.Assignments.HoldersOf(open.Role.Uid)));
        }
        else if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == RoleEditVerdict.Applied)
        {
            // The role is closed before the reload, so Rebuild does not try to reopen the role
            // that was just archived.
            BackToList();
            await LoadAsync(cancellationToken);
            SetNotice(words.T(StaffRolesStringKeys.ArchivedNotice, ("role", open.Name)));
        }
        else
        {
            SetRefusal(RefusalOf(outcome));
        }
    }

    // ----- New role ---------------------------------------------------------

    public void BeginNew()
    {
        if (!ShowsNewRole || dialog != Dialog.None) return;
        ClearMessages();

        NewChoices.Clear();
        foreach (var role in roles.Where(RoleCopier.IsCopySource))
        {
            var on = PermissionLabelMap.Lines.Count(line =>
                PermissionLabelMap.IsOffered(line) && PermissionLabelMap.StateOf(role.Permissions, line) == PermissionLineState.On);

            var roleLine = words.RoleLine(role);
            var count = words.Plural(StaffRolesStringKeys.ChoiceCount, on);

            NewChoices.Add(new RoleChoiceRow(role.Uid, words.RoleName(role),
                roleLine.Length > 0 ? words.T(StaffRolesStringKeys.ChoiceLine, ("line", roleLine), ("count", count)) : count,
                on));
        }

        newName = string.Empty;
        // Cashier is the default source when it is offered, else the first choice; with no choices
        // the source stays null and CanMakeRole is false.
        newSource = NewChoices.FirstOrDefault(choice => choice.Uid == ShippedRoles.CashierUid) ?? NewChoices.FirstOrDefault();
        Open(Dialog.New);
    }

    public async Task MakeRoleAsync(CancellationToken cancellationToken = default)
    {
        if (dialog != Dialog.New || !CanMakeRole || newSource is not { } source) return;

        var outcome = await services.Copier
            .CopyAsync(services.Actors.BeginActionAs(), newName.Trim(), source.Uid, cancellationToken);

        if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == RoleEditVerdict.Applied)
        {
            // Unlike a refused save, a refused copy keeps the dialog open with the reason inside
            // it, so the typed name is not lost.
            Close();
            await LoadAsync(cancellationToken);
            OpenRole(outcome.Result.RoleUid);
            SetNotice(words.T(StaffRolesStringKeys.Made, ("role", newName.Trim())));
        }
        else
        {
            dialogRefusal = RefusalOf(outcome);
            Notify(nameof(DialogRefusal));
            Notify(nameof(HasDialogRefusal));
        }
    }

    // ----- Approval limits --------------------------------------------------

    /// <summary>
    /// The approval ceiling for a key no open role holds.
    ///
    /// Fail-closed would be 0 — but a role may never be saved holding all three
    /// new keys with 0 on both ceilings (<c>Validate</c>'s whole-set rule), so the
    /// boundary could never be crossed in that order. The default of a ceiling the
    /// key does not declare — very high, still a ceiling, never a silent full
    /// limit (<c>PermissionCatalog.cs</c>'s <c>DefaultApprovalCeiling</c>) — while
    /// one live holder keeps its number, which is how a limit is ever being lowered
    /// at all.
    /// </summary>
    private PermissionLimit NewCeiling(PermissionKey key)
    {
        // Only this key takes its ceiling from other roles; every other key falls through to the
        // fail-closed default.
        if (key == PermissionKey.For("inventory.count.apply"))
        {
            // Every *other* non-archived, non-Owner, capped holder — one source of
            // truth for both ceilings, matching `Validate`'s whole-set rule. The
            // role being edited can hold neither key yet, so it never caps itself.
            var other = roles
                .Where(role => !role.IsArchived && !StaffRoleWording.IsOwner(role)
                    && role.Permissions.TryGetValue(key, out var held) && held.IsHeld && !held.IsUnbounded)
                .Select(role => role.Permissions[key].ScaledUnits)
                .ToList();
            // The lowest ceiling held wins: with other holders capped at 500 and 200, the new
            // ceiling is 200.
            if (other.Count > 0) return PermissionLimit.UpTo(other.Min());
        }
        return RolePermissionEditor.FailClosed(key);
    }

    // ----- Dialog state -----------------------------------------------------

    private void ShowInUse(IReadOnlyList<RolePersonRow> people)
    {
        InUsePeople.Clear();
        foreach (var person in people) InUsePeople.Add(person);
        InUseCount = words.Plural(StaffRolesStringKeys.InUseCount, people.Count);
        Open(Dialog.InUse);
    }

    /// <summary>Stated, not teased. A cancelled still is room for "Try again".</summary>
    private string RefusalOf(GuardedOutcome<RoleEditOutcome> outcome) => outcome.Verdict switch
    {
        GuardVerdict.Executed => outcome.Result.Verdict switch
        {
            RoleEditVerdict.SelfElevation => words.T(StaffRolesStringKeys.RefusedSelf),
            RoleEditVerdict.AdministratorCoreRemoved => words.T(StaffRolesStringKeys.RefusedCore),
            RoleEditVerdict.UndeclaredPermission => words.T(StaffRolesStringKeys.RefusedUndeclared),
            RoleEditVerdict.NameTaken => words.T(StaffRolesStringKeys.RefusedName),
            RoleEditVerdict.UnknownRole => words.T(StaffRolesStringKeys.RefusedUnknown),
            RoleEditVerdict.RoleInUse => words.Plural(StaffRolesStringKeys.InUseCount, outcome.Result.HolderCount),
            _ => words.T(StaffRolesStringKeys.NothingChanged),
        },
        GuardVerdict.NotCoordinator => CoordinatorSentence.For(standing, services.Localiser),
        GuardVerdict.LicenceLocked => words.T(AccessStringKeys.LockedBackOffice),
        _ => words.T(StaffRolesStringKeys.RefusedPermission),
    };

    private void OnRoleEdited(object? sender, EventArgs e)
    {
        Notify(nameof(CanSaveRole));
        // Notifying Role itself makes bindings that read through it pick up the change.
        Notify(nameof(Role));  // the header badge and the affected pill both read it live
    }

    private void OnLimitsEdited(object? sender, EventArgs e) => Notify(nameof(CanSaveLimits));

    private void Open(Dialog which)
    {
        dialog = which;
        dialogRefusal = string.Empty;
        Notify(string.Empty);
    }

    private void Close()
    {
        dialog = Dialog.None;
        dialogRefusal = string.Empty;
        Notify(string.Empty);
        FocusRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ClearMessages()
    {
        notice = string.Empty;
        refusal = string.Empty;
        Notify(nameof(Notice)); Notify(nameof(HasNotice));
        Notify(nameof(Refusal)); Notify(nameof(HasRefusal));
        Notify(nameof(HasMessages));
    }

    private void SetNotice(string text)
    {
        notice = text;
        refusal = string.Empty;
        // An empty notice only clears the page and is not sent to the notifier.
        if (text.Length > 0) services.Notifier?.Info(text);
        Notify(string.Empty);
    }

    private void SetRefusal(string text)
    {
        refusal = text;
        notice = string.Empty;
        Notify(string.Empty);
    }

    protected override void Resolve()
    {
        var localiser = services.Localiser;
        // The wording is re-read from the localiser on a language change, and the rows are rebuilt
        // so every cell uses the new language.
        Words = StaffRolesStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        TableChrome = TableChromeText.From(localiser, services.Formatter);
        EscapeKey = localiser.Text(StringKeys.SalesKeyEscape);
        EnterKey = localiser.Text(StringKeys.SalesKeyEnter);
        SaveKey = PageKeys.Label(SalesCommand.PageSave);
        NewKey = PageKeys.Label(SalesCommand.PageNew);
        FindKey = PageKeys.Label(SalesCommand.PageFind);
        Rebuild();
    }

    /// <summary>
    /// Escape: close the dialog → leave the search grid → undo the role's edits →
    /// back to the list. True when something was handled.
    /// </summary>
    public bool Escape()
    {
        // The leave question is checked here as well, since it can be open when no dialog is.
        if (LeaveQuestion.IsOpen || dialog != Dialog.None)
        {
            CloseDialog();
            return true;
        }
        if (Role is { IsSearching: true } searching)
        {
            searching.ClearSearch();
            return true;
        }
        // The first Escape on an edited role only undoes the edits; a second one leaves the role.
        if (Role is { HasChanges: true }) { UndoRole(); return true; }
        if (Role is not null) { BackToList(); return true; }
        return false;
    }

    /// <summary>
    /// A new role with its name already typed asks first.
    /// </summary>
    public void CloseDialog()
    {
        if (LeaveQuestion.IsOpen)
        {
            LeaveQuestion.Dismiss();
            return;
        }
        // A typed name asks before closing; the leave question's discard path closes the dialog
        // and clears the name.
        if (dialog == Dialog.New && newName.Trim().Length > 0)
        {
            LeaveQuestion.Ask(() => { });
            return;
        }

        // Dropping the preview means a later confirm cannot send an edit from a cancelled dialog.
        preview = null;
        Close();
    }
}

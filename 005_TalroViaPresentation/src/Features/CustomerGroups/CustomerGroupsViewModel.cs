/*
 * Runs the customer-groups screen as one view model with two panes: a group list, filtered and
 * paged in memory from one read, and the members of one open group, read page by page from the
 * service. Each read runs on a worker thread and stamps a generation number (`generation`,
 * `membersGeneration`, `addGeneration`). A result is applied only if its number is still current,
 * so late answers to superseded requests are dropped. The editor drawer, the archive dialogs and
 * the add-customers drawer work against the open group or the listed summaries. After a successful
 * write they call `LoadAsync` and, while a group is open, `LoadMembersAsync`. Every derived label
 * is rebuilt through `Resolve` and the `Rebuild*` methods, then announced with a blanket property
 * notification.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using TalroVia.Application.Customers;
using TalroVia.Application.Input;
using TalroVia.Application.Network;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>The whole of Customers → Groups: a list of groups with
/// their customer counts and discounts; open one to see its members
/// with their balances and add customers to it. New group, Edit,
/// Archive and Restore round it out.</summary>
[EditionFeature(Feature.CustomerGroups)]
public sealed partial class CustomerGroupsViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDisposable, IDraftSource
{
    /// <summary>Members shown per page of the open group.</summary>
    public const int PageSize = 25;

    /// <summary>Candidates read per request in the add drawer.</summary>
    public const int CandidatePageSize = 50;

    /// <summary>How long typing has to stop before the list is
    /// requeried. Long enough to skip a syllable, short enough that
    /// the wait is never noticed afterwards.</summary>
    private const int SearchPauseMilliseconds = 350;

    /// <summary>
    /// The five operations are the only route to data: each is called with the current actor and
    /// answers with a guard verdict plus, when executed, a result.
    /// </summary>
    private readonly ViewCustomerGroupsOperation listGroups;
    private readonly ViewGroupMembersOperation viewMembers;
    private readonly SaveCustomerGroupOperation saveGroup;
    private readonly ViewGroupCandidatesOperation viewCandidates;
    private readonly AddCustomersToGroupOperation addCustomers;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly INotifier notifier;
    private readonly Func<Application.Security.UserActor?> actor;
    private readonly Func<CustomerIntent, bool> route;
    private readonly IWriteOwnershipQuery? writeOwnership;
    private readonly DraftLeaveGuard? draftLeave;
    private IDisposable? draftRegistration;

    /// <summary>
    /// Maps each ticked customer to the group that customer was in when ticked, taken from the
    /// candidate row; a null value means no group, and `AddNoticeText` counts the non-null values
    /// as movers.
    /// </summary>
    private readonly Dictionary<Guid, Guid?> chosen = new();
    /// <summary>
    /// The candidates read so far, in the same order as `Candidates`; `RowOf` rebuilds display rows
    /// from it, and its count is the offset for the next append.
    /// </summary>
    private readonly List<GroupCandidate> listed = new();

    /// <summary>The add-customers drawer is open.</summary>
    private bool isAddOpen;

    /// <summary>The bounded candidate list is being read.</summary>
    private bool isAddLoading;

    /// <summary>The whole selection is being moved right now.</summary>
    private bool isAdding;

    /// <summary>
    /// Raw text as typed; it is trimmed only when a request or the empty text is built.
    /// </summary>
    private string addSearchText = string.Empty;

    /// <summary>The candidate list could not be read at all; distinct
    /// from an empty result, which is not a problem.</summary>
    private bool addReadFailed;

    /// <summary>
    /// Empty means no banner; `HasAddBanner` tests its length.
    /// </summary>
    private string addBanner = string.Empty;

    /// <summary>How many candidates match, as reported by the last read.</summary>
    private int addMatching;

    /// <summary>
    /// Reset to -1 whenever a fresh (non-append) list arrives, so the cursor never points past a
    /// replaced list.
    /// </summary>
    private int candidateCursor = -1;

    /// <summary>Bumped by every change of what should be shown, so a
    /// read that outlived what asked is thrown away. Search and more
    /// share it: a more finishing late must not append to a list the
    /// user has since retyped.</summary>
    private int addGeneration;

    /// <summary>
    /// Cancels the pending pause of a debounced search; replaced on every keystroke and disposed by
    /// `CancelPendingSearch`.
    /// </summary>
    private CancellationTokenSource? addTyping;

    /// <summary>
    /// Raised once the drawer state is set and before its first read starts, so the view can move
    /// focus while the list is still loading.
    /// </summary>
    public event EventHandler? AddCustomersOpened;

    /// <summary>Every label the view reads, read from the catalogue.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>
    /// Key labels below are filled by `Resolve`, so they follow a change of language.
    /// </summary>
    public string KeyEscape { get; private set; } = string.Empty;

    public string KeyEnter { get; private set; } = string.Empty;

    public string KeySave { get; private set; } = string.Empty;

    public string KeyNew { get; private set; } = string.Empty;

    public string KeyFind { get; private set; } = string.Empty;

    /// <summary>
    /// Built once in the constructor over the find, new and save commands; `Resolve` reads its
    /// labels.
    /// </summary>
    public PageKeys PageKeys { get; }

    /// <summary>
    /// Assigned in `Resolve`, which the constructor calls, so it is set before any binding reads
    /// it.
    /// </summary>
    public TableChromeText TableChrome { get; private set; } = null!;

    /// <summary>The current page of group rows.</summary>
    public ObservableCollection<CustomerGroupRowViewModel> Rows => groupRows.Page;

    /// <summary>
    /// Paging of the group list is held by `groupRows`; setting this moves that pager and notifies
    /// only this property.
    /// </summary>
    public int GroupsPageIndex
    {
        get => groupRows.PageIndex;
        set
        {
            groupRows.PageIndex = value;
            Notify(nameof(GroupsPageIndex));
        }
    }

    /// <summary>
    /// Reported by `groupRows` after the last `Replace` in `Rebuild`.
    /// </summary>
    public int GroupsPageCount => groupRows.PageCount;

    public int GroupsTotalRows => groupRows.TotalRows;

    /// <summary>Every group the last read returned; filtering and
    /// paging run over this.</summary>
    private IReadOnlyList<CustomerGroupSummary> summaries = Array.Empty<CustomerGroupSummary>();
    /// <summary>
    /// Applied locally by `Rebuild`; changing it does not re-read from the service.
    /// </summary>
    private string searchText = string.Empty;
    /// <summary>
    /// Holds the filtered group rows and the current page; `Rebuild` replaces its contents, keeping
    /// the page unless `resetGroupsPage` is set.
    /// </summary>
    private readonly PagedRows<CustomerGroupRowViewModel> groupRows = new();
    /// <summary>
    /// Passed to the list read as well as used in the local filter, so toggling it reloads.
    /// </summary>
    private bool showArchivedGroups;
    private bool showArchivedCustomers;
    /// <summary>
    /// Zero-based page of the open group's members; the member read uses `pageIndex * PageSize` as
    /// its offset.
    /// </summary>
    private int pageIndex;
    /// <summary>
    /// Set by a change of search or archived filter so that the next `Rebuild` starts the group
    /// list on its first page; `Rebuild` clears it.
    /// </summary>
    private bool resetGroupsPage;
    /// <summary>
    /// Incremented by each `LoadAsync` and by `Dispose`; a list read applies its result only while
    /// its captured value still matches.
    /// </summary>
    private int generation;

    /// <summary>Whether this terminal may write, as read with the last list.</summary>
    private CoordinatorStanding standing = CoordinatorStanding.Solo;

    /// <summary>The open group's current page of members.</summary>
    private GroupMembersPage? membersPage;

    /// <summary>Bumped by every member read, so a read that outlived
    /// what asked is thrown away.</summary>
    private int membersGeneration;
    private string refusal = string.Empty;
    private string notice = string.Empty;
    private string editorBanner = string.Empty;
    private string groupNotFound = string.Empty;
    private bool disposed;

    /// <summary>
    /// Null while the list is showing; set to a group uid the moment a group is opened, before its
    /// members arrive.
    /// </summary>
    private Guid? openGroupUid;
    /// <summary>
    /// A drill-down requested by `StartOn`, consumed by the next `LoadAsync` that completes its
    /// read.
    /// </summary>
    private Guid? pendingOpen;
    /// <summary>
    /// Null for a new group; otherwise the uid written back on save.
    /// </summary>
    private Guid? editingUid;
    /// <summary>
    /// The group as read when the editor opened; a save copies it with `with` so unshown properties
    /// keep their values.
    /// </summary>
    private CustomerGroup? editing;
    private bool isEditorOpen;
    private bool isArchiveRefusedOpen;
    private bool isArchiveConfirmOpen;
    private bool isBusy;
    private bool isSaving;
    private int archiveBlockedBy;
    private GroupColourChoice? selectedColour;
    /// <summary>
    /// Editor signature captured right after the editor is filled; `IsDirty` compares against it.
    /// </summary>
    private string openedSignature = string.Empty;

    /// <summary>
    /// Only `writeOwnership` and `draftLeave` may be null; every other dependency is checked and
    /// throws `ArgumentNullException`.
    /// </summary>
    public CustomerGroupsViewModel(
        ViewCustomerGroupsOperation listGroups,
        ViewGroupMembersOperation viewMembers,
        SaveCustomerGroupOperation saveGroup,
        ViewGroupCandidatesOperation viewCandidates,
        AddCustomersToGroupOperation addCustomers,
        ILocaliser localiser,
        IValueFormatter formatter,
        INotifier notifier,
        Func<Application.Security.UserActor?> actor,
        Func<CustomerIntent, bool> route,
        IWriteOwnershipQuery? writeOwnership = null,
        DraftLeaveGuard? draftLeave = null)
    {
        ArgumentNullException.ThrowIfNull(listGroups);
        ArgumentNullException.ThrowIfNull(viewMembers);
        ArgumentNullException.ThrowIfNull(saveGroup);
        ArgumentNullException.ThrowIfNull(viewCandidates);
        ArgumentNullException.ThrowIfNull(addCustomers);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(route);
        this.listGroups = listGroups;
        this.viewMembers = viewMembers;
        this.saveGroup = saveGroup;
        this.viewCandidates = viewCandidates;
        this.addCustomers = addCustomers;
        this.localiser = localiser;
        this.formatter = formatter;
        this.notifier = notifier;
        // The localiser must already be stored here, because `CreateLeaveQuestion` passes it to
        // the question it builds.
        this.draftLeave = draftLeave;
        CreateLeaveQuestion();
        PageKeys = new(localiser, null, SalesCommand.PageFind, SalesCommand.PageNew, SalesCommand.PageSave);
        this.actor = actor;
        this.route = route;
        this.writeOwnership = writeOwnership;

        // The name is the only required field; discount and credit limit use rules built from the
        // formatter's profile, so their parsing follows its number and currency settings.
        NameField = new InputField(InputRules.For(InputKind.PersonName), localiser, isRequired: true);
        NameUrduField = new InputField(InputRules.For(InputKind.PersonName), localiser);
        DiscountField = new InputField(InputRules.Percent(formatter.Profile), localiser);
        CreditLimitField = new InputField(InputRules.Money(formatter.Profile, false, true, null, null, true, null), localiser);
        CreditAffix = MoneyAffix.From(formatter);

        // Only the name and discount are watched, because they are the only fields
        // `RebuildEditorText` puts into the notice.
        NameField.PropertyChanged += OnEditorFieldChanged;
        DiscountField.PropertyChanged += OnEditorFieldChanged;

        // Runs last because it reads `PageKeys` and every input field created above.
        Resolve();
    }

    /// <summary>Asks the view to move focus into the member list.</summary>
    public event EventHandler? MembersFocusRequested;

    /// <summary>
    /// Raised at the end of `OpenEditor`, after the fields are filled and the draft signature is
    /// captured.
    /// </summary>
    public event EventHandler? EditorOpened;

    /// <summary>The open group's members on the current page.</summary>
    public BatchCollection<GroupMemberRowViewModel> Members { get; } = new();

    /// <summary>
    /// Two cells, discount and credit, built by `RebuildMembers`; empty while no members page is
    /// held.
    /// </summary>
    public IReadOnlyList<IdentityCell> GroupFacts { get; private set; } = Array.Empty<IdentityCell>();

    public IReadOnlyList<GroupColourChoice> ColourChoices { get; private set; } = Array.Empty<GroupColourChoice>();

    public string EmptyText { get; private set; } = string.Empty;

    public string Footer { get; private set; } = string.Empty;

    public string MembersEmptyText { get; private set; } = string.Empty;

    public string EditorTitle { get; private set; } = string.Empty;

    public string EditorSubtitle { get; private set; } = string.Empty;

    public string EditorNotice { get; private set; } = string.Empty;

    public string ArchiveTitle { get; private set; } = string.Empty;

    public string ArchiveRefusedLead { get; private set; } = string.Empty;

    public string ArchiveShowLabel { get; private set; } = string.Empty;

    public string ArchiveConfirmText { get; private set; } = string.Empty;

    public InputField NameField { get; }

    public InputField NameUrduField { get; }

    public InputField DiscountField { get; }

    public InputField CreditLimitField { get; }

    public MoneyAffix CreditAffix { get; }

    /// <summary>
    /// Read on each access from the current actor; no actor means no credit editing.
    /// </summary>
    public bool CanEditCredit => actor()?.Permissions.Has(Application.Security.Permissions.CustomerEditCredit) ?? false;

    /// <summary>
    /// A null value and the current choice are both ignored, so bindings cannot clear the colour;
    /// the editor always resets it in `OpenEditor`.
    /// </summary>
    public GroupColourChoice? SelectedColour
    {
        get => selectedColour;
        set
        {
            if (value is null || ReferenceEquals(value, selectedColour))
            {
                return;
            }
            selectedColour = value;
            Notify(nameof(SelectedColour));
        }
    }

    /// <summary>
    /// Null becomes empty, and an unchanged value does nothing, so rebinding does not reset the
    /// page.
    /// </summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            var value2 = value ?? string.Empty;
            if (searchText == value2)
            {
                return;
            }
            searchText = value2;
            // Set before `Rebuild` so the refiltered list starts on its first page.
            resetGroupsPage = true;
            Notify(nameof(SearchText));
            Rebuild();
        }
    }

    public bool ShowArchivedGroups
    {
        get => showArchivedGroups;
        set
        {
            if (showArchivedGroups == value)
            {
                return;
            }
            showArchivedGroups = value;
            resetGroupsPage = true;
            Notify(nameof(ShowArchivedGroups));
            // Reloads instead of refiltering, because the archived flag is also sent to the list
            // read.
            _ = LoadAsync();
        }
    }

    public bool ShowArchivedCustomers
    {
        get => showArchivedCustomers;
        set
        {
            if (showArchivedCustomers == value)
            {
                return;
            }
            showArchivedCustomers = value;
            // Written to the field rather than `PageIndex`, so it does not trigger a second member
            // read; the read that follows notifies every property.
            pageIndex = 0;
            Notify(nameof(ShowArchivedCustomers));
            _ = LoadMembersAsync();
        }
    }

    /// <summary>
    /// Values below zero are clamped to 0; an index past the end is corrected by
    /// `LoadMembersAsync`, which steps back to the last page that still has members.
    /// </summary>
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            var value2 = Math.Max(0, value);
            if (pageIndex == value2)
            {
                return;
            }
            pageIndex = value2;
            Notify(nameof(PageIndex));
            _ = LoadMembersAsync();
        }
    }

    /// <summary>
    /// Counts members matching the current archived filter, not all of the group's customers.
    /// </summary>
    public int TotalRows => membersPage?.Matching ?? 0;

    /// <summary>
    /// Ceiling division with a minimum of one page: 51 members give (51 + 24) / 25 = 3 pages, and 0
    /// members still give 1.
    /// </summary>
    public int PageCount => Math.Max(1, (TotalRows + PageSize - 1) / PageSize);

    public bool IsListOpen => openGroupUid is null;

    /// <summary>True while a group is open, whether or not its members have been read yet.</summary>
    public bool IsGroupOpen => openGroupUid is not null;

    /// <summary>
    /// False both before the first member read returns and when the read found no such group.
    /// </summary>
    public bool HasGroup => membersPage?.Group is not null;

    public bool IsEditorOpen => isEditorOpen;

    public bool IsArchiveRefusedOpen => isArchiveRefusedOpen;

    public bool IsArchiveConfirmOpen => isArchiveConfirmOpen;

    /// <summary>
    /// The add drawer is counted here even though it has no public open flag of its own apart from
    /// `IsAddCustomersOpen`.
    /// </summary>
    public bool IsAnyDialogOpen => isEditorOpen || isAddOpen || isArchiveRefusedOpen || isArchiveConfirmOpen;

    /// <summary>
    /// Drawers sit at the inline end and are wider (640 against 540); minimum and maximum width are
    /// kept equal so the dialog does not resize with its content.
    /// </summary>
    public ModalDialogPlacement DialogPlacement => IsDrawerOpen
        ? ModalDialogPlacement.InlineEnd
        : ModalDialogPlacement.Centre;

    public double DialogMinWidth => DialogMaxWidth;

    public double DialogMaxWidth => IsDrawerOpen ? 640d : 540d;

    /// <summary>
    /// The editor counts as a drawer only while the leave question is closed, so the question is
    /// shown centred at the narrower width.
    /// </summary>
    private bool IsDrawerOpen => (isEditorOpen && !LeaveQuestion.IsOpen) || isAddOpen;

    public bool IsBusy => isBusy;

    public bool IsSaving => isSaving;

    /// <summary>
    /// Requires both that this terminal originates writes (from the standing read with the last
    /// list) and that the actor holds the customer-edit permission.
    /// </summary>
    public bool CanManage => standing.ThisTerminalOriginates &&
        (actor()?.Permissions.Has(Application.Security.Permissions.CustomerEdit) ?? false);

    /// <summary>
    /// Whether balances are shown is decided by the member read, not by this view model.
    /// </summary>
    public bool CanSeeBalances => membersPage?.BalancesShown ?? false;

    public string Refusal => refusal;

    public bool IsRefused => refusal.Length > 0;

    public string Notice => notice;

    public bool HasNotice => notice.Length > 0;

    /// <summary>
    /// Empty when balances are hidden, so the view shows no account column heading.
    /// </summary>
    public string AccountHeader => CanSeeBalances
        ? localiser.Text(CustomerGroupsStringKeys.ColumnAccount)
        : string.Empty;

    public string GroupName => membersPage?.Group?.Name ?? string.Empty;

    public string GroupNameUrdu => membersPage?.Group?.NameUrdu ?? string.Empty;

    /// <summary>
    /// Uses the page's customer count for pluralisation and as the formatted count.
    /// </summary>
    public string GroupBadge => membersPage is { Group: not null } page
        ? localiser.Plural(CustomerGroupsStringKeys.Badge, page.Customers, CountArg(page.Customers))
        : string.Empty;

    public bool IsGroupArchived => membersPage?.Group?.IsArchived ?? false;

    public string GroupNotFound => groupNotFound;

    /// <summary>
    /// Offered only when the group has archived customers at all.
    /// </summary>
    public bool CanShowArchivedCustomers => (membersPage?.ArchivedCustomers ?? 0) > 0;

    public string ShowArchivedCustomersLabel => localiser.Text(
        CustomerGroupsStringKeys.MembersShowArchived,
        Args(("count", formatter.Count(membersPage?.ArchivedCustomers ?? 0))));

    public string EditorBanner => editorBanner;

    public bool HasEditorBanner => editorBanner.Length > 0;

    /// <summary>
    /// Sentence for the standing from the last list read; an empty sentence hides the notice.
    /// </summary>
    public string CoordinatorNotice => CoordinatorSentence.For(standing, localiser);

    public bool HasCoordinatorNotice => CoordinatorNotice.Length > 0;

    public bool IsAddCustomersOpen => isAddOpen;

    /// <summary>
    /// Needs write rights and an open group that is read, present and not archived.
    /// </summary>
    public bool CanAddCustomers => CanManage && membersPage?.Group is { IsArchived: false };

    /// <summary>Named by the group deliberately: this operation
    /// touches more than its pane, so the label must say where it is
    /// about to be worked.</summary>
    public string AddCustomersTitle => localiser.Text(CustomerGroupsStringKeys.AddTitle, Args(("group", GroupName)));

    /// <summary>
    /// Compared ordinally, so a change of case alone still searches again.
    /// </summary>
    public string AddSearchText
    {
        get => addSearchText;
        set
        {
            var value2 = value ?? string.Empty;
            if (string.Equals(addSearchText, value2, StringComparison.Ordinal))
            {
                return;
            }
            addSearchText = value2;
            Notify(nameof(AddSearchText));
            // Starts a delayed read rather than reading on every keystroke.
            DebounceCandidates();
        }
    }

    /// <summary>Which candidate row is drawn keyboard-visible in the
    /// candidate list; -1 when none is.</summary>
    public int CandidateCursor
    {
        // Set directly by the view; only an actual change notifies.
        get => candidateCursor;
        set
        {
            if (candidateCursor == value)
            {
                return;
            }
            candidateCursor = value;
            Notify(nameof(CandidateCursor));
        }
    }

    public ObservableCollection<AddCandidateRowViewModel> Candidates { get; } = new();

    /// <summary>
    /// The `Choice` properties below are announced together by `NotifyChoice` and `NotifyAddState`.
    /// </summary>
    public int ChosenCount => chosen.Count;

    /// <summary>
    /// Created on first use of `AddSelection`; `NotifyChoice` and `NotifyAddState` tell it of
    /// changes only once it exists.
    /// </summary>
    ListSelection? addSelection;
    /// <summary>
    /// The selection control counts `chosen`, is enabled only while nothing is loading or being
    /// added, and routes select-all and clear to `SelectAllShown` and `ClearChoice`.
    /// </summary>
    public IListSelection AddSelection => addSelection ??= new ListSelection(() => chosen.Count, () => !IsAddBusy, SelectAllShown, ClearChoice);

    public ListSelectionText SelectionText { get; private set; } = null!;

    /// <summary>
    /// The selection is capped at 200 customers; `ToggleCandidate` and `SelectAllShown` stop adding
    /// at this count.
    /// </summary>
    public bool IsAtCap => chosen.Count >= 200;

    /// <summary>
    /// Empty below the cap; at the cap it names the 200 limit, and `SaveAddCustomersAsync` also
    /// reuses it for a too-large refusal.
    /// </summary>
    public string AddCapText => !IsAtCap ? string.Empty : localiser.Text(CustomerGroupsStringKeys.AddCap, Args(("max", formatter.Count(200))));

    public bool CanSaveAdd => chosen.Count > 0 && !isAdding;

    /// <summary>
    /// With nothing chosen it shows the plain add label; otherwise a plural label with the count,
    /// e.g. "3".
    /// </summary>
    public string AddSaveLabel => chosen.Count == 0
        ? localiser.Text(CustomerGroupsStringKeys.AddButton)
        : localiser.Plural(CustomerGroupsStringKeys.AddSave, chosen.Count, CountArg(chosen.Count));

    public bool IsAddBusy => isAddLoading || isAdding;

    /// <summary>
    /// Names both the count and the destination group, so the sentence says where the selection
    /// will go.
    /// </summary>
    public string AddNoticeLead => chosen.Count == 0
        ? string.Empty
        : localiser.Plural(CustomerGroupsStringKeys.AddNoticeMove, chosen.Count, Args(("count", formatter.Count(chosen.Count)), ("group", GroupName)));

    /// <summary>The consequence sentences, each only where it is true
    /// of this selection.</summary>
    public string AddNoticeText
    {
        get
        {
            if (chosen.Count == 0)
            {
                return string.Empty;
            }
            // Counts chosen customers who are already in a group: with three ticked, two in other
            // groups and one in none, `movers` is 2.
            var movers = chosen.Values.Count(group => group is not null);
            var parts = new List<string>();
            if (movers > 0)
            {
                // A single ticked customer who is in a group gets the singular sentence; otherwise
                // the plural is keyed on movers, not on the whole selection.
                parts.Add(chosen.Count == 1
                    ? localiser.Text(CustomerGroupsStringKeys.AddNoticeLeaveSingle)
                    : localiser.Plural(CustomerGroupsStringKeys.AddNoticeLeave, movers, CountArg(movers)));
            }
            parts.Add(localiser.Text(CustomerGroupsStringKeys.AddNoticeUnchanged));
            // The discount sentence appears only when the destination group's discount is not
            // zero.
            if (membersPage?.Group is { } group && group.DiscountScaledPercentage != 0)
            {
                parts.Add(localiser.Text(CustomerGroupsStringKeys.AddNoticeDiscount,
                    Args(("discount", GetsText(group.DiscountScaledPercentage)))));
            }
            return string.Join(' ', parts);
        }
    }

    public bool HasAddNotice => chosen.Count > 0;

    /// <summary>Only once the read succeeded: a failed read is not
    /// "nobody there".</summary>
    public string AddEmptyText
    {
        get
        {
            if (listed.Count > 0 || isAddLoading || addReadFailed)
            {
                return string.Empty;
            }
            var term = addSearchText.Trim();
            return term.Length == 0
                ? localiser.Text(CustomerGroupsStringKeys.AddEmpty, Args(("group", GroupName)))
                : localiser.Text(CustomerGroupsStringKeys.AddEmptySearch, Args(("term", term), ("group", GroupName)));
        }
    }

    public bool HasAddEmpty => AddEmptyText.Length > 0;

    /// <summary>
    /// Reads "shown of matching", e.g. 50 shown of 120; empty while nothing is listed.
    /// </summary>
    public string AddShowingText => listed.Count == 0
        ? string.Empty
        : localiser.Plural(CustomerGroupsStringKeys.AddShowing, addMatching, Args(("shown", formatter.Count(listed.Count)), ("count", formatter.Count(addMatching))));

    /// <summary>
    /// More can be read while fewer rows are listed than the last read reported as matching: 50
    /// listed of 120 allows another page, 120 of 120 does not.
    /// </summary>
    public bool CanShowMoreCandidates => listed.Count > 0 && listed.Count < addMatching;

    public string AddBanner => addBanner;

    public bool HasAddBanner => addBanner.Length > 0;

    /// <summary>The drawer opens immediately, its list following
    /// behind once read.</summary>
    public async Task BeginAddCustomersAsync()
    {
        // Refused when adding is not allowed, after disposal, or while a drawer is already open,
        // so a second call cannot reset a drawer in use.
        if (!CanAddCustomers || disposed || isAddOpen)
        {
            return;
        }
        ResetAddCustomers(); // a second drawer must not find the last one's list.
        isAddOpen = true;
        NotifyState();
        AddCustomersOpened?.Invoke(this, EventArgs.Empty);
        // `ResetAddCustomers` above bumped `addGeneration`, so any read left over from an earlier
        // drawer is discarded when it returns.
        await LoadCandidatesAsync(append: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Closing resets everything, including the selection and a pending search.
    /// </summary>
    public void CloseAddCustomers()
    {
        if (!isAddOpen)
        {
            return;
        }
        ResetAddCustomers();
        NotifyState();
    }

    public void ToggleCandidate(Guid customerUid)
    {
        if (!isAddOpen || isAdding)
        {
            return;
        }
        // Unticking is always honoured, even at the cap; only a new tick is limited.
        if (chosen.Remove(customerUid))
        {
            ShowChoice(customerUid, isChecked: false);
        }
        else
        {
            // Only a customer in the listed candidates can be ticked, because the group the
            // customer is leaving is taken from that row.
            var candidate = listed.FirstOrDefault(candidate => candidate.Uid == customerUid);
            // At the cap a further tick is silently ignored.
            if (candidate is not null && !IsAtCap)
            {
                chosen[customerUid] = candidate.GroupUid;
                ShowChoice(customerUid, isChecked: true);
            }
        }
        NotifyChoice();
    }

    /// <summary>Adds what is drawn to the selection, to the cap.</summary>
    public void SelectAllShown()
    {
        if (!isAddOpen || isAdding)
        {
            return;
        }
        // Walks the listed rows in order: with 190 chosen and 50 unticked rows shown, the first 10
        // are added and the loop stops at 200.
        foreach (var candidate in listed)
        {
            if (IsAtCap)
            {
                break;
            }
            // `TryAdd` leaves rows that are already chosen untouched, so their recorded group does
            // not change.
            if (chosen.TryAdd(candidate.Uid, candidate.GroupUid))
            {
                ShowChoice(candidate.Uid, isChecked: true);
            }
        }
        NotifyChoice();
    }

    public void ClearChoice()
    {
        if (!isAddOpen || isAdding || chosen.Count == 0)
        {
            return;
        }
        chosen.Clear();
        // Every drawn row is unticked because the whole selection is gone, including ticks on rows
        // no longer listed.
        foreach (var row in Candidates)
        {
            row.IsChecked = false;
        }
        NotifyChoice();
    }

    /// <summary>Reads the next page of candidates.</summary>
    public Task ShowMoreCandidatesAsync() => !CanShowMoreCandidates || isAddLoading
        ? Task.CompletedTask
        : LoadCandidatesAsync(append: true);

    /// <summary>
    /// Cancels the pause first so the debounced search does not run a second read after this one.
    /// </summary>
    public Task SearchCandidatesNowAsync()
    {
        CancelPendingSearch();
        return LoadCandidatesAsync(append: false);
    }

    /// <summary>Reports whether the save succeeded.</summary>
    public async Task<bool> SaveAddCustomersAsync()
    {
        // Needs an open drawer, no save in flight, and an open group whose members page has a
        // group; the group read is the destination used for the toast and notice texts.
        if (!isAddOpen || isAdding || disposed || openGroupUid is not { } groupUid ||
            membersPage?.Group is not { } destination)
        {
            return false;
        }

        addBanner = string.Empty;
        if (chosen.Count == 0)
        {
            addBanner = localiser.Text(CustomerGroupsStringKeys.AddErrorEmpty);
            NotifyAddState();
            return false;
        }

        // No actor is shown as a permission error rather than a failed save.
        var who = actor() is { } operatorActor
            ? operatorActor
            : null;
        if (who is null)
        {
            addBanner = localiser.Text(CustomerGroupsStringKeys.AddErrorPermission);
            NotifyAddState();
            return false;
        }

        // Only the customer uids are sent; the remembered source groups serve the notice text
        // alone.
        var request = new AddCustomersToGroupRequest(groupUid, chosen.Keys.ToArray());
        isAdding = true;
        NotifyAddState();
        try
        {
            // Runs on a worker thread; `ConfigureAwait(true)` brings the continuation back to the
            // caller's context before any state below is touched.
            var outcome = await Task.Run(() => addCustomers.InvokeAsync(who, request)).ConfigureAwait(true);
            // After disposal nothing is updated; the `finally` also skips notifying.
            if (disposed)
            {
                return false;
            }
            // A refusal by the guard, or an executed call without a result, ends here with the
            // refusal sentence or the permission message.
            if (outcome.Verdict != global::TalroVia.Application.Security.GuardVerdict.Executed ||
                outcome.Result is not { } result)
            {
                addBanner = RefusedText(outcome.Verdict, CustomerGroupsStringKeys.AddErrorPermission);
                return false;
            }
            // Only `Applied` closes the drawer; every other verdict keeps it open with a banner so
            // the selection can be corrected.
            switch (result.Verdict)
            {
                case CustomerVerdict.Applied:
                    ResetAddCustomers();
                    NotifyState();
                    // The toast counts the customers actually moved, which can be fewer than were
                    // ticked.
                    notifier.Info(localiser.Plural(CustomerGroupsStringKeys.AddToast, result.Moved,
                        Args(("count", formatter.Count(result.Moved)), ("group", destination.Name))));
                    if (result.Skipped.Count > 0)
                    {
                        notifier.Warning(localiser.Plural(CustomerGroupsStringKeys.AddSkipped, result.Skipped.Count, CountArg(result.Skipped.Count)));
                    }
                    // Re-reads the list and the open group so customer counts and members include
                    // the new arrivals.
                    await RefreshAfterChangeAsync().ConfigureAwait(true);
                    return true;
                case CustomerVerdict.NoChange:
                    // Every ticked name was unusable: drop them from
                    // the selection and read the list again.
                    foreach (var skipped in result.Skipped)
                    {
                        // Only the uids reported as skipped are dropped from the selection; the
                        // candidate list is re-read in the background, and `RowOf` redraws the
                        // remaining ticks from `chosen`.
                        chosen.Remove(skipped.CustomerUid);
                    }
                    addBanner = localiser.Text(CustomerGroupsStringKeys.AddErrorNothing, Args(("group", destination.Name)));
                    _ = LoadCandidatesAsync(append: false);
                    return false;
                case CustomerVerdict.GroupUnavailable:
                    addBanner = localiser.Text(CustomerGroupsStringKeys.AddErrorGroup);
                    return false;
                case CustomerVerdict.SelectionEmpty:
                    addBanner = localiser.Text(CustomerGroupsStringKeys.AddErrorEmpty);
                    return false;
                case CustomerVerdict.CreditLimitNeedsPermission:
                    addBanner = localiser.Text(CustomerGroupsStringKeys.ErrorCreditPermission);
                    return false;
                case CustomerVerdict.SelectionTooLarge:
                    // The cap sentence is reused, so this banner names the same 200 limit.
                    addBanner = AddCapText;
                    return false;
                default:
                    addBanner = localiser.Text(CustomerGroupsStringKeys.AddErrorFailed);
                    return false;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            addBanner = localiser.Text(CustomerGroupsStringKeys.AddErrorFailed);
            return false;
        }
        finally
        {
            // Cleared on every path, including the `Applied` one where `ResetAddCustomers` has
            // already cleared it.
            isAdding = false;
            if (!disposed)
            {
                NotifyAddState();
            }
        }
    }

    /// <summary>
    /// With `append` false the list is replaced from offset 0; with `append` true the next page is
    /// read from the number already listed and added to the end.
    /// </summary>
    private async Task LoadCandidatesAsync(bool append)
    {
        if (!isAddOpen || openGroupUid is not { } groupUid || disposed)
        {
            return;
        }
        // Claims the newest generation; a later keystroke, drawer reset or disposal bumps it
        // again, and this read's result and its `finally` are then ignored.
        var mine = ++addGeneration;
        // e.g. with 50 listed an append asks for rows 50 to 99.
        var offset = append ? listed.Count : 0;
        isAddLoading = true;
        NotifyAddState();
        try
        {
            var who = actor() is { } operatorActor
                ? operatorActor
                : null;
            // The loading flag is still cleared by the `finally`, because this generation is still
            // current.
            if (who is null)
            {
                // Recorded distinctly: the label must not claim the
                // list was read and is empty.
                addReadFailed = true;
                addBanner = localiser.Text(CustomerGroupsStringKeys.AddUnavailable);
                return;
            }
            // The search term is trimmed, so surrounding spaces do not change the query.
            var request = new GroupCandidatesRequest(groupUid, addSearchText.Trim(), CandidatePageSize, offset);
            var outcome = await Task.Run(() => viewCandidates.InvokeAsync(who, request)).ConfigureAwait(true);
            // Checked right after the await, before any list state changes, so a superseded read
            // leaves the current list alone.
            if (disposed || mine != addGeneration)
            {
                return;
            }
            if (outcome.Verdict != global::TalroVia.Application.Security.GuardVerdict.Executed ||
                outcome.Result is not { Group: not null } page)
            {
                addReadFailed = true;
                addBanner = RefusedText(outcome.Verdict, CustomerGroupsStringKeys.AddUnavailable);
                // A failed fresh read empties the list, while a failed append keeps the rows
                // already shown.
                if (!append)
                {
                    listed.Clear();
                    Candidates.Clear();
                    addMatching = 0;
                }
                return;
            }
            addReadFailed = false;
            addBanner = string.Empty;
            addMatching = page.Matching;
            // Only a fresh read clears rows and the cursor; an append keeps both.
            if (!append)
            {
                listed.Clear();
                Candidates.Clear();
                // Set through the property so the view hears that the cursor was cleared.
                CandidateCursor = -1;
            }
            foreach (var candidate in page.Candidates)
            {
                listed.Add(candidate);
                Candidates.Add(RowOf(candidate));
            }
        }
        catch (OperationCanceledException)
        {
            return; // the view has stopped listening; nothing is owed.
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!disposed && mine == addGeneration)
            {
                addReadFailed = true;
                addBanner = localiser.Text(CustomerGroupsStringKeys.AddUnavailable);
            }
        }
        finally
        {
            if (!disposed && mine == addGeneration)
            {
                isAddLoading = false;
                NotifyAddState();
            }
        }
    }

    /// <summary>
    /// The group column falls back to the localised "no group" text when the candidate has no group
    /// uid or its group name is empty; the tick comes from `chosen`, so re-read rows keep their
    /// ticks.
    /// </summary>
    private AddCandidateRowViewModel RowOf(GroupCandidate candidate) => new(
        candidate.Uid,
        candidate.Name,
        candidate.Phone,
        candidate.GroupUid is not null && candidate.GroupName.Length > 0
            ? candidate.GroupName
            : localiser.Text(CustomerGroupsStringKeys.AddNoGroup),
        chosen.ContainsKey(candidate.Uid));

    /// <summary>
    /// Updates the first drawn row with that uid; a customer not currently drawn is left alone, and
    /// its tick is picked up by `RowOf` when the row is drawn.
    /// </summary>
    private void ShowChoice(Guid customerUid, bool isChecked)
    {
        foreach (var row in Candidates)
        {
            if (row.Uid == customerUid)
            {
                row.IsChecked = isChecked;
                return;
            }
        }
    }

    /// <summary>Enter searches at once; this waits for the typing to
    /// stop.</summary>
    private void DebounceCandidates()
    {
        // Cancelling the previous pause means only the last keystroke's timer can reach the read.
        CancelPendingSearch();
        addTyping = new();
        // Bumped now, not when the pause ends, so a read already in flight for the old text is
        // discarded as soon as typing resumes.
        ++addGeneration;
        _ = SearchAfterPauseAsync(addTyping.Token);
    }

    /// <summary>
    /// A cancelled pause ends quietly; the token guards only the delay, and the read itself is not
    /// passed the token.
    /// </summary>
    private async Task SearchAfterPauseAsync(CancellationToken token)
    {
        try
        {
            // Resumes on the captured context, so the read below starts on the same thread the
            // property setter ran on.
            await Task.Delay(SearchPauseMilliseconds, token).ConfigureAwait(true);
            await LoadCandidatesAsync(append: false).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Safe to call repeatedly: it does nothing when no pause is pending.
    /// </summary>
    private void CancelPendingSearch()
    {
        addTyping?.Cancel();
        // Disposed right after cancelling, since the token belongs to a pause that is no longer
        // wanted.
        addTyping?.Dispose();
        addTyping = null;
    }

    /// <summary>A fresh drawer shows nobody chosen, and nothing the
    /// previous drawer read may arrive late into this one.</summary>
    private void ResetAddCustomers()
    {
        // Cancelling and bumping the generation first means neither a pending pause nor an
        // in-flight read can write into the state cleared below.
        CancelPendingSearch();
        ++addGeneration;
        // Fields are written directly without notification; each caller notifies afterwards.
        isAddOpen = false;
        isAddLoading = false;
        isAdding = false;
        addReadFailed = false;
        addSearchText = string.Empty;
        addBanner = string.Empty;
        addMatching = 0;
        candidateCursor = -1;
        chosen.Clear();
        listed.Clear();
        Candidates.Clear();
    }

    /// <summary>
    /// Used on disposal: it stops pending and in-flight reads but leaves the drawer's state as it
    /// is.
    /// </summary>
    private void StopAddCustomers()
    {
        CancelPendingSearch();
        ++addGeneration;
    }

    /// <summary>
    /// Recreates the drawn rows so their localised "no group" label follows a change of language;
    /// ticks survive because `RowOf` reads them from `chosen`.
    /// </summary>
    private void RebuildAddText()
    {
        // Nothing is drawn when the drawer is closed or empty, so there is nothing to redo.
        if (Candidates.Count == 0)
        {
            return;
        }
        // Copies the listed candidates before the drawn rows are cleared.
        var held = listed.ToList();
        Candidates.Clear();
        foreach (var candidate in held)
        {
            Candidates.Add(RowOf(candidate));
        }
    }

    /// <summary>
    /// Announces what depends on the selection alone; `NotifyAddState` also announces the list
    /// state.
    /// </summary>
    private void NotifyChoice()
    {
        foreach (var name in ChoiceProperties)
        {
            Notify(name);
        }
        addSelection?.Changed();
    }

    private void NotifyAddState()
    {
        foreach (var name in ChoiceProperties)
        {
            Notify(name);
        }
        foreach (var name in AddListProperties)
        {
            Notify(name);
        }
        addSelection?.Changed();
    }

    /// <summary>
    /// Properties that change whenever the selection changes.
    /// </summary>
    private static readonly string[] ChoiceProperties =
    {
        nameof(ChosenCount), nameof(IsAtCap), nameof(AddCapText), nameof(CanSaveAdd),
        nameof(AddSaveLabel), nameof(AddNoticeLead), nameof(AddNoticeText), nameof(HasAddNotice),
    };

    /// <summary>
    /// Properties that change with the candidate list and its reads.
    /// </summary>
    private static readonly string[] AddListProperties =
    {
        nameof(IsAddBusy), nameof(AddEmptyText), nameof(HasAddEmpty),
        nameof(AddShowingText), nameof(CanShowMoreCandidates),
        nameof(AddBanner), nameof(HasAddBanner),
    };

    /// <summary>Re-reads every label from the catalogue.</summary>
    protected override void Resolve()
    {
        // One entry per catalogue pair, keyed as the view reads them.
        Words = CustomerGroupsStringKeys.Labels.ToDictionary(
            pair => pair.Key, pair => localiser.Text(pair.Value));
        TableChrome = TableChromeText.From(localiser, formatter);
        SelectionText = ListSelectionText.From(localiser, formatter);
        KeyEscape = localiser.Text(StringKeys.SalesKeyEscape);
        KeyEnter = localiser.Text(StringKeys.SalesKeyEnter);
        KeySave = PageKeys.Label(SalesCommand.PageSave);
        KeyNew = PageKeys.Label(SalesCommand.PageNew);
        KeyFind = PageKeys.Label(SalesCommand.PageFind);
        // Rebuilds every derived text, so the list, members, editor and drawer all follow a new
        // language together.
        Rebuild();
        RebuildMembers();
        RebuildEditorText();
        RebuildAddText();
    }

    /// <summary>Reads the open group's current page of members.</summary>
    private async Task LoadMembersAsync()
    {
        // Does nothing while no group is open.
        if (openGroupUid is not { } groupUid || disposed)
        {
            return;
        }
        // A page change, a filter change, closing the group or disposal bumps this counter, so an
        // older read is dropped when it returns.
        var mine = ++membersGeneration;
        isBusy = true;
        NotifyState();
        try
        {
            var who = actor() is { } operatorActor
                ? operatorActor
                : null;
            // No actor ends the read silently; the `finally` still clears the busy flag.
            if (who is null)
            {
                return;
            }

            // e.g. page index 2 asks for 25 members from offset 50.
            var request = new GroupMembersRequest(groupUid, PageSize, pageIndex * PageSize, showArchivedCustomers);
            var outcome = await Task.Run(() => viewMembers.InvokeAsync(who, request)).ConfigureAwait(true);
            // Checked before anything is applied; a superseded read leaves busy and the page to
            // the newer read.
            if (disposed || mine != membersGeneration)
            {
                return;
            }
            if (outcome.Verdict != global::TalroVia.Application.Security.GuardVerdict.Executed ||
                outcome.Result is not { } page)
            {
                notice = RefusedText(outcome.Verdict, CustomerGroupsStringKeys.Failed);
                return;
            }
            // The emptied last page: go back to the last page that
            // still has members.
            if (page.Matching > 0 && pageIndex * PageSize >= page.Matching)
            {
                // e.g. on page index 3 (offset 75) with 70 matching members, the index becomes (70
                // - 1) / 25 = 2 and the read repeats; the repeated read bumps the generation, so
                // this call's `finally` is skipped and the inner call clears busy.
                pageIndex = (page.Matching - 1) / PageSize;
                isBusy = false;
                await LoadMembersAsync().ConfigureAwait(true);
                return;
            }

            membersPage = page;
            notice = string.Empty;
            // A read that returns no group still becomes the current page; the not-found text is
            // then shown instead of members.
            groupNotFound = page.Group is null ? localiser.Text(CustomerGroupsStringKeys.NotFound) : string.Empty;
            RebuildMembers();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // An error in a superseded read is not shown, so it cannot cover a newer result.
            if (!disposed && mine == membersGeneration)
            {
                notice = localiser.Text(CustomerGroupsStringKeys.Failed);
            }
        }
        finally
        {
            // Only the read that is still current clears busy and notifies.
            if (!disposed && mine == membersGeneration)
            {
                isBusy = false;
                NotifyState();
            }
        }
    }

    /// <summary>Picks up whatever else the change touched, without
    /// leaving the open group.</summary>
    private async Task RefreshAfterChangeAsync()
    {
        // The list comes first so counts are fresh; the members are then read only if a group is
        // still open after that list read.
        await LoadAsync().ConfigureAwait(true);
        if (openGroupUid is not null)
        {
            await LoadMembersAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Created by `CreateLeaveQuestion` in the constructor, so it is set before any other member
    /// reads it.
    /// </summary>
    public DraftLeaveQuestion LeaveQuestion { get; private set; } = null!;

    /// <summary>The editor is shown unless the leave question has
    /// taken the surface.</summary>
    public bool IsEditorDrawn => isEditorOpen && !LeaveQuestion.IsOpen;

    /// <summary>
    /// Shared "required" marker text from the common catalogue.
    /// </summary>
    public string RequiredText => localiser.Text(CommonStringKeys.Required);

    NavigationDestination IDraftSource.Destination => NavigationDestination.CustomerGroups;

    /// <summary>The open dialog's accessible name: the leave
    /// question's title when it is open, otherwise the editor's, the
    /// add drawer's or the archive dialog's.</summary>
    public string DialogAccessibleName => LeaveQuestion.Dialog?.Title
        ?? (isEditorOpen ? EditorTitle : isAddOpen ? AddCustomersTitle : ArchiveTitle);

    /// <summary>
    /// Only an open editor can be dirty; after that, any change in the signature counts, including
    /// a change that is later typed back.
    /// </summary>
    public bool IsDirty => isEditorOpen && !string.Equals(EditorSignature(), openedSignature, StringComparison.Ordinal);

    /// <summary>Leaves the page through the leave question.</summary>
    public void AskToLeave(Action proceed) => LeaveQuestion.Ask(proceed);

    /// <summary>Escape and the screen's close affordance. An open
    /// question is dismissed first; an edited draft is asked about
    /// rather than silently discarded.</summary>
    public void RequestCloseEditor()
    {
        // Escape first closes an open question, then asks about an edited draft, and otherwise
        // closes the editor outright.
        if (LeaveQuestion.IsOpen)
        {
            LeaveQuestion.Dismiss();
        }
        else if (IsDirty)
        {
            // The proceed action here is empty; the question was built with `CloseEditor` in
            // `CreateLeaveQuestion`.
            LeaveQuestion.Ask(() => { });
        }
        else
        {
            CloseEditor();
        }
    }

    /// <summary>
    /// Every change on the question is forwarded as a full notification, so `IsEditorDrawn`,
    /// `DialogPlacement` and the dialog name follow it.
    /// </summary>
    private void CreateLeaveQuestion()
    {
        LeaveQuestion = new DraftLeaveQuestion(localiser, CloseEditor);
        // The handler is attached to a question this view model creates and owns.
        LeaveQuestion.PropertyChanged += (_, _) => NotifyState();
    }

    /// <summary>
    /// `??=` makes repeated shows register at most once until `UnregisterDraft` clears the handle;
    /// with no guard supplied nothing is registered.
    /// </summary>
    private void RegisterDraft()
    {
        draftRegistration ??= draftLeave?.Register(this);
    }

    /// <summary>
    /// Disposing the handle ends the registration; clearing it lets the next show register again.
    /// </summary>
    private void UnregisterDraft()
    {
        draftRegistration?.Dispose();
        draftRegistration = null;
    }

    /// <summary>
    /// Must run after the fields are filled, or an untouched editor would count as dirty.
    /// </summary>
    private void CaptureDraft()
    {
        openedSignature = EditorSignature();
    }

    /// <summary>
    /// Joins the five editable values in order; the credit limit goes in as a plain figure so a
    /// change of layout does not make the draft dirty.
    /// </summary>
    private string EditorSignature()
    {
        // The ASCII unit separator keeps neighbouring field texts from merging into an identical
        // signature.
        const char separator = '\u001f';
        return string.Join(separator,
            NameField.Text,
            NameUrduField.Text,
            DiscountField.Text,
            LimitFigure(CreditLimitField.Text),
            SelectedColour?.Hex);
    }

    /// <summary>The credit limit as a plain figure, so that only a
    /// changed amount counts as an edit, not a changed layout.</summary>
    private string LimitFigure(string text)
    {
        // Null and blank text both give an empty figure.
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }
        // Dividing by one written with many trailing zeros makes a decimal drop its trailing
        // zeros, so "1000" and "1000.00" give the same figure; text that does not parse is kept as
        // typed.
        return NumericInput.TryParse(trimmed, formatter.Profile, out var amount)
            ? (amount / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture)
            : trimmed;
    }

    /// <summary>Opens the given group after the next load.</summary>
    public void StartOn(Guid groupUid) => pendingOpen = groupUid;

    /// <summary>
    /// Reads all groups (with archived ones only when shown) together with this terminal's write
    /// standing, and then honours any pending drill-down.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (disposed)
        {
            return;
        }
        // Each load claims a new number; only the newest may apply its result, clear busy or
        // report an error.
        var mine = ++generation;
        isBusy = true;
        NotifyState();
        try
        {
            var who = actor() is { } operatorActor
                ? operatorActor
                : null;
            if (who is null)
            {
                Refuse();
                return;
            }

            // Copied before the worker starts, so a toggle during the read does not change what
            // this read asks for.
            var includeArchived = showArchivedGroups;
            // The standing and the list are read together on a worker thread and returned as one
            // pair.
            var (outcome, currentStanding) = await Task.Run(async () =>
            {
                // Without an ownership query the standing is `Solo`.
                var current = writeOwnership?.Read() ?? CoordinatorStanding.Solo;
                var guarded = await listGroups.InvokeAsync(who, includeArchived, cancellationToken).ConfigureAwait(false);
                return (guarded, current);
            }, cancellationToken).ConfigureAwait(true);
            // A superseded load returns here, and the `return` also skips the pending drill-down
            // below.
            if (disposed || mine != generation)
            {
                return;
            }
            // Stored before the verdict is checked, so a refusal sentence built from the standing
            // uses the one just read.
            standing = currentStanding;
            if (outcome.Verdict != global::TalroVia.Application.Security.GuardVerdict.Executed ||
                outcome.Result is null)
            {
                Refuse(outcome.Verdict);
                return;
            }

            // A successful read clears both an earlier refusal and an earlier failure notice.
            refusal = string.Empty;
            notice = string.Empty;
            summaries = outcome.Result.Groups;
            Rebuild();
        }
        catch (OperationCanceledException)
        {
            // Superseded or cancelled; distinct from "the database
            // could not be read", which IS a failure.
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failure empties the list and shows the failure notice only if this load is still
            // current.
            if (!disposed && mine == generation)
            {
                summaries = Array.Empty<CustomerGroupSummary>();
                notice = localiser.Text(CustomerGroupsStringKeys.Failed);
                Rebuild();
            }
        }
        finally
        {
            // Busy is cleared only by the current load, so an older one finishing cannot end a
            // newer one's busy state.
            if (!disposed && mine == generation)
            {
                isBusy = false;
                NotifyState();
            }
        }

        // Honoured here rather than by each caller, so a pending
        // drill-down behaves the same after any reload.
        if (pendingOpen is { } groupUid && !disposed)
        {
            // Reached only when the `try` block ran to its end or an exception was caught; an
            // early return (no actor, a superseded read, a refusal) leaves the drill-down pending
            // for a later load. Cleared before opening so it runs once.
            pendingOpen = null;
            await OpenGroupAsync(groupUid).ConfigureAwait(true);
        }
    }

    /// <summary>Later shows reload the list and any open group's
    /// members from the database.</summary>
    public void OnShown(bool firstTime)
    {
        // Registration happens on every show, including the first, and is undone by `OnHidden`.
        RegisterDraft();
        // The first show reloads nothing here; later shows re-read the list and, when a group is
        // open, its members.
        if (firstTime || disposed)
        {
            return;
        }
        _ = LoadAsync();
        if (openGroupUid is not null)
        {
            _ = LoadMembersAsync();
        }
    }

    /// <summary>
    /// The draft stops being offered to the leave guard while the screen is hidden.
    /// </summary>
    public void OnHidden()
    {
        UnregisterDraft();
    }

    /// <summary>
    /// Opening a group resets its paging, its archived-customer filter and its members, and closes
    /// any add drawer, before reading page 0.
    /// </summary>
    public async Task OpenGroupAsync(Guid groupUid)
    {
        if (disposed)
        {
            return;
        }
        // Set before the read so `IsGroupOpen` is true and `HasGroup` false while members load.
        openGroupUid = groupUid;
        pageIndex = 0;
        // Written to the field so it does not start a read of its own; the read below covers it.
        showArchivedCustomers = false;
        membersPage = null;
        groupNotFound = string.Empty;
        Members.Clear();
        // A drawer opened for the previous group must not stay open over this one.
        ResetAddCustomers();
        NotifyState();
        await LoadMembersAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Does nothing when no group is open.
    /// </summary>
    public void CloseGroup()
    {
        if (openGroupUid is null)
        {
            return;
        }
        // Invalidates any in-flight member read, whose `finally` will then skip clearing busy, so
        // busy is cleared here.
        membersGeneration++;
        isBusy = false;
        openGroupUid = null;
        membersPage = null;
        Members.Clear();
        ResetAddCustomers();
        NotifyState();
    }

    /// <summary>Opens a member's account.</summary>
    public bool OpenAccount(Guid customerUid) => route(CustomerIntent.Account(customerUid));

    /// <summary>
    /// Refused without write rights; a new group starts with no uid and no source group.
    /// </summary>
    public void BeginNewGroup()
    {
        if (!CanManage || disposed)
        {
            return;
        }
        // With `editing` null the editor opens blank, and the save builds a new group from a
        // default template.
        editingUid = null;
        editing = null;
        OpenEditor();
    }

    /// <summary>Edits the open group.</summary>
    public void BeginEditGroup()
    {
        if (!CanManage || disposed || membersPage?.Group is not { } open)
        {
            return;
        }
        editingUid = open.Uid;
        editing = open;
        OpenEditor();
    }

    /// <summary>Leaves without saving.</summary>
    public void CloseEditor()
    {
        // Closing an already closed editor is ignored, so a second close from the leave question
        // causes no extra notification.
        if (!isEditorOpen)
        {
            return;
        }
        isEditorOpen = false;
        NotifyState();
    }

    /// <summary>
    /// Resets all four fields, then fills them from `editing` when there is one; the name change
    /// notifications this fires are ignored by `OnEditorFieldChanged` because the editor is not yet
    /// open.
    /// </summary>
    private void OpenEditor()
    {
        NameField.Clear();
        NameUrduField.Clear();
        DiscountField.Clear();
        CreditLimitField.Clear();
        editorBanner = string.Empty;
        // Rebuilt on every open so the "no colour" choice carries the current language.
        ColourChoices = GroupColourChoice.All(localiser.Text(CustomerGroupsStringKeys.ColourNone));
        Notify(nameof(ColourChoices));
        // The group's stored colour is normalised before matching; no match, or a new group, falls
        // back to the first choice.
        SelectedColour = ColourChoices.FirstOrDefault(choice => choice.Hex == CustomerGroupColours.Normalise(editing?.Colour))
            ?? ColourChoices[0];
        if (editing is { } group)
        {
            NameField.Text = group.Name;
            NameUrduField.Text = group.NameUrdu;
            // A zero discount shows an empty field; otherwise the scaled value is divided by
            // 10,000 and shown with two decimals, e.g. 125000 becomes 12.50.
            DiscountField.Text = group.DiscountScaledPercentage == 0
                ? string.Empty
                : formatter.Number(group.DiscountScaledPercentage / 10_000m, 2);
            // A null limit shows an empty field; a set limit is formatted as editable money in the
            // profile's currency.
            CreditLimitField.Text = group.CreditLimitScaledUnits is { } limit
                ? formatter.Editable(Money.FromScaledUnits(limit, formatter.Profile.Currency))
                : string.Empty;
        }
        // Opened before the notice text is built, because `RebuildEditorText` depends on the
        // editor state and the fields just filled.
        isEditorOpen = true;
        RebuildEditorText();
        // Captured after filling and before the view is told, so an untouched editor is not dirty.
        CaptureDraft();
        NotifyState();
        EditorOpened?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Composed from the group's existing values rather than
    /// rebuilt, so editing a group keeps what this screen does not
    /// show. Reports whether the save succeeded.</summary>
    public async Task<bool> SaveEditorAsync()
    {
        // A second save while one is running, or a save after disposal, is refused.
        if (!isEditorOpen || isSaving || disposed)
        {
            return false;
        }
        editorBanner = string.Empty;

        // Each field reports its own refusal.
        if (!InputForm.Check(NameField, NameUrduField, DiscountField, CreditLimitField))
        {
            NotifyState();
            return false;
        }

        var who = actor() is { } operatorActor
            ? operatorActor
            : null;
        if (who is null)
        {
            editorBanner = localiser.Text(CustomerGroupsStringKeys.ErrorPermission);
            NotifyState();
            return false;
        }

        // An empty discount field saves as 0, which the list shows as "no discount".
        long discount = 0;
        if (DiscountField.Text.Trim().Length > 0)
        {
            if (!DiscountField.TryGetNumber(out var parsed))
            {
                DiscountField.Refuse(localiser.Text(CustomerGroupsStringKeys.ErrorDiscount));
                return false;
            }
            // The percentage is scaled by 10,000 and rounded half away from zero: 12.5 becomes
            // 125000.
            discount = (long)decimal.Round(
                parsed * 10_000m,
                MidpointRounding.AwayFromZero);
        }

        // Without credit rights the limit already stored is kept, null for a new group, whatever
        // the field shows.
        long? credit = editing?.CreditLimitScaledUnits;
        // With credit rights the field decides: empty saves null, shown as the shop default, and a
        // negative or unparsable amount is refused on the field.
        if (CanEditCredit)
        {
            credit = null;
            if (CreditLimitField.Text.Trim().Length > 0)
            {
                if (!CreditLimitField.TryGetMoney(formatter.Profile.Currency, out var money) ||
                    money.IsNegative)
                {
                    CreditLimitField.Refuse(localiser.Text(CustomerGroupsStringKeys.ErrorCreditLimit));
                    NotifyState();
                    return false;
                }
                credit = money.ScaledUnits;
            }
        }

        // Starts from the group as read, or a blank template for a new group, and overrides only
        // the edited values; `Guid.Empty` is the uid sent for a new group.
        var request = (editing ?? new CustomerGroup(Guid.Empty, string.Empty, string.Empty, null, false, 0, string.Empty, null)) with
        {
            Uid = editingUid ?? Guid.Empty,
            Name = NameField.Text.Trim(),
            NameUrdu = NameUrduField.Text.Trim(),
            DiscountScaledPercentage = discount,
            Colour = SelectedColour?.Hex ?? string.Empty,
            CreditLimitScaledUnits = credit,
        };
        isSaving = true;
        NotifyState();
        try
        {
            // Runs the save on a worker thread and returns to the caller's context before touching
            // state.
            var outcome = await Task.Run(() => saveGroup.InvokeAsync(who, request)).ConfigureAwait(true);
            if (disposed)
            {
                return false;
            }
            // Applied and NoChange both close the editor; only Applied
            // says "Saved".
            if (outcome.Verdict == global::TalroVia.Application.Security.GuardVerdict.Executed &&
                outcome.Result.Verdict is CustomerVerdict.Applied or CustomerVerdict.NoChange)
            {
                // `NoChange` closes the editor silently; only `Applied` shows the "Saved" toast.
                var added = outcome.Result.Verdict == CustomerVerdict.Applied;
                isEditorOpen = false;
                if (added)
                {
                    notifier.Info(localiser.Text(CustomerGroupsStringKeys.Saved));
                }
                NotifyState();
                // Refreshes the list and, when a group is open, its members, so the new name,
                // discount and counts show.
                await RefreshAfterChangeAsync().ConfigureAwait(true);
                return true;
            }

            // The editor stays open with the refusal shown on the field it concerns or as a
            // banner.
            ShowSaveRefusal(outcome, request.Name);
            return false;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // An exception is shown as a failure banner; the editor stays open with the typed
            // values.
            editorBanner = localiser.Text(CustomerGroupsStringKeys.ErrorFailed);
            return false;
        }
        finally
        {
            isSaving = false;
            if (!disposed)
            {
                NotifyState();
            }
        }
    }

    /// <summary>The archive question counts the group's customers
    /// first, so it can refuse while any remain.</summary>
    public async Task BeginArchiveAsync()
    {
        // Only an open, not yet archived group can be archived, and only by someone with write
        // rights.
        if (!CanManage || disposed || membersPage?.Group is not { IsArchived: false } group)
        {
            return;
        }
        var who = actor() is { } operatorActor
            ? operatorActor
            : null;
        if (who is null)
        {
            return;
        }
        // Asks for one member from offset 0 with archived customers included; only the reported
        // customer total matters here.
        var outcome = await Task.Run(() => viewMembers.InvokeAsync(
            who,
            new GroupMembersRequest(group.Uid, 1, 0, true))).ConfigureAwait(true);
        if (disposed)
        {
            return;
        }
        // A refused count is treated as zero, which opens the confirm question; the confirm step's
        // service answer then decides.
        var customers = outcome.Verdict == global::TalroVia.Application.Security.GuardVerdict.Executed
            ? outcome.Result?.Customers ?? 0
            : 0;
        // A count above zero opens the refusal, zero opens the confirmation.
        ShowArchiveDialog(group, customers);
    }

    /// <summary>Someone else can add customers to this group between
    /// the question opening and being answered, so the service's
    /// answer decides.</summary>
    public async Task ConfirmArchiveAsync()
    {
        // Acts only while the confirm question is open, on the group currently held in the members
        // page.
        if (!isArchiveConfirmOpen || disposed || membersPage?.Group is not { } group)
        {
            return;
        }
        var who = actor() is { } operatorActor
            ? operatorActor
            : null;
        if (who is null)
        {
            return;
        }
        // The question closes before the save, so it cannot be confirmed twice.
        isArchiveConfirmOpen = false;
        NotifyState();
        try
        {
            // Writes the group as read with only the archived flag set.
            var outcome = await Task.Run(() => saveGroup.InvokeAsync(who, group with { IsArchived = true })).ConfigureAwait(true);
            if (disposed)
            {
                return;
            }

            // Customers were added since the question opened, so the
            // dialog is shown again as a refusal.
            if (outcome.Verdict == global::TalroVia.Application.Security.GuardVerdict.Executed &&
                outcome.Result.Verdict == CustomerVerdict.GroupHasCustomers)
            {
                // Counts again so the refusal can say how many customers now block archiving.
                var later = await Task.Run(() => viewMembers.InvokeAsync(
                    who,
                    new GroupMembersRequest(group.Uid, 1, 0, true))).ConfigureAwait(true);
                // If the count cannot be read, 1 is used so the refusal dialog is still chosen
                // over the confirmation.
                ShowArchiveDialog(group, later.Result?.Customers ?? 1);
                return;
            }

            if (outcome.Verdict == global::TalroVia.Application.Security.GuardVerdict.Executed &&
                outcome.Result.Verdict is CustomerVerdict.Applied or CustomerVerdict.NoChange)
            {
                notifier.Info(localiser.Text(CustomerGroupsStringKeys.ArchivedToast, Args(("name", group.Name))));
                // The archived group is closed before the list is re-read.
                CloseGroup();
                await LoadAsync().ConfigureAwait(true);
            }
            else
            {
                // Uses the guard's refusal sentence, or the generic action failure text.
                notifier.Warning(RefusedText(outcome.Verdict, CustomerGroupsStringKeys.ActionFailed));
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            notifier.Warning(localiser.Text(CustomerGroupsStringKeys.ActionFailed));
        }
    }

    /// <summary>
    /// Closes whichever archive dialog is open; with neither open it does nothing.
    /// </summary>
    public void CloseArchiveDialog()
    {
        if (!isArchiveRefusedOpen && !isArchiveConfirmOpen)
        {
            return;
        }
        isArchiveRefusedOpen = false;
        isArchiveConfirmOpen = false;
        NotifyState();
    }

    /// <summary>Shows the customers that block archiving in the
    /// member list, including archived ones when none are active.</summary>
    public void ShowBlockingCustomers()
    {
        if (!isArchiveRefusedOpen)
        {
            return;
        }
        isArchiveRefusedOpen = false;
        // Switches on archived customers only when the group has no active customers but has
        // archived ones, so the blocking rows are visible; the member read then starts on page 0.
        if ((membersPage?.ActiveCustomers ?? 0) == 0 && (membersPage?.ArchivedCustomers ?? 0) > 0 && !showArchivedCustomers)
        {
            showArchivedCustomers = true;
            pageIndex = 0;
            _ = LoadMembersAsync();
        }
        NotifyState();
        // Raised even when no reload was needed, so focus moves to the members already shown.
        MembersFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Restore undoes Archive and nothing else: this writes
    /// exactly what was read apart from the one flag.</summary>
    public async Task RestoreAsync(Guid groupUid)
    {
        if (!CanManage || disposed)
        {
            return;
        }
        var who = actor() is { } operatorActor
            ? operatorActor
            : null;
        if (who is null)
        {
            return;
        }
        // The group is taken from the last list read, not from the open group, so a row in the
        // list can be restored without opening it.
        var group = summaries.FirstOrDefault(row => row.Group.Uid == groupUid)?.Group;
        if (group is null)
        {
            return;
        }
        try
        {
            // Writes the summary's group with only the archived flag cleared.
            var outcome = await Task.Run(() => saveGroup.InvokeAsync(who, group with { IsArchived = false })).ConfigureAwait(true);
            if (disposed)
            {
                return;
            }
            if (outcome.Verdict == global::TalroVia.Application.Security.GuardVerdict.Executed &&
                outcome.Result.Verdict is CustomerVerdict.Applied or CustomerVerdict.NoChange)
            {
                notifier.Info(localiser.Text(CustomerGroupsStringKeys.RestoredToast, Args(("name", group.Name))));
                await LoadAsync().ConfigureAwait(true);
                return;
            }

            // A duplicate-name refusal gets its own message naming the group; any other refusal
            // gets the guard's sentence or the generic failure.
            notifier.Warning(outcome.Verdict == global::TalroVia.Application.Security.GuardVerdict.Executed &&
                             outcome.Result.Verdict == CustomerVerdict.DuplicateCode
                ? localiser.Text(CustomerGroupsStringKeys.ErrorDuplicate, Args(("name", group.Name)))
                : RefusedText(outcome.Verdict, CustomerGroupsStringKeys.ActionFailed));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            notifier.Warning(localiser.Text(CustomerGroupsStringKeys.ActionFailed));
        }
    }

    /// <summary>Tears down the field subscriptions installed at
    /// construction.</summary>
    public void Dispose()
    {
        // Set first so every async path that checks it after an await stops writing state.
        disposed = true;
        UnregisterDraft();
        // Bumping both counters invalidates in-flight list and member reads, whose `finally`
        // blocks then leave state alone.
        generation++;
        membersGeneration++;
        // Cancels a pending search and invalidates any in-flight candidate read.
        StopAddCustomers();
        NameField.PropertyChanged -= OnEditorFieldChanged;
        DiscountField.PropertyChanged -= OnEditorFieldChanged;
    }

    /// <summary>
    /// Chooses between the two archive dialogs by customer count.
    /// </summary>
    private void ShowArchiveDialog(CustomerGroup group, int customers)
    {
        // Stored before the texts are built, because `RebuildArchiveText` pluralises on it.
        archiveBlockedBy = customers;
        RebuildArchiveText(group);
        // The two flags are set as exact opposites, so exactly one archive dialog is open
        // afterwards.
        isArchiveRefusedOpen = customers > 0;
        isArchiveConfirmOpen = customers == 0;
        NotifyState();
    }

    /// <summary>
    /// Guard refusals go to the banner; executed refusals about a single field are shown on that
    /// field, the rest on the banner.
    /// </summary>
    private void ShowSaveRefusal(Application.Security.GuardedOutcome<CustomerOutcome> outcome, string name)
    {
        // A refusal by the guard (not coordinator, licence locked, permission) never reaches the
        // field checks.
        if (outcome.Verdict != global::TalroVia.Application.Security.GuardVerdict.Executed)
        {
            editorBanner = RefusedText(outcome.Verdict, CustomerGroupsStringKeys.ErrorPermission);
            return;
        }
        // Duplicate name, discount range and credit limit range are each attached to their field;
        // all other verdicts produce a banner.
        switch (outcome.Result.Verdict)
        {
            case CustomerVerdict.DuplicateCode:
                NameField.Refuse(localiser.Text(CustomerGroupsStringKeys.ErrorDuplicate, Args(("name", name))));
                break;
            case CustomerVerdict.DiscountOutOfRange:
                DiscountField.Refuse(localiser.Text(CustomerGroupsStringKeys.ErrorDiscount));
                break;
            case CustomerVerdict.CreditLimitOutOfRange:
                CreditLimitField.Refuse(localiser.Text(CustomerGroupsStringKeys.ErrorCreditLimit));
                break;
            case CustomerVerdict.CreditLimitNeedsPermission:
                editorBanner = localiser.Text(CustomerGroupsStringKeys.ErrorCreditPermission);
                break;
            case CustomerVerdict.Unknown:
                editorBanner = localiser.Text(CustomerGroupsStringKeys.ErrorUnknown);
                break;
            default:
                editorBanner = localiser.Text(CustomerGroupsStringKeys.ErrorFailed);
                break;
        }
    }

    /// <summary>One canonical string per outcome, so a refusal is
    /// reported the same way everywhere.</summary>
    private string RefusedText(global::TalroVia.Application.Security.GuardVerdict verdict, ResourceKey otherwise) => verdict switch
    {
        global::TalroVia.Application.Security.GuardVerdict.NotCoordinator => CoordinatorSentence.For(standing, localiser),
        global::TalroVia.Application.Security.GuardVerdict.LicenceLocked => localiser.Text(AccessStringKeys.LockedBackOffice),
        _ => localiser.Text(otherwise),
    };

    /// <summary>Empties the list and says why it cannot be shown.</summary>
    private void Refuse(global::TalroVia.Application.Security.GuardVerdict verdict = global::TalroVia.Application.Security.GuardVerdict.PermissionDenied)
    {
        // The list is emptied, so the footer counts zero and `EmptyText` stays blank because a
        // refusal is set.
        summaries = Array.Empty<CustomerGroupSummary>();
        // A licence lock gets its own sentence; any other verdict, including the default
        // `PermissionDenied`, gets the generic refusal.
        refusal = verdict == global::TalroVia.Application.Security.GuardVerdict.LicenceLocked
            ? localiser.Text(AccessStringKeys.LockedBackOffice)
            : localiser.Text(CustomerGroupsStringKeys.Refused);
        Rebuild();
    }

    /// <summary>Filtering and paging of the group list run here and
    /// only here.</summary>
    private void Rebuild()
    {
        // The search term is trimmed and matched against either name, culture-sensitive and
        // case-insensitive.
        var term = searchText.Trim();
        // Archived groups are filtered out unless shown; the service read already honours the same
        // flag.
        var filtered = summaries
            .Where(row => showArchivedGroups || !row.Group.IsArchived)
            .Where(row => term.Length == 0 ||
                          row.Group.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                          row.Group.NameUrdu.Contains(term, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        // A restore action is offered only on archived rows and only while the user can manage
        // groups.
        groupRows.Replace(
            filtered
                .Select(row => new CustomerGroupRowViewModel(
                    row.Group.Uid,
                    row.Group.Name,
                    row.Group.NameUrdu,
                    formatter.Count(row.Customers),
                    DiscountText(row.Group.DiscountScaledPercentage),
                    row.Group.IsArchived,
                    row.Group.IsArchived && CanManage,
                    localiser.Text(CustomerGroupsStringKeys.Archived),
                    localiser.Text(CustomerGroupsStringKeys.Restore)))
                .ToList(),
            keepPage: !resetGroupsPage);
        // Cleared after use, so only the rebuild that follows a filter change resets the page.
        resetGroupsPage = false;

        // The footer counts the customers in the filtered groups only, so a search narrows both
        // totals.
        var customers = filtered.Sum(row => row.Customers);
        Footer = localiser.Text(
            CustomerGroupsStringKeys.Footer,
            Args(
                ("groups", localiser.Plural(CustomerGroupsStringKeys.FooterGroups, filtered.Count, CountArg(filtered.Count))),
                ("customers", localiser.Plural(CustomerGroupsStringKeys.FooterCustomers, customers, CountArg(customers)))));
        // No empty text is shown while groups are listed or while a refusal is displayed;
        // otherwise it differs between no groups at all and no match for the term.
        EmptyText = filtered.Count > 0 || refusal.Length > 0
            ? string.Empty
            : term.Length == 0
                ? localiser.Text(CustomerGroupsStringKeys.EmptyFirst)
                : localiser.Text(CustomerGroupsStringKeys.EmptySearch, Args(("term", term)));
        NotifyState();
    }

    /// <summary>
    /// Rebuilds member rows and the discount and credit facts from the held page; without a page it
    /// clears both.
    /// </summary>
    private void RebuildMembers()
    {
        if (membersPage is { } page)
        {
            Members.ReplaceAll(page.Members.Select(member =>
            {
                var (direction, balance) = BalanceOf(member);
                return new GroupMemberRowViewModel(
                    member.Uid,
                    member.Name,
                    member.Phone,
                    member.IsArchived,
                    direction,
                    balance,
                    localiser.Text(CustomerGroupsStringKeys.Archived));
            }));
            // Two facts are shown for the open group: its discount and its credit limit.
            GroupFacts =
            [
                new(localiser.Text(CustomerGroupsStringKeys.GetsDiscount),
                    page.Group is { } g ? DiscountText(g.DiscountScaledPercentage) : string.Empty),
                new(localiser.Text(CustomerGroupsStringKeys.GetsCredit),
                    page.Group is { } c ? CreditText(c.CreditLimitScaledUnits) : string.Empty),
            ];
        }
        else
        {
            Members.ReplaceAll(Array.Empty<GroupMemberRowViewModel>());
            GroupFacts = Array.Empty<IdentityCell>();
        }
        // Set on every rebuild so the text follows a change of language even with no page held.
        MembersEmptyText = localiser.Text(CustomerGroupsStringKeys.MembersEmpty);
        NotifyState();
    }

    /// <summary>
    /// A null limit reads as the shop default, zero as no credit, and any other value as an amount
    /// in the profile's currency.
    /// </summary>
    private string CreditText(long? scaledLimit) => scaledLimit switch
    {
        null => localiser.Text(CustomerGroupsStringKeys.CreditShopDefault),
        0 => localiser.Text(CustomerGroupsStringKeys.CreditNone),
        _ => formatter.AmountPlain(Money.FromScaledUnits(scaledLimit.Value, formatter.Profile.Currency)),
    };

    /// <summary>
    /// A member without a balance (when balances are hidden) gets no direction and no text; owing
    /// in either direction is worded from the shop's side, and anything else reads as clear.
    /// </summary>
    private (TalroVia.Presentation.Views.BalanceDirection? Direction, string Balance) BalanceOf(GroupMember member) => member.Balance is not { } balance
        ? (null, string.Empty)
        : balance.Direction switch
        {
            TalroVia.Domain.Customers.BalanceDirection.CustomerOwes => (TalroVia.Presentation.Views.BalanceDirection.OwesYou,
                localiser.Text(CustomerGroupsStringKeys.BalanceOwesYou,
                    Args(("amount", formatter.AmountPlain(balance.Amount))))),
            TalroVia.Domain.Customers.BalanceDirection.ShopOwes => (TalroVia.Presentation.Views.BalanceDirection.YouOwe,
                localiser.Text(CustomerGroupsStringKeys.BalanceYouOwe,
                    Args(("amount", formatter.AmountPlain(balance.Amount))))),
            _ => (TalroVia.Presentation.Views.BalanceDirection.Clear, localiser.Text(CustomerGroupsStringKeys.BalanceClear)),
        };

    /// <summary>
    /// Builds the title, refusal lead, show label and confirmation text for the named group,
    /// pluralised on `archiveBlockedBy`.
    /// </summary>
    private void RebuildArchiveText(CustomerGroup group)
    {
        ArchiveTitle = localiser.Text(CustomerGroupsStringKeys.ArchiveTitle, Args(("name", group.Name)));
        ArchiveRefusedLead = localiser.Plural(
            CustomerGroupsStringKeys.ArchiveRefusedLead,
            archiveBlockedBy,
            Args(("name", group.Name), ("count", formatter.Count(archiveBlockedBy))));
        ArchiveShowLabel = localiser.Plural(CustomerGroupsStringKeys.ArchiveShow, archiveBlockedBy, CountArg(archiveBlockedBy));
        ArchiveConfirmText = localiser.Text(CustomerGroupsStringKeys.ArchiveConfirmText, Args(("name", group.Name)));
    }

    /// <summary>
    /// The stored value is divided by 1,000,000 to give the fraction the formatter expects: 125000
    /// becomes 0.125, shown as 12.5%.
    /// </summary>
    private string DiscountText(long scaledPercentage) => scaledPercentage == 0
        ? localiser.Text(CustomerGroupsStringKeys.DiscountNone)
        : localiser.Text(
            CustomerGroupsStringKeys.DiscountPercent,
            Args(("percent", formatter.Percent(scaledPercentage / 1_000_000m))));

    /// <summary>
    /// Same scaling as `DiscountText`, worded for the sentence about what moved customers get.
    /// </summary>
    private string GetsText(long scaledPercentage) => scaledPercentage == 0
        ? localiser.Text(CustomerGroupsStringKeys.ChangeGetsNone)
        : localiser.Text(
            CustomerGroupsStringKeys.ChangeGetsPercent,
            Args(("percent", formatter.Percent(scaledPercentage / 1_000_000m))));

    /// <summary>
    /// The single-argument case used wherever a text only needs a formatted "count".
    /// </summary>
    private Dictionary<string, string> CountArg(int count) => Args(("count", formatter.Count(count)));

    /// <summary>
    /// Turns key-value pairs into placeholder arguments; `ToDictionary` throws if two pairs share a
    /// key.
    /// </summary>
    private static Dictionary<string, string> Args(params (string Key, string Value)[] values) => values.ToDictionary(value => value.Key, value => value.Value);

    /// <summary>
    /// The editor's title, subtitle and notice for the group being edited or a new one. The notice
    /// names the typed name and discount, so it follows them as they are typed; with no discount
    /// typed it says there is none.
    /// </summary>
    private void RebuildEditorText()
    {
        // An empty name falls back to the localised "unnamed" text in the notice.
        var typed = NameField.Text.Trim();
        var name = typed.Length > 0 ? typed : localiser.Text(CustomerGroupsStringKeys.EditorUnnamed);
        // The edit title names the group as read, not the name being typed.
        EditorTitle = editing is { } group
            ? localiser.Text(CustomerGroupsStringKeys.EditorEditTitle, Args(("name", group.Name)))
            : localiser.Text(CustomerGroupsStringKeys.EditorNewTitle);
        // Only a new group has a subtitle.
        EditorSubtitle = editing is null ? localiser.Text(CustomerGroupsStringKeys.EditorNewSubtitle) : string.Empty;
        // The field holds a percentage such as 12.5, which the formatter takes as the fraction 0.125.
        if (!DiscountField.TryGetNumber(out var percent) || percent <= 0)
            EditorNotice = editing is not null && TotalRows > 0 ? string.Empty : localiser.Text(CustomerGroupsStringKeys.EditorNoticeEmpty, Args(("name", name)));
        else if (editing is null)
            EditorNotice = localiser.Text(CustomerGroupsStringKeys.EditorNoticeNew,
                Args(("name", name), ("percent", formatter.Percent(percent / 100m))));
        else
            EditorNotice = localiser.Plural(CustomerGroupsStringKeys.EditorNoticeExisting, TotalRows,
                Args(("name", name), ("percent", formatter.Percent(percent / 100m)), ("count", formatter.Count(TotalRows))));
    }

    /// <summary>An edited name or discount refreshes the editor's
    /// notice.</summary>
    private void OnEditorFieldChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only text changes matter, and only while the editor is open, so filling the fields in
        // `OpenEditor` does not rebuild the notice early.
        if (e.PropertyName == nameof(InputField.Text) && isEditorOpen)
        {
            RebuildEditorText();
            Notify(nameof(EditorNotice));
        }
    }

    /// <summary>
    /// An empty property name tells bindings that every property may have changed.
    /// </summary>
    private void NotifyState() => Notify(string.Empty);
}

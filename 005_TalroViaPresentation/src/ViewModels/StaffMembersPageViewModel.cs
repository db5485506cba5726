using System.Collections.ObjectModel;
using TalroVia.Application.Input;
using TalroVia.Application.Network;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The staff page: a searchable, filterable list of people, and one person's own page with its tabs.</summary>
/// <remarks>Writes are offered only where this terminal's standing allows them; the Coordinator's one sentence says why
/// when they are not.</remarks>
[EditionFeature(Feature.Staff)]
public sealed partial class StaffMembersPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource, IDisposable
{
    /// <summary>The page size (<c>amounts_page_size</c>: 12).</summary>
    public const int PageSize = 12;
    private const string ChipEveryone = "everyone";
    private const string ChipCanSignIn = "can";
    private const string ChipNoAccess = "none";
    private const string ChipLocked = "locked";
    private const string ChipArchived = "archived";

    private readonly StaffMembersServices services;
    private StaffList? loaded;
    private int pageIndex;
    private int generation;
    private bool disposed;
    private bool hasLoaded;

    // ---------------------------------------------------------------- tabs (a person opens three tabs)
    private StaffMemberViewModel? person;
    private IStaffPersonTab? selectedTab;

    /// <summary>The head office's own three tabs, built in; other tabs are brought by the modules that add them, each only
    /// where brought (<see cref="StaffMembersServices.PersonTabs"/>).</summary>
    private readonly StaffPageTab[] pageTabs;

    private Avalonia.Controls.Panel? hostSurface;
    private bool isNewOpen;
    private DateOnly? newJoined;
    private bool saving;
    private DateOnly? newOpenedJoined;
    private IDisposable? leaveRegistration;
    private CoordinatorStanding standing = CoordinatorStanding.Solo;
    private string searchText = string.Empty;
    private string chipKey = ChipEveryone;
    private bool rebuildingChips;
    private string notice = string.Empty;
    private string refusal = string.Empty;
    private string failure = string.Empty;
    private IReadOnlyList<IStaffPersonTab> tabs = [];
    private IReadOnlyList<IStaffPersonDialogHost> dialogHosts = [];
    private string newName = string.Empty;
    private string newPhone = string.Empty;
    private string newJob = string.Empty;
    private string newNote = string.Empty;
    private string newNameMessage = string.Empty;
    private string newError = string.Empty;

    /// <summary>The page's own labels, by key.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    public IReadOnlyList<SummaryTileItem> Tiles { get; private set; } = [];

    public ObservableCollection<ChipOption> Chips { get; } = [];

    public string EscapeKey { get; private set; } = string.Empty;
    public string EnterKey { get; private set; } = string.Empty;
    public string NewKey { get; private set; } = string.Empty;
    public string FindKey { get; private set; } = string.Empty;
    public string SaveKey { get; private set; } = string.Empty;

    public StaffMembersPageViewModel(StaffMembersServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        DateRule = InputRules.Date(services.Formatter.Profile, null, null);
        pageTabs =
        [
            new StaffPageTab(StaffPageSection.Details, services.Localiser, StaffMembersStringKeys.CardDetails),
            new StaffPageTab(StaffPageSection.Access, services.Localiser, StaffMembersStringKeys.CardAccess),
            new StaffPageTab(StaffPageSection.Activity, services.Localiser, StaffMembersStringKeys.CardActivity),
        ];
        PageKeys = new PageKeys(services.Localiser, null, [SalesCommand.PageFind, SalesCommand.PageNew, SalesCommand.PageSave]);
        LeaveQuestion = new DraftLeaveQuestion(services.Localiser, DiscardDraft);
        LeaveQuestion.PropertyChanged += (_, _) => NotifyLayer();
        Resolve();
    }

    public ChipOption? SelectedChip
    {
        // Looked up again on each read, so rebuilding the chip objects never leaves a stale
        // selection; the selection lives only in chipKey.
        get => Chips.FirstOrDefault(chip => chip.Key == chipKey);
        set
        {
            // A null selection is ignored rather than clearing the filter, since some chip is
            // always chosen; so is the tab row's own pick while RebuildChips refills it, which
            // would otherwise refresh and rebuild the tabs inside that rebuild.
            if (value is null || rebuildingChips || value.Key == chipKey) return;
            chipKey = value.Key;
            // Any filter change starts again at the first page, so an earlier page number cannot
            // point past the new, shorter list.
            pageIndex = 0;
            Refresh();
        }
    }

    /// <summary>What the search box holds; any change re-filters and starts at the first page.</summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            var text = value ?? string.Empty;
            // Compared ordinally so that a case-only change still re-filters, while setting the
            // same text again does no work.
            if (string.Equals(text, searchText, StringComparison.Ordinal)) return;
            searchText = text;
            pageIndex = 0;
            Refresh();
        }
    }

    public BatchCollection<StaffMemberRowViewModel> Rows { get; } = new();

    // ---------------------------------------------------------------- the page

    /// <summary>The table's caption: how many people the filter admits.</summary>
    public string Caption { get; private set; } = string.Empty;

    /// <summary>Says itself when there is nothing to show: the screen, this search and this view state admit no row.</summary>
    public string EmptyText { get; private set; } = string.Empty;

    // ---------------------------------------------------------------- paging

    /// <summary>The page shown, kept within the pages there are.</summary>
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // Clamped to the pages there are, so a pager can never move past the last page or
            // below the first.
            var moved = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (pageIndex == moved) return;
            pageIndex = moved;
            Refresh();
        }
    }

    /// <summary>The selection the filter admitted: what the caption counts and the pager measures.</summary>
    public int TotalRows => Filtered().Count;

    /// <summary>
    /// Ceiling division with at least one page: 0 rows give 1 page, 12 give 1, and 13 give 2.
    /// </summary>
    public int PageCount => Math.Max(1, (TotalRows + PageSize - 1) / PageSize);
    public string Notice => notice;
    public bool HasNotice => notice.Length > 0;
    public string Refusal => refusal;
    public bool IsRefused => refusal.Length > 0;
    public string Failure => failure;
    public bool HasFailure => failure.Length > 0;

    /// <summary>The Coordinator's one sentence when this terminal is a joiner, otherwise empty.</summary>
    public string CoordinatorNotice => CoordinatorSentence.For(standing, services.Localiser);
    public bool HasCoordinatorNotice => CoordinatorNotice.Length > 0;

    /// <summary>Whether writes are allowed here at all (the terminal's standing).</summary>
    public bool IsWriteAllowed => standing.ThisTerminalOriginates;

    /// <summary>The list itself: shown once a read has been permitted; a person's own page stands in its place.</summary>
    public bool ShowsList => hasLoaded && !IsRefused && person is null;

    /// <summary>One person, being worked on; the list is an empty container while this is true.</summary>
    public bool IsPersonOpen => person is not null;

    /// <summary>The open person's own transient view surface.</summary>
    public StaffMemberViewModel? Person => person;

    /// <summary>The add control: offered only where this terminal may write and the list was not refused.</summary>
    public bool CanAdd => IsWriteAllowed && !IsRefused;

    // ---------------------------------------------------------------- dialogs

    /// <summary>Whether any dialog is up: the new-person form, a person's review, a brought tab's dialog or the leave question.</summary>
    public bool IsAnyDialogOpen => isNewOpen || person?.IsDialogOpen == true || IsHostDialogOpen || LeaveQuestion.IsOpen;

    /// <summary>The new-person form shows while no leave question covers it.</summary>
    public bool IsNewShown => isNewOpen && !LeaveQuestion.IsOpen;

    public ModalDialogPlacement DialogPlacement => IsNewShown ? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;

    /// <summary>
    /// The leave question wins over everything, since it can stand in front of the new-person form
    /// or a person's dialog; the order matches DialogAccessibleName below.
    /// </summary>
    public double DialogWidth => LeaveQuestion.IsOpen ? 480
        : isNewOpen ? 640
        : IsHostDialogOpen ? OpenHost!.DialogWidth
        : person?.IsArchiveOpen == true ? 580 : 560;

    public string DialogAccessibleName
    {
        get
        {
            if (LeaveQuestion.IsOpen) return LeaveQuestion.Dialog.Title;
            if (isNewOpen) return Words.GetValueOrDefault("new_title", string.Empty);
            if (IsHostDialogOpen) return OpenHost!.DialogTitle;
            if (person?.IsArchiveOpen == true) return person.ArchiveTitle;
            return person?.HandOverTitle ?? string.Empty;
        }
    }

    /// <summary>Whether a brought tab holds a dialog open.</summary>
    public bool IsHostDialogOpen => OpenHost is not null;

    /// <summary>The surface that carries the open brought dialog's view.</summary>
    public Avalonia.Controls.Control? HostDialogView => hostSurface;

    /// <summary>
    /// Each brought tab holding a dialog is one host; the first found to be open is the one shown,
    /// confirmed by Save and closed by Escape.
    /// </summary>
    private IStaffPersonDialogHost? OpenHost => dialogHosts.FirstOrDefault(each => each.IsDialogOpen);

    // ---------------------------------------------------------------- the new-person form
    public bool IsNewOpen => isNewOpen;

    public string NewName
    {
        get => newName;
        set
        {
            // A box that only reads the same name back is no typing, so the message stays.
            if (newName == (value ?? string.Empty)) return;
            newName = value ?? string.Empty;
            // Typing again clears the name-required message at once, without waiting for the next
            // save.
            newNameMessage = string.Empty;
            Notify(nameof(NewNameMessage));
            Notify(nameof(HasNewNameMessage));
            Notify(nameof(NewNoticeLead));
        }
    }

    public string NewNameMessage => newNameMessage;
    public bool HasNewNameMessage => newNameMessage.Length > 0;

    public string NewPhone
    {
        get => newPhone;
        // Not announced; NewIsDirty reads the field directly whenever it is asked.
        set => newPhone = value ?? string.Empty;
    }

    public string NewJob
    {
        get => newJob;
        set => newJob = value ?? string.Empty;
    }

    public string NewNote
    {
        get => newNote;
        set => newNote = value ?? string.Empty;
    }

    /// <summary>The date the person joined.</summary>
    public DateOnly? NewJoined
    {
        get => newJoined;
        set => newJoined = value;
    }

    /// <summary>The note the form names: the typed name, or the generic word until one is typed.</summary>
    public string NewNoticeLead => services.Localiser.Text(
        StaffMembersStringKeys.NewNoticeLead,
        new Dictionary<string, string> { ["name"] = newName.Trim().Length > 0 ? newName.Trim() : services.Localiser.Text(StaffMembersStringKeys.NewNoticeSomeone) });

    public string NewError => newError;
    public bool HasNewError => newError.Length > 0;

    /// <summary>Whether shown work would be lost: the new-person form with anything typed, or the open person's page holding
    /// an unsaved change or an open give-access review, or a tab holding unsaved work.</summary>
    public bool IsDirty => NewIsDirty
        || person is { IsDirty: true }
        || person is { IsGivingAccess: true }
        || tabs.Any(tab => tab.IsDirty);

    /// <summary>The question this page asks when there is something to lose and the visit is asked to move on. Decline
    /// clears it; accept drops the unsaved work and reaches the proceed action.</summary>
    public DraftLeaveQuestion LeaveQuestion { get; }

    /// <summary>The page's keyboard shortcuts: find, new and save.</summary>
    public PageKeys PageKeys { get; }
    public NavigationDestination Destination => NavigationDestination.StaffMembers;

    /// <summary>Asks to leave: proceeds at once if nothing would be lost, otherwise asks first and reaches
    /// <paramref name="proceed"/> only once the loss is agreed.</summary>
    /// <param name="proceed">The same thing the chrome would have done: open another page, open another purchase, ...</param>
    public void AskToLeave(Action proceed) => LeaveQuestion.Ask(proceed);

    /// <summary>The form's own ✕: discarding what was typed asks first when something would be lost; an empty form is
    /// closed quietly.</summary>
    public void RequestCloseNew()
    {
        // Nothing is left to do after agreeing: DiscardDraft has already closed the form by the
        // time this proceed runs.
        if (NewIsDirty) LeaveQuestion.Ask(() => { });
        else CancelNew();
    }

    /// <summary>The person's own way down: a change not yet written asks first, naming the edit it would lose; an unchanged
    /// page closes at once.</summary>
    public void RequestClosePerson()
    {
        if (IsDirty) LeaveQuestion.Ask(ClosePerson);
        else ClosePerson();
    }

    /// <summary>The form's, not written yet: anything typed, or a date moved off the day offered.</summary>
    private bool NewIsDirty => isNewOpen
        && (newName.Trim().Length > 0 || newPhone.Trim().Length > 0 || newJob.Trim().Length > 0 || newNote.Trim().Length > 0 || newJoined != newOpenedJoined);

    /// <summary>Drops every unsaved change, the form included.</summary>
    private void DiscardDraft()
    {
        // Cancelled first, so the form is gone before the person and tabs are discarded beneath
        // it.
        if (isNewOpen) CancelNew();
        person?.Discard();
        // Only dirty tabs are discarded, so a clean tab's state is left alone.
        foreach (var tab in tabs.Where(tab => tab.IsDirty)) tab.Discard();
    }

    /// <summary>Every layer question depends on both screens: the list and a person's page.</summary>
    private void NotifyLayer()
    {
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(IsNewShown));
        Notify(nameof(DialogPlacement));
        Notify(nameof(DialogWidth));
        Notify(nameof(DialogAccessibleName));
    }

    /// <summary>One sentence that may be raised: recorded and passed to the notifier.</summary>
    private void Say(string sentence)
    {
        notice = sentence;
        // The empty sentence clears the recorded notice without raising a notification.
        if (sentence.Length > 0) services.Notifier?.Info(sentence);
    }

    /// <summary>Returns the caret to the search box.</summary>
    public event EventHandler? FindFocusRequested;

    public TableChromeText TableChrome { get; private set; } = null!;

    public IInputRule DateRule { get; }

    /// <summary>Handles Escape: the innermost open layer closes first; returns whether this screen took it.</summary>
    public bool Escape()
    {
        // Each Escape closes only the innermost layer: the leave question, then the form, then a
        // brought dialog, the person's own reviews, a dirty tab, the page's edits, and last the
        // page itself.
        if (LeaveQuestion.IsOpen) { LeaveQuestion.Dismiss(); return true; }
        if (isNewOpen) { RequestCloseNew(); return true; }
        if (person is not { } open) return false;
        // The brought dialog decides for itself whether it took the key.
        if (OpenHost is { } openHost) return openHost.CloseDialog();
        if (open.IsHandOverOpen) { open.CancelHandOver(); return true; }
        if (open.IsArchiveOpen) { open.KeepPerson(); return true; }
        // A dirty tab is discarded before the page's own edits, matching the order in which the
        // layers cover each other.
        if (ActiveTab is { IsDirty: true } activeTab) { activeTab.Discard(); return true; }
        if (open.IsDirty || open.IsGivingAccess) { open.Discard(); return true; }
        ClosePerson();
        return true;
    }

    // ---------------------------------------------------------------- lifecycle and loading

    public void OnShown(bool firstTime)
    {
        // Registers with the leave guard at most once per showing; OnHidden drops the
        // registration, so a hidden page never holds up leaving.
        if (!disposed && services.DraftLeave is { } guard && leaveRegistration is null)
            leaveRegistration = guard.Register(this);
        // The first showing is left to the caller's own load; a later showing re-reads, since the
        // list may have changed while hidden.
        if (!firstTime && !disposed) _ = RefreshAsync();
    }

    public void OnHidden()
    {
        leaveRegistration?.Dispose();
        leaveRegistration = null;
    }

    public void Dispose()
    {
        disposed = true;
        // Bumping the generation makes any read still in flight give up at its check instead of
        // writing into a disposed page.
        generation++;
        leaveRegistration?.Dispose();
        leaveRegistration = null;
        Close(person);
        CloseTabs();
    }
    protected override void Resolve()
    {
        var localiser = services.Localiser;
        var formatter = services.Formatter;
        Words = StaffMembersStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        TableChrome = TableChromeText.From(localiser, formatter);
        EscapeKey = localiser.Text(StringKeys.SalesKeyEscape);
        EnterKey = localiser.Text(StringKeys.SalesKeyEnter);
        NewKey = PageKeys.Label(SalesCommand.PageNew);
        FindKey = PageKeys.Label(SalesCommand.PageFind);
        SaveKey = PageKeys.Label(SalesCommand.PageSave);
        foreach (var tab in pageTabs) tab.Refresh();
        foreach (var tab in tabs) tab.Refresh();
        Tiles = TilesOf();
        RebuildChips();
        RebuildRows();
        // Reads TotalRows only after the rows are rebuilt; both use the same filter, so caption
        // and rows agree.
        var total = TotalRows;
        Caption = localiser.Plural(StaffMembersStringKeys.TableCaption, total,
            new Dictionary<string, string> { ["count"] = formatter.Count(total) });
        // The empty text names the search term when one is typed, and otherwise speaks of the
        // chosen chip.
        EmptyText = Rows.Count > 0 ? string.Empty
            : searchText.Trim().Length > 0
                ? localiser.Text(StaffMembersStringKeys.EmptySearch, new Dictionary<string, string> { ["term"] = searchText.Trim() })
                : localiser.Text(StaffMembersStringKeys.EmptyChip);
    }

    /// <summary>Reads the whole list, archived people included, together with this terminal's standing; a newer read or
    /// dispose makes an older one's answer count for nothing.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (disposed) return;
        var mine = ++generation;
        try
        {
            // One actor is used for both reads, so they are answered for the same person.
            var actor = services.Actors.BeginActionAs();
            // The standing read runs concurrently with the guarded list read; neither depends on the other.
            var standingRead = OffThreadStanding.ReadAsync(services.WriteOwnership, cancellationToken);
            // Runs the list read off the UI thread, while the standing read started above is
            // already in flight; both are awaited before anything is applied, so the standing and
            // the list always change together.
            var outcome = await Task.Run(() => services.List.InvokeAsync(actor, true, cancellationToken), cancellationToken).ConfigureAwait(true);
            var latestStanding = await standingRead.ConfigureAwait(true);
            // A dispose or a newer LoadAsync bumps generation, so an older read that finishes late
            // is dropped here and cannot overwrite newer rows, standing or refusal.
            if (disposed || mine != generation) return;
            standing = latestStanding;
            // Anything other than an admitted verdict with a result, including an admitted verdict
            // with none, clears the loaded list.
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result is { } read)
            {
                loaded = read;
                refusal = string.Empty;
                failure = string.Empty;
            }
            else
            {
                loaded = null;
                refusal = outcome.Verdict == GuardVerdict.LicenceLocked
                    ? services.Localiser.Text(AccessStringKeys.LockedBackOffice)
                    : services.Localiser.Text(StaffMembersStringKeys.Refused);
            }
            hasLoaded = true;
            // The list may have shrunk since the last read: 25 rows gave pages 0 to 2, and if 10
            // remain PageCount is 1, so page 2 is pulled back to page 0.
            pageIndex = Math.Clamp(pageIndex, 0, Math.Max(0, PageCount - 1));
            Refresh();
        }
        catch (OperationCanceledException) { /* a restarted read or dispose won */ }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failure from a superseded read is dropped for the same reason as a late answer;
            // only the newest read may put up the failure sentence.
            if (disposed || mine != generation) return;
            // Marked as loaded even on failure, so the page stops waiting and the failure sentence
            // can show.
            hasLoaded = true;
            failure = services.Localiser.Text(StaffMembersStringKeys.Failed);
            Refresh();
        }
    }

    // ---------------------------------------------------------------- open / close

    /// <summary>Opens one person's page; asks the local guard again, the same question the list already answered.</summary>
    public async Task<bool> OpenPersonAsync(Guid userUid)
    {
        // Any earlier notice is cleared so it does not stay on the person's page.
        notice = string.Empty;
        var read = await ReadFileAsync(userUid).ConfigureAwait(true);
        // A refused read leaves the list and any open person in place; ReadFileAsync has already
        // recorded the refusal.
        if (read is null)
        {
            Refresh();
            return false;
        }
        // Unhooks the previous person before swapping, so its property changes stop reaching this
        // page.
        Close(person);
        var opened = new StaffMemberViewModel(services, read, IsWriteAllowed, services.Actors.BeginActionAs().UserUid, OnPersonChanged)
        {
            NameLookup = NameOf,
        };
        person = opened;
        opened.PropertyChanged += OnPersonPropertyChanged;
        opened.Refresh();
        OpenTabs(opened.Uid, opened.Title);
        Refresh();
        // The figures are read once the page itself is shown.
        opened.LoadFiguresAsync();
        return true;
    }

    /// <summary>Returns to the list, and lands the caret back in the search box.</summary>
    public void ClosePerson()
    {
        // Unhooked and tabs closed before person is cleared, so no handler fires for a page that
        // is leaving.
        Close(person);
        CloseTabs();
        person = null;
        Refresh();
        FindFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    public void BeginNew()
    {
        // Only one layer at a time: no new form over an open person or over a form that is already
        // open.
        if (!CanAdd || person is not null || isNewOpen) return;
        newName = string.Empty;
        newPhone = string.Empty;
        newJob = string.Empty;
        newNote = string.Empty;
        newJoined = services.Today();
        // Keeps the offered date, so NewIsDirty can tell whether the user moved it.
        newOpenedJoined = newJoined;
        newNameMessage = string.Empty;
        newError = string.Empty;
        notice = string.Empty;
        isNewOpen = true;
        Refresh();
    }

    public void CancelNew()
    {
        isNewOpen = false;
        Refresh();
        FindFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Creates the person, then re-reads the list so the new row is on the page behind the form.</summary>
    public async Task SaveNewAsync()
    {
        // The saving flag keeps a second Save from creating the person twice while the first
        // create is still running.
        if (!isNewOpen || saving) return;
        // Checked here before the call, so a blank name gets its message at the field without a
        // round trip; the service's NameRequired verdict is still mapped below.
        if (newName.Trim().Length == 0)
        {
            newNameMessage = services.Localiser.Text(StaffMembersStringKeys.NameRequired);
            Refresh();
            return;
        }
        saving = true;
        try
        {
            var outcome = StaffMemberOutcome.Settle(await services.Administration.Create.InvokeAsync(services.Actors.BeginActionAs(), new NewStaffMember
            {
                FullName = newName, Phone = newPhone, JobTitle = newJob, Note = newNote, JoinedOn = newJoined,
            }).ConfigureAwait(true), null);
            if (!outcome.Applied)
            {
                newError = outcome.Verdict switch
                {
                    StaffMemberVerdict.NotCoordinator => CoordinatorNotice,
                    StaffMemberVerdict.LicenceLocked => services.Localiser.Text(AccessStringKeys.LockedBackOffice),
                    StaffMemberVerdict.PermissionDenied => services.Localiser.Text(StaffMembersStringKeys.RefusedPermission),
                    StaffMemberVerdict.NameRequired => services.Localiser.Text(StaffMembersStringKeys.NameRequired),
                    _ => services.Localiser.Text(StaffMembersStringKeys.RefusedFailed),
                };
                // The form stays open with the error, and what was typed is kept for another try.
                return;
            }
            // Reads the name before the reload, since the form fields are not reset until the next
            // BeginNew.
            Say(services.Localiser.Text(StaffMembersStringKeys.NoticeAdded, new Dictionary<string, string> { ["name"] = newName.Trim() }));
            isNewOpen = false;
        }
        finally
        {
            saving = false;
            Refresh();
        }
        // Reloaded only once saving is cleared in finally; a refused save has already returned and
        // skips it.
        await LoadAsync().ConfigureAwait(true);
        FindFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Saves whichever review is open: the new-person form, a brought dialog, the chosen tab, or the page's edits.</summary>
    public Task SaveAsync()
    {
        // Save does nothing while the leave question is up, so it cannot write past an unanswered
        // question.
        if (LeaveQuestion.IsOpen) return Task.CompletedTask;
        if (isNewOpen) return SaveNewAsync();
        var host = OpenHost;
        if (host is not null) return host.ConfirmDialogAsync();
        // A tab that brings its own view saves its own work; the page's own details save only
        // while no tab with a view is chosen and no dialog is open.
        if (person is { IsDialogOpen: false } open && ActiveTab is { } tab) return tab.SaveAsync();
        return person is { IsDialogOpen: false } page ? page.SaveAsync() : Task.CompletedTask;
    }

    // ---------------------------------------------------------------- the tabs

    /// <summary>Whether the tab strip is drawn: more than one tab to choose from.</summary>
    public bool ShowsTabs => Tabs.Count > 1;

    /// <summary>The three head-office body panels, each shown while its own tab is chosen; the details panel also shows
    /// while no tab is chosen at all.</summary>
    public bool ShowsDetailsBody => selectedTab is null or StaffPageTab { Section: StaffPageSection.Details };
    public bool ShowsAccessBody => selectedTab is StaffPageTab { Section: StaffPageSection.Access };
    public bool ShowsActivityBody => selectedTab is StaffPageTab { Section: StaffPageSection.Activity };

    /// <summary>Whether the screen's own bottom action row (Archive, cancel, Save) belongs on the page: the page's own
    /// details show and the activity tab is not chosen.</summary>
    public bool ShowsPageActions => ShowsDetails && !ShowsActivityBody;

    public IStaffPersonTab? SelectedTab
    {
        get => selectedTab;
        set
        {
            if (value is null || ReferenceEquals(selectedTab, value)) return;
            selectedTab = value;
            NotifyTab();
        }
    }

    /// <summary>The chosen tab while it brings a view of its own; <c>null</c> while a tab without one is chosen.</summary>
    public IStaffPersonTab? ActiveTab => selectedTab is { View: not null } ? selectedTab : null;

    /// <summary>Whether the page's own details show: no tab with its own view is chosen.</summary>
    public bool ShowsDetails => ActiveTab is null;

    /// <summary>The brought tab's own body, replacing the head office's while it is chosen.</summary>
    public bool ShowsTabContent => ActiveTab is not null;

    /// <summary>The brought tab's own body control, or <c>null</c> when the head office's own page shows.</summary>
    public Avalonia.Controls.Control? ActiveTabView => ActiveTab?.View;

    /// <summary>The aside text of the active tab, if it supplies one; otherwise empty.</summary>
    public string TabAside => ActiveTab?.Aside ?? string.Empty;

    /// <summary>Whether the chosen brought tab shows its own actions.</summary>
    public bool TabShowsActions => ActiveTab?.ShowsActions == true;

    /// <summary>Whether the chosen brought tab shows a Cancel.</summary>
    public bool TabShowsCancel => ActiveTab?.ShowsCancel == true;

    /// <summary>Whether the tab's own button is enabled.</summary>
    public bool TabCanSave => ActiveTab?.CanSave == true;

    /// <summary>The tabs ready to be chosen: the head-office three always, plus every brought tab that has a view and is
    /// available.</summary>
    public ObservableCollection<IStaffPersonTab> Tabs { get; } = [];

    private void OpenTabs(Guid uid, string name)
    {
        CloseTabs();
        // A missing tab source gives no brought tabs, leaving only the head office's own three.
        tabs = services.PersonTabs?.Invoke(uid) ?? [];
        foreach (var tab in tabs) tab.PropertyChanged += OnTabChanged;
        // Only tabs that also host dialogs are watched for dialogs; all of them are watched for
        // property changes.
        dialogHosts = [.. tabs.OfType<IStaffPersonDialogHost>()];
        foreach (var host in dialogHosts)
        {
            host.PropertyChanged += OnHostChanged;
            host.Completed += OnHostCompleted;
        }
        RebuildTabs();
        NotifyTab();
        // Not awaited; each brought tab loads on its own once the strip is ready.
        foreach (var tab in tabs.Where(each => each.View is not null)) tab.OpenAsync(uid, name);
    }

    private void ShowHostDialogView()
    {
        var view = OpenHost?.DialogView;
        if (view is not null)
        {
            // The surface is built once and kept; each dialog view is added only once and
            // afterwards only shown or hidden.
            hostSurface ??= new Avalonia.Controls.Panel();
            if (!hostSurface.Children.Contains(view)) hostSurface.Children.Add(view);
        }
        if (hostSurface is null) return;
        // Only the open host's view is visible; with no dialog open, every child is hidden.
        foreach (Avalonia.Controls.Control child in hostSurface.Children) child.IsVisible = ReferenceEquals(child, view);
    }

    private void OnHostChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        ShowHostDialogView();
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(IsHostDialogOpen));
        Notify(nameof(HostDialogView));
        Notify(nameof(DialogPlacement));
        Notify(nameof(DialogWidth));
        Notify(nameof(DialogAccessibleName));
    }

    /// <summary>
    /// A host's completed action is handled like a change on the page itself: its sentence is said
    /// and the list and person are read again.
    /// </summary>
    private void OnHostCompleted(object? sender, string sentence) => OnPersonChanged(sentence);

    /// <summary>Archive: a brought tab may take it over first; otherwise the page's own archive review opens.</summary>
    public async Task BeginArchiveAsync()
    {
        if (person is not { CanArchive: true } open) return;
        // Tried in order; the first host that takes the archive over stops the page's own review
        // from opening.
        foreach (var host in dialogHosts)
            if (await host.TryBeginArchiveAsync().ConfigureAwait(true)) return;
        open.BeginArchive();
    }

    private void CloseTabs()
    {
        // Every handler is removed before the lists are cleared, so a closed tab cannot reach this
        // page again.
        foreach (var host in dialogHosts)
        {
            host.PropertyChanged -= OnHostChanged;
            host.Completed -= OnHostCompleted;
        }
        dialogHosts = [];
        foreach (var tab in tabs)
        {
            tab.PropertyChanged -= OnTabChanged;
            tab.Close();
        }
        tabs = [];
        selectedTab = null;
        Tabs.Clear();
        NotifyTab();
    }

    private void OnTabChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A brought tab that is not available is kept out of the strip, and comes back in the moment it becomes available.
        if (e.PropertyName is nameof(IStaffPersonTab.IsAvailable) or null or "") RebuildTabs();
        NotifyTab();
    }

    /// <summary>The head office first, then the brought tabs that are available; a chosen tab that stopped qualifying
    /// leaves the page on its first tab.</summary>
    private void RebuildTabs()
    {
        var available = pageTabs.Concat<IStaffPersonTab>(
                tabs.Where(each => each.View is not null && each.IsAvailable))
            .ToList();
        // Left untouched when nothing changed, so the strip does not flicker and the chosen tab
        // keeps its place.
        if (!Tabs.SequenceEqual(available))
        {
            Tabs.Clear();
            foreach (var tab in available) Tabs.Add(tab);
        }
        // A chosen tab that has left the strip falls back to the head office's first tab rather
        // than leaving nothing chosen.
        if (selectedTab is null || !Tabs.Contains(selectedTab)) selectedTab = pageTabs[0];
    }

    private void NotifyTab()
    {
        Notify(nameof(ShowsTabs));
        Notify(nameof(SelectedTab));
        Notify(nameof(ActiveTab));
        Notify(nameof(ShowsDetails));
        Notify(nameof(ShowsDetailsBody));
        Notify(nameof(ShowsAccessBody));
        Notify(nameof(ShowsActivityBody));
        Notify(nameof(ShowsPageActions));
        Notify(nameof(ShowsTabContent));
        Notify(nameof(ActiveTabView));
        Notify(nameof(TabAside));
        Notify(nameof(TabShowsActions));
        Notify(nameof(TabShowsCancel));
        Notify(nameof(TabCanSave));
    }

    // ---------------------------------------------------------------- reads

    /// <summary>Reads one person's file off the caller; a refusal is recorded and gives <c>null</c>.</summary>
    private async Task<StaffMemberFile?> ReadFileAsync(Guid userUid)
    {
        var actor = services.Actors.BeginActionAs();
        // Run off the UI thread; only a refusal is written to the page, never a partial file.
        var outcome = await Task.Run(() => services.File.InvokeAsync(actor, userUid)).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            refusal = outcome.Verdict == GuardVerdict.LicenceLocked
                ? services.Localiser.Text(AccessStringKeys.LockedBackOffice)
                : services.Localiser.Text(StaffMembersStringKeys.Refused);
            return null;
        }
        return outcome.Result;
    }

    // ---------------------------------------------------------------- changes

    /// <summary>One completed change: says its sentence, then re-reads the list and the open person's page.</summary>
    private void OnPersonChanged(string sentence)
    {
        Say(sentence);
        // Not awaited, so the caller goes on at once; the reload takes the newest state when it
        // arrives.
        _ = ReloadAsync();
    }

    /// <summary>Re-reads the list always, and re-reads the open person's page and tabs too when nothing on it is unsaved or
    /// under review.</summary>
    private async Task RefreshAsync()
    {
        await LoadAsync().ConfigureAwait(true);
        if (disposed || person is not { } open) return;
        // A background refresh must not overwrite a visible unsaved edit, an open review or a tab's unsaved work.
        if (open.IsDirty || open.IsGivingAccess || IsAnyDialogOpen
            || tabs.Any(tab => tab.IsDirty)) return;
        var read = await ReadFileAsync(open.Uid).ConfigureAwait(true);
        // Checked again after the await: the person may have been closed, swapped for another, or
        // edited while the file was being read.
        if (read is not null && ReferenceEquals(person, open) && !open.IsDirty)
        {
            open.Take(read);
            open.LoadFiguresAsync();
        }
        if (ReferenceEquals(person, open))
            foreach (var tab in tabs.Where(each => each.View is not null)) tab.OpenAsync(open.Uid, open.Title);
        Refresh();
    }

    private async Task ReloadAsync()
    {
        // Unlike RefreshAsync, this runs after a completed change and takes the fresh file even
        // over unsaved edits, so the page shows what was just written.
        await LoadAsync().ConfigureAwait(true);
        if (person is { } open)
        {
            var read = await ReadFileAsync(open.Uid).ConfigureAwait(true);
            if (read is not null)
            {
                open.Take(read);
                open.LoadFiguresAsync();
            }
        }
        Refresh();
    }

    // ---------------------------------------------------------------- machinery

    private void OnPersonPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(DialogPlacement));
        Notify(nameof(DialogWidth));
        Notify(nameof(DialogAccessibleName));
    }

    private void Close(StaffMemberViewModel? page)
    {
        if (page is null) return;
        // Only the handler is removed; the page object itself is simply let go.
        page.PropertyChanged -= OnPersonPropertyChanged;
    }

    // ---------------------------------------------------------------- build

    private List<StaffRow> Filtered()
    {
        if (loaded is null) return [];
        var rows = chipKey switch
        {
            ChipCanSignIn => loaded.Rows.Where(row => row.IsOnList && row.CanSignIn),
            ChipNoAccess => loaded.Rows.Where(row => row.IsOnList && !row.HasAppAccess),
            ChipLocked => loaded.Rows.Where(row => row.IsOnList && row.IsLockedOutHere),
            ChipArchived => loaded.Rows.Where(row => !row.IsOnList),
            _ => loaded.Rows.Where(row => row.IsOnList),
        };
        var term = searchText.Trim();
        if (term.Length > 0)
        {
            // Name or normalised phone.
            var digits = new string(term.Where(char.IsAsciiDigit).ToArray());
            rows = rows.Where(row => row.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || (digits.Length > 0 && new string(row.Phone.Where(char.IsAsciiDigit).ToArray()).Contains(digits, StringComparison.Ordinal)));
        }
        return rows.ToList();
    }

    private List<SummaryTileItem> TilesOf()
    {
        if (loaded is null) return [];
        var localiser = services.Localiser;
        var formatter = services.Formatter;
        var counts = loaded.Counts;
        return
        [
            new SummaryTileItem("list", localiser.Text(StaffMembersStringKeys.TileOnListLabel),
                formatter.Count(counts.OnList),
                localiser.Plural(StaffMembersStringKeys.TileOnListLine, counts.NoAppAccess,
                    new Dictionary<string, string> { [ChipCanSignIn] = formatter.Count(counts.CanSignIn), ["cannot"] = formatter.Count(counts.NoAppAccess) })),
            new SummaryTileItem("today", localiser.Text(StaffMembersStringKeys.TileSignedInLabel), formatter.Count(counts.SignedInToday),
                localiser.Text(StaffMembersStringKeys.TileSignedInLine)),
            new SummaryTileItem(ChipLocked, localiser.Text(StaffMembersStringKeys.TileLockedLabel), formatter.Count(counts.LockedOutHere),
                loaded.LatestLockOut is { } row
                    ? localiser.Text(StaffMembersStringKeys.TileLockedLine, new Dictionary<string, string> { ["name"] = row.Name })
                    : localiser.Text(StaffMembersStringKeys.TileLockedNone),
                counts.LockedOutHere > 0 ? StatTone.Warning : StatTone.Neutral),
        ];
    }

    private void RebuildChips()
    {
        var desired = new List<ChipOption>();
        if (loaded is { } source)
        {
            var localiser = services.Localiser;
            var formatter = services.Formatter;
            var counts = source.Counts;
            desired.Add(new ChipOption(ChipEveryone, localiser.Text(StaffMembersStringKeys.ChipEveryone), formatter.Count(counts.OnList)));
            desired.Add(new ChipOption(ChipCanSignIn, localiser.Text(StaffMembersStringKeys.ChipCanSignIn), formatter.Count(counts.CanSignIn)));
            desired.Add(new ChipOption(ChipNoAccess, localiser.Text(StaffMembersStringKeys.ChipNoAccess), formatter.Count(counts.NoAppAccess)));
            desired.Add(new ChipOption(ChipLocked, localiser.Text(StaffMembersStringKeys.ChipLocked), formatter.Count(counts.LockedOutHere),
                counts.LockedOutHere > 0 ? StatTone.Warning : StatTone.Neutral));
            desired.Add(new ChipOption(ChipArchived, localiser.Text(StaffMembersStringKeys.ChipArchived), formatter.Count(counts.Archived)));
        }
        // Left alone when equal, so a refresh does not clear the chip the user picked.
        if (Chips.SequenceEqual(desired)) return;
        rebuildingChips = true;
        try
        {
            Chips.Clear();
            foreach (var chip in desired) Chips.Add(chip);
        }
        finally
        {
            rebuildingChips = false;
        }
    }

    private void RebuildRows()
    {
        // Pages start at zero: page 2 with PageSize 12 shows rows 24 to 35.
        var page = Filtered().Skip(pageIndex * PageSize).Take(PageSize).Select(RowOf).ToList();
        Rows.ReplaceAll(page);
    }

    /// <summary>A person's name from the list last read, so a person's page can name whoever it mentions; empty when
    /// they are not on it.</summary>
    private string NameOf(Guid uid) => loaded?.Rows.FirstOrDefault(row => row.Uid == uid)?.Name ?? string.Empty;

    private StaffMemberRowViewModel RowOf(StaffRow row)
    {
        var localiser = services.Localiser;
        var roles = row.Roles.Count == 0
            ? localiser.Text(StaffMembersStringKeys.RoleNone)
            : string.Join(", ", row.Roles.Select(each => each.IsOwner ? localiser.Text(StaffMembersStringKeys.RoleOwner) : each.Name));
        var (status, statusTone) = row.Status switch
        {
            UserStatus.Suspended => (localiser.Text(StaffMembersStringKeys.StatusSuspended), StatusTone.Warn),
            UserStatus.Archived => (localiser.Text(StaffMembersStringKeys.StatusArchived), StatusTone.Neutral),
            _ => row.IsLockedOutHere
                ? (localiser.Text(StaffMembersStringKeys.StatusLocked), StatusTone.Warn)
                : (localiser.Text(StaffMembersStringKeys.StatusActive), StatusTone.Positive),
        };
        return new StaffMemberRowViewModel(row.Uid, row.Name, row.Phone, roles, row.Roles.Count > 0, row.JobTitle,
            localiser.Text(row.CanSignIn ? StaffMembersStringKeys.Yes : StaffMembersStringKeys.No), row.CanSignIn,
            LastOf(row), status, statusTone, row.IsLockedOutHere && row.Status == UserStatus.Active);
    }

    private string LastOf(StaffRow row)
    {
        // People without app access show "never", whatever the time last recorded.
        if (row.LastSignedInHere is not { } last || !row.HasAppAccess) return services.Localiser.Text(StaffMembersStringKeys.LastNever);
        var formatter = services.Formatter;
        var day = services.DayOf(last);
        var today = services.Today();
        var clock = new Dictionary<string, string> { ["time"] = formatter.TimeOf(last) };
        if (day == today) return services.Localiser.Text(StaffMembersStringKeys.LastToday, clock);
        // Yesterday is one day back by the terminal's own calendar; anything older shows the full
        // date and time.
        if (day == today.AddDays(-1)) return services.Localiser.Text(StaffMembersStringKeys.LastYesterday, clock);
        return formatter.DateAndTime(last);
    }
}

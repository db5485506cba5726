using TalroVia.Core.Editions;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// The Staff attendance page, with two tabs: Today and By person. Today lists the
/// people needing a decision. By person is a register; a day in it opens a panel at
/// the end of the window.
/// </summary>
[EditionFeature(Feature.Payroll)]
public sealed class StaffAttendancePageViewModel
    : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource, IDisposable
{
    /// <summary>The day panel's width.</summary>
    private const double PanelWidth = 640;

    /// <summary>The width of a question dialog.</summary>
    private const double QuestionWidth = 520;

    /// <summary>
    /// The page shares one services record with its Today, register, wording and day panel models,
    /// so they all read the same clock, actor and localiser.
    /// </summary>
    private readonly StaffAttendanceServices services;
    private readonly AttendanceWording wording;
    private int selectedTab;
    private bool registerLoaded;
    private AttendanceDayPanelViewModel? panel;
    private IDisposable? leaveRegistration;
    private bool disposed;

    public StaffAttendancePageViewModel(StaffAttendanceServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        wording = new AttendanceWording(services);
        Today = new AttendanceTodayViewModel(services, wording, ShowNotice, ShowFailure);
        Register = new AttendanceRegisterViewModel(services, wording, OnDayRequested);
        // Today's confirmation and refusal decide whether a dialog is open and whether tabs show,
        // so every Today change re-raises all the properties that depend on it.
        Today.PropertyChanged += (_, _) =>
        {
            Notify(nameof(IsAnyDialogOpen));
            Notify(nameof(DialogPlacement));
            Notify(nameof(DialogWidth));
            Notify(nameof(DialogAccessibleName));
            Notify(nameof(IsRefused));
            Notify(nameof(Refusal));
            Notify(nameof(ShowsTabs));
        };
        // Choosing to leave closes the panel and drops its changes; the proceed action then runs.
        LeaveQuestion = new DraftLeaveQuestion(services.Localiser, ClosePanel);
        LeaveQuestion.PropertyChanged += (_, _) => NotifyDialog();
        // Fills Words and the key names before first use; Today and Register are already built, so
        // their refresh runs too.
        Resolve();
    }

    public AttendanceTodayViewModel Today { get; }

    public AttendanceRegisterViewModel Register { get; }

    public int SelectedTabIndex
    {
        get => selectedTab;
        set
        {
            // Only two tabs exist, so any index outside 0 to 1 is clamped rather than rejected.
            var index = Math.Clamp(value, 0, 1);
            if (index == selectedTab) return;
            selectedTab = index;
            Notify();
            // The register loads when its tab is opened, so marks made on Today since show there;
            // OnShown refreshes it on return to the page.
            if (index == 1)
            {
                registerLoaded = true;
                _ = Register.RefreshAsync();
            }
        }
    }

    public string Notice { get; private set; } = string.Empty;

    public bool HasNotice => Notice.Length > 0;

    public string Failure { get; private set; } = string.Empty;

    public bool HasFailure => Failure.Length > 0;

    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    public string EscapeKey { get; private set; } = string.Empty;

    public string SaveKey { get; private set; } = string.Empty;

    public string Refusal => Today.Refusal;

    public bool IsRefused => Today.IsRefused;

    public bool ShowsTabs => !IsRefused;

    public AttendanceDayPanelViewModel? Panel => panel;

    public bool IsPanelOpen => panel is not null;

    public bool IsPanelShown => panel is not null && !LeaveQuestion.IsOpen;

    /// <summary>True while the day panel, Today's confirmation or the leave question is open.</summary>
    public bool IsAnyDialogOpen => panel is not null || Today.IsConfirmOpen || LeaveQuestion.IsOpen;

    public ModalDialogPlacement DialogPlacement =>
        IsPanelShown ? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;

    public double DialogWidth => IsPanelShown ? PanelWidth : QuestionWidth;

    public string DialogAccessibleName =>
        LeaveQuestion.IsOpen ? LeaveQuestion.Dialog.Title
        : panel is not null ? panel.Title
        : Today.IsConfirmOpen ? services.Localiser.Text(StaffAttendanceStringKeys.ConfirmTitle)
        : string.Empty;

    public void OnShown(bool firstTime)
    {
        // Registers with the leave guard at most once while shown and never after disposal;
        // OnHidden removes the registration.
        if (!disposed && services.DraftLeave is { } guard && leaveRegistration is null)
            leaveRegistration = guard.Register(this);
        // The first showing is loaded by LoadAsync, so refreshing here is only for a return to the
        // page.
        if (firstTime || disposed) return;
        _ = Today.RefreshAsync();
        if (registerLoaded) _ = Register.RefreshAsync();
    }

    public void OnHidden()
    {
        leaveRegistration?.Dispose();
        leaveRegistration = null;
    }

    public Task LoadAsync(CancellationToken cancellationToken = default) => Today.LoadAsync(cancellationToken);

    /// <summary>Today's "Mark everyone present", when the Today tab is shown and no
    /// day panel is open. Ignored otherwise.</summary>
    public void BeginMarkEveryone()
    {
        // Marking everyone belongs to the Today tab, and is refused while a day panel covers the
        // page.
        if (panel is not null || selectedTab != 0) return;
        ClearMessages();
        Today.BeginMarkEveryone();
    }

    /// <summary>The open form's own Save: the panel's if a day panel is open, else
    /// Today's confirmation if it is open; nothing while the leave question is open.</summary>
    public Task SaveAsync() => LeaveQuestion.IsOpen ? Task.CompletedTask : panel?.SaveAsync() ?? (Today.IsConfirmOpen ? Today.ConfirmMarkEveryoneAsync() : Task.CompletedTask);

    public PageKeys PageKeys => wording.Keys;

    public NavigationDestination Destination => NavigationDestination.StaffAttendance;

    /// <summary>
    /// Only an open day panel with edits counts as a draft; Today's confirmation holds nothing to
    /// lose.
    /// </summary>
    public bool IsDirty => panel is { IsDirty: true };

    /// <summary>Asks the leave question; <paramref name="proceed"/> runs when they choose to leave.</summary>
    public void AskToLeave(Action proceed) => LeaveQuestion.Ask(proceed);

    /// <summary>The question asked before unsaved changes in a day panel are dropped.</summary>
    public DraftLeaveQuestion LeaveQuestion { get; }

    /// <summary>Escape: an open question is dismissed, an open day panel is asked to
    /// close, otherwise Today handles it.</summary>
    public bool Escape()
    {
        // Escape works innermost first: the question, then the panel, then Today.
        if (LeaveQuestion.IsOpen)
        {
            LeaveQuestion.Dismiss();
            return true;
        }
        if (panel is not null)
        {
            RequestClosePanel();
            return true;
        }
        return Today.Escape();
    }

    /// <summary>Close in the day panel.</summary>
    public void RequestClosePanel()
    {
        if (panel is null) return;
        if (panel.IsDirty)
        {
            // The proceed action is empty because leaving the question by choosing to leave
            // already closes the panel through ClosePanel.
            LeaveQuestion.Ask(() => { });
            return;
        }
        ClosePanel();
    }

    public void ClosePanel()
    {
        if (panel is null) return;
        // The panel is disposed before it is dropped, and the register selection is cleared so the
        // same day can be opened again.
        panel.Dispose();
        panel = null;
        Register.ClearSelection();
        NotifyDialog();
    }

    private void OnDayRequested(string personName, Guid staffUid, DateOnly day)
    {
        // Only one panel exists at a time; a new day replaces the old one without asking, even if
        // it has edits.
        if (panel is not null) ClosePanel();
        ClearMessages();
        panel = new AttendanceDayPanelViewModel(
            services, wording, staffUid, personName, day,
            Register.StandardMinutesOf(staffUid), OnDaySaved, ClosePanel);
        NotifyDialog();
        // The panel is shown at once and fills in as its data loads.
        _ = panel.LoadAsync();
    }

    private void OnDaySaved(string sentence)
    {
        ShowNotice(sentence);
        ClosePanel();
        // A saved day can change both the register and today's list, so both reload.
        _ = Register.LoadAsync();
        _ = Today.LoadAsync();
    }

    public void ClearMessages()
    {
        Notice = string.Empty;
        Failure = string.Empty;
        Notify(nameof(Notice));
        Notify(nameof(HasNotice));
        Notify(nameof(Failure));
        Notify(nameof(HasFailure));
    }

    private void ShowNotice(string sentence)
    {
        // Messages arriving from unfinished work after disposal are dropped.
        if (disposed) return;
        Notice = sentence;
        Failure = string.Empty;
        // An empty sentence clears the message without a notification.
        if (sentence.Length > 0) services.Notifier?.Info(sentence);
        Notify(nameof(Notice));
        Notify(nameof(HasNotice));
        Notify(nameof(Failure));
        Notify(nameof(HasFailure));
    }

    private void ShowFailure(string sentence)
    {
        if (disposed) return;
        Failure = sentence;
        Notice = string.Empty;
        Notify(nameof(Notice));
        Notify(nameof(HasNotice));
        Notify(nameof(Failure));
        Notify(nameof(HasFailure));
    }

    private void NotifyDialog()
    {
        Notify(nameof(Panel));
        Notify(nameof(IsPanelOpen));
        Notify(nameof(IsPanelShown));
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(DialogPlacement));
        Notify(nameof(DialogWidth));
        Notify(nameof(DialogAccessibleName));
    }

    public void Dispose()
    {
        // Set first so late callbacks from pending loads see the page as gone.
        disposed = true;
        leaveRegistration?.Dispose();
        leaveRegistration = null;
        panel?.Dispose();
        Today.Dispose();
        Register.Dispose();
    }

    protected override void Resolve()
    {
        Words = wording.Words();
        EscapeKey = wording.EscapeKey;
        SaveKey = wording.SaveKey;
        // Resolve runs from the constructor through the base before Today and Register are
        // assigned, hence the null checks.
        Today?.Refresh();
        Register?.Refresh();
        panel?.Refresh();
    }
}

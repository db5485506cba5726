using System.Collections.ObjectModel;
using TalroVia.Application.Input;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using CreateHoliday = TalroVia.Application.StaffPay.AddHoliday;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// The screen where Attendance Pay is set up: which day or days are off every week, how a month
/// is split for pay, the hours in a working day, what a public holiday adds, and the list of
/// public holidays — added and taken off.
/// </summary>
/// <remarks>
/// <para>
/// The week off, the split, the two day lengths and the holiday-work choice are one draft, saved
/// together; nothing is written until Save, and Cancel returns the screen to what is saved.
/// </para>
/// <para>
/// The screen never computes a salary. It shows a worked example for the chosen split, computed
/// by the domain's own pay rules, so the reader watches the choice do the work.
/// </para>
/// <para>
/// The holiday list is checked before it is sent: adding one needs a name and a day or a range
/// of days; removing one needs a reason. Every message names what is wanted next.
/// </para>
/// <para>
/// The last change is dated, then named by whom. A change from another device is taken in only
/// while this screen holds no unsaved edit.
/// </para>
/// </remarks>
[EditionFeature(Feature.StaffPay)]
public sealed partial class AttendancePaySettingsViewModel : LocalisedViewModel, IHostedSettingsScreen, IDraftSource, IDisposable
{
    /// <summary>Holidays shown on one page of the list.</summary>
    public const int HolidayPageSize = 25;

    /// <summary>The absent days in the worked example.</summary>
    private const int ExampleAbsentDays = 2;

    /// <summary>The worked example's fixed salary.</summary>
    private static readonly decimal ExampleSalary = 42_000m;

    private static readonly Unit HoursUnit = Unit.CreateBase("hours", 2);

    private readonly StaffSetupServices services;

    private DayOfWeek shopWeekStart = DayOfWeek.Monday;
    private IReadOnlyList<PayHolidayRecord> holidays = Array.Empty<PayHolidayRecord>();
    private PayRuleValues baseline;
    private Weekdays weekly = Weekdays.Sunday;
    private StaffSplitOption split;
    private HolidayWorkChoice holidayWork;
    private HolidayWorkPay workMode;
    private string weeklyMessage = string.Empty;
    private string notice = string.Empty;
    private string refusal = string.Empty;
    private string failure = string.Empty;
    private PaySettingsChange lastChange;
    private int generation;
    private int draftEpoch;
    private bool disposed;
    private bool busy;
    private bool showRemoved;

    private bool isAddOpen;
    private Guid addKey;
    private string addName = string.Empty;
    private DateOnly? addFirst;
    private DateOnly? addLast;
    private string addNameMessage = string.Empty;
    private string addFirstMessage = string.Empty;
    private string addLastMessage = string.Empty;
    private string addError = string.Empty;

    private HolidayRowViewModel removing;
    private string removeError = string.Empty;

    /// <summary>Creates the screen over the services it reads and writes through.</summary>
    public AttendancePaySettingsViewModel(StaffSetupServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;

        PageKeys = new PageKeys(services.Localiser, null, SalesCommand.PageSave);
        DateRule = InputRules.Date(services.Formatter.Profile);
        StandardField = new TalroVia.Presentation.ViewModels.InputField(
            NumericRule.Quantity(services.Formatter.Profile, HoursUnit),
            services.Localiser);
        HalfDayField = new TalroVia.Presentation.ViewModels.InputField(
            NumericRule.Quantity(services.Formatter.Profile, HoursUnit),
            services.Localiser);
        StandardField.PropertyChanged += OnHoursChanged;
        HalfDayField.PropertyChanged += OnHoursChanged;

        SplitOptions =
        [
            new StaffSplitOption(MonthSplitMode.FixedDivisor),
            new StaffSplitOption(MonthSplitMode.CalendarMonthDays),
        ];
        // Calendar-month days is the selection until the saved values are read.
        split = SplitOptions.First(each => each.Mode == MonthSplitMode.CalendarMonthDays);

        // Confirming the leave question discards both the add draft and the rules draft.
        LeaveQuestion = new DraftLeaveQuestion(services.Localiser, DiscardDrafts);
        // The leave question's opening and closing changes which dialog is shown, its placement
        // and whether Save is allowed.
        LeaveQuestion.PropertyChanged += (_, _) => NotifyDialog();

        Resolve();
    }

    /// <inheritdoc />
    public NavigationDestination Destination => NavigationDestination.SetupPointOfSale;

    /// <summary>
    /// The navigation guard also counts typed values in the add question, which IsDirty alone does
    /// not.
    /// </summary>
    bool IDraftSource.IsDirty => IsDirty || IsAddDraft;

    /// <summary>Whether the open add question holds a typed name or a chosen day.</summary>
    private bool IsAddDraft => isAddOpen && (addName.Trim().Length > 0 || addFirst is not null || addLast is not null);

    /// <summary>Asks before leaving when the draft holds something worth a question.</summary>
    public void AskToLeave(Action proceed) => LeaveQuestion.Ask(proceed);

    /// <inheritdoc />
    public IDisposable RegisterDraft() => services.DraftLeave?.Register(this);

    /// <inheritdoc />
    public string Title { get; private set; } = string.Empty;

    /// <summary>Every literal this screen draws, by the names its translation file uses.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>The page's keys, so the actions on the screen and the keys the file reads are one set.</summary>
    public PageKeys PageKeys { get; }

    /// <summary>Save's key — the accelerator the caller reads; the button's annotation is the shown form.</summary>
    public string SaveKey => PageKeys.Label(SalesCommand.PageSave);

    /// <summary>Escape — what closes a dialog and abandons the draft.</summary>
    public string EscapeKey { get; private set; } = string.Empty;

    /// <summary>What a day in a calendar, and in a date, may be written as.</summary>
    public IInputRule DateRule { get; }

    /// <summary>The day names the calendar spells itself with, in week order where the view asks.</summary>
    public IReadOnlyList<string> WeekdayLabels { get; private set; } = Array.Empty<string>();

    /// <summary>Each day's own words, in the order the writer counts — Sunday to Saturday.</summary>
    public IReadOnlyList<string> WeekdayNames { get; private set; } = Array.Empty<string>();

    /// <summary>The sentence naming the day the shop's week starts on.</summary>
    public string WeekStartLine { get; private set; } = string.Empty;

    /// <summary>When, and by whom, the settings were last changed.</summary>
    public string ChangedLine { get; private set; } = string.Empty;

    /// <summary>What the table carries, with the page's own chrome joined to its sentences.</summary>
    public TableChromeText TableChrome { get; private set; }

    /// <summary>The days staff have off every week, as the calendar stands.</summary>
    public Weekdays WeeklyHolidays
    {
        get => weekly;
        set
        {
            if (weekly == value)
            {
                return;
            }

            weekly = value;
            // A change to the week clears the message about it until the next save reports again.
            weeklyMessage = string.Empty;
            Notify(nameof(WeeklyHolidays));
            Notify(nameof(WeeklyMessage));
            Notify(nameof(HasWeeklyMessage));
            OnDraftChanged();
        }
    }

    /// <summary>Why the week could not be saved, in the words that say what the screen wants.</summary>
    public string WeeklyMessage => weeklyMessage;

    /// <summary>Whether the week carries a reason to stop.</summary>
    public bool HasWeeklyMessage => weeklyMessage.Length > 0;

    /// <summary>Whether there is a last change to name.</summary>
    public bool HasChangedLine => ChangedLine.Length > 0;

    /// <summary>The sentence that introduces the holiday list, naming how to add one.</summary>
    public string MoonText { get; private set; } = string.Empty;

    /// <summary>The two ways a month may be spelled, as the writer chooses between them.</summary>
    public IReadOnlyList<StaffSplitOption> SplitOptions { get; }

    /// <summary>The way the chosen month is spelled.</summary>
    public StaffSplitOption SelectedSplit
    {
        get => split;
        set
        {
            // A null selection from the view is ignored, so a split is always set.
            if (value == null || split == value)
            {
                return;
            }

            split = value;
            Notify(nameof(SelectedSplit));
            OnDraftChanged();
        }
    }

    /// <summary>A working day's length, in hours — how a manager thinks of it.</summary>
    public TalroVia.Presentation.ViewModels.InputField StandardField { get; }

    /// <summary>The shorter cut-off, in hours — a day worked only a little is half a day.</summary>
    public TalroVia.Presentation.ViewModels.InputField HalfDayField { get; }

    /// <summary>The two choices for a holiday worked in, as they are offered.</summary>
    public ObservableCollection<HolidayWorkChoice> HolidayWorkChoices { get; } = new();

    /// <summary>The choice made for a holiday worked in.</summary>
    public HolidayWorkChoice SelectedHolidayWork
    {
        get => holidayWork;
        set
        {
            // A null selection is ignored. Choosing keeps workMode in step, since the draft reads
            // workMode.
            if (value == null || Equals(holidayWork, value))
            {
                return;
            }

            holidayWork = value;
            workMode = value.Work;
            Notify(nameof(SelectedHolidayWork));
            OnDraftChanged();
        }
    }

    /// <summary>The worked example's introduction — what salary, how many days absent.</summary>
    public string ExampleIntro { get; private set; } = string.Empty;

    /// <summary>The worked example's runs, computed by the same arithmetic the domain uses.</summary>
    public ObservableCollection<ExampleLine> ExampleLines { get; } = new();

    /// <summary>Whether the example shows numbers.</summary>
    public bool HasExample => ExampleLines.Count > 0;

    /// <summary>The holiday list, page by page.</summary>
    public PagedRows<HolidayRowViewModel> HolidayPaging { get; } = new();

    /// <summary>The rows on the visible page.</summary>
    public ObservableCollection<HolidayRowViewModel> HolidayRows => HolidayPaging.Page;

    /// <summary>Whether the holiday list is empty — and what to read instead.</summary>
    public bool HasNoHolidays => HolidayPaging.TotalRows == 0;

    /// <summary>The holiday list's empty-state sentence — shown in the page's empty slot, not body text.</summary>
    public string HolidaysEmptyText =>
        HolidayPaging.TotalRows == 0 ? Words.GetValueOrDefault("holidays_empty", string.Empty) : string.Empty;

    /// <summary>How many holidays stand, for the list's count line.</summary>
    public string HolidaysCount => services.Formatter.Count(holidays.Count(each => each.Stands));

    /// <summary>Whether taken-off holidays are listed too — a view over what the server returned.</summary>
    public bool ShowRemoved
    {
        get => showRemoved;
        set
        {
            if (showRemoved == value)
            {
                return;
            }

            showRemoved = value;
            Notify(nameof(ShowRemoved));
            RebuildHolidays();
        }
    }

    /// <summary>Whether the saved values have been read.</summary>
    public bool IsLoaded => baseline != null;

    /// <summary>Whether the draft differs from what was saved — the draft is examined, never marked.</summary>
    public bool IsDirty => baseline != null && RulesDirty();

    /// <summary>Whether the screen draws its bottom bar's Cancel — only when there is something to undo.</summary>
    public bool ShowsCancel => IsDirty;

    /// <summary>Whether the draft may be saved.</summary>
    public bool CanSave => IsDirty && !busy && !IsAnyDialogOpen;

    /// <summary>The reported applied, or that nothing changed.</summary>
    public string Notice => notice;

    /// <summary>Whether the notice carries anything to say.</summary>
    public bool HasNotice => notice.Length > 0;

    /// <summary>Why the draft, or a command, could not be used, in the server's own words.</summary>
    public string Refusal => refusal;

    /// <summary>Whether there is a refusal to show.</summary>
    public bool IsRefused => refusal.Length > 0;

    /// <summary>Why the saved values could not be read, said in a full sentence or not at all.</summary>
    public string Failure => failure;

    /// <summary>Whether there is a failure to show.</summary>
    public bool HasFailure => failure.Length > 0;

    /// <summary>Whether a dialog is open — saving, cancelling and reloading wait until it is answered.</summary>
    public bool IsAnyDialogOpen => isAddOpen || removing != null || LeaveQuestion.IsOpen;

    /// <summary>The question asked before a draft is left unsaved.</summary>
    public DraftLeaveQuestion LeaveQuestion { get; }

    /// <summary>Where the add or take-off question is shown — the page's own inline arrangement.</summary>
    public ModalDialogPlacement DialogPlacement
        => IsAddShown ? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;

    /// <summary>The visible modal's width.</summary>
    public double DialogWidth => IsAddShown ? 520 : 560;

    /// <summary>The dialog's accessible name — what a screen reader announces when it opens.</summary>
    public string DialogAccessibleName
        => LeaveQuestion.IsOpen ? LeaveQuestion.Dialog.Title : isAddOpen ? Words.GetValueOrDefault("add_title", string.Empty) : RemoveTitle;

    /// <summary>Whether the add a holiday question is open.</summary>
    public bool IsAddOpen => isAddOpen;

    /// <summary>Whether the add question is the page's inline drawer.</summary>
    public bool IsAddShown => isAddOpen && !LeaveQuestion.IsOpen;

    /// <summary>The chosen holiday's name.</summary>
    public string AddName
    {
        get => addName;
        set
        {
            // A null from the view is stored as empty, so the checks on Length never meet null.
            addName = value ?? string.Empty;
            addNameMessage = string.Empty;
            Notify(nameof(AddName));
            Notify(nameof(AddNameMessage));
            Notify(nameof(HasAddNameMessage));
        }
    }

    /// <summary>The first day off, or empty until a range is chosen.</summary>
    public DateOnly? AddFirst
    {
        get => addFirst;
        set
        {
            addFirst = value;
            addFirstMessage = string.Empty;
            Notify(nameof(AddFirst));
            Notify(nameof(AddFirstMessage));
            Notify(nameof(HasAddFirstMessage));
        }
    }

    /// <summary>The last day off — the same as the first for one day.</summary>
    public DateOnly? AddLast
    {
        get => addLast;
        set
        {
            addLast = value;
            addLastMessage = string.Empty;
            Notify(nameof(AddLast));
            Notify(nameof(AddLastMessage));
            Notify(nameof(HasAddLastMessage));
        }
    }

    /// <summary>Why the name cannot be used yet, naming what the screen wants.</summary>
    public string AddNameMessage => addNameMessage;

    public bool HasAddNameMessage => addNameMessage.Length > 0;

    public string AddFirstMessage => addFirstMessage;

    public bool HasAddFirstMessage => addFirstMessage.Length > 0;

    public string AddLastMessage => addLastMessage;

    public bool HasAddLastMessage => addLastMessage.Length > 0;

    /// <summary>Why the holiday could not be saved, in the words that decide what to do.</summary>
    public string AddError => addError;

    public bool HasAddError => addError.Length > 0;

    /// <summary>Whether the take-off question is open.</summary>
    public bool IsRemoveOpen => removing != null;

    /// <summary>The take-off question's title — the holiday's own name makes the click answerable.</summary>
    public string RemoveTitle
        => removing == null
            ? string.Empty
            : services.Localiser.Text(
                StaffSetupStringKeys.RemoveTitle,
                new Dictionary<string, string>
                {
                    ["name"] = removing.Name,
                });

    /// <summary>The take-off question — which holiday, for which day.</summary>
    public string RemoveQuestion
        => removing == null
            ? string.Empty
            : services.Localiser.Text(
                StaffSetupStringKeys.RemoveQuestion,
                new Dictionary<string, string>
                {
                    ["name"] = removing.Name,
                    ["date"] = removing.DayText,
                });

    /// <summary>Why the holiday could not be taken off.</summary>
    public string RemoveError => removeError;

    /// <summary>Whether a take-off could not be done.</summary>
    public bool HasRemoveError => removeError.Length > 0;

    /// <summary>
    /// The choices offered when a holiday is taken off — plain labels over the closed reason set,
    /// no stored code showing.
    /// </summary>
    public IReadOnlyList<ReasonChoice> RemoveReasons { get; private set; } = Array.Empty<ReasonChoice>();

    /// <summary>Reads what is saved, and the holiday list.</summary>
    public Task LoadAsync() => LoadCoreAsync(quiet: false);

    /// <summary>
    /// Whether this screen holds anything a rebuild would throw away — edits, a change, an open
    /// question, or a write in flight.
    /// </summary>
    public bool HoldsUnsavedEdits => IsDirty || busy || IsAnyDialogOpen;

    /// <summary>
    /// Takes in a change another device sent while this page was open. It does nothing while
    /// there is anything here worth keeping.
    /// </summary>
    public Task RefreshAsync()
        => HoldsUnsavedEdits ? Task.CompletedTask : LoadCoreAsync(quiet: true);

    private async Task LoadCoreAsync(bool quiet)
    {
        // Each load takes a new generation number. A read that returns after a newer load began,
        // or after Dispose, is dropped rather than drawn over the newer state.
        var mine = ++generation;
        // The draft epoch as the read set out. A quiet refresh compares it on return, so an edit
        // made and undone while the read was out still stops the refresh from replacing the
        // screen.
        var epoch = draftEpoch;
        // With no signed-in actor the read is never sent. The page shows the not-permitted
        // sentence in place of the settings.
        var who = services.Actor();
        if (who == null)
        {
            failure = services.Localiser.Text(StaffSetupStringKeys.RefusedNotPermitted);
            Notify(string.Empty);
            return;
        }

        GuardedOutcome<StaffPayView<PayRulesAndHolidays>> result;
        try
        {
            // The read runs off the UI thread. Everything after the await must recheck the state,
            // because the user may have edited, opened a dialog or left meanwhile.
            result = await Task.Run(() => services.Rules.InvokeAsync(who, new PayRulesRequest(true)));
        }
        catch (Exception unread) when (quiet && unread is not OutOfMemoryException)
        {
            // A failed quiet refresh clears the baseline only when the same checks as a good read
            // pass. An edit begun during the read keeps its draft.
            if (!disposed && mine == generation && !HoldsUnsavedEdits && epoch == draftEpoch)
            {
                failure = services.Localiser.Text(StaffSetupStringKeys.LoadFailed);
                baseline = null;
                Notify(string.Empty);
            }
            return;
        }

        if (disposed || mine != generation)
        {
            return;
        }

        // A quiet refresh never overwrites work in hand. It gives up if a draft, a save or a
        // dialog began, or the draft epoch moved, while the read was out.
        if (quiet && (HoldsUnsavedEdits || epoch != draftEpoch))
        {
            // Something began while the read was out — a draft typed, a save begun, a dialog
            // opened. The change another device made is taken in when that thing is answered,
            // and not over it while it is in hand.
            return;
        }

        // The view is used only when the guard granted the call and the read itself reports Read.
        // Any other verdict ends as a failure sentence and no baseline.
        var view = result.Verdict == GuardVerdict.Executed ? result.Result : null;
        var read = view is { Verdict: StaffPayReadVerdict.Read } ? view.Value : null;
        if (read == null)
        {
            // Failure wording, in order: the read's own verdict sentence if it has one, then the
            // back-office lock when the PIN guard locked, else the general load failure.
            failure = view != null && StaffPayVerdictText.KeyOf(view.Verdict) is { } answer
                ? services.Localiser.Text(answer)
                : result.Verdict == GuardVerdict.LicenceLocked
                    ? services.Localiser.Text(AccessStringKeys.LockedBackOffice)
                    : services.Localiser.Text(StaffSetupStringKeys.LoadFailed);
            // With no baseline, IsLoaded, IsDirty and CanSave all turn false, so nothing can be
            // saved against stale values.
            baseline = null;
            Notify(string.Empty);
            return;
        }

        failure = string.Empty;
        baseline = read.Rules;
        holidays = read.Holidays;
        shopWeekStart = read.WeekStartsOn;
        lastChange = read.LastChange;
        // TakeBaseline resets every draft control to the saved values. Setting the hour boxes
        // fires OnHoursChanged, which bumps the draft epoch.
        TakeBaseline();
        SayWeekStart();
        SayChange();
        RebuildHolidays();
        Notify(string.Empty);
    }

    /// <summary>Throws the draft away, and returns the screen to what is saved.</summary>
    public void Discard()
    {
        if (baseline == null)
        {
            return;
        }

        notice = string.Empty;
        refusal = string.Empty;
        TakeBaseline();
        Notify(string.Empty);
    }

    /// <summary>
    /// Saves the draft — the week and the split together when either moved, and applies nothing
    /// when nothing moved; an added or removed holiday waits for its own question.
    /// </summary>
    public async Task SaveAsync()
    {
        // Save needs loaded values, a real change, no write in flight and no dialog open. Any
        // missing condition makes it a silent no-op.
        if (busy || baseline == null || !IsDirty || IsAnyDialogOpen)
        {
            return;
        }

        notice = string.Empty;
        refusal = string.Empty;
        // Values stays null when the rules match the baseline. The write is then skipped, and the
        // re-read below still runs.
        PayRuleValues values = null;
        // Unlike the IsDirty check, this pass reports, so the week message and hour boxes show why
        // the draft was refused.
        if (RulesDirty() && !TryDraft(out values, report: true))
        {
            // TryDraft drew its own reason on the control it owns.
            Notify(string.Empty);
            return;
        }

        var who = services.Actor();
        if (who == null)
        {
            refusal = services.Localiser.Text(StaffSetupStringKeys.RefusedNotPermitted);
            Notify(nameof(Refusal));
            Notify(nameof(IsRefused));
            return;
        }

        // Busy blocks a second save, add or remove and disables Save until the finally block, even
        // when the write is refused.
        busy = true;
        Notify(nameof(CanSave));
        try
        {
            if (values != null)
            {
                var outcome = await Task.Run(() => services.SetRules.InvokeAsync(who, values));
                // Say gives null for a successful command, and otherwise the sentence to show as
                // the refusal.
                var answer = Say(outcome);
                if (answer != null)
                {
                    refusal = answer;
                    Notify(string.Empty);
                    return;
                }

                // The server reports whether anything was applied. A save of values equal to the
                // stored ones says nothing changed.
                Announce(outcome.Result.Applied
                    ? services.Localiser.Text(StaffSetupStringKeys.Saved)
                    : services.Localiser.Text(StaffSetupStringKeys.NothingChanged));
            }

            // Nothing moved still re-reads — a change another device sent while this page was
            // open becomes the baseline here, not later.
            await ReloadAfterWriteAsync();
        }
        finally
        {
            busy = false;
            Notify(nameof(CanSave));
        }
    }

    /// <summary>Opens the add question with every control cleared and a fresh intent key.</summary>
    public void BeginAdd()
    {
        if (!IsLoaded || IsAnyDialogOpen)
        {
            return;
        }

        isAddOpen = true;
        // One intent key per opened question. Retrying after a refusal resends the same key, so
        // the add is not applied twice.
        addKey = services.NewKey();
        addName = string.Empty;
        addFirst = null;
        addLast = null;
        addNameMessage = string.Empty;
        addFirstMessage = string.Empty;
        addLastMessage = string.Empty;
        addError = string.Empty;
        NotifyDialog();
    }

    /// <summary>Withdraws the add question without a network visit.</summary>
    public void CancelAdd()
    {
        if (!isAddOpen)
        {
            return;
        }

        isAddOpen = false;
        NotifyDialog();
    }

    /// <summary>
    /// Closes the holiday window as the screen's back arrow does — clear values are discarded
    /// at once; typed ones ask first, leading with the safe choice.
    /// </summary>
    public void RequestCloseAdd()
    {
        if (!isAddOpen)
        {
            return;
        }

        // A question with typed values asks before closing; an untouched one closes at once.
        if (IsAddDraft)
        {
            // The proceed action does nothing because the discard is done by DiscardDrafts, which
            // the leave question was given in the constructor.
            LeaveQuestion.Ask(() => { });
            return;
        }

        CancelAdd();
    }

    private void DiscardDrafts()
    {
        // Leaving discards both the add question's draft and the rules draft.
        CancelAdd();
        Discard();
    }

    private void Announce(string sentence)
    {
        notice = sentence;
        if (sentence.Length > 0)
        {
            services.Notifier?.Info(sentence);
        }
    }

    /// <summary>
    /// Checks the chosen holiday by the same rules the server runs, then adds it once.
    /// </summary>
    public async Task SaveAddAsync()
    {
        if (!isAddOpen || busy || LeaveQuestion.IsOpen)
        {
            return;
        }

        // The name is trimmed first, so a name of spaces alone is refused as empty.
        var name = addName.Trim();
        addNameMessage = name.Length == 0
            ? services.Localiser.Text(StaffSetupStringKeys.AddRefuseName)
            : string.Empty;
        addFirstMessage = addFirst is null
            ? services.Localiser.Text(StaffSetupStringKeys.AddRefuseDate)
            : string.Empty;
        addLastMessage = string.Empty;
        // The last day is optional. With only a first day the holiday is a single day.
        if (addFirst is { } first && addLast is { } last)
        {
            if (last < first)
            {
                addLastMessage = services.Localiser.Text(StaffSetupStringKeys.AddRefuseOrder);
            }
            else if (last.DayNumber - first.DayNumber >= 31)
            {
                addLastMessage = services.Localiser.Text(StaffSetupStringKeys.AddRefuseLong);
            }
        }

        // All three messages are worked out before returning, so every wrong field shows its
        // reason at once.
        if (addNameMessage.Length > 0 || addFirstMessage.Length > 0 || addLastMessage.Length > 0)
        {
            NotifyDialog();
            return;
        }

        var who = services.Actor();
        if (who == null)
        {
            addError = services.Localiser.Text(StaffSetupStringKeys.RefusedNotPermitted);
            NotifyDialog();
            return;
        }

        busy = true;
        addError = string.Empty;
        try
        {
            var firstDay = addFirst.Value;
            // A last day equal to the first is sent as null, so a one-day holiday always travels
            // without a range.
            DateOnly? lastDay = addLast is { } chosen && chosen != firstDay ? chosen : null;
            // The key is copied before the await, so the request carries the key of the question
            // that was confirmed.
            var key = addKey;
            var outcome = await Task.Run(() => services.AddHoliday.InvokeAsync(who, new CreateHoliday(name, firstDay, lastDay, key)));
            var answer = Say(outcome);
            if (answer != null)
            {
                addError = answer;
                NotifyDialog();
                return;
            }

            // The question closes only on success. A refusal keeps the typed values and the intent
            // key for another try.
            isAddOpen = false;
            Announce(services.Localiser.Text(StaffSetupStringKeys.AddAdded, new Dictionary<string, string> { ["name"] = name }));
            refusal = string.Empty;
            await ReloadAfterWriteAsync();
        }
        finally
        {
            busy = false;
            NotifyDialog();
        }
    }

    /// <summary>Opens the take-off question over one row — a click, a context menu, and the key.</summary>
    public void BeginRemove(HolidayRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row that cannot be removed, such as one already taken off, never opens the question.
        // Neither does any row while another dialog is open.
        if (!row.CanRemove || IsAnyDialogOpen)
        {
            return;
        }

        removing = row;
        removeError = string.Empty;
        var terms = services.Localiser;
        // The reason list is built freshly each time, so it is in the current language for this
        // question.
        RemoveReasons =
        [
            new ReasonChoice("mistake", terms.Text(StaffSetupStringKeys.RemoveReasonMistake), string.Empty),
            new ReasonChoice("open", terms.Text(StaffSetupStringKeys.RemoveReasonOpen), string.Empty),
            new ReasonChoice("date", terms.Text(StaffSetupStringKeys.RemoveReasonDate), string.Empty),
        ];
        NotifyDialog();
        Notify(nameof(RemoveReasons));
    }

    /// <summary>Closes the take-off question leaving the holiday on the list.</summary>
    public void KeepHoliday()
    {
        if (removing == null)
        {
            return;
        }

        removing = null;
        removeError = string.Empty;
        NotifyDialog();
    }

    /// <summary>Confirms the take-off with the reason the writer chose — one record, then the server owns the count.</summary>
    public async Task ConfirmRemoveAsync(ReasonChoice reason)
    {
        ArgumentNullException.ThrowIfNull(reason);
        // The target row is captured before the await, so the removal and its sentence stay on the
        // confirmed row even if removing changes.
        var target = removing;
        if (target == null || busy)
        {
            return;
        }

        var who = services.Actor();
        if (who == null)
        {
            removeError = services.Localiser.Text(StaffSetupStringKeys.RefusedNotPermitted);
            NotifyDialog();
            return;
        }

        busy = true;
        removeError = string.Empty;
        try
        {
            var outcome = await Task.Run(() => services.RemoveHoliday.InvokeAsync(
                who,
                new TalroVia.Application.StaffPay.RemoveHoliday(target.Uid, reason.Title)));
            var answer = Say(outcome);
            if (answer != null)
            {
                removeError = answer;
                NotifyDialog();
                return;
            }

            // The question closes only on success. A refusal leaves it open with the reason shown.
            removing = null;
            refusal = string.Empty;
            Announce(services.Localiser.Text(StaffSetupStringKeys.RemoveDone, new Dictionary<string, string> { ["name"] = target.Name }));
            await ReloadAfterWriteAsync();
        }
        finally
        {
            busy = false;
            NotifyDialog();
        }
    }

    /// <summary>Escape leaves whatever is open before it leaves the screen.</summary>
    public bool Escape()
    {
        // Escape closes the innermost thing first: the leave question, then the remove question,
        // then the add question, then the unsaved draft. It returns false only when nothing here
        // took it.
        if (LeaveQuestion.IsOpen)
        {
            LeaveQuestion.Dismiss();
            return true;
        }

        if (removing != null)
        {
            KeepHoliday();
            return true;
        }

        if (isAddOpen)
        {
            RequestCloseAdd();
            return true;
        }

        if (IsDirty)
        {
            Discard();
            return true;
        }

        return false;
    }

    /// <summary>The settings this screen owns.</summary>
    public static IReadOnlyList<string> OwnedSettings { get; } =
    [
        SettingsCatalog.StaffPayWeeklyHoliday.Id,
        SettingsCatalog.StaffPayMonthSplit.Id,
        SettingsCatalog.StaffPayStandardDayMinutes.Id,
        SettingsCatalog.StaffPayHalfDayMinutes.Id,
        SettingsCatalog.StaffPayHolidayWork.Id,
    ];

    /// <inheritdoc />
    public void Dispose()
    {
        // Bumping the generation makes any load still in flight drop its result on return.
        disposed = true;
        generation++;
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        var localiser = services.Localiser;
        Title = localiser.Text(StaffSetupStringKeys.Title);
        Words = StaffSetupStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        TableChrome = TableChromeText.From(localiser, services.Formatter);
        EscapeKey = localiser.Text(StringKeys.SalesKeyEscape);
        var calendarDays = new List<string>();
        calendarDays.AddRange(WeekdaySet.Order.Select(day => localiser.Text(CalendarStringKeys.DayShort(day))));
        WeekdayLabels = calendarDays;
        var fullDays = new List<string>();
        fullDays.AddRange(WeekdaySet.Order.Select(day => localiser.Text(CalendarStringKeys.Day(day))));
        WeekdayNames = fullDays;

        HolidayWorkChoices.Clear();
        HolidayWorkChoices.Add(new HolidayWorkChoice(HolidayWorkPay.NotPaid, localiser.Text(StaffSetupStringKeys.HolidayWorkNone)));
        HolidayWorkChoices.Add(new HolidayWorkChoice(HolidayWorkPay.PaidExtra, localiser.Text(StaffSetupStringKeys.HolidayWorkExtra)));
        // Resolve rebuilds the choices in the new language. The selection is found again through
        // workMode, which is why workMode is kept apart from the choice object.
        holidayWork = HolidayWorkChoices.First(each => each.Work == workMode);

        MoonText = localiser.Text(StaffSetupStringKeys.MoonText, new Dictionary<string, string> { ["add"] = localiser.Text(StaffSetupStringKeys.HolidaysAdd) });
        // Reasons already on screen are kept only while a remove question is open.
        RemoveReasons = removing == null
            ? Array.Empty<ReasonChoice>()
            : RemoveReasons;
        SayWeekStart();
        SayChange();
        // The split wording and worked example depend on the language, so they are redrawn here
        // too.
        SayDraft();
        RebuildHolidays();
    }

    private void OnHoursChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a text change counts as an edit; other property changes on the box, such as its
        // message, do not.
        if (e.PropertyName == nameof(TalroVia.Presentation.ViewModels.InputField.Text))
        {
            OnDraftChanged();
        }
    }

    private void OnDraftChanged()
    {
        // Every edit moves the draft epoch. This is what a quiet refresh checks to know the user
        // touched the screen while it was reading.
        draftEpoch++;
        // Any edit clears the last save's notice and refusal, since they no longer describe the
        // draft.
        notice = string.Empty;
        refusal = string.Empty;
        SayDraft();
        Notify(nameof(Notice));
        Notify(nameof(HasNotice));
        Notify(nameof(Refusal));
        Notify(nameof(IsRefused));
        Notify(nameof(IsDirty));
        Notify(nameof(ShowsCancel));
        Notify(nameof(CanSave));
    }

    private void TakeBaseline()
    {
        var rules = baseline;
        if (rules == null)
        {
            return;
        }

        weekly = WeekdaySet.From(rules.WeeklyHolidays);
        split = SplitOptions.First(each => each.Mode == rules.Split);
        workMode = rules.HolidayWork;
        holidayWork = HolidayWorkChoices.First(each => each.Work == workMode);
        weeklyMessage = string.Empty;
        // The text setters raise edit events. TakeBaseline still ends with SayDraft so the example
        // matches the saved values.
        StandardField.Text = HoursText(rules.StandardDayMinutes);
        HalfDayField.Text = HoursText(rules.HalfDayMinutes);
        StandardField.ClearMessage();
        HalfDayField.ClearMessage();
        SayDraft();
    }

    /// <summary>A working day's length, read the way a manager has always spoken it.</summary>
    private string HoursText(int minutes) => services.Formatter.Number(minutes / 60m, 2);

    /// <summary>
    /// Reads one hours box — a whole number of minutes within a working day.
    /// </summary>
    private bool TryMinutes(TalroVia.Presentation.ViewModels.InputField field, bool report, out int minutes)
    {
        minutes = 0;
        if (!field.TryGetNumber(out var hours))
        {
            if (report)
            {
                field.Refuse(services.Localiser.Text(StaffSetupStringKeys.RefuseHours));
            }

            return false;
        }

        // Hours must come to a whole number of minutes. For example, 7.5 hours is 450 minutes and
        // is accepted, while 7.51 hours is 450.6 minutes and is refused.
        var exact = hours * 60;
        if (exact != decimal.Truncate(exact))
        {
            if (report)
            {
                field.Refuse(services.Localiser.Text(StaffSetupStringKeys.RefuseHours));
            }

            return false;
        }

        // Allowed range is 1 to 1440 minutes, i.e. from one minute to a full 24-hour day. Zero and
        // negative hours are refused here.
        if (exact < 1 || exact > 1440)
        {
            if (report)
            {
                field.Refuse(services.Localiser.Text(StaffSetupStringKeys.RefuseHoursRange));
            }

            return false;
        }

        minutes = (int)exact;
        return true;
    }

    /// <summary>Reads the draft into the server's own values, drawing its refusal where asked for.</summary>
    private bool TryDraft(out PayRuleValues values, bool report)
    {
        values = null;
        var days = WeekdaySet.Days(weekly);
        var good = true;
        // All seven days off leaves no working day to pay. Six or fewer, including none, is
        // accepted.
        if (days.Count >= 7)
        {
            good = false;
            if (report)
            {
                weeklyMessage = services.Localiser.Text(StaffSetupStringKeys.RefuseNoWorkingDay);
            }
        }

        // The compound assignment evaluates TryMinutes even when good is already false. Each hours
        // box therefore gets its own message in the same pass.
        good &= TryMinutes(StandardField, report, out var standard);
        var halfGood = TryMinutes(HalfDayField, report, out var half);
        good &= halfGood;
        // Compared only when both boxes read. An equal half-day and full day is allowed; only a
        // half-day longer than the full day is refused.
        if (good && half > standard)
        {
            good = false;
            if (report)
            {
                HalfDayField.Refuse(services.Localiser.Text(StaffSetupStringKeys.RefuseHalfLonger));
            }
        }

        if (!good)
        {
            return false;
        }

        // The split falls back to calendar-month days if none is chosen, matching the
        // constructor's default.
        values = new PayRuleValues(days, split?.Mode ?? MonthSplitMode.CalendarMonthDays, standard, half, workMode);
        return true;
    }

    private bool RulesDirty()
    {
        var saved = baseline;
        if (saved == null)
        {
            return false;
        }

        // A draft that cannot be read counts as changed. Save is then offered, and Save is where
        // TryDraft reports the reason on the control.
        if (!TryDraft(out var draft, report: false))
        {
            return true;
        }

        // The week off is compared as a set, so the order of days and repeated days never make the
        // draft look changed.
        return draft.Split != saved.Split
            || draft.StandardDayMinutes != saved.StandardDayMinutes
            || draft.HalfDayMinutes != saved.HalfDayMinutes
            || draft.HolidayWork != saved.HolidayWork
            || !draft.WeeklyHolidays.Distinct().Order().SequenceEqual(saved.WeeklyHolidays.Distinct().Order());
    }

    /// <summary>
    /// Words the two ways a month may be split for the chosen week, and draws the worked example
    /// for the draft when it can be read.
    /// </summary>
    private void SayDraft()
    {
        var localiser = services.Localiser;
        var days = WeekdaySet.Days(weekly);

        // The two questions are never overlaid: the fixed amount spells nothing of the calendar.
        SplitOptions[0].Say(
            localiser.Text(StaffSetupStringKeys.SplitFixedTitle),
            localiser.Text(StaffSetupStringKeys.SplitFixedText));
        // With no weekly day off, the calendar option is worded without naming any day.
        if (days.Count == 0)
        {
            SplitOptions[1].Say(
                localiser.Text(StaffSetupStringKeys.SplitCalendarTitleNone),
                localiser.Text(StaffSetupStringKeys.SplitCalendarTextNone));
        }
        else
        {
            SplitOptions[1].Say(
                localiser.Text(
                    StaffSetupStringKeys.SplitCalendarTitle,
                    new Dictionary<string, string> { ["days"] = Join(days.Select(Plural)) }),
                localiser.Text(
                    StaffSetupStringKeys.SplitCalendarText,
                    new Dictionary<string, string> { ["day"] = Join(days.Select(Singular)) }));
        }

        ExampleLines.Clear();
        ExampleIntro = string.Empty;
        // The example is drawn only for a readable draft. A draft with a refused box shows no
        // example rather than old numbers.
        if (TryDraft(out var draft, report: false))
        {
            DrawExample(draft);
        }

        Notify(nameof(ExampleIntro));
        Notify(nameof(HasExample));
    }

    /// <summary>
    /// The worked example for the chosen split — a fixed salary and two absent days — computed by
    /// the domain's own pay rules: this month for a fixed divisor, this month and the next two for
    /// calendar months.
    /// </summary>
    private void DrawExample(PayRuleValues draft)
    {
        var localiser = services.Localiser;
        var formatter = services.Formatter;
        var cur = services.Currency;

        // The example's own rules — the writer's weeks and lengths over the shipped ones.
        var rules = PayRules.Shipped(cur) with
        {
            Split = draft.Split,
            WeeklyHolidays = draft.WeeklyHolidays,
            WeekStartsOn = shopWeekStart,
            StandardMinutes = draft.StandardDayMinutes,
            HalfDayThresholdMinutes = draft.HalfDayMinutes,
            HolidayWork = draft.HolidayWork,
        };
        var salary = Money.FromDecimal(ExampleSalary, cur);
        var salaryText = formatter.Amount(salary);
        var absentText = formatter.Count(ExampleAbsentDays);
        ExampleIntro = localiser.Text(
            StaffSetupStringKeys.ExampleIntro,
            new Dictionary<string, string>
            {
                ["salary"] = salaryText,
                ["days"] = absentText,
            });

        if (draft.Split == MonthSplitMode.FixedDivisor)
        {
            // A fixed divisor does not depend on the month, so one example for the current month
            // is enough.
            var now = services.Today();
            var fixedExample = PayExample.AbsentDays(
                PayBasisKind.MonthlyFixedAmount, salary, rules, draft.WeeklyHolidays, now.Year, now.Month, ExampleAbsentDays);
            if (fixedExample != null)
            {
                ExampleLines.Add(new ExampleLine(
                [
                    new ExampleRun(
                        localiser.Text(
                            StaffSetupStringKeys.ExampleFixed,
                            new Dictionary<string, string>
                            {
                                ["salary"] = formatter.Amount(salary),
                                ["divisor"] = formatter.Count(fixedExample.Divisor),
                                ["rate"] = PayExample.RateText(fixedExample.Rate, cur, formatter),
                                ["days"] = absentText,
                            }),
                        false),
                    new ExampleRun(OffText(fixedExample.Off), true),
                    new ExampleRun(localiser.Text(StaffSetupStringKeys.ExampleEvery), false),
                ]));
            }

            return;
        }

        var today = services.Today();
        // Starts from the first of this month so that AddMonths steps whole months. For example, a
        // date in March gives March, April and May.
        var current = new DateOnly(today.Year, today.Month, 1);
        var names = Join(draft.WeeklyHolidays.Select(Plural));
        var index = 0;
        while (index < 3)
        {
            var month = current.AddMonths(index);
            var example = PayExample.AbsentDays(
                PayBasisKind.MonthlyFixedAmount, salary, rules, draft.WeeklyHolidays, month.Year, month.Month, ExampleAbsentDays);
            // A month for which the pay rules give no split is left out of the example.
            if (example?.Split is { } divided)
            {
                var monthName = localiser.Text(CalendarStringKeys.Month(month.Month));
                // With no weekly day off, the month line names only its day count.
                var restText = draft.WeeklyHolidays.Count == 0
                    ? localiser.Text(
                        StaffSetupStringKeys.ExampleMonthNone,
                        new Dictionary<string, string>
                        {
                            ["month"] = monthName,
                            ["days"] = formatter.Count(divided.DaysInMonth),
                        })
                    : localiser.Text(
                        StaffSetupStringKeys.ExampleMonth,
                        new Dictionary<string, string>
                        {
                            ["month"] = monthName,
                            ["days"] = formatter.Count(divided.DaysInMonth),
                            ["off"] = formatter.Count(divided.WeeklyHolidayDays),
                            ["names"] = names,
                        });
                ExampleLines.Add(new ExampleLine(
                [
                    new ExampleRun(restText, false),
                    new ExampleRun(formatter.Count(divided.Value), true),
                    new ExampleRun(
                        localiser.Text(
                            StaffSetupStringKeys.ExampleRate,
                            new Dictionary<string, string> { ["rate"] = PayExample.RateText(example.Rate, cur, formatter) }),
                        false),
                    new ExampleRun(OffText(example.Off), true),
                ]));
            }

            index++;
        }
    }

    /// <summary>The amount the absent days take off, in the example's words.</summary>
    private string OffText(Money off)
        => services.Localiser.Text(
            StaffSetupStringKeys.ExampleOff,
            new Dictionary<string, string> { ["amount"] = services.Formatter.Amount(off) });

    private string Singular(DayOfWeek day) => services.Localiser.Text(CalendarStringKeys.Day(day));

    private string Plural(DayOfWeek day)
    {
        var localiser = services.Localiser;
        return localiser.Text(day switch
        {
            DayOfWeek.Sunday => StaffSetupStringKeys.Day0Plural,
            DayOfWeek.Monday => StaffSetupStringKeys.Day1Plural,
            DayOfWeek.Tuesday => StaffSetupStringKeys.Day2Plural,
            DayOfWeek.Wednesday => StaffSetupStringKeys.Day3Plural,
            DayOfWeek.Thursday => StaffSetupStringKeys.Day4Plural,
            DayOfWeek.Friday => StaffSetupStringKeys.Day5Plural,
            _ => StaffSetupStringKeys.Day6Plural,
        });
    }

    private string Join(IEnumerable<string> names)
    {
        var list = names.ToList();
        // With no names the result is empty. With three or more, all but the last are joined by
        // the separator and the last is added through its own phrase.
        return list.Count switch
        {
            0 => string.Empty,
            1 => list[0],
            2 => services.Localiser.Text(
                StaffSetupStringKeys.JoinPair,
                new Dictionary<string, string> { ["first"] = list[0], ["second"] = list[1] }),
            _ => services.Localiser.Text(
                StaffSetupStringKeys.JoinLast,
                new Dictionary<string, string>
                {
                    ["rest"] = string.Join(services.Localiser.Text(StaffSetupStringKeys.JoinSeparator), list.Take(list.Count - 1)),
                    ["last"] = list[^1],
                }),
        };
    }

    private void RebuildHolidays()
    {
        var rows = new List<HolidayRowViewModel>();
        var localiser = services.Localiser;
        // With no actor, Guid.Empty is used, so no row is marked as added by this user unless its
        // adder is also Guid.Empty.
        var me = services.Actor()?.UserUid ?? Guid.Empty;
        // Rows are sorted by first day, with ties broken by name regardless of case in the current
        // culture.
        var ordered = holidays
            .OrderBy(each => each.FirstDay)
            .ThenBy(each => each.Name, StringComparer.CurrentCultureIgnoreCase);
        foreach (var record in ordered)
        {
            // Taken-off holidays stay in the read list and are only hidden here. Toggling
            // ShowRemoved needs no re-read.
            if (!record.Stands && !showRemoved)
            {
                continue;
            }

            // A one-day holiday shows one date; a range shows both ends.
            var dayText = record.FirstDay == record.LastDay
                ? DayWithWeekday(record.FirstDay)
                : localiser.Text(
                    StaffSetupStringKeys.RangeOf,
                    new Dictionary<string, string>
                    {
                        ["first"] = DayWithWeekday(record.FirstDay),
                        ["last"] = DayWithWeekday(record.LastDay),
                    });
            rows.Add(new HolidayRowViewModel(
                record.Uid,
                dayText,
                record.Name,
                HowText(record, me),
                !record.Stands,
                record.RemovedAt is { } off
                    ? localiser.Text(StaffSetupStringKeys.OriginRemoved, new Dictionary<string, string> { ["date"] = services.Formatter.DateOf(off) })
                    : string.Empty,
                record.Stands,
                localiser.Text(
                    StaffSetupStringKeys.RowRemoveName,
                    new Dictionary<string, string> { ["name"] = record.Name })));
        }

        // The whole row set is replaced each time, so paging always reflects the current filter
        // and language.
        HolidayPaging.Replace(rows, true);
        Notify(nameof(HasNoHolidays));
        Notify(nameof(HolidaysEmptyText));
        Notify(nameof(HolidaysCount));
    }

    /// <summary>How a row speaks when it was added — "by you" for this device's writer, else the ordinary form.</summary>
    private string HowText(PayHolidayRecord record, Guid me)
    {
        var localiser = services.Localiser;
        var date = services.Formatter.DateOf(record.AddedAt);
        return record.AddedByUid == me
            ? localiser.Text(StaffSetupStringKeys.OriginByYou, new Dictionary<string, string> { ["date"] = date })
            : localiser.Text(
                StaffSetupStringKeys.OriginByName,
                new Dictionary<string, string>
                {
                    ["name"] = services.NameOf(record.AddedByUid),
                    ["date"] = date,
                });
    }

    private void SayWeekStart()
    {
        var localiser = services.Localiser;
        WeekStartLine = localiser.Text(
            StaffSetupStringKeys.WeekStartText,
            new Dictionary<string, string> { ["day"] = localiser.Text(CalendarStringKeys.Day(shopWeekStart)) });
        Notify(nameof(WeekStartLine));
    }

    private void SayChange()
    {
        var localiser = services.Localiser;
        var change = lastChange;
        // With no recorded change the line is empty and hidden. Without an actor name, only the
        // date is given.
        ChangedLine = change == null
            ? string.Empty
            : change.ActorName.Length > 0
                ? localiser.Text(
                    StaffSetupStringKeys.ChangedBy,
                    new Dictionary<string, string>
                    {
                        ["date"] = services.Formatter.DateOf(change.At),
                        ["name"] = change.ActorName,
                    })
                : localiser.Text(
                    StaffSetupStringKeys.ChangedOn,
                    new Dictionary<string, string> { ["date"] = services.Formatter.DateOf(change.At) });
        Notify(nameof(ChangedLine));
        Notify(nameof(HasChangedLine));
    }

    /// <summary>A date for a holiday's row — "Tue 3 Nov 2026", decimal digits through the formatter.</summary>
    private string DayWithWeekday(DateOnly day)
        => services.Localiser.Text(CalendarStringKeys.DayShort(day.DayOfWeek)) + " " + services.Formatter.BusinessDate(day);

    /// <summary>A completed command's fixed sentence, or its refusal.</summary>
    private string Say(GuardedOutcome<StaffPayOutcome> outcome)
        => StaffPayGuardText.Refusal(
            outcome.Verdict,
            outcome.Result,
            services.Localiser,
            StaffSetupStringKeys.RefusedNotPermitted,
            StaffSetupStringKeys.RefusedLocked,
            StaffSetupStringKeys.RefusedFailed);

    /// <summary>Reads the saved values again — a change another device sent while this page was open becomes the baseline here, not a send over it.</summary>
    private async Task ReloadAfterWriteAsync()
    {
        // LoadCoreAsync does not clear these two itself, but Notify(string.Empty) and TakeBaseline
        // may redraw through paths that do. The sentences this write produced are put back after
        // the re-read.
        var keepNotice = notice;
        var keepRefusal = refusal;
        // A non-quiet load, because busy is still true here. A quiet refresh would see
        // HoldsUnsavedEdits and skip the re-read of this own write.
        await LoadAsync();

        // A reload clears the words its own drawing said, so anything this save announced is kept.
        notice = keepNotice;
        refusal = keepRefusal;
        Notify(string.Empty);
    }

    private void NotifyDialog()
    {
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(DialogPlacement));
        Notify(nameof(DialogWidth));
        Notify(nameof(DialogAccessibleName));
        Notify(nameof(IsAddOpen));
        Notify(nameof(IsAddShown));
        Notify(nameof(AddNameMessage));
        Notify(nameof(HasAddNameMessage));
        Notify(nameof(AddFirstMessage));
        Notify(nameof(HasAddFirstMessage));
        Notify(nameof(AddLastMessage));
        Notify(nameof(HasAddLastMessage));
        Notify(nameof(AddError));
        Notify(nameof(HasAddError));
        Notify(nameof(IsRemoveOpen));
        Notify(nameof(RemoveTitle));
        Notify(nameof(RemoveQuestion));
        Notify(nameof(RemoveError));
        Notify(nameof(HasRemoveError));
        Notify(nameof(CanSave));
        Notify(nameof(Notice));
        Notify(nameof(HasNotice));
        Notify(nameof(Refusal));
        Notify(nameof(IsRefused));
    }
}

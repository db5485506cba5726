using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using TalroVia.Application.Input;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// The pay tab on a person's page, staff and partner alike — the tab decides nothing, anyone with the editing permission
/// may set any person's pay. It reads and decides nothing: every change goes through the
/// guarded services, a refusal behind the page is announced and held, and leaving with a
/// draft in it asks before discarding — never silently, never in a failure notice. The dialogs that embed it pass no
/// createDialog, so the change tool answers nothing there (11e0 «Where»).
/// </summary>
[EditionFeature(Feature.StaffMemberPay)]
public sealed partial class StaffMemberPayTabViewModel : LocalisedViewModel, IStaffPersonTab, IStaffPersonDialogHost
{
    private static readonly Unit HoursUnit = Unit.CreateBase("hours", 2);
    private static readonly Unit MultipleUnit = Unit.CreateBase("multiple", 2);

    private readonly StaffMemberPayServices services;
    private readonly TimeRule timeRule;
    private readonly PageKeys keys;

    private PersonPaySetup? setup;          // the last shown read; null until it has shown
    private Guid staffUid;
    private int generation;
    private bool disposed;
    private bool busy;
    private bool available;

    private string personName = string.Empty;
    private string notice = string.Empty;
    private string refusal = string.Empty;
    private string failure = string.Empty;
    private string fromMessage = string.Empty;
    private string weeklyOffMessage = string.Empty;
    private string shiftMessage = string.Empty;

    /// <summary>False in the view-only dialogs (`[StaffPage.Pay_View_Only]...`): the same tab without a permission,
    /// everything read-only (its Pay card rule).</summary>
    private bool canChange;

    // Keys fixed between reads — a permitted retype after a failure is the same order (like
    // the start-day and stocktake requests). New on every read, so a repeat while the pair still stands is the «no»
    // saving nothing, not a replay.
    private Guid basisKey;
    private Guid profileKey;

    // The basis draft.
    private PayBasisChoice? basis;
    private DateOnly? fromDate;
    public InputField AmountField { get; }

    // The profile draft — one «Working» card in every basis.
    private Weekdays weeklyOff;
    private bool overtimeOn;
    private OvertimeKindChoice? overtimeKind;
    public InputField StandardField { get; }
    private string shiftText = string.Empty;
    public InputField MultipleField { get; }
    public InputField OvertimeAmountField { get; }

    // «Pays work on off days and holidays» — the people's, the same for staff and partner. The
    // checkbox shows and carries the basis's default until touched; once touched the wish is offered on its own.
    private bool paysOffs;
    private bool paysOffsTouched;

    public string Title { get; private set; } = string.Empty;
    public string Aside { get; private set; } = string.Empty;
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    public string CardHow { get; private set; } = string.Empty;

    /// <summary>«Monthly» / «Weekly» / «By the day» / «By the hour» / «Nothing».</summary>
    public ObservableCollection<PayBasisChoice> BasisChoices { get; } = [];

    /// <summary>The rate's unit — month, week, day or hour — else empty.</summary>
    public string AmountSuffix { get; private set; } = string.Empty;

    /// <summary>The template's bold reading.</summary>
    public string Sentence { get; private set; } = string.Empty;

    public IReadOnlyList<string> WeekdayLabels { get; private set; } = [];

    /// <summary>Full day names: the plural of a weekly-off shop, the day-off card, the order of what set it.</summary>
    public IReadOnlyList<string> WeekdayNames { get; private set; } = [];

    /// <summary>Times multiplied / Fixed rate each — the choice's last word.</summary>
    public ObservableCollection<OvertimeKindChoice> OvertimeKinds { get; } = [];

    /// <summary>The table chrome: heading «Changes to the pay profile» (`columns.txt`).</summary>
    public TableChromeText TableChrome { get; private set; } = null!;

    /// <summary>The page's date typing rule — the change tool's From
    /// field is the same rule's.</summary>
    public IInputRule DateRule { get; }

    /// <summary>The tab's time typing rule.</summary>
    public TimeRule TimeRule => timeRule;

    /// <summary>The sentence's money places, the amount label.</summary>
    public MoneyAffix Affix { get; }

    /// <summary>One page of the history — at most twenty-five shown, shift- and
    /// productivity-tab paging reused. Touched on the loading thread only; every Replace notifies on it.</summary>
    public const int HistoryPageSize = 25;

    public PayBasisChoice? SelectedBasis
    {
        get => basis;
        set
        {
            if (value is null || Equals(basis, value))
            {
                return;
            }

            basis = value;
            Notify(nameof(SelectedBasis));
            OnDraftChanged();
        }
    }

    public DateOnly? FromDate
    {
        get => fromDate;
        set
        {
            if (fromDate == value)
            {
                return;
            }

            fromDate = value;
            Notify(nameof(FromDate));
            OnDraftChanged();
        }
    }

    public string FromMessage => fromMessage;

    public bool HasFromMessage => fromMessage.Length > 0;

    /// <summary>The amount card shows while the basis is a rate.</summary>
    public bool ShowsAmount => basis?.Kind is not null and not PayBasisKind.None;

    public Weekdays WeeklyOff
    {
        get => weeklyOff;
        set
        {
            if (weeklyOff == value)
            {
                return;
            }

            weeklyOff = value;
            weeklyOffMessage = string.Empty;
            Notify(nameof(WeeklyOff));
            Notify(nameof(WeeklyOffMessage));
            Notify(nameof(HasWeeklyOffMessage));
            OnDraftChanged();
        }
    }

    public string WeeklyOffMessage => weeklyOffMessage;

    public bool HasWeeklyOffMessage => weeklyOffMessage.Length > 0;

    /// <summary>«equals what the shops have set at save»: the profile already day for day, the draft equal to it.</summary>
    public bool ShowsWeeklyOffShops
    {
        get
        {
            var shown = setup;
            return shown is { Profile.WeeklyOffIsShops: true }
                && weeklyOff == WeekdaySet.From(shown.Profile.WeeklyOffDays);
        }
    }

    public InputField ChangeAmountField { get; }

    /// <summary>«equals what the profile already holds, today: selecting the shops' value is no change, the notes mean
    /// this one»</summary>
    public bool ShowsStandardShops
    {
        get
        {
            var shown = setup;
            return shown is { Profile.StandardIsShops: true }
                && TryMinutes(StandardField, false, out var minutes)
                && minutes == shown.Profile.StandardMinutes;
        }
    }

    public string ShiftText
    {
        get => shiftText;
        set
        {
            if (string.Equals(shiftText, value, StringComparison.Ordinal))
            {
                return;
            }

            shiftText = value ?? string.Empty;
            shiftMessage = string.Empty;
            Notify(nameof(ShiftText));
            Notify(nameof(ShiftMessage));
            Notify(nameof(HasShiftMessage));
            OnDraftChanged();
        }
    }

    public string ShiftMessage => shiftMessage;

    public bool HasShiftMessage => shiftMessage.Length > 0;

    /// <summary>«Works it — an hour rate is worked when it happens: work in days off and on holidays is the note's
    /// multiple.»</summary>
    public bool ShowsOvertime => basis?.Kind is PayBasisKind.Monthly or PayBasisKind.Weekly;

    public bool OvertimeOn
    {
        get => overtimeOn;
        set
        {
            if (overtimeOn == value)
            {
                return;
            }

            overtimeOn = value;
            Notify(nameof(OvertimeOn));
            Notify(nameof(OvertimeText));
            Notify(nameof(ShowsMultiple));
            Notify(nameof(ShowsOvertimeAmount));
            OnDraftChanged();
        }
    }

    public string OvertimeText =>
        Words.GetValueOrDefault(overtimeOn ? "overtime_on" : "overtime_off", string.Empty);

    public OvertimeKindChoice? SelectedOvertimeKind
    {
        get => overtimeKind;
        set
        {
            if (value is null || Equals(overtimeKind, value))
            {
                return;
            }

            overtimeKind = value;
            Notify(nameof(SelectedOvertimeKind));
            Notify(nameof(ShowsMultiple));
            Notify(nameof(ShowsOvertimeAmount));
            OnDraftChanged();
        }
    }

    /// <summary>Times multiplied: the multiple field, where overtime is times the rate.</summary>
    public bool ShowsMultiple => overtimeOn && overtimeKind is { IsFixedAmount: false };

    public bool ShowsOvertimeAmount => overtimeOn && overtimeKind is { IsFixedAmount: true };

    // A monthly shop answers «Pays work on off days and holidays» inside the nine: the people's
    // field, and the basis's default until touched.
    public bool ShowsPaysOffs => basis?.Kind is PayBasisKind.Day or PayBasisKind.Hour;

    public bool PaysOffs
    {
        get => paysOffsTouched || setup?.Profile.PaysIsDefault == false ? paysOffs : DefaultPaysOffs();
        set
        {
            if (PaysOffs == value)
            {
                return;
            }

            paysOffs = value;
            paysOffsTouched = true;
            Notify(nameof(PaysOffs));
            Notify(nameof(PaysOffsText));
            OnDraftChanged();
        }
    }

    public string PaysOffsText =>
        Words.GetValueOrDefault(PaysOffs ? "pays_offs_on" : "pays_offs_off", string.Empty);

    /// <summary>Newest first after every open — the tab's default.</summary>
    private bool historyNewestFirst = true;

    /// <summary>The history this page offers, one page at a time (at most twenty-five
    /// shown, past them the next page). Iterating does not page the register.</summary>
    public ObservableCollection<PayHistoryRowViewModel> History => HistoryPaging.Page;

    public PagedRows<PayHistoryRowViewModel> HistoryPaging { get; } = new();

    public bool HasNoHistory => HistoryPaging.TotalRows == 0;

    public string HistoryEmptyText => HistoryPaging.TotalRows == 0
        ? Words.GetValueOrDefault("history_empty", string.Empty)
        : string.Empty;

    public string CurrentBasisText =>
        BasisChoices.FirstOrDefault(each => each.Kind == (setup?.Current?.Kind ?? PayBasisKind.None))?.Label ?? string.Empty;

    public bool ShowsCurrentAmount => setup?.Current is { Kind: not PayBasisKind.None };

    public string CurrentAmountText => setup?.Current is { Kind: not PayBasisKind.None } current
        ? services.Formatter.Amount(current.Amount)
        : string.Empty;

    public string CurrentSuffix => SuffixOf(setup?.Current?.Kind ?? PayBasisKind.None);

    public string CurrentFromText => setup?.Current is { } current
        ? services.Formatter.BusinessDate(current.EffectiveFrom)
        : string.Empty;

    public bool ShowsCurrentFrom => setup?.Current is not null;

    // ---- The change tool: the modal launched by the card's one Change... button.

    private readonly Control? changeView;
    public string ChangeTitle { get; private set; } = string.Empty;

    private bool changeOpen;

    /// <summary>The Apply and Cancel keys' names and the outside reading — the screen's one set;
    /// Enter is Apply globally, the name is for reading this page aloud.</summary>
    public string EscapeKey { get; private set; } = string.Empty;
    public string SaveKey { get; private set; } = string.Empty;

    public bool IsDialogOpen => changeOpen;

    public string DialogTitle => ChangeTitle;

    public double DialogWidth => 560;

    public Control? DialogView => changeOpen ? changeView : null;
    private PayBasisChoice? changeBasis;
    private string changeFromMessage = string.Empty;
    private DateOnly? changeFrom;
    private string changeError = string.Empty;

    public PayBasisChoice? ChangeBasis
    {
        get => changeBasis;
        set
        {
            if (value is null || Equals(changeBasis, value))
            {
                return;
            }

            changeBasis = value;
            changeError = string.Empty;
            Notify(nameof(ChangeBasis));
            Notify(nameof(ShowsChangeAmount));
            Notify(nameof(ChangeSuffix));
            Notify(nameof(ChangeSentence));
            Notify(nameof(ChangeError));
            Notify(nameof(HasChangeError));
        }
    }

    public bool ShowsChangeAmount => changeBasis?.Kind is not null and not PayBasisKind.None;

    public string ChangeSuffix => SuffixOf(changeBasis?.Kind ?? PayBasisKind.None);

    public DateOnly? ChangeFrom
    {
        get => changeFrom;
        set
        {
            if (changeFrom == value)
            {
                return;
            }

            changeFrom = value;
            changeFromMessage = string.Empty;
            changeError = string.Empty;
            Notify(nameof(ChangeFrom));
            Notify(nameof(ChangeFromMessage));
            Notify(nameof(HasChangeFromMessage));
            Notify(nameof(ChangeError));
            Notify(nameof(HasChangeError));
        }
    }

    public string ChangeFromMessage => changeFromMessage;

    public bool HasChangeFromMessage => changeFromMessage.Length > 0;

    public string ChangeError => changeError;

    public bool HasChangeError => changeError.Length > 0;

    public string ChangeSentence => changeOpen
        ? SentenceFor(changeBasis?.Kind ?? PayBasisKind.None, ChangeAmountField)
        : string.Empty;

    public StaffMemberPayTabViewModel(
        StaffMemberPayServices services,
        Func<StaffMemberPayTabViewModel, Control> createView,
        Func<StaffMemberPayTabViewModel, Control>? createDialog = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(createView);

        this.services = services;
        timeRule = new TimeRule(services.Formatter.Profile);
        keys = new PageKeys(services.Localiser, null, [SalesCommand.PageSave]);
        DateRule = InputRules.Date(services.Formatter.Profile);
        AmountField = new InputField(InputRules.Money(services.Formatter.Profile), services.Localiser);
        StandardField = new InputField(NumericRule.Quantity(services.Formatter.Profile, HoursUnit), services.Localiser);
        MultipleField = new InputField(NumericRule.Quantity(services.Formatter.Profile, MultipleUnit), services.Localiser);
        OvertimeAmountField = new InputField(InputRules.Money(services.Formatter.Profile), services.Localiser);
        ChangeAmountField = new InputField(InputRules.Money(services.Formatter.Profile), services.Localiser);
        ChangeAmountField.PropertyChanged += OnChangeFieldChanged;
        foreach (var field in new[] { AmountField, StandardField, MultipleField, OvertimeAmountField })
        {
            field.PropertyChanged += OnFieldChanged;
        }

        Affix = MoneyAffix.From(services.Formatter);

        Resolve();

        // The card IS this page's body — one «Working» card in every basis, the change made in its own window.
        View = createView(this);
        changeView = createDialog?.Invoke(this);
    }

    public event EventHandler? AmountFocusRequested;

    public event EventHandler<string>? Completed
    {
        add { }
        remove { }
    }

    public event EventHandler? PayChanged;

    /// <summary>Becomes true when the read-back lands; a tab that is not available answers no and draws no place.
    /// </summary>
    public bool IsAvailable => available;

    public Control View { get; }

    public bool ShowsActions => available && canChange;
    public bool ShowsCancel => IsDirty;
    public bool CanSave => IsDirty && !busy;

    public bool IsDirty => available && canChange && setup is not null && (BasisDirty() || ProfileDirty());

    /// <summary>While current the profile shows what is there and the change tool is the way to change it — the one
    /// Change... button.</summary>
    public bool IsEditable => canChange;
    public bool ShowsViewOnly => available && !canChange;

    // ---- Outcome.

    public string Notice => notice;
    public bool HasNotice => notice.Length > 0;
    public string Refusal => refusal;
    public bool IsRefused => refusal.Length > 0;

    /// <summary>The read could not show (failure tag stated): the card states and offers the retry, never a blank
    /// that reads as nothing set.</summary>
    public string Failure => failure;

    public bool HasFailure => failure.Length > 0;

    /// <summary>«&lt;name&gt; (view only)», the banner text.</summary>
    public string ViewOnly { get; private set; } = string.Empty;

    /// <summary>Opens the tab on one person and shows what is set — the typed reading at its instants
    /// (re-keyed to the people's ledger); HOST
    /// use, awaited on UI. A thrown read is shown, kept and reported (never silently empty), through
    /// the guarded service (no try/catch around the read, the non-throwing contract).</summary>
    public async Task OpenAsync(Guid staffUid, string name)
    {
        this.staffUid = staffUid;
        personName = name;
        historyNewestFirst = true;
        Refresh();
        await ReadAsync(first: true).ConfigureAwait(true);
    }

    /// <summary>Leaves with or without the draft — the decision is the host's question.</summary>
    public void Close()
    {
        disposed = true;
        generation++;
        changeOpen = false;
    }

    public void Dispose() => Close();

    public Task ConfirmDialogAsync() => ConfirmChangeAsync();

    /// <summary>«What neither open may lose» — no page, so nothing waits to be held.</summary>
    public Task<bool> TryBeginArchiveAsync() => Task.FromResult(false);

    public bool CloseDialog()
    {
        if (!changeOpen)
        {
            return false;
        }

        changeOpen = false;
        changeError = string.Empty;
        changeFromMessage = string.Empty;
        Notify(string.Empty);
        return true;
    }

    protected override void Resolve()
    {
        var localiser = services.Localiser;
        Title = localiser.Text(StaffMemberPayStringKeys.TabTitle);
        Words = StaffMemberPayStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        TableChrome = TableChromeText.From(localiser, services.Formatter);
        WeekdayLabels = new KeyedList<string>(
            [.. WeekdaySet.Order.Select(day => localiser.Text(CalendarStringKeys.DayShort(day)))]);
        WeekdayNames = new KeyedList<string>(
            [.. WeekdaySet.Order.Select(day => localiser.Text(CalendarStringKeys.Day(day)))]);
        ViewOnly = localiser.Text(StaffMemberPayStringKeys.ViewOnly, new Dictionary<string, string> { ["name"] = FirstName() });

        var chosen = basis?.Kind ?? setup?.Current?.Kind ?? PayBasisKind.None;
        BasisChoices.Clear();
        BasisChoices.Add(new PayBasisChoice(PayBasisKind.Monthly, localiser.Text(StaffMemberPayStringKeys.BasisMonth)));
        BasisChoices.Add(new PayBasisChoice(PayBasisKind.Weekly, localiser.Text(StaffMemberPayStringKeys.BasisWeek)));
        BasisChoices.Add(new PayBasisChoice(PayBasisKind.Day, localiser.Text(StaffMemberPayStringKeys.BasisDay)));
        BasisChoices.Add(new PayBasisChoice(PayBasisKind.Hour, localiser.Text(StaffMemberPayStringKeys.BasisHour)));
        BasisChoices.Add(new PayBasisChoice(PayBasisKind.None, localiser.Text(StaffMemberPayStringKeys.BasisNone)));
        basis = BasisChoices.First(each => each.Kind == chosen);

        var fixedAmount = overtimeKind?.IsFixedAmount ?? false;
        OvertimeKinds.Clear();
        OvertimeKinds.Add(new OvertimeKindChoice(false, localiser.Text(StaffMemberPayStringKeys.OvertimeMultiple)));
        OvertimeKinds.Add(new OvertimeKindChoice(true, localiser.Text(StaffMemberPayStringKeys.OvertimeFixed)));
        overtimeKind = OvertimeKinds.First(each => each.IsFixedAmount == fixedAmount);
        if (changeBasis is { } toChange)
        {
            changeBasis = BasisChoices.First(each => each.Kind == toChange.Kind);
        }

        CardHow = localiser.Text(StaffMemberPayStringKeys.CardHow, new Dictionary<string, string> { ["name"] = FirstName() });
        ChangeTitle = localiser.Text(StaffMemberPayStringKeys.ChangeTitle, new Dictionary<string, string> { ["name"] = FirstName() });
        EscapeKey = localiser.Text(StringKeys.SalesKeyEscape);
        SaveKey = keys.Label(SalesCommand.PageSave);
        SayDraft();
        if (setup is not null)
        {
            RebuildHistory();
        }
    }

    // ---- Load back the register's view (MVVM).

    /// <summary>The read-back load workflow: shown on a first open until it resolves; refusals, failures and the
    /// staleness discipline are the obligation's, and the saved verdict is re-derived against the permission
    /// still held.</summary>
    private async Task ReadAsync(bool first)
    {
        // Each read takes a new generation number. Close and any later read move the counter on,
        // so an answer that lands after either is dropped and cannot overwrite the page or revive
        // a closed tab.
        var mine = ++generation;
        var who = services.Actor();
        if (who is null)
        {
            SetAvailable(false);
            return;
        }

        // The guarded read runs off the UI thread. ConfigureAwait(true) brings the rest back onto
        // it, because everything after this point sets bound state and raises notifications.
        var outcome = await Task.Run(() => services.PaySetup.InvokeAsync(who, staffUid)).ConfigureAwait(true);
        // A tab that was closed, or a read that a newer one has overtaken, leaves every field
        // alone. Only the latest live read may write.
        if (disposed || mine != generation)
        {
            return;
        }

        // A refused guard, a read that did not come back as Read, and a missing value are all
        // treated the same way. None of them replaces what was shown last.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result?.Verdict != StaffPayReadVerdict.Read
            || outcome.Result.Value is not { } shown)
        {
            // On the first open there is no earlier reading to keep, so the tab marks itself
            // unavailable rather than showing an empty profile. A later read keeps the last setup
            // and adds the load-failure text.
            if (first)
            {
                SetAvailable(false);
            }
            else
            {
                failure = services.Localiser.Text(StaffMemberPayStringKeys.LoadFailed);
                Notify(string.Empty);
            }

            return;
        }

        setup = shown;
        // The right to change is judged again on every successful read against the actor's current
        // permissions, so losing the permission turns the tab view-only at the next read.
        canChange = who.Permissions.Has(Permissions.PaySetup);
        failure = string.Empty;
        // New request keys are made only after a successful read. Every retry in between reuses
        // the same pair, so the service can treat a repeated send as the same order and not apply
        // it twice.
        basisKey = services.NewKey();
        profileKey = services.NewKey();
        // Clearing the touched flag puts the pays-offs checkbox back on the basis default after
        // every read.
        paysOffsTouched = false;
        TakeBaseline();
        RebuildHistory();
        SetAvailable(true);
    }

    private void SetAvailable(bool value)
    {
        // IsAvailable is raised only when the value actually flips, so hosts that watch it see a
        // change just once. The blanket Notify still refreshes everything else.
        var changed = available != value;
        available = value;
        if (value)
        {
            ViewOnly = services.Localiser.Text(
                StaffMemberPayStringKeys.ViewOnly,
                new Dictionary<string, string> { ["name"] = FirstName() });
        }

        Notify(string.Empty);
        if (changed)
        {
            Notify(nameof(IsAvailable));
        }
    }

    // ---- The basis draft.

    /// <summary>Validates before sending — the page has a Save; the
    /// function refuses again server-side. A failure is announced behind the page, never blocking.</summary>
    public Task SaveAsync() => SaveCoreAsync(includeProfile: true);

    /// <summary>Saves the basis draft and, with <paramref name="includeProfile"/>, the profile draft — basis first, then
    /// the profile — and reads the page back after. A draft that does not validate sends nothing and shows why.</summary>
    /// <param name="includeProfile">False for the change tool's save: the basis alone, an unsaved profile draft kept
    /// and put back after the read.</param>
    private async Task<bool> SaveCoreAsync(bool includeProfile)
    {
        // Returns true when there is nothing to send: busy, nothing read yet, no permission, or no
        // relevant draft. Callers can only tell "did not fail" here, not "saved".
        if (busy || setup is not { } shown || !canChange || (includeProfile ? !IsDirty : !BasisDirty()))
        {
            return true;
        }

        // The change tool saves the basis alone. An unsaved profile draft is captured here because
        // the read-back after saving rebuilds the profile from the server, and it is put back
        // afterwards.
        ProfileDraft? kept = includeProfile || !ProfileDirty() ? null : CaptureProfile();
        notice = string.Empty;
        refusal = string.Empty;
        fromMessage = string.Empty;
        weeklyOffMessage = string.Empty;
        shiftMessage = string.Empty;
        var basisDirty = BasisDirty();
        var profileDirty = includeProfile && ProfileDirty();
        // These defaults are only placeholders. CheckBasis overwrites both whenever the basis is
        // dirty, and they are sent only in that case.
        var amount = Money.Zero(services.Currency);
        var from = fromDate ?? services.Today();
        var ok = true;
        SetPayProfile? profileRequest = null;
        // Both drafts are validated before anything is sent, so one bad field blocks the whole
        // save. Every message is shown at once rather than one per attempt.
        if (basisDirty && !CheckBasis(shown, out amount, out from))
        {
            ok = false;
        }

        if (profileDirty && !TryProfile(shown, out profileRequest))
        {
            ok = false;
        }

        if (!ok)
        {
            Notify(string.Empty);
            return false;
        }

        // The actor is fetched again at send time, not taken from the read. A missing actor shows
        // as a permission refusal and nothing is sent.
        var who = services.Actor();
        if (who is null)
        {
            refusal = services.Localiser.Text(StaffMemberPayStringKeys.RefusedNotPermitted);
            Notify(string.Empty);
            return false;
        }

        // The commands: both held drafts, one message each — a separate pair of buttons per basis is the anti-pattern
        // — basis first, then the profile; a refusal on the profile leaves the gone basis set.
        busy = true;
        Notify(nameof(CanSave));
        var changed = false;
        try
        {
            var shownBasis = basis?.Kind ?? PayBasisKind.None;
            if (basisDirty)
            {
                // A None basis always goes out with a zero amount, whatever was typed. The amount
                // field is hidden for None and is not validated.
                var request = new SetPayBasis(staffUid, from, shownBasis,
                    shownBasis == PayBasisKind.None ? Money.Zero(services.Currency) : amount, basisKey);
                var outcome = await Task.Run(() => services.SetBasis.InvokeAsync(who, request)).ConfigureAwait(true);
                // A refused basis stops the save before the profile is sent. Nothing has changed
                // yet, so there is nothing to read back.
                if (Say(outcome) is { } lost)
                {
                    refusal = lost;
                    Notify(string.Empty);
                    return false;
                }

                // Applied can be false on a permitted call when the service saw nothing new. The
                // read-back still runs, and the notice then says nothing changed.
                changed |= outcome.Result!.Applied; // a false «no»: after → read
            }

            if (profileRequest is not null)
            {
                // The profile request is built with an empty key; the fixed profile key is stamped
                // in here so that retries carry the same key.
                var request = profileRequest with { RequestUid = profileKey };
                var outcome = await Task.Run(() => services.SetProfile.InvokeAsync(who, request)).ConfigureAwait(true);
                if (Say(outcome) is { } lost)
                {
                    refusal = lost;
                    // The basis was already applied before the profile was refused. The page is
                    // re-read so it shows what stands. The refusal is set again because ReadAsync
                    // does not clear it, and it must survive the later Notify calls.
                    if (changed)
                    {
                        await ReadAsync(first: false).ConfigureAwait(true); // the page shows what held, with this notice
                        refusal = lost;
                        Notify(string.Empty);
                        PayChanged?.Invoke(this, EventArgs.Empty);
                    }

                    Notify(string.Empty);
                    return false;
                }

                changed |= outcome.Result!.Applied;
            }

            await ReadAsync(first: false).ConfigureAwait(true);
            if (kept is { } draft)
            {
                // The kept profile draft is put back only after the read, because the read's
                // baseline would otherwise overwrite it.
                RestoreProfile(draft);
            }

            notice = services.Localiser.Text(
                changed ? StaffMemberPayStringKeys.Saved : StaffMemberPayStringKeys.NothingChanged,
                new Dictionary<string, string> { ["name"] = FirstName() });
            services.Notifier?.Info(notice);
            Notify(string.Empty);
            if (changed)
            {
                PayChanged?.Invoke(this, EventArgs.Empty);
            }

            return true;
        }
        finally
        {
            busy = false;
            Notify(nameof(CanSave));
        }
    }

    // ---- The profile draft: leave with unsaved edits asks first, never silently.

    private ProfileDraft CaptureProfile() => new(weeklyOff, StandardField.Text, shiftText, overtimeOn, overtimeKind, MultipleField.Text, OvertimeAmountField.Text, paysOffs, paysOffsTouched);

    private void RestoreProfile(ProfileDraft draft)
    {
        // Fields are written straight through their backing members, skipping the setters, so
        // per-field messages are not cleared. One OnDraftChanged then recomputes the sentence and
        // dirty state.
        weeklyOff = draft.WeeklyOff;
        StandardField.Text = draft.Standard;
        shiftText = draft.Shift;
        overtimeOn = draft.OvertimeOn;
        overtimeKind = draft.OvertimeKind;
        MultipleField.Text = draft.Multiple;
        OvertimeAmountField.Text = draft.OvertimeAmount;
        paysOffs = draft.PaysOffs;
        paysOffsTouched = draft.PaysOffsTouched;
        OnDraftChanged();
        Notify(nameof(WeeklyOff));
        Notify(nameof(ShiftText));
        Notify(nameof(OvertimeOn));
        Notify(nameof(SelectedOvertimeKind));
        Notify(nameof(PaysOffs));
    }

    /// <summary>Puts the last shown values back — the «stay» branch; staleness is gone as well.</summary>
    public void Discard()
    {
        if (setup is null)
        {
            return;
        }

        notice = string.Empty;
        refusal = string.Empty;
        paysOffsTouched = false;
        TakeBaseline();
        Notify(string.Empty);
    }

    /// <summary>Carries the current rate into the change tool: its own its from-draft, the same permissions laws as the
    /// tab. OPENING neither holds nor releases the page; cancel leaves it as it was
    /// (changing is not giving up).</summary>
    public void BeginChange()
    {
        // Does nothing without the editing permission or before the first successful read. The
        // view-only dialogs can never open the tool.
        if (!canChange || setup is not { } shown)
        {
            return;
        }

        var current = shown.Current;
        var today = services.Today();
        changeBasis = BasisChoices.First(each => each.Kind == (current?.Kind ?? PayBasisKind.None));
        ChangeAmountField.Text = current is { Kind: not PayBasisKind.None } ? services.Formatter.Editable(current.Amount) : string.Empty;
        ChangeAmountField.ClearMessage();
        // The proposed start is today when there is no current rate or it started before today.
        // When the current rate starts today or later, the proposal is the next day. For example,
        // a rate from the 10th with today the 3rd proposes the 11th; with today the 12th it
        // proposes the 12th.
        changeFrom = current is null ? today : (current.EffectiveFrom < today ? today : current.EffectiveFrom.AddDays(1));
        changeFromMessage = string.Empty;
        changeError = string.Empty;
        changeOpen = true;
        Notify(string.Empty);
        // Raised after the tool is marked open, so the view can move focus into a dialog that is
        // already shown.
        AmountFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Put the day back into the page («now»; NULL means the default stands)
    /// and clear what the tool showed; the rest is the radio's business, re-read first at the top.</summary>
    private void PutPayBack()
    {
        // Gone from before the render: Nothing, the day, the field, no refusal.
        if (setup?.Current is not { } current)
        {
            return;
        }

        basis = BasisChoices.First(each => each.Kind == current.Kind);
        fromDate = current.EffectiveFrom;
        AmountField.Text = services.Formatter.Editable(current.Amount);
        AmountField.ClearMessage();
        fromMessage = string.Empty;
        OnDraftChanged();
    }

    private void OnChangeFieldChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(InputField.Text))
        {
            // Typing in the tool's amount clears its error and refreshes the sentence. It does not
            // touch the main draft, so the tab's Save state does not change.
            changeError = string.Empty;
            Notify(nameof(ChangeSentence));
            Notify(nameof(ChangeError));
            Notify(nameof(HasChangeError));
        }
    }

    private void OnFieldChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(InputField.Text))
        {
            OnDraftChanged();
        }
    }

    private void OnDraftChanged()
    {
        // Any edit clears the earlier outcome, so a notice or refusal never stays next to a draft
        // it does not describe.
        notice = string.Empty;
        refusal = string.Empty;
        fromMessage = string.Empty;
        SayDraft();
        Notify(nameof(Notice));
        Notify(nameof(HasNotice));
        Notify(nameof(Refusal));
        Notify(nameof(IsRefused));
        Notify(nameof(FromMessage));
        Notify(nameof(HasFromMessage));
        Notify(nameof(ShowsAmount));
        Notify(nameof(ShowsOvertime));
        Notify(nameof(ShowsPaysOffs));
        // PaysOffs follows the basis until it is touched, so a basis change has to re-announce it
        // as well.
        Notify(nameof(PaysOffs));
        Notify(nameof(PaysOffsText));
        Notify(nameof(ShowsWeeklyOffShops));
        Notify(nameof(ShowsStandardShops));
        Notify(nameof(IsDirty));
        Notify(nameof(ShowsCancel));
        Notify(nameof(CanSave));
    }

    // ---- Helpers.

    /// <summary>The default until touched, as the pay reads an unset choice: yes by the month, no otherwise.</summary>
    private bool DefaultPaysOffs() => basis?.Kind == PayBasisKind.Monthly;

    /// <summary>The first word of the person's name — the sentence's subject. The reading stays whole.</summary>
    private string FirstName()
    {
        // For a name with no space, or one that starts with a space before trimming, the whole
        // trimmed name is used. An empty name gives an empty string.
        var trimmed = personName.Trim();
        var space = trimmed.IndexOf(' ', StringComparison.Ordinal);
        return space > 0 ? trimmed[..space] : trimmed;
    }

    // ---- Typing rules.

    private bool TryAmount(bool report, out Money amount) => TryAmount(AmountField, report, out amount);

    private bool TryAmount(InputField field, bool report, out Money amount)
    {
        amount = Money.Zero(services.Currency);
        // Zero and negative amounts are refused. A pay rate has to be strictly positive.
        if (field.TryGetMoney(services.Currency, out var read) && !read.IsZero && !read.IsNegative)
        {
            amount = read;
            return true;
        }

        if (report)
        {
            // With report false the field is left unmarked. The sentence calls it this way so that
            // it can test the amount without flagging the field while the user types.
            field.Refuse(services.Localiser.Text(
                StaffMemberPayStringKeys.RefuseAmount,
                new Dictionary<string, string> { ["name"] = FirstName() }));
        }

        return false;
    }

    /// <summary>The working day gate: a whole minute, within the day.</summary>
    private bool TryMinutes(InputField field, bool report, out int minutes)
    {
        minutes = 0;
        if (field.TryGetNumber(out var hours))
        {
            // Hours are turned into minutes and must land on a whole minute from 1 to 1440. For
            // example, 7.5 gives 450 and is taken, 8.33 gives 499.8 and is refused, and 25 gives
            // 1500 and is refused.
            var whole = hours * 60m;
            if (whole == decimal.Truncate(whole) && whole is >= 1 and <= 1440)
            {
                minutes = (int)whole;
                return true;
            }
        }

        if (report)
        {
            field.Refuse(services.Localiser.Text(StaffMemberPayStringKeys.RefuseHours));
        }

        return false;
    }

    private bool CheckBasis(PersonPaySetup shown, out Money amount, out DateOnly from)
    {
        amount = Money.Zero(services.Currency);
        from = fromDate ?? services.Today();
        var ok = true;
        if (basis?.Kind is not null and not PayBasisKind.None && !TryAmount(true, out amount))
        {
            ok = false;
        }

        // A missing From date is refused here even though the send falls back to today, so a basis
        // change always carries a date the user saw.
        if (fromDate is not { } typed)
        {
            fromMessage = services.Localiser.Text(StaffMemberPayStringKeys.RefuseFromMissing);
            ok = false;
        }
        else if (shown.PaidThrough is { } paidThrough && typed <= paidThrough)
        {
            fromMessage = PaidThroughSentence(paidThrough);
            ok = false;
        }

        return ok;
    }

    private string PaidThroughSentence(DateOnly paidThrough) => services.Localiser.Text(
        StaffMemberPayStringKeys.RefusePaidThrough,
        new Dictionary<string, string> { ["date"] = services.Formatter.BusinessDate(paidThrough) });

    /// <summary>The profile's typed reading.</summary>
    private bool TryProfile(PersonPaySetup shown, out SetPayProfile? request)
    {
        request = null;
        var prof = shown.Profile;
        var ok = true;

        IReadOnlyList<DayOfWeek> set = WeekdaySet.Days(weeklyOff);
        // All seven days off leaves no working day. That is refused, and the sentence treats the
        // same case as one it cannot write.
        if (set.Count >= 7)
        {
            weeklyOffMessage = services.Localiser.Text(StaffMemberPayStringKeys.RefuseNoWorkingDay);
            ok = false;
        }

        // &= keeps every check running after an earlier failure, so each bad field gets its own
        // message in one pass.
        ok &= TryMinutes(StandardField, true, out var minutes);
        ok &= TryShift(true, out var shift);
        decimal? multiple = null;
        Money? overtimeAmount = null;
        if (ShowsOvertime && overtimeOn)
        {
            if (ShowsMultiple)
            {
                // The multiple must be above zero and at most ten. For example, 1.5 is taken,
                // while 0 or 12 is refused.
                if (MultipleField.TryGetNumber(out var times) && times > 0 && times <= 10m)
                {
                    multiple = times;
                }
                else
                {
                    MultipleField.Refuse(services.Localiser.Text(StaffMemberPayStringKeys.RefuseMultiple));
                    ok = false;
                }
            }
            else if (OvertimeAmountField.TryGetMoney(services.Currency, out var typed) && !typed.IsZero && !typed.IsNegative)
            {
                overtimeAmount = typed;
            }
            else
            {
                OvertimeAmountField.Refuse(services.Localiser.Text(StaffMemberPayStringKeys.RefuseOvertimeAmount));
                ok = false;
            }
        }
        else if (!ShowsOvertime)
        {
            multiple = prof.OvertimeMultiplier;
            overtimeAmount = prof.OvertimeAmountPerHour;
        }

        if (!ok)
        {
            return false;
        }

        // A value that still equals what the shops set, and was marked as the shops' value, is
        // sent as null so that it keeps following the shops instead of being fixed for this
        // person.
        var shopsSet = prof.WeeklyOffIsShops && weeklyOff == WeekdaySet.From(prof.WeeklyOffDays);
        var shopsMinutes = prof.StandardIsShops && minutes == prof.StandardMinutes;
        // An untouched checkbox resends the stored choice, or null when the stored one was the
        // default, so that the default keeps applying.
        bool? pays = paysOffsTouched ? paysOffs : prof.PaysIsDefault ? null : prof.PaysWeekOffsAndHolidays;
        request = new SetPayProfile(
            staffUid,
            shopsSet ? null : set,
            shopsMinutes ? null : minutes,
            shift,
            multiple,
            overtimeAmount,
            pays,
            Guid.Empty);
        return true;
    }

    // ---- The sentence: this month's pay is a rate times the work done, the worked example
    // checks itself, no invented numbers, the engine's offs-pay reading — PayExample / PayExampleTests.

    private void SayDraft()
    {
        var localiser = services.Localiser;
        var formatter = services.Formatter;
        var kind = basis?.Kind ?? PayBasisKind.None;
        AmountSuffix = SuffixOf(kind);
        Sentence = SentenceFor(kind, AmountField);
        Notify(nameof(Sentence));
        Notify(nameof(AmountSuffix));
        Aside = setup?.Current is { } current
            ? localiser.Text(StaffMemberPayStringKeys.AsideFrom, new Dictionary<string, string>
                { ["date"] = formatter.BusinessDate(current.EffectiveFrom) })
            : localiser.Text(StaffMemberPayStringKeys.AsideNone);
        Notify(nameof(Aside));
    }

    private string SuffixOf(PayBasisKind kind) => kind switch
    {
        PayBasisKind.Monthly => services.Localiser.Text(StaffMemberPayStringKeys.SuffixMonth),
        PayBasisKind.Weekly => services.Localiser.Text(StaffMemberPayStringKeys.SuffixWeek),
        PayBasisKind.Day => services.Localiser.Text(StaffMemberPayStringKeys.SuffixDay),
        PayBasisKind.Hour => services.Localiser.Text(StaffMemberPayStringKeys.SuffixHour),
        _ => string.Empty,
    };

    private string SentenceFor(PayBasisKind kind, InputField field)
    {
        var localiser = services.Localiser;
        // The paid or unpaid wording is worked out before the None check. Only the day and hour
        // sentences use it.
        var paysOffKey = PaysOffs ? StaffMemberPayStringKeys.OffsPaid : StaffMemberPayStringKeys.OffsUnpaid;
        var paysOff = localiser.Text(paysOffKey);
        if (kind == PayBasisKind.None)
        {
            return localiser.Text(StaffMemberPayStringKeys.SentenceNone, new Dictionary<string, string> { ["name"] = FirstName() });
        }

        // With report false, a half-typed amount gives the "type an amount" prompt and no field
        // error.
        var standing = TryAmount(field, false, out var amount);
        if (!standing)
        {
            return localiser.Text(StaffMemberPayStringKeys.SentenceTypeAmount);
        }

        if (kind is PayBasisKind.Day or PayBasisKind.Hour)
        {
            var daysKey = kind == PayBasisKind.Day ? StaffMemberPayStringKeys.SentenceDay : StaffMemberPayStringKeys.SentenceHour;
            return localiser.Text(daysKey, new Dictionary<string, string>
            {
                ["rate"] = services.Formatter.Amount(amount),
                ["offs"] = paysOff,
            });
        }

        return FixedSalarySentence(kind, amount);
    }

    /// <summary>The worked example of a fixed salary — month and week,
    /// the engine's dividends and its own formatters; nothing when the profile cannot pay at all.</summary>
    private string FixedSalarySentence(PayBasisKind kind, Money salary)
    {
        var localiser = services.Localiser;
        var formatter = services.Formatter;
        var rules = services.Rules();
        var set = WeekdaySet.Days(weeklyOff);
        // A profile with no working day cannot be divided, so the prompt is shown instead of an
        // example.
        if (set.Count >= 7)
        {
            return localiser.Text(StaffMemberPayStringKeys.SentenceTypeAmount);
        }

        var today = services.Today();
        // The example is worked for the current month, using the rules and days off in the draft.
        // A null result means the engine cannot produce a rate, and the prompt stands in.
        var example = PayExample.AbsentDays(kind, salary, rules, set, today.Year, today.Month, 1);
        if (example is null)
        {
            return localiser.Text(StaffMemberPayStringKeys.SentenceTypeAmount);
        }

        var words = new Dictionary<string, string>
        {
            ["rate"] = PayExample.RateText(example.Rate, services.Currency, formatter),
            ["salary"] = formatter.Amount(salary),
            ["divisor"] = formatter.Count(example.Divisor),
        };
        if (kind == PayBasisKind.Weekly)
        {
            return localiser.Text(StaffMemberPayStringKeys.SentenceWeek, words);
        }

        // Month sentences differ by the month split rule, because the divisor counts calendar days
        // in one mode and working days in the other.
        return localiser.Text(
            rules.Split == MonthSplitMode.CalendarMonths ? StaffMemberPayStringKeys.SentenceMonthCalendar : StaffMemberPayStringKeys.SentenceMonth,
            words);
    }

    // ---- History.

    /// <summary>The newest / oldest toggle on the history column — a view choice over the same rows.</summary>
    public ListSortDirection HistorySortDirection => historyNewestFirst ? ListSortDirection.Descending : ListSortDirection.Ascending;

    /// <summary>Flips the history to the clicked column's direction — newest first and oldest first are the two orders the tab offers.</summary>
    public void SortHistory(ListSortDirection direction)
    {
        // The toggle's «Descending» is the history's newest-first — a view choice over the same rows.
        // Ascending (the toggle's other face) is the oldest first; the translation keys keep their names.
        var newestFirst = direction == ListSortDirection.Descending;
        if (newestFirst == historyNewestFirst)
        {
            return;
        }

        historyNewestFirst = newestFirst;
        Notify(nameof(HistorySortDirection));
        // A new order starts again at the first page, so the user does not land mid-list in the
        // other direction.
        HistoryPaging.PageIndex = 0;
        RebuildHistory();
    }

    private void RebuildHistory()
    {
        if (setup is not { } shown)
        {
            HistoryPaging.Clear();
            return;
        }

        var rows = new List<PayHistoryRowViewModel>();
        var localiser = services.Localiser;
        var formatter = services.Formatter;
        var ordered = historyNewestFirst
            ? shown.History.OrderByDescending(each => each.EffectiveFrom).ThenByDescending(each => each.Revision)
            : shown.History.OrderBy(each => each.EffectiveFrom).ThenBy(each => each.Revision);
        foreach (var row in ordered)
        {
            var text = row.Kind switch
            {
                PayBasisKind.Monthly => localiser.Text(
                    StaffMemberPayStringKeys.HistoryMonth,
                    new Dictionary<string, string> { ["amount"] = formatter.Amount(row.Amount) }),
                PayBasisKind.Weekly => localiser.Text(
                    StaffMemberPayStringKeys.HistoryWeek,
                    new Dictionary<string, string> { ["amount"] = formatter.Amount(row.Amount) }),
                PayBasisKind.Day => localiser.Text(
                    StaffMemberPayStringKeys.HistoryDay,
                    new Dictionary<string, string> { ["amount"] = formatter.Amount(row.Amount) }),
                PayBasisKind.Hour => localiser.Text(
                    StaffMemberPayStringKeys.HistoryHour,
                    new Dictionary<string, string> { ["amount"] = formatter.Amount(row.Amount) }),
                _ => localiser.Text(StaffMemberPayStringKeys.HistoryNone),
            };
            rows.Add(new PayHistoryRowViewModel(
                formatter.BusinessDate(row.EffectiveFrom),
                text,
                row.SetByName,
                !row.Stands,
                localiser.Text(StaffMemberPayStringKeys.HistoryCorrection),
                row.EffectiveFrom));
        }

        HistoryPaging.Replace(rows, true);
        Notify(nameof(HasNoHistory));
        Notify(nameof(HistoryEmptyText));
    }

    /// <summary>The worder for the guarded reads. A failed read has no last shown value to stay with, so
    /// its failed tag keeps the failure presentation (reused, never duplicated).</summary>
    private string? Say(GuardedOutcome<StaffPayOutcome> outcome) =>
        StaffPayGuardText.Refusal(
            outcome.Verdict,
            outcome.Result,
            services.Localiser,
            StaffMemberPayStringKeys.RefusedNotPermitted,
            StaffMemberPayStringKeys.RefusedLocked,
            StaffMemberPayStringKeys.RefusedFailed);

    private readonly record struct ProfileDraft(
        Weekdays WeeklyOff,
        string Standard,
        string Shift,
        bool OvertimeOn,
        OvertimeKindChoice? OvertimeKind,
        string Multiple,
        string OvertimeAmount,
        bool PaysOffs,
        bool PaysOffsTouched);
}

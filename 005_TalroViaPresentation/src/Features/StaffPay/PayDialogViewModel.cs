/*
 * Runs the pay dialog for one staff member: it loads an estimate of pay owed up to a chosen date,
 * lets the user adjust advance recovery, loan instalment, the amount paid now and extra lines, and
 * then makes the payslip. OpenAsync resets all per-person state and then calls ReadAsync.
 * ReadAsync fetches the estimate, and ReadHeldAsync looks up the first held day so the user can
 * either enter a missing exit time or pay up to the day before it. Recompute turns the typed
 * amounts into a settlement through PaySettlements.Resolve, and SaveAsync sends that settlement. A
 * shared generation counter lets late async results be discarded once a newer read, Cancel or
 * Dispose has happened.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>The form behind Pay.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed partial class PayDialogViewModel : PayFormViewModel, IDisposable
{
    /// <summary>
    /// Builds the working rows and the per-loan instalment lines from an estimate and a settlement.
    /// </summary>
    private readonly PayWorkingRows workingRows;
    private Guid staffUid;
    private DateOnly to;
    /// <summary>
    /// Last estimate that was accepted. It stays null until a read succeeds, and most Shows and Can
    /// properties read from it.
    /// </summary>
    private PayEstimate? estimate;
    /// <summary>
    /// working is resolved from recover and instalment only, with pay now left null, and feeds the
    /// rows. settlement also includes pay now; CanSave needs it and SaveAsync sends it.
    /// </summary>
    private PaySettlement? working;
    private PaySettlement? settlement;
    /// <summary>
    /// Once the user edits a field its flag is set, and defaults no longer overwrite that field.
    /// Changing the date or the tick, or opening the dialog again, clears the flags.
    /// </summary>
    private bool recoverTouched;
    private bool instalmentTouched;
    private bool payNowTouched;
    /// <summary>
    /// Sent with MakePayslip and renewed on each open, so every opening of the dialog carries its
    /// own key.
    /// </summary>
    private Guid requestKey;
    /// <summary>
    /// ReadAsync, Cancel and Dispose each increment this. Every awaited read compares the value it
    /// captured and drops its result if the value has moved on.
    /// </summary>
    private int generation;
    private bool loaded;
    private bool disposed;
    private TimeOnly? leftValue;
    private bool fixBusy;
    /// <summary>
    /// Sent with SetDayTimes and replaced after each exit time is saved successfully.
    /// </summary>
    private Guid fixKey;
    /// <summary>
    /// Entry minute of the last open pair on the first held day, or null. It is passed to the row
    /// builder.
    /// </summary>
    private int? heldEntryMinute;
    /// <summary>
    /// Day before the first held day, offered as an alternative pay-up-to date, together with what
    /// would be paid for it when that is known.
    /// </summary>
    private DateOnly? insteadDay;
    private Money? insteadAmount;
    /// <summary>
    /// Set by any property change on a line editor or by removing a line. It is cleared at the
    /// start of each ReadAsync.
    /// </summary>
    private bool dirtyLines;
    private string name = string.Empty;
    private string basisText = string.Empty;
    private string recoverText = string.Empty;
    private string instalmentText = string.Empty;
    private string payNowText = string.Empty;
    private string loadFailure = string.Empty;
    private string planRefusal = string.Empty;
    private string upToMessage = string.Empty;
    private string payNowMessage = string.Empty;
    private string accountMessage = string.Empty;
    private string recoverMessage = string.Empty;
    private string instalmentMessage = string.Empty;
    private string linesMessage = string.Empty;
    private string leftText = string.Empty;
    private string fixError = string.Empty;
    /// <summary>
    /// Becomes false when reading the held day is not executed. The dialog then shows the no-fix
    /// state in place of the exit-time entry.
    /// </summary>
    private bool canFixHeld = true;
    private IReadOnlyList<WorkingRow> rows = Array.Empty<WorkingRow>();
    private bool includeNotMarked = true;

    public ObservableCollection<PayLineEditorViewModel> Lines { get; } = new ObservableCollection<PayLineEditorViewModel>();

    public string Title { get; private set; } = string.Empty;

    public string CardTitle { get; private set; } = string.Empty;

    public string CardCaption { get; private set; } = string.Empty;

    public string UpToHint { get; private set; } = string.Empty;

    public string RecoverHint { get; private set; } = string.Empty;

    public string InstalmentHint { get; private set; } = string.Empty;

    public IReadOnlyList<string> InstalmentBreakdown { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// The date starts at today, and Open later replaces it with the caller's date.
    /// </summary>
    public PayDialogViewModel(StaffPayPageServices services, PayWording wording, IPayPageHost host)
        : base(services, wording, host)
    {
        workingRows = new PayWorkingRows(wording);
        to = services.Today();
        Resolve();
    }

    public IInputRule DateRule => Wording.DateRule;

    public TimeRule TimeRule => Wording.TimeRule;

    public IReadOnlyList<WorkingRow> WorkingRows => rows;

    public Guid StaffUid => staffUid;

    /// <summary>Reads one day of this person's attendance, the day a held pay waits on.</summary>
    private Task<GuardedOutcome<StaffPayView<AttendanceDayDetail>>> ReadDayAsync(
        UserActor actor, DateOnly day, CancellationToken cancellationToken)
        => Services.ReadDay.InvokeAsync(actor, new AttendanceDayRequest(staffUid, day), cancellationToken);

    /// <summary>
    /// The form shows only once a read has succeeded. Loading means open, not loaded and no failure
    /// text.
    /// </summary>
    public bool ShowsForm => IsOpen && loaded;

    public bool IsLoading => IsOpen && !loaded && loadFailure.Length == 0;

    public string LoadFailure => loadFailure;

    public bool HasLoadFailure => loadFailure.Length > 0;

    public string PlanRefusal => planRefusal;

    public bool HasPlanRefusal => planRefusal.Length > 0;

    /// <summary>
    /// A plan refusal from the estimate keeps the form visible but hides the working, recover,
    /// instalment and payment sections.
    /// </summary>
    public bool ShowsWorking => ShowsForm && !HasPlanRefusal;

    public DateOnly? SelectedDate
    {
        get => to;
        set
        {
            // A null value or the same day is ignored, so setting the date again does not trigger
            // a new read.
            if (value is not { } day || day == to)
            {
                return;
            }

            to = day;
            // A new date means a new estimate, so the user's edits are dropped and its defaults
            // apply. The read is started without awaiting it.
            recoverTouched = false;
            instalmentTouched = false;
            payNowTouched = false;
            Notify(nameof(SelectedDate));
            Notify(nameof(IsToday));
            Notify(nameof(CanGoWeekEnd));
            Notify(nameof(CanGoMonthEnd));
            _ = ReadAsync();
        }
    }

    public bool IsToday => to == Services.Today();

    public bool ShowsNotMarkedTick
    {
        get
        {
            if (!ShowsWorking)
            {
                return false;
            }

            // The tick is offered only when the estimate lists at least one tick day.
            return estimate?.TickDays is { } days && days.Count > 0;
        }
    }

    public string NotMarkedTickText
    {
        get
        {
            var read = estimate;
            if (read is null)
            {
                return string.Empty;
            }

            return Wording.Plural(StaffPayRoundTwoStringKeys.NotMarkedTick, read.TickDays.Count);
        }
    }

    public string NotMarkedTickHint => Wording.Text(StaffPayRoundTwoStringKeys.NotMarkedTickHint);

    public bool IncludeNotMarkedDays
    {
        get => includeNotMarked;
        set
        {
            if (value == includeNotMarked)
            {
                return;
            }

            // settlement is cleared so CanSave stays false until the read started below has
            // recomputed it.
            includeNotMarked = value;
            recoverTouched = false;
            instalmentTouched = false;
            payNowTouched = false;
            settlement = null;
            Notify(nameof(IncludeNotMarkedDays));
            Notify(nameof(CanSave));
            _ = ReadAsync();
        }
    }

    public string UpToMessage => upToMessage;

    /// <summary>
    /// Pay is held when the estimate lists any held day. While held, recover, instalment and
    /// payment are hidden and saving is blocked.
    /// </summary>
    public bool IsHeld => estimate?.HeldDays is { } days && days.Count > 0;

    public bool ShowsRecover
    {
        get
        {
            if (ShowsWorking && !IsHeld && estimate is { } read)
            {
                // Advance recovery is offered only while an advance balance greater than zero is
                // outstanding.
                return read.Balances.Advance.ScaledUnits > 0L;
            }

            return false;
        }
    }

    public string RecoverText
    {
        get => recoverText;
        set
        {
            // Typing recomputes locally without a server read, and it marks the field as touched
            // so its default is not restored.
            recoverText = value ?? string.Empty;
            recoverTouched = true;
            Notify(nameof(RecoverText));
            Recompute();
        }
    }

    public string RecoverMessage => recoverMessage;

    public bool ShowsInstalment
    {
        get
        {
            if (ShowsWorking && !IsHeld && estimate is { } read)
            {
                // The instalment field shows only while a loan balance greater than zero remains.
                return read.Balances.Loan.ScaledUnits > 0L;
            }

            return false;
        }
    }

    public string InstalmentText
    {
        get => instalmentText;
        set
        {
            instalmentText = value ?? string.Empty;
            instalmentTouched = true;
            Notify(nameof(InstalmentText));
            Recompute();
        }
    }

    public string InstalmentMessage => instalmentMessage;

    public bool ShowsPayment => ShowsWorking && !IsHeld;

    public string PayNowText
    {
        get => payNowText;
        set
        {
            payNowText = value ?? string.Empty;
            payNowTouched = true;
            Notify(nameof(PayNowText));
            Recompute();
        }
    }

    public string PayNowMessage => payNowMessage;

    public string AccountMessage => accountMessage;

    public bool HasAccountMessage => accountMessage.Length > 0;

    /// <summary>
    /// Empty when no account is selected or the account has no known balance, which also hides the
    /// balance line.
    /// </summary>
    public string AccountBalanceText
    {
        get
        {
            if (SelectedAccount?.Balance is not { } balance)
            {
                return string.Empty;
            }

            return Wording.Text(StaffPayStringKeys.PayBalanceIn, ("amount", Wording.Money(balance)));
        }
    }

    public bool HasAccountBalance => AccountBalanceText.Length > 0;

    public string LinesMessage => linesMessage;

    public bool HasLinesMessage => linesMessage.Length > 0;

    public bool HasInstalmentBreakdown => ShowsInstalment && InstalmentBreakdown.Count > 0;

    private DateOnly WeekEnd
    {
        get
        {
            var today = Services.Today();
            // Counts days since the start of the week; the double modulo keeps the result
            // non-negative because C# % can return negatives. With Monday first and today
            // Wednesday, (3-1)%7 gives 2, and today minus 3 is the previous Sunday. With today
            // Sunday, (0-1)%7 gives -1, +7 gives 6, and today minus 7 is also a Sunday, the end of
            // the last complete week.
            var intoWeek = (((int)today.DayOfWeek - (int)Services.FirstDayOfWeek()) % 7 + 7) % 7;
            return today.AddDays(-intoWeek - 1);
        }
    }

    private DateOnly MonthEnd
    {
        get
        {
            var today = Services.Today();
            // Day before the first of the current month, which is the last day of the previous
            // month. On 10 March this gives the last day of February.
            return new DateOnly(today.Year, today.Month, 1).AddDays(-1);
        }
    }

    public bool ShowsShortcuts => ShowsForm;

    public string WeekEndText => Wording.Text(StaffPayRoundTwoStringKeys.UpToWeekEnd, ("date", Wording.ShortDate(WeekEnd)));

    public string MonthEndText => Wording.Text(StaffPayRoundTwoStringKeys.UpToMonthEnd, ("date", Wording.ShortDate(MonthEnd)));

    public bool CanGoWeekEnd
    {
        get
        {
            // Disabled while closed or busy, or when that date is already selected.
            if (!IsOpen || IsBusy || WeekEnd == to)
            {
                return false;
            }

            // Allowed when there is no estimate or no start date; otherwise the shortcut must not
            // fall before the period's start.
            return estimate?.From is not { } start || WeekEnd >= start;
        }
    }

    public bool CanGoMonthEnd
    {
        get
        {
            if (!IsOpen || IsBusy || MonthEnd == to)
            {
                return false;
            }

            return estimate?.From is not { } start || MonthEnd >= start;
        }
    }

    public void GoWeekEnd()
    {
        SelectedDate = WeekEnd;
    }

    public void GoMonthEnd()
    {
        SelectedDate = MonthEnd;
    }

    public bool ShowsFix => ShowsWorking && IsHeld && canFixHeld;

    public bool ShowsNoFix => ShowsWorking && IsHeld && !canFixHeld;

    public string LeftAtLabel
    {
        get
        {
            // Uses only the first held day, the same day that SaveExitAsync fixes.
            if (estimate is not { HeldDays: { Count: > 0 } held })
            {
                return string.Empty;
            }

            return Wording.Text(StaffPayStringKeys.HeldLeftAt, ("date", Wording.ShortDate(held[0])));
        }
    }

    public string LeftText
    {
        get => leftText;
        set
        {
            leftText = value ?? string.Empty;
            Notify(nameof(LeftText));
        }
    }

    public TimeOnly? LeftValue
    {
        get => leftValue;
        set
        {
            leftValue = value;
            Notify(nameof(LeftValue));
        }
    }

    public string FixError => fixError;

    public bool HasFixError => fixError.Length > 0;

    public bool IsFixIdle => !fixBusy;

    public string InsteadText
    {
        get
        {
            if (insteadDay is not { } day)
            {
                return string.Empty;
            }

            var first = PayWording.FirstName(name);
            // Two wordings are used: one with the amount when the earlier estimate could be
            // settled, and one without it otherwise.
            if (insteadAmount is not { } amount)
            {
                return Wording.Text(StaffPayStringKeys.HeldInsteadNoAmount, ("first", first), ("date", Wording.ShortDate(day)));
            }

            return Wording.Text(StaffPayStringKeys.HeldInstead, ("first", first), ("date", Wording.ShortDate(day)), ("amount", Wording.Money(amount)));
        }
    }

    public string InsteadButton
    {
        get
        {
            if (insteadDay is not { } day)
            {
                return string.Empty;
            }

            return Wording.Text(StaffPayStringKeys.HeldInsteadButton, ("date", Wording.ShortDate(day)));
        }
    }

    public string MakeText
    {
        get
        {
            // Held pay shows its own caption. With no settlement or nothing paid now, the caption
            // says pay later; otherwise it shows the amount paid.
            if (IsHeld)
            {
                return Words["footer_make_held"];
            }

            var made = settlement;
            if (made is null || made.PaidNow.IsZero)
            {
                return Words["footer_make_later"];
            }

            return Wording.Text(StaffPayStringKeys.MakePay, ("amount", Wording.Money(made.PaidNow)));
        }
    }

    /// <summary>
    /// Any field message blocks saving, including the lines message set by TypedLines and the
    /// short-balance message set in Recompute.
    /// </summary>
    public bool CanSave =>
        IsOpen && loaded && !IsBusy && !HasPlanRefusal && !IsHeld && settlement is not null
        && payNowMessage.Length == 0 && accountMessage.Length == 0 && recoverMessage.Length == 0
        && instalmentMessage.Length == 0 && linesMessage.Length == 0;

    public async Task OpenAsync(Guid person, string personName, string basis, DateOnly upTo, CancellationToken cancellationToken = default)
    {
        // Needs the pay permission and does nothing while a save is in progress.
        if (!Services.Permissions.Has(Permissions.PayPay) || IsBusy)
        {
            return;
        }

        // Every per-person field is reset, so nothing from a previous person carries over into
        // this opening.
        staffUid = person;
        name = personName;
        basisText = basis;
        to = upTo;
        estimate = null;
        working = null;
        settlement = null;
        loaded = false;
        loadFailure = string.Empty;
        planRefusal = string.Empty;
        recoverText = string.Empty;
        instalmentText = string.Empty;
        payNowText = string.Empty;
        recoverTouched = false;
        instalmentTouched = false;
        payNowTouched = false;
        includeNotMarked = true;
        leftText = string.Empty;
        leftValue = null;
        fixError = string.Empty;
        heldEntryMinute = null;
        canFixHeld = true;
        insteadDay = null;
        insteadAmount = null;
        rows = Array.Empty<WorkingRow>();
        Lines.Clear();
        dirtyLines = false;
        ClearMessages();
        SetError(string.Empty);
        SetSentence(string.Empty, string.Empty, InlineNoticeTone.Positive);
        // Fresh keys for this opening: one for making the payslip and one for fixing exit times.
        requestKey = Services.NewKey();
        fixKey = Services.NewKey();
        IsOpen = true;
        Resolve();
        Refresh();
        // Accounts are awaited before the first estimate read, so the first Recompute runs after
        // they have loaded.
        await LoadAccountsAsync(cancellationToken).ConfigureAwait(true);
        await ReadAsync(cancellationToken).ConfigureAwait(true);
    }

    public Task CommitLinesAsync()
    {
        // Rereads only when some line changed since the last read.
        if (!dirtyLines)
        {
            return Task.CompletedTask;
        }

        return ReadAsync();
    }

    public void AddLine()
    {
        if (!IsOpen || IsBusy)
        {
            return;
        }

        // Every property change on the new line marks the lines dirty, but no read starts until
        // the lines are committed or saved.
        var line = new PayLineEditorViewModel();
        line.PropertyChanged += (_, _) => dirtyLines = true;
        Lines.Add(line);
        Notify(nameof(Lines));
    }

    public Task RemoveLineAsync(PayLineEditorViewModel line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Removing a line rereads at once. A null line throws before anything changes.
        Lines.Remove(line);
        dirtyLines = true;
        return ReadAsync();
    }

    public void GoToday()
    {
        SelectedDate = Services.Today();
    }

    public void PayUpToInstead()
    {
        // Does nothing when no earlier day is on offer.
        if (insteadDay is { } day)
        {
            SelectedDate = day;
        }
    }

    public override async Task SaveAsync()
    {
        // With uncommitted line edits the press only rereads, so the user sees the new estimate
        // and must press again to save.
        if (dirtyLines && IsOpen && !IsBusy)
        {
            await ReadAsync().ConfigureAwait(true);
            return;
        }

        // The settlement must come from the latest successful Recompute.
        if (!CanSave || settlement is not { } made)
        {
            return;
        }

        SetBusy(true);
        SetError(string.Empty);
        try
        {
            var actor = Services.Actors.BeginActionAs();
            var (additions, deductions) = TypedLines();
            var command = new MakePayslip(staffUid, to, requestKey)
            {
                Additions = additions,
                Deductions = deductions,
                RecoverAdvance = ShowsRecover ? made.Recovered : null,
                LoanInstalment = ShowsInstalment ? made.Instalment : null,
                PayNow = made.PaidNow,
                AccountUid = made.PaidNow.IsZero ? null : SelectedAccount?.Uid,
                IncludeNotMarkedDays = includeNotMarked,
            };

            // Saving is not tied to any cancellation token, so closing the dialog does not stop a
            // save already sent.
            var outcome = await Services.MakeAndPay.InvokeAsync(actor, command, CancellationToken.None).ConfigureAwait(true);
            // Both the guard outcome and the verdict of the result can refuse. The first refusal
            // found becomes the error.
            var refusal = Wording.Refusal(outcome) ?? Wording.Refusal(outcome.Result.Verdict);
            if (refusal != null)
            {
                SetError(refusal);
                return;
            }

            // With nothing paid, the notice reports what is still owed after the payslip;
            // otherwise it reports the paid amount and the account.
            var notice = made.PaidNow.IsZero
                ? Wording.Text(
                    StaffPayStringKeys.NoticeMadeOnly,
                    ("number", outcome.Result.DocumentNumber),
                    ("name", name),
                    ("amount", Wording.Money(made.After.Owed)))
                : Wording.Text(
                    StaffPayStringKeys.NoticePaid,
                    ("number", outcome.Result.DocumentNumber),
                    ("name", name),
                    ("amount", Wording.Money(made.PaidNow)),
                    ("account", SelectedAccount?.Name ?? string.Empty));
            Host.NoticeWithPayslip(notice, new PayslipRef(outcome.Result.Uid, outcome.Result.DocumentNumber, name));
            // The dialog closes only on success. Errors keep it open with the message shown.
            IsOpen = false;
            Host.Changed();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure other than running out of memory shows the generic save-failed text, and
            // the busy state is cleared in finally.
            SetError(Services.Localiser.Text(StaffPayStringKeys.SaveFailed));
        }
        finally
        {
            SetBusy(false);
        }
    }

    public async Task SaveExitAsync()
    {
        // Works only while a held day exists and no other fix is running.
        if (fixBusy || estimate is not { HeldDays: { Count: > 0 } heldDays })
        {
            return;
        }

        var day = heldDays[0];
        // The user may have typed a time without it being parsed yet, so the text is read here
        // before the value is checked.
        if (!leftValue.HasValue && leftText.Trim().Length > 0)
        {
            var typed = default(TimeOnly);
            if (Wording.TimeRule.TryRead(leftText, out typed))
            {
                LeftValue = typed;
            }
        }

        if (leftValue is not { } left)
        {
            // The message says either that the typed text is not a time or that an exit time is
            // needed.
            SetFixError(leftText.Trim().Length > 0
                ? Services.Localiser.Text(InputStringKeys.NotATime)
                : Wording.Text(StaffPayStringKeys.HeldNeedsTime, ("first", PayWording.FirstName(name))));
            return;
        }

        fixBusy = true;
        Notify(nameof(IsFixIdle));
        SetFixError(string.Empty);
        try
        {
            var actor = Services.Actors.BeginActionAs();
            // The day is read fresh so that the pairs sent back match what is stored now.
            var dayRead = await Task.Run(() => ReadDayAsync(actor, day, CancellationToken.None)).ConfigureAwait(true);
            var refusal = Wording.Refusal(dayRead) ?? (dayRead.Result is { } view ? Wording.Refusal(view.Verdict) : null);
            if (refusal != null || dayRead.Result?.Value is not { } detail)
            {
                SetFixError(refusal ?? Services.Localiser.Text(StaffPayStringKeys.SaveFailed));
                return;
            }

            // The loop keeps the last pair that has an entry but no exit, not the first one.
            var open = -1;
            for (var index = 0; index < detail.Pairs.Count; index++)
            {
                if (detail.Pairs[index].InMinute.HasValue && !detail.Pairs[index].OutMinute.HasValue)
                {
                    open = index;
                }
            }

            if (open < 0)
            {
                // With no open pair left there is nothing to fix, so the dialog only rereads the
                // estimate.
                await ReadAsync().ConfigureAwait(true);
                return;
            }

            var leftMinute = left.Hour * 60 + left.Minute;
            var inMinute = detail.Pairs[open].InMinute!.Value;
            // Times are counted in minutes since midnight. An exit earlier than the entry counts
            // as the next day: entry 22:00 is 1320, and exit 06:30 is 390, stored as
            // 390+1440=1830.
            var outMinute = leftMinute < inMinute ? leftMinute + 1440 : leftMinute;
            var pairs = new List<DayPair>();
            for (var index = 0; index < detail.Pairs.Count; index++)
            {
                var pair = detail.Pairs[index];
                // Every pair is copied unchanged except the open one, which receives the exit
                // minute.
                pairs.Add(new DayPair(pair.InMinute, index == open ? outMinute : pair.OutMinute));
            }

            var outcome = await Services.SetTimes
                .InvokeAsync(actor, new SetDayTimes(staffUid, day, pairs, fixKey), CancellationToken.None)
                .ConfigureAwait(true);
            refusal = Wording.Refusal(outcome) ?? Wording.Refusal(outcome.Result.Verdict);
            if (refusal != null)
            {
                SetFixError(refusal);
                return;
            }

            Host.Notice(Wording.Text(StaffPayStringKeys.NoticeExitSaved, ("name", name), ("date", Wording.ShortDate(day))));
            leftText = string.Empty;
            leftValue = null;
            // A new key makes the next fix a separate request from the one just saved.
            fixKey = Services.NewKey();
            Notify(nameof(LeftText));
            Notify(nameof(LeftValue));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SetFixError(Services.Localiser.Text(StaffPayStringKeys.SaveFailed));
            return;
        }
        finally
        {
            fixBusy = false;
            Notify(nameof(IsFixIdle));
        }

        // Runs only after a successful save, because the error paths return earlier. The estimate
        // is reread so the held state can clear.
        await ReadAsync().ConfigureAwait(true);
    }

    public override void Cancel()
    {
        // Bumping the generation makes any read in flight drop its result after the dialog is
        // cancelled.
        generation++;
        base.Cancel();
    }

    public void Dispose()
    {
        // Later reads stop at their disposed checks, and results already in flight are ignored.
        disposed = true;
        generation++;
    }

    protected override void OnAccountChanged()
    {
        Notify(nameof(AccountBalanceText));
        Notify(nameof(HasAccountBalance));
        // The account affects both the balance check and the sentence, so the working is
        // recomputed.
        Recompute();
    }

    protected override void OnBusyChanged()
    {
        Notify(nameof(CanSave));
    }

    protected override void ResolveForm()
    {
        Title = Wording.Text(StaffPayStringKeys.PayTitle, ("name", name));
        CardTitle = Wording.Text(StaffPayStringKeys.PayCardTitle, ("first", PayWording.FirstName(name)));
        // Caption, hints and rows can be rebuilt only once an estimate exists.
        if (estimate is { } read)
        {
            Describe(read);
            rows = BuildRows(read);
        }
    }

    private async Task ReadAsync(CancellationToken cancellationToken = default)
    {
        // Skipped after disposal or while closed, which includes any fire-and-forget read started
        // after closing.
        if (disposed || !IsOpen)
        {
            return;
        }

        // The generation and the date are captured before awaiting, so a newer read or a date
        // change makes this result stale.
        var mine = ++generation;
        var upTo = to;
        // The flag is cleared before reading, so any line edit made during the read marks the
        // lines dirty again.
        dirtyLines = false;
        // Only fully typed lines are sent. TypedLines also sets the lines message for incomplete
        // ones.
        var (additions, deductions) = TypedLines();
        try
        {
            var actor = Services.Actors.BeginActionAs();
            var request = new PayEstimateRequest(staffUid, upTo)
            {
                Additions = additions,
                Deductions = deductions,
                IncludeNotMarkedDays = includeNotMarked,
            };
            var outcome = await Task.Run(() => Services.ReadEstimate.InvokeAsync(actor, request, cancellationToken), cancellationToken)
                .ConfigureAwait(true);
            if (disposed || mine != generation)
            {
                return;
            }

            // A refusal from the guard or from the result's verdict, or a missing value, is shown
            // as a load failure in place of the form.
            var refusal = Wording.Refusal(outcome) ?? (outcome.Result is { } view ? Wording.Refusal(view.Verdict) : null);
            if (refusal != null || outcome.Result?.Value is not { } read)
            {
                loaded = false;
                loadFailure = refusal ?? Services.Localiser.Text(StaffPayStringKeys.PageFailed);
                RefreshAll();
                return;
            }

            loadFailure = string.Empty;
            estimate = read;
            // The estimate's own refusal keeps the form loaded but hides the working through
            // ShowsWorking.
            planRefusal = read.Refusal is { } verdict ? Wording.Refusal(verdict) ?? string.Empty : string.Empty;
            // Held-day details are fetched before loaded is set, so the first display already
            // knows whether the exit can be fixed.
            await ReadHeldAsync(actor, read, mine, cancellationToken).ConfigureAwait(true);
            if (disposed || mine != generation)
            {
                return;
            }

            loaded = true;
            // Order matters: the defaults fill the untouched fields before Recompute parses them.
            ApplyDefaults(read);
            Describe(read);
            Recompute();
            RefreshAll();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the latest read may report a failure. Failures from stale reads are ignored.
            if (!disposed && mine == generation)
            {
                loaded = false;
                loadFailure = Services.Localiser.Text(StaffPayStringKeys.PageFailed);
                RefreshAll();
            }
        }
    }

    private async Task ReadHeldAsync(UserActor actor, PayEstimate read, int mine, CancellationToken cancellationToken)
    {
        // The held-day details are cleared first, so an estimate with no held days leaves none
        // behind.
        insteadDay = null;
        insteadAmount = null;
        heldEntryMinute = null;
        canFixHeld = true;
        if (read.HeldDays.Count == 0 || read.From is not { } start)
        {
            return;
        }

        var held = read.HeldDays[0];
        var dayRead = await Task.Run(() => ReadDayAsync(actor, held, cancellationToken), cancellationToken).ConfigureAwait(true);
        if (mine != generation)
        {
            return;
        }

        // When the day read is not executed, the exit cannot be fixed here. The earlier-day offer
        // below is still worked out.
        if (dayRead.Verdict != GuardVerdict.Executed)
        {
            canFixHeld = false;
        }
        else if (dayRead.Result?.Value is { } detail)
        {
            // Entry minute of the last open pair, or null when the day has none.
            heldEntryMinute = detail.Pairs
                .Where(pair => pair.InMinute.HasValue && !pair.OutMinute.HasValue)
                .Select(pair => pair.InMinute)
                .LastOrDefault();
        }

        // The offer is to pay up to the day before the first held day. It is skipped when that day
        // falls before the period's start.
        var lastComplete = held.AddDays(-1);
        if (lastComplete < start)
        {
            return;
        }

        insteadDay = lastComplete;
        // The earlier estimate is read without the typed extra lines but with the current tick
        // choice.
        var earlier = await Task.Run(
                () => Services.ReadEstimate.InvokeAsync(
                    actor,
                    new PayEstimateRequest(staffUid, lastComplete) { IncludeNotMarkedDays = includeNotMarked },
                    cancellationToken),
                cancellationToken)
            .ConfigureAwait(true);
        if (mine != generation)
        {
            return;
        }

        if (earlier.Result?.Value is { CanBeMade: true } then)
        {
            PaySettlement? made = null;
            // Resolved with no user inputs, so the amount shown is the default paid-now amount. A
            // refusal leaves the amount unknown.
            var refused = PaySettlements.Resolve(then.Net, then.Balances, then.Loans, null, null, null, out made);
            if (!refused.HasValue && made is not null)
            {
                insteadAmount = made.PaidNow;
            }
        }
    }

    private void ApplyDefaults(PayEstimate read)
    {
        // Recover and instalment take the server's settlement defaults unless the user has edited
        // them. The pay-now default comes from the working in Recompute.
        var made = read.Settlement;
        if (made is null)
        {
            return;
        }

        if (!recoverTouched)
        {
            recoverText = Services.Formatter.Editable(made.Recovered);
        }

        if (!instalmentTouched)
        {
            instalmentText = Services.Formatter.Editable(made.Instalment);
        }
    }

    private void Describe(PayEstimate read)
    {
        var first = PayWording.FirstName(name);
        if (read.From is { } captionStart)
        {
            // The basis text is added to the date range only when the caller supplied one.
            CardCaption = basisText.Length > 0
                ? Wording.Text(StaffPayStringKeys.PayCardCaption, ("range", Wording.Range(captionStart, read.To)), ("basis", basisText))
                : Wording.Range(captionStart, read.To);
        }
        else
        {
            CardCaption = string.Empty;
        }

        // The hint names the date after the paid-through date when there is one; otherwise it
        // names the period's first day.
        if (read.PaidThrough is { } paidThrough)
        {
            UpToHint = Wording.Text(StaffPayStringKeys.PayUpToNext, ("date", Wording.ShortDate(paidThrough)));
        }
        else if (read.From is { } firstDay)
        {
            UpToHint = Wording.Text(StaffPayStringKeys.PayUpToFirst, ("date", Wording.ShortDate(firstDay)));
        }
        else
        {
            UpToHint = string.Empty;
        }

        RecoverHint = Wording.Text(
            StaffPayStringKeys.PayRecoverHint,
            ("first", first),
            ("amount", Wording.Money(read.Balances.Advance)));
        InstalmentHint = Wording.Text(
            StaffPayStringKeys.PayInstalmentHint,
            ("first", first),
            ("left", Wording.Money(read.Balances.Loan)),
            ("agreed", Wording.Money(read.AgreedInstalment)));
        // While held, the date field's message names the first held day.
        upToMessage = read.HeldDays.Count > 0
            ? Wording.Text(StaffPayStringKeys.HeldReason, ("date", Wording.ShortDate(read.HeldDays[0])))
            : string.Empty;
    }

    private void Recompute()
    {
        // Every derived message and both settlements are cleared, so no early return leaves stale
        // values behind.
        InstalmentBreakdown = Array.Empty<string>();
        recoverMessage = string.Empty;
        instalmentMessage = string.Empty;
        payNowMessage = string.Empty;
        accountMessage = string.Empty;
        working = null;
        settlement = null;
        var read = estimate;
        if (read is null || read.Refusal.HasValue)
        {
            SetSentence(string.Empty, string.Empty, InlineNoticeTone.Positive);
            NotifyFields();
            return;
        }

        Money? recover = null;
        Money? instalment = null;
        var typed = true;
        // Amounts are parsed only for fields that are shown. A hidden field stays null and is left
        // to the resolver.
        if (ShowsRecover)
        {
            if (TryAmount(recoverText, out var recoverAmount, true))
            {
                recover = recoverAmount;
            }
            else
            {
                recoverMessage = Words["pay_bad_amount"];
                typed = false;
            }
        }

        if (ShowsInstalment)
        {
            if (TryAmount(instalmentText, out var instalmentAmount, true))
            {
                instalment = instalmentAmount;
            }
            else
            {
                instalmentMessage = Words["pay_bad_amount"];
                typed = false;
            }
        }

        // The working is resolved without pay now. If any field failed to parse, all user inputs
        // are dropped so the rows still show defaults.
        var workingRefusal = PaySettlements.Resolve(
            read.Net,
            read.Balances,
            read.Loans,
            typed ? recover : null,
            typed ? instalment : null,
            null,
            out working);
        if (workingRefusal is { } workingVerdict)
        {
            SetSentence(Wording.Text(StaffPayStringKeys.SentRefused), Wording.Refusal(workingVerdict) ?? string.Empty, InlineNoticeTone.Danger);
            // After a refusal the working is resolved again with defaults so the rows can still be
            // built, and settlement stays null.
            PaySettlements.Resolve(read.Net, read.Balances, read.Loans, null, null, null, out working);
            rows = BuildRows(read);
            NotifyFields();
            return;
        }

        if (!payNowTouched && working is { } worked)
        {
            // Pay now follows the working's paid amount until the user edits it.
            payNowText = Services.Formatter.Editable(worked.PaidNow);
        }

        Money payNow;
        if (TryAmount(payNowText, out var payNowAmount, true))
        {
            payNow = payNowAmount;
        }
        else
        {
            payNowMessage = Words["pay_bad_amount"];
            typed = false;
            // An unreadable pay-now amount falls back to zero only to keep going. The message
            // still blocks saving.
            payNow = Money.Zero(Services.Currency);
        }

        rows = BuildRows(read);
        if (!typed)
        {
            // With any unreadable field no settlement is made, so the sentence is cleared and
            // CanSave stays false.
            SetSentence(string.Empty, string.Empty, InlineNoticeTone.Positive);
            NotifyFields();
            return;
        }

        // The final settlement includes pay now. Its refusal is shown in the same danger sentence.
        var refusal = PaySettlements.Resolve(read.Net, read.Balances, read.Loans, recover, instalment, payNow, out settlement);
        if (refusal is { } verdict)
        {
            SetSentence(Wording.Text(StaffPayStringKeys.SentRefused), Wording.Refusal(verdict) ?? string.Empty, InlineNoticeTone.Danger);
            NotifyFields();
            return;
        }

        // Checks apply only when something is paid now: an account must be chosen, and a known
        // account balance must cover the amount.
        if (settlement is { } made && !made.PaidNow.IsZero)
        {
            if (SelectedAccount is null)
            {
                accountMessage = Words["pay_need_account"];
            }
            else if (SelectedAccount.Balance is { } balance && made.PaidNow > balance)
            {
                payNowMessage = Wording.Text(
                    StaffPayStringKeys.PayShort,
                    ("account", SelectedAccount.Name),
                    ("balance", Wording.Money(balance)),
                    ("amount", Wording.Money(made.PaidNow)));
            }
        }

        // Per-loan shares of the instalment, taken from the final settlement.
        InstalmentBreakdown = settlement is { } kept && estimate is { } current
            ? workingRows.LoanShares(kept, current.Loans)
            : Array.Empty<string>();
        BuildSentence();
        NotifyFields();
    }

    private void BuildSentence()
    {
        var made = settlement;
        // No sentence while held or before a settlement exists.
        if (made is null || estimate is null || IsHeld)
        {
            SetSentence(string.Empty, string.Empty, InlineNoticeTone.Positive);
            return;
        }

        var first = PayWording.FirstName(name);
        var parts = new List<string>();
        var after = made.After;
        // The after-settlement balances give the parts: amount still owed, advance still owed by
        // the person, or nothing either way. Then follow the recovered advance, the instalment
        // with the loan left, and any overpayment that became an advance.
        if (after.Owed.ScaledUnits > 0L)
        {
            parts.Add(Wording.Text(StaffPayStringKeys.SentWhoOwed, ("first", first), ("amount", Wording.Money(after.Owed))));
            parts.Add(Wording.Text(StaffPayStringKeys.SentKept));
        }

        if (after.Advance.ScaledUnits > 0L)
        {
            parts.Add(Wording.Text(StaffPayStringKeys.SentWhoOwes, ("first", first), ("amount", Wording.Money(after.Advance))));
        }

        if (after.Owed.IsZero && after.Advance.IsZero)
        {
            parts.Add(Wording.Text(StaffPayStringKeys.SentWhoNothing, ("first", first)));
        }

        if (made.Recovered.ScaledUnits > 0L)
        {
            parts.Add(Wording.Text(StaffPayStringKeys.SentAdvanceBack, ("amount", Wording.Money(made.Recovered))));
        }

        if (made.Instalment.ScaledUnits > 0L)
        {
            parts.Add(Wording.Text(
                StaffPayStringKeys.SentInstalment,
                ("amount", Wording.Money(made.Instalment)),
                ("left", Wording.Money(after.Loan))));
        }

        if (made.BecameAdvance.ScaledUnits > 0L)
        {
            parts.Add(Wording.Text(StaffPayStringKeys.SentExtraAdvance, ("amount", Wording.Money(made.BecameAdvance))));
        }

        var text = string.Join(" ", parts);
        // When nothing is paid now, the sentence leads with pay later; otherwise the account
        // sentence is used.
        if (made.PaidNow.IsZero)
        {
            SetSentence(Wording.Text(StaffPayStringKeys.SentLater), text, InlineNoticeTone.Positive);
            return;
        }

        SetAccountSentence(SelectedAccount, made.PaidNow, text, false);
        // A short account balance turns the account sentence to the danger tone while keeping its
        // text.
        if (payNowMessage.Length > 0)
        {
            SetSentence(SentenceLead, SentenceText, InlineNoticeTone.Danger);
        }
    }

    private List<WorkingRow> BuildRows(PayEstimate read)
    {
        // Rows use the working settlement, not the final one, so they show even when pay now is
        // unreadable or refused.
        return workingRows.Estimate(
            read,
            working,
            PayWording.FirstName(name),
            Words,
            [.. TypedInputs()],
            heldEntryMinute,
            IsHeld);
    }

    private IEnumerable<(PayLineInput Line, bool IsDeduction)> TypedInputs()
    {
        foreach (var line in Lines)
        {
            // A line counts only when its trimmed label is not empty and its amount text parses.
            if (line.Label.Trim().Length > 0 && TryAmount(line.AmountText, out var amount, false))
            {
                yield return (new PayLineInput(line.Label.Trim(), amount, ""), line.IsDeduction);
            }
        }
    }

    private (List<PayLineInput> Additions, List<PayLineInput> Deductions) TypedLines()
    {
        var additions = new List<PayLineInput>();
        var deductions = new List<PayLineInput>();
        var allTyped = true;
        foreach (var line in Lines)
        {
            // Blank lines are ignored. A line with text but no label or no readable amount is left
            // out of the request and sets the lines message, which blocks saving.
            if (!line.IsBlank && (line.Label.Trim().Length == 0 || !TryAmount(line.AmountText, out _, false)))
            {
                allTyped = false;
            }
        }

        foreach (var (input, isDeduction) in TypedInputs())
        {
            (isDeduction ? deductions : additions).Add(input);
        }

        linesMessage = allTyped ? string.Empty : Words["pay_bad_amount"];
        return (additions, deductions);
    }

    private void ClearMessages()
    {
        upToMessage = string.Empty;
        payNowMessage = string.Empty;
        accountMessage = string.Empty;
        recoverMessage = string.Empty;
        instalmentMessage = string.Empty;
        linesMessage = string.Empty;
    }

    private void SetFixError(string sentence)
    {
        fixError = sentence;
        Notify(nameof(FixError));
        Notify(nameof(HasFixError));
    }

    private void NotifyFields()
    {
        // Names are given as strings, so each must match its property's name exactly for the
        // binding to update.
        foreach (var property in new[]
                 {
                     "RecoverMessage", "InstalmentMessage", "PayNowMessage", "AccountMessage", "HasAccountMessage",
                     "MakeText", "CanSave", "WorkingRows", "PayNowText", "LinesMessage", "HasLinesMessage",
                     "InstalmentBreakdown", "HasInstalmentBreakdown", "CanGoWeekEnd", "CanGoMonthEnd",
                 })
        {
            Notify(property);
        }
    }

    private void RefreshAll()
    {
        Refresh();
    }
}

using System.Runtime.CompilerServices;
using TalroVia.Application.Input;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// The dialog for paying someone who is leaving: everything they are still owed and everything they
/// still owe, taken in one payment, then their login archived on a last date they choose.
/// </summary>
/// <remarks>
/// Two steps, because archiving must not happen while it can still be undone. The payment settles
/// first on its own; only when it has gone through does the login follow. If the archive then
/// fails, the person is still paid, a sentence says so, and the dialog will not run the payment
/// again — that would pay them twice.
///
/// A future date is refused before anything is read, with the same sentence as any other.
/// </remarks>
[EditionFeature(Feature.StaffPay)]
public sealed class FinalPayDialogViewModel : PayFormViewModel, IDisposable
{
    /// <summary>The dialog's width, in device-independent pixels.</summary>
    public const double Width = 780;

    private readonly PayWorkingRows workingRows;

    private Func<Guid, string, DateOnly,
        CancellationToken, Task<StaffMemberOutcome>>? archive;

    private Guid staffUid;
    private string name = string.Empty;
    private string first = string.Empty;
    private DateOnly? lastDay;
    private PayEstimate? estimate;
    private Guid requestKey;
    private int generation;
    private bool loaded;
    private bool disposed;
    private bool settled;
    private bool writesOff;
    private string reason = string.Empty;
    private string loadFailure = string.Empty;
    private string lastDayMessage = string.Empty;
    private string reasonMessage = string.Empty;
    private string partial = string.Empty;

    public FinalPayDialogViewModel(StaffPayPageServices services, PayWording wording, IPayPageHost host)
        : base(services, wording, host)
    {
        workingRows = new PayWorkingRows(wording);
        // The date rule takes no lower or upper bound; the limits are applied in Validate and
        // ReadAsync.
        DateRule = InputRules.Date(services.Formatter.Profile, null, null);
        Resolve();
    }

    /// <summary>"Paying … and leaving" — the title, with the person's name.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>
    /// The sentence carrying the last date, cut where <see cref="LastDayLabel"/> is drawn.
    /// </summary>
    public string LeadBefore { get; private set; } = string.Empty;

    /// <summary>The last-date label drawn between the two parts of <see cref="LeadBefore"/>.</summary>
    public string LeadBold { get; private set; } = string.Empty;

    /// <summary>The rest of the sentence after the date.</summary>
    public string LeadAfter { get; private set; } = string.Empty;

    /// <summary>"Last days' work".</summary>
    public string WorkingTitle { get; private set; } = string.Empty;

    /// <summary>The range in the heading; empty until there is a read to take it from.</summary>
    public string WorkingRange { get; private set; } = string.Empty;
    public IReadOnlyList<WorkingRow> WorkingRows { get; private set; } = [];

    /// <summary>The OK button's text, naming what it does.</summary>
    public string ConfirmText { get; private set; } = string.Empty;

    /// <summary>Why the chosen account cannot cover the payment; empty when it can.</summary>
    public string InsufficientText { get; private set; } = string.Empty;

    /// <summary>Shown when there is pay owed but the user may not pay it.</summary>
    public string NeedsPayText { get; private set; } = string.Empty;

    public string LeftoverTitle { get; private set; } = string.Empty;
    /// <summary>
    /// Setting the same date does nothing, so a binding echo does not start another read.
    /// </summary>
    public DateOnly? LastDay
    {
        get => lastDay;
        set
        {
            if (lastDay == value)
            {
                return;
            }

            lastDay = value;
            // The old message is cleared at once; the next read or Validate sets it again if the
            // date is still wrong.
            lastDayMessage = string.Empty;
            Notify(nameof(LastDay));
            // Nothing is written for a date not chosen yet, so this is a read and is retried freely.
            ReadAsync();
        }
    }

    /// <summary>The field the dates are written into, joining the whole date family.</summary>
    public IInputRule DateRule { get; }
    public bool CanChangeLastDay => !settled && !IsBusy;

    /// <summary>"The last day they worked".</summary>
    public string LastDayLabel => Wording.Text(StaffStatementStringKeys.FinalLastDay);

    /// <summary>"Paying now".</summary>
    public string PayingNowLabel => Wording.Text(StaffStatementStringKeys.DialogPayingNow);

    /// <summary>"From".</summary>
    public string PaidFromLabel => Wording.Text(StaffStatementStringKeys.DialogPaidFrom);

    /// <summary>"Paid out".</summary>
    public string PayingNowName => Wording.Text(StaffStatementStringKeys.DialogPayingName);

    /// <summary>"Keep holding what".</summary>
    public string SafeText => Wording.Text(StaffStatementStringKeys.DialogKeep);

    /// <summary>"Held back".</summary>
    public string HeldText => Wording.Text(PayVerdictStringKeys.HeldDays);
    public string Partial => partial;

    /// <summary>Whether the sentence about a payment made without the archive is shown.</summary>
    public bool HasPartial => partial.Length > 0;

    /// <summary>Whether the form is shown: the dialog is open and the read has come back.</summary>
    public bool ShowsForm => IsOpen && loaded;

    /// <summary>Why the last date could not be read, until it can be read; empty otherwise.</summary>
    public string LoadFailure => loadFailure;

    /// <summary>Whether the form is replaced with a sentence and a retry.</summary>
    public bool HasLoadFailure => loadFailure.Length > 0;

    /// <summary>The sentence under the last-date field; empty while the date is acceptable.</summary>
    public string LastDayMessage => lastDayMessage;

    /// <summary>Whether the last-date sentence is shown.</summary>
    public bool HasLastDayMessage => lastDayMessage.Length > 0;

    /// <summary>
    /// Whether anything is being paid — with nothing, the working lines are skipped and
    /// <see cref="ShowsNeedsPay"/> is shown in their place.
    /// </summary>
    public bool ShowsWorking => ShowsForm && HasPayslip && WorkingRows.Count > 0;

    /// <summary>"Paying now", with the amount on it.</summary>
    public string PayingNowText => Wording.Money(AmountToPay);
    /// <summary>
    /// Money rows appear only for a positive amount the user may pay. So ShortOfFunds is false
    /// whenever they are hidden, and no account is needed then.
    /// </summary>
    public bool ShowsMoney => ShowsForm && AmountToPay.ScaledUnits > 0 && CanPay;

    /// <summary>The selected account's balance, blank until there is one to name.</summary>
    public string BalanceHint
        => SelectedAccount?.Balance is { } balance
            ? Wording.Text(StaffStatementStringKeys.DialogPaidFromHint,
                ("amount", Wording.Money(balance)))
            : string.Empty;
    public bool ShowsInsufficient => InsufficientText.Length > 0;
    public bool ShowsHeld => ShowsForm && estimate?.HeldDays is { Count: > 0 };
    public bool ShowsNeedsPay => ShowsForm && !CanPay && NeedsPaying;
    /// <summary>
    /// Any positive advance or loan left after the settlement brings up the leftover choice.
    /// </summary>
    public bool ShowsLeftover => ShowsForm && (After.Advance.ScaledUnits > 0 || After.Loan.ScaledUnits > 0);

    /// <summary>
    /// Whether what is left over may be written off rather than owed; a user without
    /// <see cref="Permissions.PayAdvance"/> cannot.
    /// </summary>
    public bool CanWriteOff => Services.Permissions.Has(Permissions.PayAdvance);

    /// <summary>"Leave what the advance and the loan are"; for choosing to write them off instead.</summary>
    public string LeftoverKeepText
        => Wording.Text(StaffStatementStringKeys.LeftoverKeep, ("name", first));
    public string LeftoverWriteOffText => Wording.Text(StaffStatementStringKeys.LeftoverWriteOff);
    public string LeftoverName => Wording.Text(StaffStatementStringKeys.LeftoverName);

    /// <summary>What leaving the balance outstanding or writing it off will each do.</summary>
    public string LeftoverHint => Wording.Text(
        writesOff && CanWriteOff ? StaffStatementStringKeys.LeftoverWriteOffHint : StaffStatementStringKeys.LeftoverKeepHint);

    /// <summary>The index of the chosen option: leave it, or write it off.</summary>
    public int LeftoverChoiceIndex
    {
        get => writesOff ? 1 : 0;
        set => WritesOff = value == 1;
    }

    /// <summary>Whether writing off is chosen; applies to both the advance and the loan together.</summary>
    public bool WritesOff
    {
        get => writesOff;
        set
        {
            if (writesOff == value)
            {
                return;
            }

            writesOff = value;
            reasonMessage = string.Empty;
            // Recompose rather than Notify: the title, sentence tail and hint all change with the
            // choice.
            Recompose();
        }
    }

    /// <summary>"Officially written off" — with the reason box under it.</summary>
    public string ReasonLabel => Wording.Text(StaffStatementStringKeys.LeftoverReason);

    public string Reason
    {
        get => reason;
        set
        {
            // A null from the binding is stored as empty, so Trim in CanSave and SaveAsync never
            // meets null.
            reason = value ?? string.Empty;
            reasonMessage = string.Empty;
            Notify(nameof(ReasonMessage));
            Notify(nameof(CanSave));
        }
    }

    /// <summary>The sentence under the reason box; empty until it is not.</summary>
    public string ReasonMessage => reasonMessage;
    /// <summary>
    /// The reason box appears only when there is something left over, write-off is chosen, and the
    /// permission is held.
    /// </summary>
    public bool ShowsReason => ShowsLeftover && writesOff && CanWriteOff;

    /// <summary>Whether the leaver is owed money that leaving pays out.</summary>
    private bool NeedsPaying => AmountToPay.ScaledUnits > 0;

    /// <summary>Whether the user may pay out wages at all.</summary>
    private bool CanPay => Services.Permissions.Has(Permissions.PayPay);

    /// <summary>Whether the range holds any wages, and so whether there is anything to take.</summary>
    private bool HasPayslip => estimate is { CanBeMade: true, Settlement: not null };

    /// <summary>
    /// The money actually taken: the settlement's payment, or what is owed when there is no payslip.
    /// </summary>
    private Money AmountToPay
        => HasPayslip ? estimate!.Settlement!.PaidNow : estimate?.Balances.Owed ?? Money.Zero(Services.Currency);

    /// <summary>
    /// What the advance and the loan are left at: paid away when they can be met, otherwise left or
    /// written off. Nothing when there is no read to take them from.
    /// </summary>
    private PayBalances After => HasPayslip
        ? estimate!.Settlement!.After
        : new PayBalances(Money.Zero(Services.Currency),
            estimate?.Balances.Advance ?? Money.Zero(Services.Currency),
            estimate?.Balances.Loan ?? Money.Zero(Services.Currency));

    /// <summary>Owing too much for the selected account to leave at zero; nothing chosen yet is not this.</summary>
    private bool ShortOfFunds
        => ShowsMoney
            && SelectedAccount is { Balance: { } balance }
            && AmountToPay > balance;

    /// <summary>
    /// NothingWorked and NothingToPay do not block saving: leaving with nothing owed is still
    /// allowed, and it still archives the login. Held days block it, as does any date message, a
    /// short account, wages the user may not pay, or a write-off with a blank reason.
    /// </summary>
    public bool CanSave => ShowsForm && !IsBusy && !settled && !ShowsHeld && estimate is not null
                           && estimate.Refusal is null
                               or PayVerdict.RangeEmpty or PayVerdict.NothingOwed
                           && lastDayMessage.Length == 0
                           && !ShortOfFunds
                           && (!NeedsPaying || CanPay)
                           && (!ShowsReason || reason.Trim().Length > 0);

    /// <summary>
    /// The confirm button is hidden only when there is pay owed that this user may not pay out.
    /// </summary>
    public bool ShowsConfirm => IsOpen && (CanPay || !NeedsPaying);

    /// <summary>
    /// Opens the dialog for someone, with a proposed last date.
    /// </summary>
    /// <param name="archiveStep">Archives the person afterwards, given the last date.</param>
    public async Task OpenAsync(Guid person, string personName, DateOnly day,
        Func<Guid, string, DateOnly, CancellationToken, Task<StaffMemberOutcome>> archiveStep,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(archiveStep);
        // Reopening while a save is running would reset the fields that save still reads.
        if (IsBusy)
        {
            return;
        }

        staffUid = person;
        name = personName;
        first = PayWording.FirstName(personName);
        lastDay = day;
        archive = archiveStep;
        estimate = null;
        loaded = false;
        settled = false;
        writesOff = false;
        reason = string.Empty;
        loadFailure = string.Empty;
        lastDayMessage = string.Empty;
        reasonMessage = string.Empty;
        partial = string.Empty;
        WorkingRows = [];
        SetError(string.Empty);
        SetSentence(string.Empty, string.Empty, InlineNoticeTone.Positive);
        // One key per opening, passed with the settlement request. Every save from this opening
        // carries the same key, and a reopen gets a fresh one.
        requestKey = Services.NewKey();
        IsOpen = true;
        Resolve();
        Refresh();

        // Accounts are loaded before the read, so the funds check and the read-back sentence have
        // a balance to work from once the estimate arrives.
        await LoadAccountsAsync(cancellationToken).ConfigureAwait(true);
        await ReadAsync(cancellationToken).ConfigureAwait(true);
    }

    public override async Task SaveAsync()
    {
        // CanSave is checked once cheaply and again after Validate. Today's date may have moved on
        // since the read, so the date is judged afresh.
        if (!CanSave || estimate is not { } read || lastDay is not { } day)
        {
            return;
        }

        Validate(day, read);
        if (!CanSave)
        {
            Refresh();
            return;
        }

        SetBusy(true);
        SetError(string.Empty);
        partial = string.Empty;
        Refresh();
        try
        {
            var actor = Services.Actors.BeginActionAs();

            // Both balances go the same way: written off together, or left owed together.
            var paid = AmountToPay;
            // A write-off is sent only when something is actually left over and the user holds the
            // write-off permission. A WritesOff choice left set by a user without it falls back to
            // Pay.
            var choice = (After.Advance.ScaledUnits > 0 || After.Loan.ScaledUnits > 0)
                && writesOff && CanWriteOff
                    ? FinalPayChoice.WriteOff
                    : FinalPayChoice.LeaveOwed;
            var request = new FinalPay(staffUid, day, requestKey)
            {
                AccountUid = paid.ScaledUnits > 0 ? SelectedAccount?.Uid : null,
                AdvanceChoice = choice,
                LoanChoice = choice,
                WriteOffReason = choice == FinalPayChoice.WriteOff ? reason.Trim() : string.Empty
            };
            var outcome = await Task.Run(() => Services.FinalPay.InvokeAsync(actor, request, CancellationToken.None)).ConfigureAwait(true);
            // The call-level refusal is checked first; only when there is none is the result's
            // verdict worded.
            if ((Wording.Refusal(outcome) ?? Wording.Refusal(outcome.Result.Verdict)) is { } answer)
            {
                SetError(answer);
                return;
            }

            // Paid. From here the archive may run and the dialog may not run this again.
            settled = true;
            Notify(nameof(CanChangeLastDay));
            // CancellationToken.None: once the money has gone, the archive is not cancelled with
            // the dialog, or the person would be left paid but still active.
            var archived = await archive!(staffUid, Wording.Text(StaffStatementStringKeys.FinalArchiveReason),
                day, CancellationToken.None).ConfigureAwait(true);
            switch (archived.Verdict)
            {
                case StaffMemberVerdict.Accepted or StaffMemberVerdict.NoChange or StaffMemberVerdict.Archived:
                    Host.Notice(paid.ScaledUnits > 0
                        ? Wording.Text(StaffStatementStringKeys.FinalDone,
                            ("name", name), ("amount", Wording.Money(paid)))
                        : Wording.Text(StaffStatementStringKeys.FinalDoneNothing, ("name", name)));
                    IsOpen = false;
                    Host.Changed();
                    break;
                // Every verdict not listed above counts as a failed archive, including any added
                // later. IsOpen stays true so the partial sentence can be seen.
                default:
                    // The payment stands; only the login did not go. Say so, and stop here — running
                    // this again would pay them a second time.
                    partial = Wording.Text(StaffStatementStringKeys.FinalPartial,
                        ("reason", ArchiveRefusal(archived.Verdict)));
                    break;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            SetError(Services.Localiser.Text(StaffPayStringKeys.SaveFailed));
        }
        finally
        {
            SetBusy(false);
            Refresh();
        }
    }

    public override void Cancel()
    {
        // Bumping the generation makes any read still in flight drop its answer once the dialog
        // closes.
        generation++;
        base.Cancel();
    }

    public void Dispose()
    {
        // Reads check disposed after every await and do nothing more once it is set.
        disposed = true;
        generation++;
    }

    protected override void OnAccountChanged()
        => Recompose();

    protected override void OnBusyChanged()
        => Notify(nameof(CanSave));

    protected override void ResolveForm()
    {
        // Before the first read only the title is set. Compose would otherwise build text from
        // balances that do not exist yet.
        if (estimate is null)
        {
            // Before the read there is nothing to say about what is left over, while the heading
            // needs at least the name.
            Title = Wording.Text(StaffStatementStringKeys.FinalTitle, ("name", name));
            return;
        }

        Compose();
    }

    private async Task ReadAsync(CancellationToken cancellationToken = default)
    {
        if (disposed || !IsOpen || lastDay is not { } day)
        {
            return;
        }

        // Each read takes a new generation, and Cancel, Dispose and later reads bump it too. An
        // answer that comes back after any of them is dropped, so a slow reply for an older date
        // never overwrites a newer one.
        var mine = ++generation;
        // A future date is judged against Services.Today() without a read. Any estimate from an
        // earlier date is kept, but CanSave stays false while the message is set.
        if (day > Services.Today())
        {
            // Decided without a round trip.
            lastDayMessage = Wording.Text(PayVerdictStringKeys.RangeInFuture);
            Recompose();
            return;
        }

        try
        {
            var actor = Services.Actors.BeginActionAs();
            var request = new PayEstimateRequest(staffUid, day);
            var outcome = await Task.Run(() => Services.ReadEstimate.InvokeAsync(
                actor, request, cancellationToken), cancellationToken).ConfigureAwait(true);
            // Checked after the await because the dialog may have been closed, disposed or given a
            // new date while the read was running.
            if (disposed || mine != generation)
            {
                return;
            }

            var refusal = Wording.Refusal(outcome)
                ?? (outcome.Result is { } view ? Wording.Refusal(view.Verdict) : null);
            // A successful call with no value is treated like a refusal, using the generic
            // page-failed sentence.
            if (refusal is not null || outcome.Result?.Value is not { } read)
            {
                // loaded goes false so the form is hidden in favour of the failure and its retry.
                loaded = false;
                loadFailure = refusal ?? Services.Localiser.Text(StaffPayStringKeys.PageFailed);
                Refresh();
                return;
            }

            loadFailure = string.Empty;
            estimate = read;
            loaded = true;
            lastDayMessage = string.Empty;
            Validate(day, read);
            Recompose();
        }
        catch (OperationCanceledException)
        {
            // Replaced or closed; only the latest request's answer is shown.
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!disposed && mine == generation)
            {
                loaded = false;
                loadFailure = Services.Localiser.Text(StaffPayStringKeys.PageFailed);
                Refresh();
            }
        }
    }

    /// <summary>
    /// Decides it on screen from the last date being limited between the last date paid and today.
    /// </summary>
    private void Validate(DateOnly day, PayEstimate read)
    {
        lastDayMessage = string.Empty;
        if (day > Services.Today())
        {
            lastDayMessage = Wording.Text(PayVerdictStringKeys.RangeInFuture);
            return;
        }

        // A last date before the last date already paid is refused, naming that paid-through date.
        if (read.PaidThrough is { } posted && day < posted)
        {
            lastDayMessage = Wording.Text(StaffStatementStringKeys.FinalLastDayPaid,
                ("date", Wording.Formatter.BusinessDate(posted)));
            return;
        }

        // "Nothing worked" on the last date is not blocking here: there may simply be nothing to
        // owe, and the sentence says so rather than refusing the whole thing.
        if (read.Refusal is { } refusal and not (PayVerdict.NothingOwed or PayVerdict.RangeEmpty))
        {
            lastDayMessage = Wording.Refusal(refusal) ?? string.Empty;
        }
    }

    private void Recompose()
    {
        Compose();
        Refresh();
    }

    private void Compose()
    {
        var needsPaying = NeedsPaying;
        Title = Wording.Text(
            needsPaying ? StaffStatementStringKeys.FinalTitle : StaffStatementStringKeys.FinalTitleNothing,
            ("name", name));

        // Cut where the last date goes, so it can be drawn on its own.
        var date = lastDay is { } value ? Wording.Formatter.BusinessDate(value) : string.Empty;
        var lead = Wording.Text(needsPaying ? StaffStatementStringKeys.FinalLead : StaffStatementStringKeys.FinalLeadNothing,
            ("name", first), ("day", "\u0001"));
        // The day placeholder is a control character no translation would contain, so the lead can
        // be split where the date goes. When a translation drops the placeholder, the whole lead
        // stays in LeadBefore and no date is drawn.
        var cut = lead.IndexOf('\u0001', StringComparison.Ordinal);
        LeadBefore = cut < 0 ? lead : lead[..cut];
        LeadBold = cut < 0 ? string.Empty : date;
        LeadAfter = cut < 0 ? string.Empty : lead[(cut + 1)..];
        WorkingTitle = Wording.Text(StaffStatementStringKeys.WorkingTitleFinal);
        WorkingRange = estimate?.From is { } from ? Wording.Range(from, estimate.To) : string.Empty;
        WorkingRows = estimate is { } read && HasPayslip
            ? workingRows.Estimate(read, read.Settlement!, first, Words, [], null, false)
            : [];

        NeedsPayText = Wording.Text(StaffStatementStringKeys.FinalNeedsPay, ("name", first));
        LeftoverTitle = Wording.Text(StaffStatementStringKeys.LeftoverTitle,
            ("name", first), ("owing", Owing(After.Advance, After.Loan)));

        // Refused outright when the chosen account cannot cover it, naming the account and the
        // amount rather than only "not enough".
        InsufficientText = ShortOfFunds && SelectedAccount is { } account
            ? Wording.Text(StaffStatementStringKeys.RefusalInsufficient,
                ("account", account.Name), ("amount", Wording.Money(AmountToPay)))
            : string.Empty;
        ComposeSentence();

        // With nothing to pay, the button names settling or leaving instead, depending on whether
        // there is a payslip.
        ConfirmText = AmountToPay.ScaledUnits > 0
            ? Wording.Text(StaffStatementStringKeys.FinalConfirm, ("amount", Wording.Money(AmountToPay)))
            : Wording.Text(HasPayslip
                    ? StaffStatementStringKeys.FinalConfirmSettle
                    : StaffStatementStringKeys.FinalConfirmNothing,
                ("name", first));
    }

    /// <summary>
    /// Read back before the final press: what is paid from where, and what is left over. When
    /// nothing is paid or no account is selected, only the tail is kept, which says what is left over.
    /// </summary>
    private void ComposeSentence()
    {
        if (!ShowsForm)
        {
            SetSentence(string.Empty, string.Empty, InlineNoticeTone.Positive);
            return;
        }

        var tail = TailOfSentence();
        if (AmountToPay.ScaledUnits > 0 && SelectedAccount is { } account)
        {
            var leaves = Wording.Text(StaffStatementStringKeys.SentenceLeaves,
                ("amount", Wording.Money(AmountToPay)), ("account", account.Name));
            // The before and after balances are given only when the account reports a balance;
            // otherwise the amount and the tail are enough. For example, a balance of 500 paying
            // 120 reads as 500 before and 380 after.
            var figures = account.Balance is { } before
                ? Wording.Text(StaffStatementStringKeys.SentenceFigures,
                      ("before", Wording.Money(before)), ("after", Wording.Money(before - AmountToPay)))
                  + " "
                : string.Empty;
            SetSentence(leaves, figures + tail, InlineNoticeTone.Positive);
            return;
        }

        SetSentence(string.Empty, tail, InlineNoticeTone.Positive);
    }

    /// <summary>What is left over once the payment has gone through, and what is done with it.</summary>
    private string TailOfSentence()
    {
        var advance = After.Advance;
        var loan = After.Loan;
        // Anything zero or below counts as nothing left. The tail then says the person is clear,
        // or that there was nothing to pay.
        if (advance.ScaledUnits <= 0 && loan.ScaledUnits <= 0)
        {
            return Wording.Text(NeedsPaying
                    ? StaffStatementStringKeys.SentenceFinalClear
                    : StaffStatementStringKeys.SentenceFinalNothing,
                ("name", first));
        }

        return Wording.Text(writesOff && CanWriteOff
                ? StaffStatementStringKeys.SentenceFinalWritten
                : StaffStatementStringKeys.SentenceFinalLeft,
            ("name", first), ("owing", Owing(advance, loan)));
    }

    /// <summary>The advance and the loan, each worded, joined only when there are both.</summary>
    private string Owing(Money advance, Money loan)
    {
        var advanceText = advance.ScaledUnits > 0
            ? Wording.Text(StaffStatementStringKeys.SentenceOwingAdvance, ("amount", Wording.Money(advance)))
            : string.Empty;
        var loanText = loan.ScaledUnits > 0
            ? Wording.Text(StaffStatementStringKeys.SentenceOwingLoan, ("amount", Wording.Money(loan)))
            : string.Empty;
        // The "both" wording is used only when both parts are present; otherwise the single
        // non-empty part is returned. When both are zero the result is empty.
        return advanceText.Length > 0 && loanText.Length > 0
            ? Wording.Text(StaffStatementStringKeys.SentenceOwingBoth, ("advance", advanceText), ("loan", loanText))
            : advanceText.Length > 0 ? advanceText : loanText;
    }

    /// <summary>
    /// Why the archive did not go through once the payment had, reusing the wording the people
    /// screen already has for each reason.
    /// </summary>
    private string ArchiveRefusal(StaffMemberVerdict verdict) => verdict switch
    {
        StaffMemberVerdict.LastActiveAdministrator =>
            Wording.Text(StaffMembersStringKeys.RefusedLastOwner, ("name", name)),
        StaffMemberVerdict.OwnRecord =>
            Wording.Text(StaffMembersStringKeys.RefusedOwn),
        StaffMemberVerdict.NotCoordinator =>
            Wording.Text(PayVerdictStringKeys.NotCoordinator),
        StaffMemberVerdict.LicenceLocked =>
            Wording.Text(AccessStringKeys.LockedBackOffice),
        StaffMemberVerdict.StillOwedPay =>
            Wording.Text(StaffMembersStringKeys.RefusedOwedPay, ("name", name)),
        StaffMemberVerdict.StillEarnedNotPaid =>
            Wording.Text(StaffMembersStringKeys.RefusedEarnedUnpaid, ("name", name)),
        StaffMemberVerdict.StillHoldsAdvanceOrLoan =>
            Wording.Text(StaffMembersStringKeys.RefusedHoldsDebt, ("name", name)),
        StaffMemberVerdict.PermissionDenied =>
            Wording.Text(StaffMembersStringKeys.RefusedPermission),
        _ => Wording.Text(StaffMembersStringKeys.RefusedFailed)
    };
}

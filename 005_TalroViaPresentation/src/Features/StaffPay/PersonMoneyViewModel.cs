using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// One staff member, opened on their own page: what the shop owes them, what they owe (an advance or
/// loan), and the actions that apply - pay what they are owed, take back what they owe, and for a loan,
/// change what they take home each month, or write an amount off so it is not collected. Every change
/// commits only when Save is pressed; leaving the page discards it.
/// </summary>
[EditionFeature(Feature.Payroll)]
public sealed class PersonMoneyViewModel : PayFormViewModel
{
    private readonly PayWorkingRows loanNames;

    private PayListRow? person;
    private PersonLoanRowViewModel? changing;
    private bool direct;
    private PersonMoneyMode mode;
    private WriteOffKind writeOffKind;
    private Guid requestKey;
    private bool canSave;

    private string amountText = string.Empty;
    private string reasonText = string.Empty;
    private string amountMessage = string.Empty;
    private string accountMessage = string.Empty;
    private string reasonMessage = string.Empty;

    public PersonMoneyViewModel(StaffPayPageServices services, PayWording wording, IPayPageHost host)
        : base(services, wording, host)
    {
        loanNames = new PayWorkingRows(wording);
        Resolve();
    }

    /// <summary>The wording of the form's save button.</summary>
    public string GoText { get; private set; } = string.Empty;

    /// <summary>The person's name.</summary>
    public string Title => person?.Name ?? string.Empty;

    /// <summary>"Monthly salary of RM ..." or "Hourly wage of RM ...", or nothing when they are not paid.</summary>
    public string Subtitle => person is null ? string.Empty : Wording.Basis(person.Basis);

    /// <summary>What the shop owes them or they owe the shop, in words.</summary>
    public string BalanceText => person is null ? string.Empty : Wording.Balance(person.Balances, person.Name).Text;

    /// <summary>Which way the person's own wage balance reads - owing, owed, or clear.</summary>
    public BalanceDirection BalanceDirection => person is null ? BalanceDirection.Clear : Wording.Balance(person.Balances, person.Name).Direction;

    /// <summary>"Advance RM ..." when they have taken an advance against their wages that has not been paid back, or
    /// nothing when they have not.</summary>
    public string AdvanceLine
    {
        get
        {
            // The field is read once into a local so the check and the formatting use the same
            // row.
            PayListRow? row = person;
            return row is not null && row.Balances.Advance.ScaledUnits > 0 ? Wording.Text(StaffPayStringKeys.PersonAdvanceLine, ("amount", Wording.Money(row.Balances.Advance))) : string.Empty;
        }
    }

    /// <summary>Whether <see cref="AdvanceLine"/> has one.</summary>
    public bool HasAdvanceLine => AdvanceLine.Length > 0;

    /// <summary>
    /// The person's loans, each with its own outstanding and instalment.
    /// </summary>
    public IReadOnlyList<PersonLoanRowViewModel> LoanRows =>
        person is null
            ? []
            : [.. person.Loans.Select(loan => new PersonLoanRowViewModel(
                loan,
                loan.Instalment.ScaledUnits > 0
                    ? Wording.Text(
                        StaffPayRoundTwoStringKeys.LoanRowLine,
                        ("loan", loanNames.LoanName(loan)), ("left", Wording.Money(loan.Outstanding)), ("instalment", Wording.Money(loan.Instalment)))
                    : Wording.Text(StaffPayRoundTwoStringKeys.LoanRowNone, ("loan", loanNames.LoanName(loan)), ("left", Wording.Money(loan.Outstanding))),
                Services.Permissions.Has(Permissions.PayAdvance)))];

    /// <summary>Whether the person has any loan at all; the per-loan section is drawn only then.</summary>
    public bool HasLoanRows => LoanRows.Count > 0;

    /// <summary>Whether there is somewhere to go back to - a form entered from the overview, not opened directly.</summary>
    public bool ShowsBack => IsForm && !direct;

    /// <summary>What the page is doing; the front end picks which block to show from it.</summary>
    public PersonMoneyMode Mode => mode;

    /// <summary>The person's own page, with the amount they are owed, owe, and so on.</summary>
    public bool IsOverview => mode == PersonMoneyMode.Overview;

    /// <summary>A money form has replaced it.</summary>
    public bool IsForm => mode != PersonMoneyMode.Overview;

    /// <summary>A form that takes an amount and moves it out of or into an account.</summary>
    public bool ShowsAccount => mode is PersonMoneyMode.PayOwed or PersonMoneyMode.Repay;

    /// <summary>The reason box, which only an <see cref="PersonMoneyMode.WriteOff"/> has.</summary>
    public bool ShowsReason => mode == PersonMoneyMode.WriteOff;

    /// <summary>"Pay RM ..." - the amount the business owes them - when there is one and it may be paid.</summary>
    public bool ShowsPayOwed
    {
        get
        {
            PayListRow? row = person;
            return row is not null && row.Balances.Owed.ScaledUnits > 0 && Services.Permissions.Has(Permissions.PayPay);
        }
    }

    /// <summary>Whether an advance may be given; it needs the advance permission.</summary>
    public bool ShowsAdvance => person is not null && Services.Permissions.Has(Permissions.PayAdvance);

    /// <summary>Whether the loan actions are offered: there is a loan and the advance permission.</summary>
    public bool ShowsLoanActions
    {
        get
        {
            PayListRow? row = person;
            return row is not null && row.Balances.Loan.ScaledUnits > 0 && Services.Permissions.Has(Permissions.PayAdvance);
        }
    }

    /// <summary>"Write off the advance" - offered only when there is one, and may be done.</summary>
    public bool ShowsWriteOffAdvance
    {
        get
        {
            PayListRow? row = person;
            return row is not null && row.Balances.Advance.ScaledUnits > 0 && Services.Permissions.Has(Permissions.PayAdvance);
        }
    }

    /// <summary>Whether any action is shown at all; otherwise <see cref="NothingText"/> says so instead.</summary>
    public bool HasActions => ShowsPayOwed || ShowsAdvance || ShowsLoanActions || ShowsWriteOffAdvance;

    /// <summary>Shown instead of the action buttons when there is nothing the user may do for the person - a page with nothing to press says that rather than showing nothing.</summary>
    public string NothingText => person is null || HasActions ? string.Empty : Wording.Text(StaffPayStringKeys.ActNothing, ("first", PayWording.FirstName(person.Name)));

    /// <summary>The heading of the current form, or nothing.</summary>
    public string FormTitle => mode switch
    {
        PersonMoneyMode.PayOwed => Words["owed_title"],
        PersonMoneyMode.Repay => Words["repay_title"],
        PersonMoneyMode.Instalment => changing is { } loan ? Wording.Text(StaffPayRoundTwoStringKeys.InstTitleLoan, ("loan", loanNames.LoanName(loan.Loan))) : Words["inst_title"],
        PersonMoneyMode.WriteOff => writeOffKind == WriteOffKind.Advance ? Words["wo_title_advance"] : Words["wo_title_loan"],
        _ => string.Empty,
    };

    /// <summary>The field the amount is typed into, by what the form is about.</summary>
    public string AmountLabel => mode switch
    {
        PersonMoneyMode.PayOwed => Words["owed_amount"],
        PersonMoneyMode.Repay => Words["repay_amount"],
        PersonMoneyMode.Instalment => Words["inst_amount"],
        _ => Words["wo_amount"],
    };

    /// <summary>The account's label: "From" for a payment, "Into" for a repayment.</summary>
    public string AccountLabel => mode == PersonMoneyMode.Repay ? Words["repay_into"] : Words["owed_from"];

    /// <summary>
    /// The anchor line under the field, naming the limit.
    /// </summary>
    public string AmountHint
    {
        get
        {
            PayListRow? row = person;
            if (row is null)
            {
                return string.Empty;
            }

            return mode switch
            {
                PersonMoneyMode.PayOwed => Wording.Text(StaffPayStringKeys.OwedHint, ("first", PayWording.FirstName(row.Name)), ("amount", Wording.Money(row.Balances.Owed))),
                PersonMoneyMode.Repay => Wording.Text(StaffPayStringKeys.RepayHint, ("first", PayWording.FirstName(row.Name)), ("left", Wording.Money(row.Balances.Loan))),
                PersonMoneyMode.Instalment => changing is { } loan ? Wording.Text(StaffPayRoundTwoStringKeys.InstHintLoan, ("left", Wording.Money(loan.Loan.Outstanding))) : Words["inst_hint"],
                _ => string.Empty,
            };
        }
    }

    /// <summary>The amount typed; recomputes the sentence below it as it changes.</summary>
    public string AmountText
    {
        get => amountText;
        set
        {
            // Null from the binding becomes empty, so Trim and Length are safe in Recompute.
            amountText = value ?? string.Empty;
            Notify(nameof(AmountText));
            Recompute();
        }
    }

    /// <summary>The write-off reason; recomputes the sentence below it as it changes.</summary>
    public string ReasonText
    {
        get => reasonText;
        set
        {
            reasonText = value ?? string.Empty;
            Notify(nameof(ReasonText));
            Recompute();
        }
    }

    /// <summary>The amount's own refusal; empty while it is acceptable.</summary>
    public string AmountMessage => amountMessage;

    /// <summary>Whether <see cref="AmountMessage"/> has something to show.</summary>
    public bool HasAmountMessage => amountMessage.Length > 0;

    /// <summary>The account's own refusal - none chosen.</summary>
    public string AccountMessage => accountMessage;

    /// <summary>Whether <see cref="AccountMessage"/> has something to show.</summary>
    public bool HasAccountMessage => accountMessage.Length > 0;

    /// <summary>The write-off reason's own refusal; empty while nothing is missing.</summary>
    public string ReasonMessage => reasonMessage;

    /// <summary>Whether <see cref="ReasonMessage"/> has something to show.</summary>
    public bool HasReasonMessage => reasonMessage.Length > 0;

    /// <summary>What is left in the chosen account; empty when none is chosen.</summary>
    public string AccountBalanceText =>
        SelectedAccount?.Balance is { } balance ? Wording.Text(StaffPayStringKeys.PayBalanceIn, ("amount", Wording.Money(balance))) : string.Empty;

    /// <summary>Whether <see cref="AccountBalanceText"/> has something to show.</summary>
    public bool HasAccountBalance => AccountBalanceText.Length > 0;

    /// <summary>Saving is open: the amount is valid, the account chosen, the reason given, and not busy.</summary>
    public bool CanSave => canSave && !IsBusy;

    /// <summary>
    /// Opens a person's own page, on the overview, entered from their row.
    /// </summary>
    public void Open(PayListRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        person = row;
        direct = false;
        mode = PersonMoneyMode.Overview;
        SetError(string.Empty);
        IsOpen = true;
        // Refresh runs after person and mode are set, so the page redraws against the new person
        // in its overview state.
        Refresh();
    }

    /// <summary>
    /// "Give them an advance" - closes this page and opens the advance page against this person.
    /// </summary>
    public void GiveAdvance()
    {
        PayListRow? row = person;
        if (row is null || !ShowsAdvance || IsBusy)
        {
            return;
        }

        // This page closes before the advance page opens, so the two are never shown together.
        IsOpen = false;
        Host.OpenAdvance(row.StaffUid);
    }

    /// <summary>
    /// Opens the form that pays the wages they are owed, filled with the full amount.
    /// </summary>
    public async Task BeginPayOwedAsync()
    {
        if (!ShowsPayOwed || person is not { } row)
        {
            return;
        }

        await BeginAsync(PersonMoneyMode.PayOwed, Services.Formatter.Editable(row.Balances.Owed), loadAccounts: true).ConfigureAwait(true);
    }

    /// <summary>Opens the form that takes a repayment off the loan.</summary>
    public async Task BeginRepayAsync()
    {
        if (!ShowsLoanActions)
        {
            return;
        }

        await BeginAsync(PersonMoneyMode.Repay, string.Empty, loadAccounts: true).ConfigureAwait(true);
    }

    /// <summary>Changes what a given loan takes home each month.</summary>
    public void BeginInstalment(PersonLoanRowViewModel loan)
    {
        ArgumentNullException.ThrowIfNull(loan);

        if (!ShowsLoanActions || person is null || !loan.CanChange)
        {
            return;
        }

        changing = loan;
        // Not awaited: no accounts are loaded for this form. Any exception after BeginAsync's
        // first await would go unobserved.
        BeginAsync(PersonMoneyMode.Instalment, Services.Formatter.Editable(loan.Loan.Instalment), loadAccounts: false);
    }

    /// <summary>
    /// Opens a person's page straight on one form; backing out closes the page rather than stopping at
    /// their overview, and a form that cannot be opened leaves the page closed.
    /// </summary>
    public async Task OpenFormAsync(PayListRow row, PersonMoneyMode form, LoanStanding? loan = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);

        person = row;
        // Set before any form opens, so Escape and ShowsBack treat backing out as closing the page
        // rather than returning to the overview.
        direct = true;
        mode = PersonMoneyMode.Overview;
        SetError(string.Empty);
        IsOpen = true;
        Refresh();

        switch (form)
        {
            case PersonMoneyMode.PayOwed:
                await BeginPayOwedAsync().ConfigureAwait(true);
                break;
            case PersonMoneyMode.Instalment:
                if (loan is not null)
                {
                    // First throws if the given loan is not among the person's rows, so the caller
                    // must pass a loan of this same person.
                    BeginInstalment(LoanRows.First(candidate => candidate.Loan.LoanUid == loan.LoanUid));
                }

                break;
        }

        // A form that refused to open (no permission, nothing owed, no loan) leaves mode on
        // Overview, and a page opened straight on a form then closes instead of showing the
        // overview.
        if (mode == PersonMoneyMode.Overview)
        {
            IsOpen = false;
        }
    }

    /// <summary>Writes an amount off - the advance, which has not been paid back, or part of a loan.</summary>
    public void BeginWriteOff(WriteOffKind kind)
    {
        PayListRow? row = person;
        if (row is null)
        {
            return;
        }

        if ((kind == WriteOffKind.Advance && !ShowsWriteOffAdvance) || (kind == WriteOffKind.Loan && !ShowsLoanActions))
        {
            return;
        }

        writeOffKind = kind;
        Money amount = kind == WriteOffKind.Advance ? row.Balances.Advance : row.Balances.Loan;
        // Not awaited, like the instalment form, since no accounts are loaded here.
        BeginAsync(PersonMoneyMode.WriteOff, Services.Formatter.Editable(amount), loadAccounts: false);
    }

    /// <summary>Goes back to the person's overview, discarding the form.</summary>
    public void Back()
    {
        if (mode == PersonMoneyMode.Overview || IsBusy)
        {
            return;
        }

        // The mode is set before Refresh so every Is... and Shows... property reads the overview.
        // The typed amount is left as it is; the next form's BeginAsync replaces it.
        mode = PersonMoneyMode.Overview;
        SetError(string.Empty);
        SetSentence(string.Empty, string.Empty);
        Refresh();
    }

    /// <inheritdoc/>
    public override bool Escape()
    {
        if (!IsOpen || IsBusy)
        {
            return false;
        }

        // A form entered from the overview goes back to it first; anything else is closed like any other page.
        if (mode != PersonMoneyMode.Overview && !direct)
        {
            Back();
            return true;
        }

        return base.Escape();
    }

    /// <inheritdoc/>
    public override async Task SaveAsync()
    {
        if (!CanSave || person is not { } row)
        {
            return;
        }

        SetBusy(true);
        SetError(string.Empty);
        try
        {
            // Parsed again from the text rather than carried over from Recompute; CanSave being
            // true means Recompute accepted this same text, and zero is allowed here only for an
            // instalment, as it is there.
            TryAmount(amountText, out Money amount, allowZero: mode == PersonMoneyMode.Instalment);

            UserActor actor = Services.Actors.BeginActionAs();
            // The full name is used for the notice, whereas the sentences on the form use only the
            // first name.
            string first = row.Name;

            GuardedOutcome<PayOutcome> outcome;
            string toast;
            switch (mode)
            {
                case PersonMoneyMode.PayOwed:
                    outcome = await Services.PayOwed.InvokeAsync(actor, new PayOwed(row.StaffUid, amount, SelectedAccount!.Uid, requestKey)).ConfigureAwait(true);
                    toast = Wording.Text(StaffPayStringKeys.NoticeOwedPaid, ("amount", Wording.Money(amount)), ("name", first), ("number", outcome.Result.DocumentNumber));
                    break;
                case PersonMoneyMode.Repay:
                    outcome = await Services.Repay.InvokeAsync(actor, new RepayLoan(row.StaffUid, amount, SelectedAccount!.Uid, string.Empty, requestKey)).ConfigureAwait(true);
                    toast = Wording.Text(StaffPayStringKeys.NoticeRepaid, ("name", first), ("amount", Wording.Money(amount)), ("number", outcome.Result.DocumentNumber));
                    break;
                case PersonMoneyMode.Instalment:
                    // The change is by one loan's own Uid, never by position in the list, so it cannot land on another loan if the list changes underneath.
                    outcome = await Services.Instalment.InvokeAsync(actor, new ChangeInstalment(row.StaffUid, changing!.Loan.LoanUid, amount, requestKey)).ConfigureAwait(true);
                    toast = Wording.Text(StaffPayStringKeys.NoticeInstalment, ("name", first), ("amount", Wording.Money(amount)));
                    break;
                default:
                    outcome = await Services.WriteOff.InvokeAsync(actor, new WriteOff(row.StaffUid, writeOffKind, amount, reasonText.Trim(), requestKey)).ConfigureAwait(true);
                    toast = Wording.Text(StaffPayStringKeys.NoticeWrittenOff, ("amount", Wording.Money(amount)), ("name", first), ("what", writeOffKind == WriteOffKind.Advance ? Words["wo_what_advance"] : Words["wo_what_loan"]));
                    break;
            }

            // A refusal may come from the guard around the call or from the pay verdict inside the
            // result; the guard's is checked first. Either keeps the form open with the error
            // shown, and nothing is announced.
            string? refusal = Wording.Refusal(outcome) ?? Wording.Refusal(outcome.Result.Verdict);
            if (refusal is not null)
            {
                SetError(refusal);
                return;
            }

            Host.Notice(toast);
            // Only a save with no refusal closes the page and tells the host something changed.
            IsOpen = false;
            Host.Changed();
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            SetError(Services.Localiser.Text(StaffPayStringKeys.SaveFailed));
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <inheritdoc/>
    protected override void OnAccountChanged() => Recompute();

    /// <inheritdoc/>
    protected override void OnBusyChanged() => Notify(nameof(CanSave));

    /// <inheritdoc/>
    protected override void ResolveForm()
    {
        // Only an open form has words of its own to redo.
        if (IsOpen && mode != PersonMoneyMode.Overview)
        {
            Recompute();
        }
    }

    /// <summary>
    /// Starts a form from a clean slate, with the account list loaded and the last sentence computed.
    /// </summary>
    private async Task BeginAsync(PersonMoneyMode next, string amount, bool loadAccounts)
    {
        mode = next;
        // Written to the field directly, not through AmountText, so no Recompute runs against a
        // half-reset form; the Recompute further down does it once everything is in place.
        amountText = amount;
        reasonText = string.Empty;
        amountMessage = string.Empty;
        accountMessage = string.Empty;
        reasonMessage = string.Empty;
        canSave = false;
        SetError(string.Empty);
        SetSentence(string.Empty, string.Empty);

        // A fresh key for each form opened, kept across repeated saves of that form, so pressing
        // Save again after a refusal or failure sends the same key rather than a new request.
        requestKey = Services.NewKey();
        Refresh();

        if (loadAccounts)
        {
            // Recompute runs only after the accounts are loaded, so the first account check sees
            // the list rather than reporting that none is chosen while it is still loading.
            await LoadAccountsAsync().ConfigureAwait(true);
        }

        Recompute();
        Refresh();
    }

    /// <summary>
    /// Re-derives the sentence, the refusals, the go-button wording and whether saving is open from the
    /// typed amount, the account and the reason.
    /// </summary>
    private void Recompute()
    {
        // Every refusal and canSave is cleared first, so a message from an earlier pass never
        // remains once its cause has gone.
        amountMessage = string.Empty;
        accountMessage = string.Empty;
        reasonMessage = string.Empty;
        canSave = false;

        if (!IsOpen || mode == PersonMoneyMode.Overview || person is not { } row)
        {
            Notify(nameof(CanSave));
            return;
        }

        string first = PayWording.FirstName(row.Name);
        bool allowZero = mode == PersonMoneyMode.Instalment;

        if (!TryAmount(amountText, out Money amount, allowZero))
        {
            // Empty or blank input is not shown as an error; it only keeps Save closed. Only text
            // that was actually typed and does not parse gets a message.
            bool typed = amountText.Trim().Length > 0;
            if (typed)
            {
                amountMessage = Words["pay_bad_amount"];
            }

            SetSentence(string.Empty, string.Empty);
            NotifyAll();
            return;
        }

        bool ok = true;
        switch (mode)
        {
            case PersonMoneyMode.PayOwed:
                // What the business owes clears first; anything above it is leftover, kept as a fresh advance.
                (Money owedPart, Money advanceExtra) = PaySettlements.SplitPayment(amount, row.Balances.Owed);
                Money owedLeft = row.Balances.Owed - owedPart;

                List<string> lines = [];
                lines.Add(owedLeft.ScaledUnits > 0
                    ? Wording.Text(StaffPayStringKeys.SentWhoOwed, ("first", first), ("amount", Wording.Money(owedLeft)))
                    : advanceExtra.ScaledUnits > 0
                        ? Wording.Text(StaffPayStringKeys.SentWhoOwes, ("first", first), ("amount", Wording.Money(advanceExtra)))
                        : Wording.Text(StaffPayStringKeys.SentWhoNothing, ("first", first)));
                if (advanceExtra.ScaledUnits > 0)
                {
                    lines.Add(Wording.Text(StaffPayStringKeys.SentExtraAdvance, ("amount", Wording.Money(advanceExtra))));
                }

                // The account is checked before the sentence is set, and with leaves true because
                // the money goes out of the account.
                ok = CheckAccount(amount, leaves: true);
                SetAccountSentence(SelectedAccount, amount, string.Join(" ", lines), false);
                GoText = Wording.Text(StaffPayStringKeys.OwedGo, ("amount", Wording.Money(amount)));
                break;

            case PersonMoneyMode.Repay:
                // A repayment cannot be more than the total loan across all the person's loans.
                // Example: loan 1,000.00, repay 400.00, leaves 600.00.
                if (amount > row.Balances.Loan)
                {
                    amountMessage = Wording.Refusal(PayVerdict.ExceedsOutstanding) ?? string.Empty;
                    ok = false;
                }
                else
                {
                    // Money comes into the account here, so its balance is not checked; only that
                    // an account has been chosen.
                    ok = CheckAccount(amount, leaves: false);
                    SetAccountSentence(
                        SelectedAccount,
                        amount,
                        Wording.Text(StaffPayStringKeys.RepaySent, ("first", first), ("left", Wording.Money(row.Balances.Loan - amount))),
                        true);
                }

                GoText = Wording.Text(StaffPayStringKeys.RepayGo, ("amount", Wording.Money(amount)));
                break;

            case PersonMoneyMode.Instalment:
                // The loan's own outstanding, not the total across loans - lowering one must never pass what that one still owes.
                Money limit = changing?.Loan.Outstanding ?? row.Balances.Loan;
                // Zero was allowed by TryAmount for this mode, so an instalment of 0.00 passes as
                // long as it is within the limit.
                if (amount > limit)
                {
                    amountMessage = Wording.Refusal(PayVerdict.InstalmentTooLarge) ?? string.Empty;
                    ok = false;
                }
                else
                {
                    SetSentence(string.Empty, Wording.Text(StaffPayStringKeys.InstSent, ("first", first), ("amount", Wording.Money(amount)), ("left", Wording.Money(limit))), InlineNoticeTone.Positive);
                }

                GoText = Words["inst_go"];
                break;

            default:
                // An advance is written off against the advance balance, a loan principal against
                // the total loan; the message reuses OverLoan for both.
                Money available = writeOffKind == WriteOffKind.Advance ? row.Balances.Advance : row.Balances.Loan;
                if (amount > available)
                {
                    amountMessage = Wording.Refusal(PayVerdict.ExceedsOutstanding) ?? string.Empty;
                    ok = false;
                }
                else
                {
                    SetSentence(
                        string.Empty,
                        Wording.Text(
                            StaffPayStringKeys.WoSent,
                            ("amount", Wording.Money(amount)), ("first", first), ("what", writeOffKind == WriteOffKind.Advance ? Words["wo_what_advance"] : Words["wo_what_loan"])),
                        InlineNoticeTone.Warning);
                }

                // A missing reason only keeps Save closed; reasonMessage stays empty, so no text
                // appears under the box.
                if (reasonText.Trim().Length == 0)
                {
                    reasonMessage = string.Empty;
                    ok = false;
                }

                GoText = Wording.Text(StaffPayStringKeys.WoGo, ("amount", Wording.Money(amount)));
                break;
        }

        // canSave is the only value CanSave reads together with busy, so it has to be set before
        // NotifyAll raises CanSave.
        canSave = ok;
        NotifyAll();
    }

    /// <summary>
    /// Checks the chosen account - one is chosen, and enough in it when the amount leaves it.
    /// </summary>
    private bool CheckAccount(Money amount, bool leaves)
    {
        if (SelectedAccount is null)
        {
            accountMessage = Words["pay_need_account"];
            return false;
        }

        // The balance is compared only when the account reports one; an account with no known
        // balance is not limited. The shortfall is shown under the amount, not under the account.
        if (leaves && SelectedAccount.Balance is { } balance && amount > balance)
        {
            amountMessage = Wording.Text(
                StaffPayStringKeys.PayShort,
                ("account", SelectedAccount.Name), ("balance", Wording.Money(balance)), ("amount", Wording.Money(amount)));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Fires every value <see cref="Recompute"/> derives.
    /// </summary>
    private void NotifyAll()
    {
        // Every value Recompute can change is raised on each pass. GoText is a property with a
        // private setter that raises nothing on its own, so this list is its only notice.
        string[] names = [
            nameof(AmountMessage), nameof(HasAmountMessage), nameof(AccountMessage), nameof(HasAccountMessage),
            nameof(ReasonMessage), nameof(HasReasonMessage), nameof(GoText), nameof(CanSave),
            nameof(AccountBalanceText), nameof(HasAccountBalance),
        ];
        foreach (string name in names)
        {
            Notify(name);
        }
    }
}

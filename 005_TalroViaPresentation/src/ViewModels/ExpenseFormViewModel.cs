/*
 * drives the sheet where a cashier records one expense: picking a category and a source account,
 * keying an amount and a note, and saving. BeginAsync reads both option lists and only then opens
 * the sheet. SubmitAsync checks the fields and sends the request. When the account would go over
 * its limit, it asks the cashier and may resend the same request with overdraft allowed. A
 * generation counter shared by the option read, Cancel and each new read drops results that arrive
 * too late. Refusals live in one text plus a field tag, so the view can place each message under
 * its field or on the panel.
 */
using FluentIcons.Common;

using TalroVia.Application.Finance;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;

using TalroVia.Core.Editions;

using TalroVia.Domain.Finance;

using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.Expenses)]
public sealed partial class ExpenseFormViewModel : LocalisedViewModel
{
    /// <summary>
    /// supplies the localiser, formatter, actor source, option and record commands, and the
    /// optional funds guidance and notifier used throughout.
    /// </summary>
    private readonly ExpensesServices services;
    // the generation an option read was started under: a read that finishes after the sheet was closed or re-read is dropped (see LoadOptionsAsync).
    private int generation;
    /// <summary>
    /// isBusy is true for the whole of a save, retries and reload included. While it is set, Begin,
    /// Cancel and a second save do nothing.
    /// </summary>
    private bool isOpen, isBusy;
    private readonly PageKeys keys;
    /// <summary>
    /// all three are kept non-null; setters turn null into an empty string, and an empty refusal
    /// means none is shown.
    /// </summary>
    private string amountText = string.Empty, note = string.Empty, refusal = string.Empty;
    /// <summary>
    /// every pass of the shortfall loop sends this same key. A fresh one is drawn only when a new
    /// expense begins, in BeginAsync or after save-and-add-another.
    /// </summary>
    private Guid requestKey;
    private PickerOption? selectedCategory;
    private AccountChoice? selectedAccount;
    /// <summary>
    /// which field the current refusal belongs to; None puts it on the panel.
    /// </summary>
    private RefusedField refusalField;
    // the account this sheet opened on.
    private Guid? openedAccountUid;
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();
    public string EscapeKey { get; private set; } = string.Empty;
    /// <summary>
    /// shortcut labels read from the PageKeys built in the constructor for the two save commands.
    /// </summary>
    public string SaveKey => keys.Label(SalesCommand.PageSave);
    public string SaveAnotherKey => keys.Label(SalesCommand.PageSaveAndAdd);
    public MoneyAffix Affix { get; }
    public global::TalroVia.Core.Formatting.IValueFormatter Formatter => services.Formatter;
    public AccountPickerText AccountText { get; }
    public IReadOnlyList<PickerOption> Categories { get; private set; } = Array.Empty<PickerOption>();
    public IReadOnlyList<AccountChoice> Accounts { get; private set; } = Array.Empty<AccountChoice>();
    /// <summary>
    /// raises a change only on a real change, so the repeated closes in Cancel and SubmitAsync
    /// notify once.
    /// </summary>
    public bool IsOpen { get => isOpen; private set { if (isOpen == value) return; isOpen = value; Notify(nameof(IsOpen)); } }
    public string AmountText
    {
        get => amountText;
        // typing clears a refusal tagged to Amount, but not one on another field or the panel, and
        // recomputes the balance sentence.
        set { amountText = value ?? string.Empty; ClearFieldMessage(RefusedField.Amount); Notify(nameof(AmountText)); RefreshSentence(true); }
    }
    public PickerOption? SelectedCategory
    {
        get => selectedCategory;
        // choosing a category clears only a Category refusal; it does not touch the sentence,
        // which depends on amount and account alone.
        set { selectedCategory = value; ClearFieldMessage(RefusedField.Category); Notify(nameof(SelectedCategory)); }
    }
    public AccountChoice? SelectedAccount
    {
        get => selectedAccount;
        // a new account clears an Account refusal and recomputes the sentence against that
        // account's balance.
        set { selectedAccount = value; ClearFieldMessage(RefusedField.Account); Notify(nameof(SelectedAccount)); RefreshSentence(true); }
    }
    public string Note { get => note; set { note = value ?? string.Empty; Notify(nameof(Note)); } }
    public string Sentence { get; private set; } = string.Empty;
    public InlineNoticeTone SentenceTone { get; private set; } = InlineNoticeTone.Positive;
    public bool HasSentence => Sentence.Length > 0;
    public string Refusal => refusal;
    public bool HasRefusal => refusal.Length > 0;
    // the refusal the panel itself carries: only one that is not already shown under its field.
    public bool HasPanelRefusal => refusal.Length > 0 && refusalField == RefusedField.None;
    // the refusal each field carries under itself.
    public string AmountMessage => refusalField == RefusedField.Amount ? refusal : string.Empty;
    public string CategoryMessage => refusalField == RefusedField.Category ? refusal : string.Empty;
    public string AccountMessage => refusalField == RefusedField.Account ? refusal : string.Empty;
    // dirty is anything the cashier has keyed, a change of account included.
    public bool IsDirty => isOpen && (amountText.Trim().Length > 0 || note.Trim().Length > 0
        || selectedCategory is not null || !Equals(selectedAccount?.Uid, openedAccountUid));
    public bool CanSave => isOpen && !isBusy;

    public ExpenseFormViewModel(ExpensesServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        // the null argument is passed as is.
        keys = new PageKeys(services.Localiser, null, SalesCommand.PageSave, SalesCommand.PageSaveAndAdd);
        Affix = MoneyAffix.From(services.Formatter);
        AccountText = AccountPickerText.From(services.Localiser);
        // fills Words, EscapeKey and the sentence before any binding reads them.
        Resolve();
    }

    // raised for every saved expense, a save-and-add-another included.
    public event EventHandler<ExpenseSaved>? Saved;
    public event EventHandler? Closed;

    /// <summary>
    /// returns false, leaving the sheet closed, when it is already open or busy or when the option
    /// read fails. The fields are reset through their backing fields so no setter clears refusals
    /// or notifies, and one NotifyAll then publishes everything.
    /// </summary>
    public async Task<bool> BeginAsync(CancellationToken cancellationToken = default)
    {
        if (isOpen || isBusy) return false;
        if (!await LoadOptionsAsync(cancellationToken).ConfigureAwait(true)) return false;
        requestKey = services.NewKey();
        amountText = string.Empty;
        note = string.Empty;
        selectedCategory = null;
        // defaults to the first account read. The same account becomes the baseline IsDirty
        // compares against.
        selectedAccount = Accounts.Count > 0 ? Accounts[0] : null;
        openedAccountUid = selectedAccount?.Uid;
        refusal = string.Empty;
        refusalField = RefusedField.None;
        IsOpen = true;
        RefreshSentence(true);
        NotifyAll();
        return true;
    }

    public Task<bool> SaveAsync(CancellationToken cancellationToken = default) => SubmitAsync(addAnother: false, cancellationToken);

    public Task<bool> SaveAndAddAnotherAsync(CancellationToken cancellationToken = default) => SubmitAsync(addAnother: true, cancellationToken);

    /// <summary>
    /// ignored while a save runs. Bumping the generation makes any option read started before the
    /// close discard its result.
    /// </summary>
    public void Cancel()
    {
        if (!isOpen || isBusy) return;
        generation++;
        IsOpen = false;
        refusal = string.Empty;
        refusalField = RefusedField.None;
        NotifyAll();
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// rebuilds the word table and escape label from the localiser, then recomputes the sentence
    /// without raising changes.
    /// </summary>
    protected override void Resolve()
    {
        var localiser = services.Localiser;
        Words = ExpensesStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        EscapeKey = localiser.Text(StringKeys.SalesKeyEscape);
        RefreshSentence(false);
    }

    // one read of the screen's two option lists: the expense categories and the accounts the money can come out of.
    private async Task<bool> LoadOptionsAsync(CancellationToken cancellationToken)
    {
        // example: a read started as generation 4 loses to a Cancel or a newer read that moves the
        // counter to 5. Its result is then ignored.
        var mine = ++generation;
        try
        {
            var actor = services.Actors.BeginActionAs();
            // the command runs on the thread pool. ConfigureAwait(true) resumes on the captured
            // context, so the list properties below are set there.
            var outcome = await Task.Run(() => services.Form.InvokeAsync(actor, true, cancellationToken), cancellationToken).ConfigureAwait(true);
            // both lists are replaced only on a current, executed read with a result. Any failure,
            // including cancellation or an exception, returns false and keeps the previous lists.
            if (mine != generation || outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } options) return false;
            var categories = new List<PickerOption>();
            categories.AddRange(options.Categories.Select(category => new PickerOption(category.Uid, category.Name, string.Empty, null, string.Empty)));
            Categories = categories.AsReadOnly();
            var accounts = new List<AccountChoice>();
            // each account carries its balance, which RefreshSentence uses, and an icon kind from
            // KindOf.
            accounts.AddRange(options.Accounts.Select(account => new AccountChoice(account.Uid, account.Name, account.Detail, KindOf(account.Kind), account.Balance)));
            Accounts = accounts.AsReadOnly();
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception cause) when (cause is not OutOfMemoryException) { return false; }
    }

    /// <summary>
    /// the fields are checked in order amount, category, account, and the first failure is refused
    /// without a call. For example, an amount of "0" parses but is zero, so it is tagged to Amount.
    /// </summary>
    private async Task<bool> SubmitAsync(bool addAnother, CancellationToken cancellationToken)
    {
        if (!isOpen || isBusy) return false;
        if (!services.Formatter.TryParseAmount(amountText, out var amount) || amount.IsNegative || amount.IsZero) return Refuse(ExpensesStringKeys.RefuseAmount, RefusedField.Amount);
        // a category whose key is not a Guid counts as no category.
        if (selectedCategory?.Key is not Guid category) return Refuse(ExpensesStringKeys.RefuseCategory, RefusedField.Category);
        if (selectedAccount is not { } account) return Refuse(ExpensesStringKeys.RefuseAccount, RefusedField.Account);
        // set only after local checks pass, so a field refusal never blocks the sheet.
        isBusy = true;
        Notify(nameof(CanSave));
        var overdrawingAccepted = false;
        try
        {
            var actor = services.Actors.BeginActionAs();
            while (true)
            {
                // built anew on every pass so the cashier's overdraft answer is carried in
                // AllowOverdraft.
                var request = new NewExpense(category, account.Uid, amount, string.Empty, string.Empty, note.Trim(), RequestUid: requestKey) { AllowOverdraft = overdrawingAccepted };
                var outcome = await Task.Run(() => services.Record.InvokeAsync(actor, request, cancellationToken), cancellationToken).ConfigureAwait(true);
                // the account would go over its limit: ask the cashier what to do, and repeat the save with their answer.
                if (outcome is { Verdict: GuardVerdict.Executed, Result.Verdict: ExpenseVerdict.WouldGoOverLimit } && services.FundsGuidance is { } guidance)
                {
                    // the available figure is passed only when the user holds FinanceView;
                    // otherwise it is null.
                    var answer = await guidance.AskAsync(new FundsShortfall(account.Name, services.Permissions.Has(Permissions.FinanceView) ? outcome.Result.Available : null, amount, string.Empty, account.Uid, IsTill: false, FundsOffer.OtherAccount | FundsOffer.PayAnyway), cancellationToken).ConfigureAwait(true);
                    // PayAnyway resends with overdraft allowed, while PutMoney resends without it.
                    // A save still over the limit asks again.
                    if (answer == FundsAnswer.PayAnyway) { overdrawingAccepted = true; continue; }
                    if (answer == FundsAnswer.OtherAccount) { refusalField = RefusedField.Account; refusal = services.Localiser.Text(FundsGuidanceStringKeys.ChooseAnotherAccount); return false; }
                    if (answer == FundsAnswer.PutMoney) { overdrawingAccepted = false; continue; }
                    // any other answer ends the save with the insufficient-funds text on the
                    // panel.
                    refusalField = RefusedField.None;
                    refusal = ReasonFor(outcome.Result.Verdict, account.Name);
                    return false;
                }
                // a guard that did not execute means no expense result exists, so the message
                // comes from the guard verdict alone.
                if (outcome.Verdict != GuardVerdict.Executed)
                {
                    refusalField = RefusedField.None;
                    refusal = outcome.Verdict switch
                    {
                        GuardVerdict.PermissionDenied => services.Localiser.Text(ExpensesStringKeys.RefuseOverLimit),
                        GuardVerdict.LicenceLocked => services.Localiser.Text(AccessStringKeys.LockedBackOffice),
                        _ => services.Localiser.Text(ExpensesStringKeys.RefuseNotPermitted),
                    };
                    return false;
                }
                var result = outcome.Result;
                if (!result.Succeeded)
                {
                    // a refusal about the category or the amount shows under its field; anything else on the panel.
                    refusalField = result.Verdict switch
                    {
                        ExpenseVerdict.UnknownCategory or ExpenseVerdict.CategoryArchived => RefusedField.Category,
                        ExpenseVerdict.NonPositiveAmount => RefusedField.Amount,
                        _ => RefusedField.None,
                    };
                    refusal = ReasonFor(result.Verdict, account.Name);
                    return false;
                }
                // on success the refusal is cleared before listeners hear of the saved document.
                refusal = string.Empty;
                refusalField = RefusedField.None;
                Saved?.Invoke(this, new ExpenseSaved(result.DocumentNumber, amount, account.Name));
                // the below-zero notice appears only when the record reports an overdraft and a
                // notifier is present.
                if (result.OverdrawnFrom is not null && services.Notifier is { } notifier) FundsNotices.WentBelowZero(notifier, services.Localiser, account.Name);
                if (addAnother)
                {
                    requestKey = services.NewKey();
                    amountText = string.Empty;
                    note = string.Empty;
                    selectedCategory = null;
                    // if the reload fails, the old list and the old selection stay. Otherwise the
                    // same account is kept when still listed, or the first account is taken.
                    if (await LoadOptionsAsync(cancellationToken).ConfigureAwait(true))
                        selectedAccount = Accounts.FirstOrDefault(each => each.Uid == account.Uid) ?? (Accounts.Count > 0 ? Accounts[0] : null);
                    // resets the dirty baseline so a fresh, untouched sheet is not dirty.
                    openedAccountUid = selectedAccount?.Uid;
                    RefreshSentence(true);
                }
                else
                {
                    // closing here goes through the IsOpen setter, but the generation is not
                    // bumped as in Cancel.
                    IsOpen = false;
                    Closed?.Invoke(this, EventArgs.Empty);
                }
                return true;
            }
        }
        catch (Exception cause) when (cause is not OperationCanceledException and not OutOfMemoryException)
        {
            // a cancellation is not caught and leaves the call as an exception. The finally block
            // still clears the busy flag.
            refusalField = RefusedField.None;
            refusal = services.Localiser.Text(ExpensesStringKeys.RefuseFailed);
            return false;
        }
        finally
        {
            isBusy = false;
            // publishes the refusal and field values that the loop wrote straight into the backing
            // fields.
            NotifyAll();
        }
    }

    /// <summary>
    /// returns false so each check in SubmitAsync can return its result directly.
    /// </summary>
    private bool Refuse(ResourceKey key, RefusedField field)
    {
        refusal = services.Localiser.Text(key);
        refusalField = field;
        NotifyAll();
        return false;
    }

    /// <summary>
    /// a refusal on the panel or on another field stays when this field is edited.
    /// </summary>
    private void ClearFieldMessage(RefusedField field)
    {
        if (refusalField != field) return;
        refusal = string.Empty;
        refusalField = RefusedField.None;
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
        Notify(nameof(HasPanelRefusal));
        Notify(nameof(AmountMessage));
        Notify(nameof(CategoryMessage));
        Notify(nameof(AccountMessage));
    }

    /// <summary>
    /// Rebuilds the sentence beside Amount: what the chosen account is left holding once this expense is
    /// paid, in warning colours when that goes below zero; until an account with a known balance and a
    /// readable amount are both there, the plain "no balance" line.
    /// </summary>
    private void RefreshSentence(bool notify)
    {
        var localiser = services.Localiser;
        var formatter = services.Formatter;
        // a missing balance, an unreadable, zero or negative amount, or a currency other than the
        // balance's currency all fall back to the no-balance line.
        if (selectedAccount is { Balance: { } balance } account
            && formatter.TryParseAmount(amountText, out var amount) && !amount.IsZero && !amount.IsNegative
            && amount.Currency == balance.Currency)
        {
            // example: a balance of 50.00 and an amount of 80.00 leave -30.00, shown in the
            // warning tone.
            var leaves = balance - amount;
            Sentence = localiser.Text(ExpensesStringKeys.FormLeaves, new Dictionary<string, string>
            {
                ["account"] = account.Name,
                ["amount"] = formatter.Amount(amount),
                ["balance"] = formatter.Amount(leaves),
            });
            SentenceTone = leaves.IsNegative ? InlineNoticeTone.Warning : InlineNoticeTone.Positive;
        }
        else
        {
            Sentence = localiser.Text(ExpensesStringKeys.FormLeavesNoBalance);
            SentenceTone = InlineNoticeTone.Neutral;
        }
        // Resolve passes false and its callers raise their own changes.
        if (!notify) return;
        Notify(nameof(Sentence));
        Notify(nameof(HasSentence));
        Notify(nameof(SentenceTone));
    }

    /// <summary>
    /// turns an expense verdict into the localised reason. Only the over-limit text names the
    /// account, and unlisted verdicts get the generic failure text.
    /// </summary>
    private string ReasonFor(ExpenseVerdict verdict, string accountName) => verdict switch
    {
        ExpenseVerdict.NonPositiveAmount => services.Localiser.Text(ExpensesStringKeys.RefuseAmount),
        ExpenseVerdict.CategoryArchived => services.Localiser.Text(ExpensesStringKeys.RefuseCategory),
        ExpenseVerdict.UnknownCategory => services.Localiser.Text(ExpensesStringKeys.RefuseUnknownCategory),
        ExpenseVerdict.UnknownAccount => services.Localiser.Text(ExpensesStringKeys.RefuseUnknownAccount),
        ExpenseVerdict.NoSeriesConfigured => services.Localiser.Text(ExpensesStringKeys.RefuseNoSeries),
        ExpenseVerdict.WouldGoOverLimit => services.Localiser.Text(ExpensesStringKeys.RefuseInsufficient, new Dictionary<string, string> { ["account"] = accountName }),
        _ => services.Localiser.Text(ExpensesStringKeys.RefuseFailed),
    };

    /// <summary>
    /// used wherever state has been written through the backing fields, so bindings re-read every
    /// visible value at once.
    /// </summary>
    private void NotifyAll()
    {
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
        Notify(nameof(HasPanelRefusal));
        Notify(nameof(AmountMessage));
        Notify(nameof(CategoryMessage));
        Notify(nameof(AccountMessage));
        Notify(nameof(CanSave));
        Notify(nameof(Categories));
        Notify(nameof(Accounts));
        Notify(nameof(AmountText));
        Notify(nameof(Note));
        Notify(nameof(SelectedCategory));
        Notify(nameof(SelectedAccount));
        Notify(nameof(Sentence));
        Notify(nameof(HasSentence));
        Notify(nameof(SentenceTone));
    }

    /// <summary>
    /// any account kind not listed gets the Other icon.
    /// </summary>
    private static AccountKindIcon KindOf(AccountKind kind) => kind switch
    {
        AccountKind.Register => AccountKindIcon.Cash,
        AccountKind.BankAccount => AccountKindIcon.Bank,
        AccountKind.Card => AccountKindIcon.Card,
        AccountKind.CashFloat => AccountKindIcon.Wallet,
        _ => AccountKindIcon.Other,
    };

    /// <summary>
    /// None means the refusal, if any, is shown on the panel rather than under a field.
    /// </summary>
    private enum RefusedField
    {
        None = 0,
        Amount = 1,
        Category = 2,
        Account = 3,
    }
}

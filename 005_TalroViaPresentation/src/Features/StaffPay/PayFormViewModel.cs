/*
 * Backs the pay page's money sheets: the base class holds the sheet's open, busy, error, sentence
 * and account state, and the derived class pays one person out of one account. OpenAsync clears
 * the fields, builds the people list from the host's rows, opens the sheet, resolves wording,
 * loads accounts, then recomputes validity. Each edit to person, amount or account calls
 * Recompute, which gates CanSave and asks the subclass's Describe for the sentence. SaveAsync
 * writes through the subclass's WriteAsync and reports to the host: a notice, then closing the
 * sheet, then Changed. Words must be resolved before Recompute runs, since it reads wording keys
 * by indexer.
 */
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>The base of the pay page's money sheets: an account to pick, an error, and one sentence saying what will happen.</summary>
[EditionFeature(Feature.HR)]
public abstract class PayFormViewModel : LocalisedViewModel
{
    private bool isOpen;
    private bool busy;
    private AccountChoice? selectedAccount;
    private string error = string.Empty;

    protected PayFormViewModel(StaffPayPageServices services, PayWording wording, IPayPageHost host)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(wording);
        ArgumentNullException.ThrowIfNull(host);
        Services = services;
        Wording = wording;
        Host = host;
        // Both are built once here from the services, so they stay fixed for this instance's life.
        Affix = MoneyAffix.From(services.Formatter);
        AccountText = AccountPickerText.From(services.Localiser);
    }

    protected StaffPayPageServices Services { get; }
    protected PayWording Wording { get; }
    protected IPayPageHost Host { get; }

    /// <summary>The formatter in force.</summary>
    public IValueFormatter Formatter => Services.Formatter;

    /// <summary>Where the currency sits around a figure in a money box.</summary>
    public MoneyAffix Affix { get; }

    /// <summary>
    /// Starts empty and is replaced only by Resolve, so indexing it for a key beforehand throws
    /// KeyNotFoundException.
    /// </summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();
    public string EscapeKey { get; private set; } = string.Empty;
    public string SaveKey { get; private set; } = string.Empty;
    public IReadOnlyList<AccountChoice> Accounts { get; private set; } = Array.Empty<AccountChoice>();

    /// <summary>The account picker's captions.</summary>
    public AccountPickerText AccountText { get; }

    /// <summary>
    /// False while closed, so a closed sheet never reports the empty-accounts case.
    /// </summary>
    public bool HasNoAccounts => IsOpen && Accounts.Count == 0;

    /// <summary>What the sheet says when there is no account to pick.</summary>
    public string NoAccountsText => Services.Localiser.Text(StaffPayStringKeys.AllNoAccounts);

    public AccountChoice? SelectedAccount
    {
        get => selectedAccount;
        set
        {
            // Skipping an equal value avoids a redundant notification and a needless
            // OnAccountChanged recompute.
            if (Equals(value, selectedAccount))
            {
                return;
            }
            selectedAccount = value;
            Notify(nameof(SelectedAccount));
            OnAccountChanged();
        }
    }

    public bool IsOpen
    {
        get => isOpen;
        protected set
        {
            if (isOpen == value)
            {
                return;
            }
            // HasNoAccounts depends on IsOpen, so it is re-notified too; the host hears that the
            // visible surface changed.
            isOpen = value;
            Notify(nameof(IsOpen));
            Notify(nameof(HasNoAccounts));
            Host.SurfaceChanged();
        }
    }

    public bool IsBusy => busy;
    public bool IsIdle => !busy;
    public string Error => error;
    public bool HasError => error.Length > 0;

    protected override void Resolve()
    {
        Words = Wording.Words();
        EscapeKey = Wording.EscapeKey;
        SaveKey = Wording.SaveKey;
        ResolveForm();
    }

    protected virtual void ResolveForm() { }

    /// <summary>
    /// Reads a typed amount in the business's money: never negative, and zero only where
    /// <paramref name="allowZero"/> lets it be.
    /// </summary>
    protected bool TryAmount(string text, out Money amount, bool allowZero)
    {
        // Null text reads as empty. For example, "-5" fails as negative, and "0" fails unless
        // allowZero is true.
        if (Services.Formatter.TryParseAmount(text ?? string.Empty, out var read)
            && !read.IsNegative && (allowZero || !read.IsZero))
        {
            amount = read;
            return true;
        }

        // On failure the out value is still set, to zero in the business currency.
        amount = Money.Zero(Services.Formatter.Profile.Currency);
        return false;
    }

    public virtual void Cancel()
    {
        // Ignored while a save is running, so the sheet cannot be dismissed mid-write.
        if (!IsOpen || busy)
        {
            return;
        }
        IsOpen = false;
        SetError(string.Empty);
    }

    public virtual bool Escape()
    {
        if (!IsOpen)
        {
            return false;
        }
        // Returns true whenever the sheet is open, even when Cancel does nothing because the sheet
        // is busy, so the key press still counts as handled.
        Cancel();
        return true;
    }
    public bool HasSentence => SentenceLead.Length > 0 || SentenceText.Length > 0;

    /// <summary>What saving the form would do, as a lead and the text after it.</summary>
    public string SentenceLead { get; private set; } = string.Empty;
    public string SentenceText { get; private set; } = string.Empty;

    public InlineNoticeTone SentenceTone { get; private set; } = InlineNoticeTone.Positive;

    protected void SetSentence(string lead, string text, InlineNoticeTone tone = InlineNoticeTone.Positive)
    {
        SentenceLead = lead;
        SentenceText = text;
        SentenceTone = tone;
        Notify(nameof(SentenceLead));
        Notify(nameof(SentenceText));
        Notify(nameof(SentenceTone));
        Notify(nameof(HasSentence));
    }

    /// <summary>Says how much leaves or arrives at the account and, where its balance is shown, what the balance goes from and to.</summary>
    protected void SetAccountSentence(AccountChoice? account, Money amount, string rest, bool arrives = false)
    {
        var name = account?.Name ?? string.Empty;
        // Picks the "arrives" or "leaves" wording, with the account name left empty when no
        // account is chosen.
        var lead = Wording.Text(arrives ? StaffPayStringKeys.SentArrive : StaffPayStringKeys.SentLeave, ("amount", Wording.Money(amount)), ("account", name));
        var worth = string.Empty;
        if (account?.Balance is { } balance)
        {
            // Example: a balance of 500 and an amount of 120 gives 380 when money leaves, or 620
            // when it arrives.
            var after = arrives ? balance + amount : balance - amount;
            worth = Wording.Text(StaffPayStringKeys.SentBalances, ("from", Wording.Money(balance)), ("to", Wording.Money(after)));
        }
        // Joins the balance clause and rest with a single space, dropping whichever is empty.
        var text = worth.Length > 0 && rest.Length > 0 ? worth + " " + rest : worth.Length > 0 ? worth : rest;
        SetSentence(lead, text);
    }

    protected void SetError(string sentence)
    {
        error = sentence;
        Notify(nameof(Error));
        Notify(nameof(HasError));
    }

    protected void SetBusy(bool value)
    {
        busy = value;
        Notify(nameof(IsBusy));
        Notify(nameof(IsIdle));
        // Lets subclasses re-notify anything that depends on busy, such as CanSave.
        OnBusyChanged();
    }

    protected bool ShowsBalances => Services.Permissions.Has(Permissions.FinanceView);

    protected virtual void OnAccountChanged() { }
    protected virtual void OnBusyChanged() { }

    protected async Task LoadAccountsAsync(CancellationToken cancellationToken = default)
    {
        // The fetch runs on the thread pool. ConfigureAwait(true) resumes on the captured context,
        // so the notifications below come from the caller's context.
        var accounts = await Task.Run(() => Services.Sources.Accounts(), cancellationToken).ConfigureAwait(true);
        var balances = ShowsBalances;
        var built = new List<AccountChoice>();
        // Without the finance-view permission each balance is null, which later turns off both the
        // over-balance check and the balance clause in sentences.
        built.AddRange(accounts.Select(account => new AccountChoice(account.Uid, account.Name, account.Detail, account.Kind, balances ? account.Balance : null)));
        Accounts = [.. built];
        // Sets the field directly, bypassing the setter, so no OnAccountChanged or Recompute fires
        // here; OpenAsync recomputes afterwards.
        selectedAccount = Accounts.Count > 0 ? Accounts[0] : null;
        Notify(nameof(Accounts));
        Notify(nameof(SelectedAccount));
        Notify(nameof(HasNoAccounts));
    }

    public abstract Task SaveAsync();
}

/// <summary>Paying money to one person out of one account.</summary>
[EditionFeature(Feature.HR)]
public abstract class PayGiveViewModel : PayFormViewModel
{
    private PickerOption? selectedPerson;
    private string amountText = string.Empty;
    private string note = string.Empty;
    private string amountMessage = string.Empty;
    private string accountMessage = string.Empty;
    /// <summary>
    /// A fresh key is taken on every OpenAsync and exposed to subclasses through RequestKey.
    /// </summary>
    private Guid requestKey;
    /// <summary>
    /// Set only by Recompute; CanSave also needs the sheet to be idle.
    /// </summary>
    private bool canSave;

    protected PayGiveViewModel(StaffPayPageServices services, PayWording wording, IPayPageHost host) : base(services, wording, host) { }

    public IReadOnlyList<PickerOption> People { get; private set; } = Array.Empty<PickerOption>();

    public PickerOption? SelectedPerson
    {
        get => selectedPerson;
        set
        {
            if (Equals(value, selectedPerson))
            {
                return;
            }
            // OnPersonChanged runs before Recompute, so a subclass can refresh person details that
            // Describe then reads.
            selectedPerson = value;
            Notify(nameof(SelectedPerson));
            OnPersonChanged();
            Recompute();
        }
    }

    public string AmountText
    {
        get => amountText;
        set
        {
            // There is no equality check, so every assignment recomputes, even an unchanged value.
            amountText = value ?? string.Empty;
            Notify(nameof(AmountText));
            Recompute();
        }
    }

    public string NoteText
    {
        get => note;
        set
        {
            note = value ?? string.Empty;
            Notify(nameof(NoteText));
        }
    }

    public string WhoPlaceholder => Words["adv_who_placeholder"];

    /// <summary>What paying this person amounts to, said plain; empty is hidden.</summary>
    public string PersonInfo { get; protected set; } = string.Empty;
    public bool HasPersonInfo => PersonInfo.Length > 0;
    public string AmountMessage => amountMessage;
    public string AccountMessage => accountMessage;
    public bool HasAmountMessage => amountMessage.Length > 0;
    public bool HasAccountMessage => accountMessage.Length > 0;

    /// <summary>What the account has in it right now; empty where balances stay hidden.</summary>
    public string AccountBalanceText
    {
        // Empty when no account is chosen or its balance was withheld.
        get => SelectedAccount?.Balance is { } balance ? Wording.Text(StaffPayStringKeys.PayBalanceIn, ("amount", Wording.Money(balance))) : string.Empty;
    }

    public bool HasAccountBalance => AccountBalanceText.Length > 0;

    /// <summary>Advice about paying this person now; empty is hidden.</summary>
    public string Advisory { get; protected set; } = string.Empty;
    public bool HasAdvisory => Advisory.Length > 0;

    public string GiveText { get; protected set; } = string.Empty;

    /// <summary>Whether the form can be saved; false while saving.</summary>
    public bool CanSave => canSave && !IsBusy;

    protected PayListRow? Person
    {
        get
        {
            // Reads the host's current rows on every access. It gives null when the option key is
            // not a Guid or the row is no longer listed.
            var key = selectedPerson?.Key as Guid?;
            return key is null ? null : Host.People.FirstOrDefault(row => row.StaffUid == key);
        }
    }

    protected Guid RequestKey => requestKey;

    public async Task OpenAsync(Guid? staffUid, CancellationToken cancellationToken = default)
    {
        // Without the pay-advance permission, or while a save runs, opening does nothing.
        if (!Services.Permissions.Has(Permissions.PayAdvance) || IsBusy)
        {
            return;
        }
        // Sets the backing fields directly, so nothing recomputes against half-reset state;
        // Recompute later notifies them all.
        amountText = string.Empty;
        note = string.Empty;
        amountMessage = string.Empty;
        accountMessage = string.Empty;
        PersonInfo = string.Empty;
        Advisory = string.Empty;
        SetError(string.Empty);
        SetSentence(string.Empty, string.Empty);
        OnOpening();
        requestKey = Services.NewKey();
        var built = new List<PickerOption>();
        // Orders people by name, case-insensitively under the current culture; each option's
        // detail is the worded pay basis.
        built.AddRange(Host.People.OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase).Select(row => new PickerOption(row.StaffUid, row.Name, Wording.Basis(row.Basis))));
        People = [.. built];
        // An unknown or absent staffUid leaves no one selected.
        selectedPerson = staffUid is { } uid ? People.FirstOrDefault(option => option.Key is Guid key && key == uid) : null;
        IsOpen = true;
        Resolve();
        // The first Refresh shows the sheet before accounts arrive, and the second shows the
        // loaded state.
        Refresh();
        await LoadAccountsAsync(cancellationToken).ConfigureAwait(true);
        OnPersonChanged();
        Recompute();
        Refresh();
    }

    public override async Task SaveAsync()
    {
        // Re-checks everything on its own, since the amount is parsed again from the current text
        // rather than taken from Recompute.
        if (!CanSave || Person is not { } person || SelectedAccount is not { } account || !TryAmount(amountText, out var amount, allowZero: false))
        {
            return;
        }
        SetBusy(true);
        SetError(string.Empty);
        try
        {
            var result = await WriteAsync(Services.Actors.BeginActionAs(), person, amount, account).ConfigureAwait(true);
            // A refusal worded for the whole outcome wins. Otherwise the verdict's wording is
            // used, and null from both means success.
            var refusal = Wording.Refusal(result) ?? Wording.Refusal(result.Result.Verdict);
            if (refusal is not null)
            {
                SetError(refusal);
                return;
            }
            // On success the host gets a notice with the document number, then the sheet closes
            // and the host is told data changed.
            Host.Notice(Done(person, amount, result.Result.DocumentNumber));
            IsOpen = false;
            Host.Changed();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure except out-of-memory becomes one generic message, and the sheet stays
            // open for a retry.
            SetError(Services.Localiser.Text(StaffPayStringKeys.SaveFailed));
        }
        finally
        {
            // Runs on every path, including refusals that return early, so the sheet never stays
            // busy.
            SetBusy(false);
        }
    }

    protected virtual void OnOpening() { }
    protected virtual void OnPersonChanged() { }

    /// <summary>Works out whether the amount has been typed and whether it fits the account, leaving the reason in words where it does not.</summary>
    protected void Recompute()
    {
        amountMessage = string.Empty;
        accountMessage = string.Empty;
        Advisory = string.Empty;
        // Starts ready only when open with a person chosen; each failed check below clears it.
        var ready = IsOpen && selectedPerson is not null;
        Money? amount = null;
        // Blank or whitespace text clears ready without a message, so an untouched box shows no
        // error.
        if (amountText.Trim().Length > 0)
        {
            if (TryAmount(amountText, out var parsed, allowZero: false))
            {
                amount = parsed;
            }
            else
            {
                amountMessage = Words["pay_bad_amount"];
                ready = false;
            }
        }
        else
        {
            ready = false;
        }
        if (amount is { } promise)
        {
            if (SelectedAccount is null)
            {
                accountMessage = Words["pay_need_account"];
                ready = false;
            }
            else if (SelectedAccount.Balance is { } balance && promise > balance)
            {
                amountMessage = Wording.Text(StaffPayStringKeys.PayShort, ("account", SelectedAccount.Name), ("balance", Wording.Money(balance)), ("amount", Wording.Money(promise)));
                ready = false;
            }
        }
        else
        {
            // Without a valid amount the sentence is cleared; with one, Describe is expected to
            // set it.
            SetSentence(string.Empty, string.Empty);
        }
        // Runs even without an amount or person, so the subclass can fill PersonInfo, GiveText or
        // Advisory, and it can veto saving.
        Describe(Person, amount, ref ready);
        // An account message always blocks saving, even if Describe left ready true.
        canSave = ready && amount is not null && SelectedAccount is not null && accountMessage.Length == 0;
        Notify(nameof(AmountMessage));
        Notify(nameof(HasAmountMessage));
        Notify(nameof(AccountMessage));
        Notify(nameof(HasAccountMessage));
        Notify(nameof(Advisory));
        Notify(nameof(HasAdvisory));
        Notify(nameof(GiveText));
        Notify(nameof(CanSave));
        Notify(nameof(PersonInfo));
        Notify(nameof(HasPersonInfo));
        Notify(nameof(AccountBalanceText));
        Notify(nameof(HasAccountBalance));
    }

    /// <summary>Describes paying this person this amount; clearing valid keeps saving off.</summary>
    protected abstract void Describe(PayListRow? person, Money? amount, ref bool valid);

    protected abstract Task<GuardedOutcome<PayOutcome>> WriteAsync(UserActor actor, PayListRow person, Money amount, AccountChoice? account);
    protected abstract string Done(PayListRow person, Money amount, string number);

    /// <summary>
    /// Changing the account reruns the balance check and the sentence.
    /// </summary>
    protected override void OnAccountChanged() => Recompute();
    protected override void OnBusyChanged() => Notify(nameof(CanSave));
}

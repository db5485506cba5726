using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Procurement;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>What a supplier payment read back as once it cleared — the name, how much left the money
/// and the document's number. The page closes the moment it is delivered, so this is all the caller gets.</summary>
[EditionFeature(Feature.OwedToASupplier)]
public readonly record struct OwedPaid(string Name, Money Amount, string Number);

/// <summary>
/// The page that pays what is owed to a supplier. Everything a glance needs is on the page before the
/// keypad is touched: the supplier's name, what is owed, the amount opening at the rest so paying in full
/// is one keypress, the account taking it with its current balance, and the running-balance lines once
/// the figure reads as a sum — what is left owed, or as a warning what would be paid too much.
/// On Pay the payment is written at once and the page closes.
/// </summary>
[EditionFeature(Feature.OwedToASupplier)]
public sealed class OwedPayViewModel : LocalisedViewModel
{
    private readonly OwedPageServices services;
    private TalroVia.Presentation.Views.AccountChoice? selectedAccount;
    private Money owed;
    private string amountText = string.Empty;
    private string note = string.Empty;
    private string refusal = string.Empty;
    private RefusedField refusalField;
    private bool busy;
    private Dictionary<Guid, OwedPayAccount> accountsByUid = new();
    private Guid? openedAccountUid;
    private string openedAmountText = string.Empty;

    public OwedPayViewModel(OwedPageServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        Localiser = services.Localiser;
        Formatter = services.Formatter;
        Affix = MoneyAffix.From(services.Formatter);
        AccountText = AccountPickerText.From(services.Localiser);
        owed = Money.Zero(services.Currency);
        // Resolved once while closed, so the previews, account figures and owe sentence start
        // empty.
        Resolve();
    }

    /// <summary>Raised once the payment has been written, carrying what it read back as.</summary>
    public event EventHandler<OwedPaid>? Completed;

    /// <summary>Raised once the page has closed.</summary>
    public event EventHandler? Closed;

    /// <summary>Raised when closing is asked for; without a listener the page cancels itself.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Ask to close — handed to the listener when there is one, otherwise the page cancels outright.</summary>
    public void RequestClose()
    {
        // With a listener the decision is left entirely to it. Cancel is not called here, so the
        // listener must call it or keep the page open.
        if (CloseRequested is { } handler)
        {
            handler.Invoke(this, System.EventArgs.Empty);
            return;
        }

        Cancel();
    }

    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }

    /// <summary>The currency affix shown against the amount entry.</summary>
    public MoneyAffix Affix { get; }

    public AccountPickerText AccountText { get; }

    /// <summary>Whether the page is open — the host hides the page entirely while this is false.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>The supplier being paid — what the title names.</summary>
    public Guid SupplierUid { get; private set; }

    public string SupplierName { get; private set; } = string.Empty;
    public string Title { get; private set; } = string.Empty;

    /// <summary>Who is owed and how much, shown before any keypress.</summary>
    public string OweSentence { get; private set; } = string.Empty;
    public bool HasOweSentence => OweSentence.Length > 0;
    public string AmountLabel { get; private set; } = string.Empty;
    public string FromLabel { get; private set; } = string.Empty;
    public string NoteLabel { get; private set; } = string.Empty;
    public string RequiredLabel { get; private set; } = string.Empty;
    public string NotePlaceholder { get; private set; } = string.Empty;
    public string CancelLabel { get; private set; } = string.Empty;
    public string EscapeKey { get; private set; } = string.Empty;
    public string EnterKey { get; private set; } = string.Empty;
    public string SubmitLabel { get; private set; } = string.Empty;
    public string LeavesLabel { get; private set; } = string.Empty;

    /// <summary>Where the money may come from — read when the page opens; the first one is chosen by default.</summary>
    public IReadOnlyList<AccountChoice> Accounts { get; private set; } = Array.Empty<AccountChoice>();

    /// <summary>The account the money comes from. Pay enables once the field reads as an amount and an
    /// account is chosen.</summary>
    public AccountChoice? SelectedAccount
    {
        get => selectedAccount;
        set
        {
            // Picking the same account again changes nothing. It neither clears a refusal nor
            // refreshes the page.
            if (Equals(selectedAccount, value))
            {
                return;
            }
            selectedAccount = value;
            refusal = string.Empty;
            Refresh();
            Notify(nameof(SelectedAccount));
        }
    }

    /// <summary>The name of the account picked.</summary>
    public string AccountName => selectedAccount?.Name ?? string.Empty;

    /// <summary>An optional note — a credit-note number, the reason for settling short. Empty by default.</summary>
    public string Note
    {
        get => note;
        set => note = value ?? string.Empty;
    }

    public string AmountText
    {
        get => amountText;
        set
        {
            if (string.Equals(amountText, value, System.StringComparison.Ordinal))
            {
                return;
            }
            amountText = value ?? string.Empty;
            refusal = string.Empty;
            Refresh();
        }
    }
    public string Refusal => refusal;
    public bool HasRefusal => refusal.Length > 0;

    /// <summary>A remaining/advance line showing what would be left — or over-paid — once the figure
    /// reads as a sum; empty while the field is blank.</summary>
    public string Preview { get; private set; } = string.Empty;
    public bool HasPreview => Preview.Length > 0;

    /// <summary>Whether the preview reads as a warning because the payment would be more than is owed
    /// (an advance) — carried as a plain flag so the host maps it to a brush.</summary>
    public bool IsPreviewWarning { get; private set; }
    /// <summary>Typed alias for <see cref="IsPreviewWarning"/>.</summary>
    public TalroVia.Presentation.Views.InlineNoticeTone PreviewTone =>
        IsPreviewWarning ? TalroVia.Presentation.Views.InlineNoticeTone.Warning : TalroVia.Presentation.Views.InlineNoticeTone.Positive;

    /// <summary>The chosen account's balance before → after once the amount reads as a sum — the money
    /// leaves the account picked. Null while the page is closed, the amount does not read, or the
    /// account's balance is not shown.</summary>
    public TalroVia.Presentation.Views.BalanceChangeFigures? AccountChange { get; private set; }

    /// <summary>The refusal the amount field carries (blank when it carries none).</summary>
    public string AmountMessage => refusalField == RefusedField.Amount ? refusal : string.Empty;

    public string AccountMessage => refusalField == RefusedField.Account ? refusal : string.Empty;

    /// <summary>A refusal raised before any field could be blamed — shown above the Pay row rather than
    /// under a field nothing is wrong with.</summary>
    public bool HasPanelRefusal => refusal.Length > 0 && refusalField == RefusedField.None;

    /// <summary>Pay is available once an amount is entered and an account is picked.</summary>
    public bool CanSubmit
    {
        // The amount is parsed again on every read, so Pay follows the text as it is typed.
        get => !busy && selectedAccount is not null && TryReadAmount(amountText, out _);
    }

    /// <summary>True once opened and an input (amount, note or account) has changed — so the operator
    /// does not lose what they typed.</summary>
    public bool IsDirty => IsOpen && !busy
        ? !((TryReadAmount(amountText, out var typed) && TryReadAmount(openedAmountText, out var opened)
                ? typed == opened : string.Equals(amountText, openedAmountText, System.StringComparison.Ordinal))
            && note.Length == 0
            && selectedAccount?.Uid == openedAccountUid)
        : false;

    /// <summary>
    /// Open the page for <paramref name="supplierUid"/>, with <paramref name="owedNow"/> owing. The amount
    /// opens filled at exactly that, so paying in full is one keypress; the first payable account is chosen.
    /// Does nothing without the permission to pay suppliers.
    /// </summary>
    public Task BeginAsync(Guid supplierUid, string name, Money owedNow)
    {
        // Without PurchasePay the page never opens. IsOpen stays false and nothing from an earlier
        // opening is reset.
        if (!services.Permissions.Has(Application.Security.Permissions.PurchasePay))
        {
            return Task.CompletedTask;
        }

        SupplierUid = supplierUid;
        SupplierName = name;
        owed = owedNow;
        // The field opens at the amount owed only when something is owed. For a zero or negative
        // balance it opens blank, so Pay stays disabled until a figure is typed. For example,
        // 12.50 owed opens as the editable text for 12.50.
        amountText = owedNow.ScaledUnits > 0 ? Formatter.Editable(owedNow) : string.Empty;
        note = string.Empty;
        refusal = string.Empty;
        refusalField = RefusedField.None;
        busy = false;
        var list = services.Sources.PayAccounts();
        // Built from the same list as Accounts. PayAsync only pays from an account found here, so
        // a choice from a different list is refused. A repeated Uid makes ToDictionary throw.
        accountsByUid = list.ToDictionary(account => account.Uid);
        var mayShowBalance = services.Permissions.Has(Application.Security.Permissions.FinanceView);
        var choices = new List<AccountChoice>();
        choices.AddRange(list.Select(account =>
        {
            var uid = account.Uid;
            var displayName = account.Name;
            var detail = account.Detail;
            var kind = account.Kind;
            // Balances are read only with FinanceView. A null balance keeps the account's before →
            // after figures hidden.
            Money? balance = mayShowBalance ? services.Sources.BalanceOf(account.Uid) : null;
            return new AccountChoice(uid, displayName, detail, kind, balance);
        }));
        Accounts = [.. choices];
        // Set on the field, not through SelectedAccount, so the setter's refusal clearing and
        // Refresh do not run here. The Refresh below covers it.
        selectedAccount = Accounts.Count > 0 ? Accounts[0] : null;
        // These two values are the baseline IsDirty compares against. They must be taken after the
        // amount and the first account are settled.
        openedAmountText = amountText;
        openedAccountUid = selectedAccount?.Uid;
        // With no accounts the page still opens, but shows the reason as a panel refusal and Pay
        // stays disabled.
        if (Accounts.Count == 0)
        {
            refusal = Localiser.Text(MoneyOwedStringKeys.PayNoAccounts);
        }
        IsOpen = true;
        Refresh();
        Notify(nameof(Accounts));
        Notify(nameof(SelectedAccount));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Pay: check the amount and the account, write the payment through the guarded operation, and close
    /// the page. Returns true when done; false keeps the page open with a plain reason.
    /// </summary>
    public async Task<bool> PayAsync(CancellationToken cancellationToken = default)
    {
        if (busy || !IsOpen)
        {
            return false;
        }
        if (!TryReadAmount(amountText, out var paid))
        {
            // A blank field is reported as missing, and text that does not read as an amount as
            // unreadable. Both are shown under the amount field.
            return Refuse(
                amountText.Trim().Length == 0 ? MoneyOwedStringKeys.PayAmountRequired : MoneyOwedStringKeys.AmountUnreadable,
                RefusedField.Amount);
        }

        if (selectedAccount is null || !accountsByUid.TryGetValue(selectedAccount.Uid, out var account))
        {
            return Refuse(MoneyOwedStringKeys.PayNoAccount, RefusedField.Account);
        }
        // Cleared here so any refusal raised from this point shows above the Pay row rather than
        // under a field.
        refusalField = RefusedField.None;
        var skipFunds = false;
        // The balance is read again at pay time, whatever the permission. The figure on the page
        // may be stale or hidden. Only with FinanceView is it passed on to the question below.
        var balance = services.Sources.BalanceOf(account.Uid);
        if (paid > balance)
        {
            // Not enough in the account: ask what to do before paying.
            FundsAnswer? answer = services.FundsGuidance is { } guidance
                ? await guidance.AskAsync(new FundsShortfall(
                        account.Name,
                        services.Permissions.Has(Application.Security.Permissions.FinanceView) ? balance : null,
                        paid,
                        SupplierName,
                        account.Uid,
                        IsTill: false,
                        FundsOffer.PayAnyway),
                    cancellationToken).ConfigureAwait(true)
                : null;
            // PayAnyway turns the funds guard off for this payment. PutMoney goes ahead with the
            // guard still on. Any other answer refuses, including no answer at all when there is
            // no guidance service, so without one a shortfall is never paid from here.
            if (answer == FundsAnswer.PayAnyway)
            {
                skipFunds = true;
            }
            else if (answer != FundsAnswer.PutMoney)
            {
                refusal = answer == FundsAnswer.OtherAccount
                    ? Localiser.Text(FundsGuidanceStringKeys.ChooseAnotherAccount)
                    : Localiser.Text(MoneyOwedStringKeys.PayOverdraw, new Dictionary<string, string>(System.StringComparer.Ordinal)
                    {
                        ["account"] = account.Name,
                        ["amount"] = Formatter.Amount(paid),
                    });
                Refresh();
                return false;
            }
        }

        // Set before the first await of the write. A second Pay or a Cancel arriving meanwhile
        // returns at once, and CanSubmit reads false so the button greys.
        busy = true;
        Notify(nameof(CanSubmit));
        try
        {
            var actor = services.Actors.BeginActionAs();
            var outcome = await services.Pay.InvokeAsync(
                actor,
                new PaySupplier(
                    SupplierUid,
                    paid,
                    account.Name,
                    account.Uid,
                    account.IsCash,
                    string.Empty,
                    note.Trim(),
                    PaymentAllocationChoice.OldestFirst,
                    ApprovedBy: null,
                    AllowOverdraft: skipFunds),
                cancellationToken);
            // A guard verdict other than Ok means nothing was written. The page stays open with
            // the reason, and the finally block refreshes it.
            if (outcome.Verdict != Application.Security.GuardVerdict.Executed)
            {
                var locked = outcome.Verdict == Application.Security.GuardVerdict.LicenceLocked
                    ? Localiser.Text(AccessStringKeys.LockedBackOffice)
                    : outcome.Verdict == Application.Security.GuardVerdict.ApprovalRequired
                        ? Localiser.Text(MoneyOwedStringKeys.PayOverLimit)
                        : Localiser.Text(MoneyOwedStringKeys.PayNotPermitted);
                refusal = locked;
                return false;
            }
            var result = outcome.Result;

            // The guard let the call through, but the payment itself may still be refused.
            // Verdicts not listed fall back to the general failure text.
            if (!result.Applied)
            {
                var refusedReason = result.Verdict == SupplierPaymentVerdict.ExceedsDrawer
                    ? Localiser.Text(MoneyOwedStringKeys.PayOverdraw, new Dictionary<string, string>(System.StringComparer.Ordinal)
                    {
                        ["account"] = account.Name,
                        ["amount"] = Formatter.Amount(paid),
                    })
                    : Localiser.Text(result.Verdict switch
                    {
                        SupplierPaymentVerdict.AmountRequired => MoneyOwedStringKeys.PayAmountRequired,
                        SupplierPaymentVerdict.UnknownSupplier => MoneyOwedStringKeys.PayUnknownSupplier,
                        SupplierPaymentVerdict.DrawerNotPermitted => MoneyOwedStringKeys.PayDrawerNotPermitted,
                        SupplierPaymentVerdict.InsufficientFunds => MoneyOwedStringKeys.PayExceedsDrawer,
                        SupplierPaymentVerdict.NoOpenSession => CashStringKeys.NoOpenSession,
                        _ => MoneyOwedStringKeys.Failed,
                    });
                refusal = refusedReason;
                return false;
            }

            // The payment has left the account — tell the operator when it drove the account below zero.
            var done = new OwedPaid(SupplierName, result.Amount, result.DocumentNumber);
            // Told only when the result names an overdrawn account and a notifier is present.
            // Without a notifier the payment still completes silently.
            if (result.OverdrawnFrom is not null && services.Notifier is { } notifier)
            {
                FundsNotices.WentBelowZero(notifier, Localiser, account.Name);
            }
            // Close runs before Completed, so a listener already sees the page closed and its
            // fields cleared. The figures it needs are carried in done, built above from the
            // result.
            Close();
            Completed?.Invoke(this, done);
            return true;
        }
        finally
        {
            busy = false;
            Refresh();
        }
    }

    /// <summary>Close down without paying.</summary>
    public void Cancel()
    {
        // Ignored while a payment is being written, so the page cannot close under a write in
        // flight.
        if (!IsOpen || busy)
        {
            return;
        }

        Close();
    }

    protected override void Resolve()
    {
        Title = Localiser.Text(MoneyOwedStringKeys.PayTitle, new Dictionary<string, string>(System.StringComparer.Ordinal) { ["name"] = SupplierName });
        AmountLabel = Localiser.Text(MoneyOwedStringKeys.PayAmount);
        FromLabel = Localiser.Text(MoneyOwedStringKeys.PayFrom);
        NoteLabel = Localiser.Text(MoneyOwedStringKeys.Note);
        RequiredLabel = Localiser.Text(CommonStringKeys.Required);
        NotePlaceholder = Localiser.Text(MoneyOwedStringKeys.NotePlaceholder);
        CancelLabel = Localiser.Text(MoneyOwedStringKeys.Cancel);
        EscapeKey = Localiser.Text(MoneyOwedStringKeys.KeyEscape);
        EnterKey = Localiser.Text(MoneyOwedStringKeys.KeyEnter);
        LeavesLabel = Localiser.Text(MoneyOwedStringKeys.PayLeaves);
        // Shown only while open and only when something is owed. A zero or negative balance gives
        // no sentence and HasOweSentence is false.
        OweSentence = IsOpen && owed.ScaledUnits > 0
            ? Localiser.Text(MoneyOwedStringKeys.PayOwe, new Dictionary<string, string>(System.StringComparer.Ordinal) { ["name"] = SupplierName, ["amount"] = Formatter.Amount(owed) })
            : string.Empty;
        var amountValid = TryReadAmount(amountText, out var paid);
        SubmitLabel = amountValid
            ? Localiser.Text(MoneyOwedStringKeys.PaySubmitAmount, new Dictionary<string, string>(System.StringComparer.Ordinal) { ["amount"] = Formatter.Amount(paid) })
            : Localiser.Text(MoneyOwedStringKeys.PaySubmit);
        (Preview, IsPreviewWarning) = IsOpen && amountValid ? PreviewFor(paid) : (string.Empty, false);
        // The money leaves the chosen account, so the after figure is the balance minus the
        // amount. For example, a balance of 50 and a payment of 80 show 50 → -30. There are no
        // figures when the balance is hidden.
        AccountChange = IsOpen && amountValid && selectedAccount?.Balance is { } accountNow
            ? TalroVia.Presentation.Views.BalanceChangeFigures.Between(Localiser, Formatter, accountNow, accountNow - paid)
            : null;
    }

    /// <summary>The remaining/advance line for a given paid amount — what would be left owed, or what
    /// would be paid too much. Returns the line and its overpay flag.</summary>
    private (string, bool) PreviewFor(Money paid)
    {
        // Owed minus paid. A positive result is still owed, zero clears the debt, and a negative
        // result is an advance. For example, 100 owed and 120 paid gives -20, shown as 20 and
        // flagged as a warning.
        var difference = owed - paid;
        var values = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["name"] = SupplierName,
            ["now"] = Formatter.Amount(owed),
            ["after"] = Formatter.Amount(difference.IsNegative ? -difference : difference),
            ["extra"] = Formatter.Amount(difference.IsNegative ? -difference : difference),
        };

        if (difference.ScaledUnits > 0)
        {
            return (Localiser.Text(MoneyOwedStringKeys.PayStillOwe, values), false);
        }

        if (difference.ScaledUnits == 0)
        {
            return (Localiser.Text(MoneyOwedStringKeys.PayClears, values), false);
        }

        return (Localiser.Text(MoneyOwedStringKeys.PayAdvance, values), true);
    }

    private bool Refuse(ResourceKey key, RefusedField field)
    {
        refusal = Localiser.Text(key);
        refusalField = field;
        Refresh();
        return false;
    }

    private void Close()
    {
        // Clearing the amount and the note here means a later BeginAsync starts fresh. The Closed
        // event follows the Refresh so listeners see the cleared state.
        IsOpen = false;
        amountText = string.Empty;
        note = string.Empty;
        refusal = string.Empty;
        refusalField = RefusedField.None;
        Refresh();
        Closed?.Invoke(this, System.EventArgs.Empty);
    }

    private enum RefusedField { None, Amount, Account }

    /// <summary>Reads a typed amount in the business's number format; blank or unreadable text reads as nothing.</summary>
    private bool TryReadAmount(string text, out Money amount)
    {
        amount = default;
        return text.Trim().Length > 0 && Formatter.TryParseAmount(text, out amount);
    }
}

using System.Collections.ObjectModel;
using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using Permissions = TalroVia.Application.Security.Permissions;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;
using LedgerDirection = TalroVia.Domain.Customers.BalanceDirection;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What a completed payment reports: the customer's name and the amount received.
/// </summary>
[EditionFeature(Feature.MoneyOwed)]
public readonly record struct OwedReceived(string Name, Money Amount);

/// <summary>One choosable way to be paid: <see cref="Way"/> plus its displayed <see cref="Name"/>.</summary>
[EditionFeature(Feature.MoneyOwed)]
public sealed record OwedReceiveWayChoice(OwedReceiveWay Way)
{
    /// <inheritdoc cref="OwedReceiveWay.Name"/>
    public string Name => Way.Name;

    /// <summary>The way's visible name, so a picker shows words rather than the type name.</summary>
    public override string ToString() => Name;
}

/// <summary>
/// It backs the Start payment view: taking a payment against a customer's balance into a chosen way,
/// through the guarded receive operation.
/// </summary>
[EditionFeature(Feature.MoneyOwed)]
public sealed partial class OwedReceiveViewModel : LocalisedViewModel
{
    private readonly OwedPageServices services;
    private bool refusalAtAmount;
    private OwedReceiveWayChoice? selectedWay;
    private LedgerBalance now;
    private bool busy;
    private OwedReceiveWayChoice? openedWay;
    private string amountText = string.Empty;
    private string note = string.Empty;
    private string refusal = string.Empty;
    private string openedAmountText = string.Empty;

    /// <summary>Initialises the view model.</summary>
    public OwedReceiveViewModel(OwedPageServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        Localiser = services.Localiser;
        Formatter = services.Formatter;
        Affix = MoneyAffix.From(services.Formatter);
        // A settled zero balance in the shop currency stands in until a customer is begun, so
        // Resolve and PreviewFor always have a balance and currency to work with.
        now = new LedgerBalance(LedgerDirection.Settled, Money.Zero(services.Currency));
        // This fills every label at construction; IsOpen is still false here, so the owes
        // sentence, preview and account change stay empty.
        Resolve();
    }

    /// <summary>Raised once a payment is taken, with the customer's name and the amount received.</summary>
    public event EventHandler<OwedReceived>? Completed;

    /// <summary>Raised when the view should be dismissed altogether.</summary>
    public event EventHandler? Closed;

    /// <summary>
    /// Raised when Cancel or Escape wants the view set aside; a subscriber may confirm first.
    /// Without one, <see cref="RequestClose"/> cancels straight away.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <inheritdoc />
    public ILocaliser Localiser { get; }

    /// <inheritdoc />
    public IValueFormatter Formatter { get; }

    /// <summary>The money affix drawn from <see cref="Formatter"/>.</summary>
    public MoneyAffix Affix { get; }

    /// <summary>Whether it is open.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>The customer it is taking the payment for - empty while it is closed.</summary>
    public Guid CustomerUid { get; private set; }

    /// <summary>Names the customer.</summary>
    public string CustomerName { get; private set; } = string.Empty;

    /// <summary>The view's title, naming the customer.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>
    /// '&lt;name&gt; owes &lt;money&gt;' - the figure worth confirming before money changes hands; empty when
    /// the view is closed or nothing is owed.
    /// </summary>
    public string OwesSentence { get; private set; } = string.Empty;

    /// <summary>Whether <see cref="OwesSentence"/> has anything to show.</summary>
    public bool HasOwesSentence => OwesSentence.Length > 0;

    /// <summary>The 'Amount' field's label.</summary>
    public string AmountLabel { get; private set; } = string.Empty;

    /// <summary>The amount as typed. Editing it clears any refusal.</summary>
    public string AmountText
    {
        get => amountText;
        set
        {
            // Setting the same text is ignored, so re-binding an unchanged value does not wipe a
            // refusal.
            if (string.Equals(amountText, value, StringComparison.Ordinal))
            {
                return;
            }
            // Null is stored as empty, so the length and trim checks elsewhere never see null.
            amountText = value ?? string.Empty;

            // Editing clears the note beside it: what was wrong may be exactly what is being fixed.
            refusal = string.Empty;
            Refresh();
        }
    }

    /// <summary>The 'How paid' picker's label.</summary>
    public string HowLabel { get; private set; } = string.Empty;

    /// <summary>The ways a payment can be received into.</summary>
    public ObservableCollection<OwedReceiveWayChoice> Ways { get; } = [];

    /// <summary>The way chosen; changing it clears any refusal.</summary>
    public OwedReceiveWayChoice? SelectedWay
    {
        get => selectedWay;
        set
        {
            // Reselecting the current way leaves any refusal in place.
            if (Equals(selectedWay, value))
            {
                return;
            }
            selectedWay = value;
            refusal = string.Empty;
            Refresh();
            Notify(nameof(SelectedWay));
        }
    }

    /// <summary>The 'Note' field's label.</summary>
    public string NoteLabel { get; private set; } = string.Empty;

    /// <summary>Reads beside the note field - this view's required mark.</summary>
    public string RequiredLabel { get; private set; } = string.Empty;

    /// <summary>The note field's faded hint.</summary>
    public string NotePlaceholder { get; private set; } = string.Empty;

    /// <summary>An optional note, stored trimmed with the payment.</summary>
    public string Note
    {
        get => note;
        set => note = value ?? string.Empty;
    }

    /// <summary>The action's own verb, the button that takes the payment - naming the amount once it reads.</summary>
    public string SubmitLabel { get; private set; } = string.Empty;

    /// <summary>The label over where the payment arrives.</summary>
    public string ArrivesLabel { get; private set; } = string.Empty;

    /// <summary>The cancel button's label.</summary>
    public string CancelLabel { get; private set; } = string.Empty;

    /// <summary>Names Escape - the key that cancels - which the page draws under Cancel.</summary>
    public string EscapeKey { get; private set; } = string.Empty;

    /// <summary>Names Enter - the key that takes the payment - drawn under the submit button.</summary>
    public string EnterKey { get; private set; } = string.Empty;

    /// <summary>
    /// The payment's effect on the balance - still owing, cleared or overpaid - shown before
    /// Start payment; empty until an amount reads.
    /// </summary>
    public string Preview { get; private set; } = string.Empty;

    /// <summary>Whether <see cref="Preview"/> has anything to show.</summary>
    public bool HasPreview => Preview.Length > 0;

    /// <summary>Whether the payment would overpay the balance.</summary>
    public bool IsPreviewWarning { get; private set; }

    /// <summary>The tone the card takes - a warning when the payment overpays, positive otherwise.</summary>
    public InlineNoticeTone PreviewTone => IsPreviewWarning ? InlineNoticeTone.Warning : InlineNoticeTone.Positive;

    /// <summary>The name of the account the chosen way pays into.</summary>
    public string AccountName { get; private set; } = string.Empty;

    /// <summary>Why the last attempt was refused; empty when nothing was.</summary>
    public string Refusal => refusal;

    /// <summary>Whether there is a refusal to show.</summary>
    public bool HasRefusal => refusal.Length > 0;

    /// <summary>Whether the refusal belongs to the panel rather than the amount field.</summary>
    public bool HasPanelRefusal => refusal.Length > 0 && !refusalAtAmount;

    /// <summary>The refusal shown beside the amount field; empty when it is not about the amount.</summary>
    public string AmountMessage => refusalAtAmount ? refusal : string.Empty;

    /// <summary>Reads a typed amount in the business's number format; blank or unreadable text reads as nothing.</summary>
    private bool TryReadAmount(string text, out Money amount)
    {
        amount = default;
        return text.Trim().Length > 0 && Formatter.TryParseAmount(text, out amount);
    }

    /// <summary>Whether a payment can be submitted: the view is not busy, a way is chosen and the amount reads.</summary>
    public bool CanSubmit
    {
        get
        {
            // The amount is parsed on every read, so a typed value counts only once it reads as
            // money.
            return !busy && SelectedWay is not null && TryReadAmount(AmountText, out _);
        }
    }

    /// <summary>
    /// Whether the view holds a draft worth protecting, for the closing confirmation:
    /// open and not mid-payment, with an amount that differs from what it was opened with, a note, or a
    /// different receiving way. The amount box writes the opening amount back in the shop's grouping, and that is no change.
    /// </summary>
    public bool IsDirty => IsOpen && !busy
        && (AmountChanged || Note.Length > 0 || !Equals(selectedWay, openedWay));

    private bool AmountChanged => TryReadAmount(AmountText, out var typed) && TryReadAmount(openedAmountText, out var opened)
        ? typed != opened : !string.Equals(AmountText, openedAmountText, StringComparison.Ordinal);

    /// <summary>Asks the page to set the view aside through <see cref="CloseRequested"/>; cancels straight away when nothing is subscribed.</summary>
    public void RequestClose()
    {
        // A subscriber takes over the decision, for example to confirm discarding a draft. Cancel
        // is then left to it.
        if (CloseRequested is { } close)
        {
            close(this, EventArgs.Empty);
            return;
        }
        Cancel();
    }

    /// <summary>Takes <paramref name="customerUid"/>'s balance as it stands, clearing whatever was open before.</summary>
    public Task BeginAsync(Guid customerUid, string name)
    {
        // Without the receive permission the call does nothing. The view keeps whatever state it
        // had, closed or still showing an earlier customer.
        if (!services.Permissions.Has(Permissions.CustomerReceivePayment))
        {
            return Task.CompletedTask;
        }

        CustomerUid = customerUid;
        CustomerName = name;
        note = string.Empty;
        refusal = string.Empty;
        busy = false;
        // The balance is read once at opening. Later previews measure against this figure rather
        // than re-reading it.
        now = services.Khata.Balances.BalanceOf(customerUid);

        // A customer who owes opens on the whole of it, which the shopkeeper edits down to what actually
        // arrived; otherwise the amount starts empty.
        amountText = now.Direction is LedgerDirection.CustomerOwes ? Formatter.Editable(now.Amount) : string.Empty;

        // Fresh each time from the current sources.
        Ways.Clear();
        foreach (var way in services.Sources.ReceiveWays())
        {
            Ways.Add(new OwedReceiveWayChoice(way));
        }

        // The first way is preselected, so a customer with one way can pay straight away.
        selectedWay = Ways.Count > 0 ? Ways[0] : null;

        // The shape the shopkeeper was shown, so IsDirty spots any change made after it opened.
        openedAmountText = AmountText;
        openedWay = SelectedWay;

        // With no way to receive into, the refusal shows from the moment the view opens. CanSubmit
        // stays false because no way is selected.
        if (Ways.Count is 0)
        {
            refusal = Localiser.Text(MoneyOwedStringKeys.ReceiveNoWay);
        }

        // The view is marked open before the refresh, so the owes sentence, preview and account
        // change are worked out for this customer.
        IsOpen = true;
        Refresh();
        Notify(nameof(SelectedWay));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes the payment into the chosen way through the guarded receive operation and returns its verdict;
    /// any refusal is shown in the view.
    /// </summary>
    public async Task<CustomerPaymentVerdict> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        if (busy || !IsOpen)
        {
            return CustomerPaymentVerdict.AmountRequired;
        }

        // This is reset so a refusal from a later step lands in the panel rather than beside the
        // amount.
        refusalAtAmount = false;

        if (!TryReadAmount(AmountText, out var amount))
        {
            // Blank input and text that does not read as money get different wording, and both sit
            // beside the amount field.
            refusal = Localiser.Text(AmountText.Trim().Length is 0 ? MoneyOwedStringKeys.ReceiveAmountRequired : MoneyOwedStringKeys.AmountUnreadable);
            refusalAtAmount = true;
            Refresh();
            return CustomerPaymentVerdict.AmountRequired;
        }

        // A null selection and a choice without a way both end here.
        if ((SelectedWay?.Way) is not { } way)
        {
            refusal = Localiser.Text(MoneyOwedStringKeys.ReceiveNoWay);
            Refresh();
            return CustomerPaymentVerdict.AmountRequired;
        }

        // Busy is set before the await, so a second submit during the payment returns Invalid at
        // the top and CanSubmit reads false.
        busy = true;
        Notify(nameof(CanSubmit));
        try
        {
            var actor = services.Actors.BeginActionAs();
            var draft = new CustomerPayment(
                CustomerUid,
                amount,
                MethodName: way.Name,
                Reference: string.Empty,
                ReceivedAtUtc: null,
                Note: note.Trim(),
                AccountCode: way.AccountCode,
                AccountUid: way.AccountUid);
            // The verdict comes in two layers: the guard's permission check first, then the
            // payment's own result, which only counts once the guard granted.
            var verdict = await services.Khata.Payments.Receive.InvokeAsync(actor, draft, cancellationToken);

            // Any guard refusal reports Unknown to the caller, whatever the reason. The wording
            // shown still tells the licence lock and no-permission apart.
            if (verdict.Verdict is not GuardVerdict.Executed)
            {
                refusal = verdict.Verdict switch
                {
                    GuardVerdict.LicenceLocked => Localiser.Text(AccessStringKeys.LockedBackOffice),
                    _ => Localiser.Text(MoneyOwedStringKeys.ReceiveNotPermitted),
                };
                return CustomerPaymentVerdict.UnknownCustomer;
            }

            // A result that was not performed is passed back unchanged, with its refusal shown in
            // the panel because refusalAtAmount was reset earlier.
            if (verdict.Result.Verdict is not CustomerPaymentVerdict.Recorded)
            {
                refusal = Localiser.Text(verdict.Result.Verdict switch
                {
                    CustomerPaymentVerdict.UnknownCustomer => MoneyOwedStringKeys.ReceiveUnknownCustomer,
                    CustomerPaymentVerdict.AmountRequired => MoneyOwedStringKeys.ReceiveAmountRequired,
                    _ => MoneyOwedStringKeys.Failed,
                });
                return verdict.Result.Verdict;
            }

            var name = CustomerName;
            // Close runs before Completed is raised, so subscribers see the view already shut and
            // the draft already cleared.
            Close();
            Completed?.Invoke(this, new OwedReceived(name, verdict.Result.Received));
            return CustomerPaymentVerdict.Recorded;
        }
        finally
        {
            // This runs on every path, including after a successful Close. There IsOpen is false,
            // so the refresh empties the preview and account change.
            busy = false;
            Refresh();
        }
    }

    /// <summary>Sets the view aside without taking any payment.</summary>
    public void Cancel()
    {
        // Cancel is ignored while a payment is in flight, so the view cannot close under a pending
        // receive.
        if (!IsOpen || busy)
        {
            return;
        }
        Close();
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        // CustomerName is empty until a customer is begun, so the title names no one before then.
        Title = Localiser.Text(MoneyOwedStringKeys.ReceiveTitle, arguments: new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = CustomerName });
        AmountLabel = Localiser.Text(MoneyOwedStringKeys.ReceiveAmount);
        HowLabel = Localiser.Text(MoneyOwedStringKeys.ReceiveHow);
        NoteLabel = Localiser.Text(MoneyOwedStringKeys.Note);
        RequiredLabel = Localiser.Text(CommonStringKeys.Required);
        NotePlaceholder = Localiser.Text(MoneyOwedStringKeys.NotePlaceholder);
        CancelLabel = Localiser.Text(MoneyOwedStringKeys.Cancel);
        EscapeKey = Localiser.Text(MoneyOwedStringKeys.KeyEscape);
        EnterKey = Localiser.Text(MoneyOwedStringKeys.KeyEnter);
        ArrivesLabel = Localiser.Text(MoneyOwedStringKeys.ReceiveArrives);

        // What the customer owes, only shown once open.
        OwesSentence = IsOpen && now.Direction is LedgerDirection.CustomerOwes
            ? Localiser.Text(MoneyOwedStringKeys.ReceiveOwes, arguments: new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = CustomerName, ["amount"] = Formatter.Amount(now.Amount) })
            : string.Empty;

        var readable = TryReadAmount(AmountText, out var received);
        SubmitLabel = readable
            ? Localiser.Text(MoneyOwedStringKeys.ReceiveSubmitAmount, arguments: new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = Formatter.Amount(received) })
            : Localiser.Text(MoneyOwedStringKeys.ReceiveSubmit);

        if (IsOpen && readable)
        {
            (Preview, IsPreviewWarning) = PreviewFor(received);
        }
        else
        {
            Preview = string.Empty;
            IsPreviewWarning = false;
        }

        // Account figures appear only while the view is open and the amount reads.
        // AccountChangeFor adds its own permission and account checks on top.
        AccountChange = IsOpen && readable ? AccountChangeFor(received) : null;
        AccountName = SelectedWay?.Way.AccountName ?? string.Empty;
    }

    /// <summary>
    /// The receiving account's balance before and after the payment; null without finance access,
    /// without an account on the chosen way, or until an amount reads.
    /// </summary>
    public BalanceChangeFigures? AccountChange { get; private set; }

    private BalanceChangeFigures? AccountChangeFor(Money received)
    {
        // Without finance access, or when the chosen way has no account, the account's figures are
        // not shown at all.
        if (!services.Permissions.Has(Permissions.FinanceView) || SelectedWay?.Way.AccountUid is not { } account)
        {
            return null;
        }

        var current = services.Sources.BalanceOf(account);
        // A received payment raises the receiving account's balance by the amount taken.
        return BalanceChangeFigures.Between(Localiser, Formatter, current, current + received);
    }

    /// <summary>
    /// The sentence describing the balance an entered amount brings the customer to - still owing, cleared
    /// or overpaid - and whether it overpays. Figures are shown as magnitudes.
    /// </summary>
    private (string Preview, bool Warning) PreviewFor(Money received)
    {
        // This is a signed magnitude. What the customer owes counts positive and credit they hold
        // counts negative, so subtracting the payment lands on the right side of zero in both
        // cases.
        var magnitude = now.Direction switch
        {
            LedgerDirection.CustomerOwes => now.Amount,
            LedgerDirection.ShopOwes => -now.Amount,
            _ => Money.Zero(services.Currency),
        };
        // For example, owing 500 and receiving 200 leaves 300, which still owes. Holding 100 in
        // credit and paying 50 gives -100 - 50 = -150, which overpays by 150.
        var after = magnitude - received;
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = CustomerName,
            ["now"] = Formatter.Amount(magnitude.IsNegative ? -magnitude : magnitude),
            ["after"] = Formatter.Amount(after.IsNegative ? -after : after),
            ["extra"] = Formatter.Amount(after.IsNegative ? -after : after),
        };

        // A positive remainder still owes, zero clears the balance exactly, and a negative one
        // overpays, which is the only case flagged as a warning.
        if (after.ScaledUnits > 0)
        {
            return (Localiser.Text(MoneyOwedStringKeys.ReceiveStillOwes, arguments: values), false);
        }

        return after.ScaledUnits is 0
            ? (Localiser.Text(MoneyOwedStringKeys.ReceiveClears, arguments: values), false)
            : (Localiser.Text(MoneyOwedStringKeys.ReceiveOverpays, arguments: values), true);
    }

    private void Close()
    {
        // Only the draft is cleared. CustomerUid and CustomerName are left as they were until the
        // next BeginAsync.
        IsOpen = false;
        amountText = string.Empty;
        note = string.Empty;
        refusal = string.Empty;
        refusalAtAmount = false;
        Refresh();
        Closed?.Invoke(this, EventArgs.Empty);
    }
}

/*
 * Runs a small dialog that pays a customer back out of credit the shop holds for them on the
 * khata. BeginAsync loads the customer, snapshots their balance into `now`, fills the method list
 * and pre-fills the whole held credit. The raw amount text is parsed again wherever it is needed:
 * for CanSubmit, the button label and the balance preview. RefundAsync only acts after BeginAsync
 * has set IsOpen. It sends the refund through the guarded service on a background task and turns
 * any refusal into text. On success it closes the dialog and raises Completed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;
using BalanceDirection = TalroVia.Domain.Customers.BalanceDirection;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Pay a customer back out of their own khata.
/// </summary>
/// <remarks>
/// Deliberately small. There is no sheet to post — the cashier is not selling anything — so the
/// whole dialog is: how much, which method it leaves on, an optional note.
/// </remarks>
[EditionFeature(Feature.CounterCredit)]
public sealed partial class RefundMoneyViewModel : LocalisedViewModel
{
    private readonly KhataService khata;
    private readonly ICustomerStore customers;
    private readonly IActorSource actors;
    private readonly IPermissionSet permissions;
    /// <summary>
    /// A factory rather than a list, so each opening offers the methods current at that moment.
    /// </summary>
    private readonly Func<IReadOnlyList<ReceiveMoneyMethod>> methods;
    /// <summary>
    /// Called once per opening to mint the key sent with the refund.
    /// </summary>
    private readonly Func<Guid> newKey;
    /// <summary>
    /// Used both to parse typed amounts and to build the zero balance before any customer is
    /// loaded.
    /// </summary>
    private readonly Currency currency;

    /// <summary>
    /// Kept as raw text, so a half-typed or unreadable entry survives until the cashier fixes it.
    /// </summary>
    private string amountText = string.Empty;
    private ReceiveMoneyMethodChoice? selectedMethod;
    private string note = string.Empty;
    private string refusal = string.Empty;
    /// <summary>
    /// True while a refund is in flight. It turns CanSubmit off and makes Cancel and a second
    /// RefundAsync do nothing.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Only BeginAsync renews this. Every submit within one opening, including a retry after a
    /// refusal, carries the same key.
    /// </summary>
    private Guid clientKey;
    /// <summary>
    /// A snapshot taken at BeginAsync. It is not re-read after a refusal, so the preview and
    /// CanSubmit compare against the balance as it stood when the dialog opened.
    /// </summary>
    private LedgerBalance now;

    public RefundMoneyViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        KhataService khata,
        ICustomerStore customers,
        IActorSource actors,
        IPermissionSet permissions,
        Func<IReadOnlyList<ReceiveMoneyMethod>> methods,
        Func<Guid> newKey,
        Currency currency)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(khata);
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(methods);
        ArgumentNullException.ThrowIfNull(newKey);

        Localiser = localiser;
        Formatter = formatter;
        this.khata = khata;
        this.customers = customers;
        this.actors = actors;
        this.permissions = permissions;
        this.methods = methods;
        this.newKey = newKey;
        this.currency = currency;
        // A settled zero makes HeldScaled read 0 before any customer is loaded. Then no balance
        // sentence or preview can appear.
        now = new(BalanceDirection.Settled, Money.Zero(currency));
        Affix = MoneyAffix.From(formatter);

        // Builds the localised labels up front, so bindings have text before the dialog first
        // opens.
        Resolve();
    }

    /// <summary>The refund posted, with what the shell needs to chain onward.</summary>
    public event EventHandler<RefundedMoney>? Completed;

    /// <summary>The dialog shut without refunding.</summary>
    public event EventHandler? Closed;

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    public MoneyAffix Affix { get; }

    public bool IsOpen { get; private set; }

    public Guid CustomerUid { get; private set; }

    /// <summary>
    /// BeginAsync checks this first and quietly does nothing when it is false.
    /// </summary>
    public bool CanRefund =>
        khata.Refunds is not null
        && permissions.Has(Permissions.SalesRefund)
        && permissions.Has(Permissions.CustomerViewBalance);

    public string Title { get; private set; } = string.Empty;

    public string CustomerName { get; private set; } = string.Empty;

    public string BalanceNowSentence { get; private set; } = string.Empty;

    /// <summary>True when there is a balance sentence to show.</summary>
    public bool HasBalanceNow => BalanceNowSentence.Length > 0;

    public string AmountLabel { get; private set; } = string.Empty;

    public string RequiredText => Localiser.Text(CommonStringKeys.Required);

    /// <summary>What is being entered, parsed when it is read.</summary>
    public string AmountText
    {
        get => amountText;
        set
        {
            // Skipping an identical write keeps a binding that echoes the same text from wiping
            // the current refusal.
            if (string.Equals(amountText, value, StringComparison.Ordinal))
            {
                return;
            }

            amountText = value ?? string.Empty;
            // Any edit clears the last refusal, since it described the earlier amount.
            refusal = string.Empty;
            Refresh();
        }
    }

    public string MethodLabel { get; private set; } = string.Empty;

    public ObservableCollection<ReceiveMoneyMethodChoice> Methods { get; } = [];

    /// <summary>The method the refund leaves on.</summary>
    public ReceiveMoneyMethodChoice? SelectedMethod
    {
        get => selectedMethod;
        set
        {
            // The static Equals handles null on either side, so clearing a selection that is
            // already null does nothing.
            if (Equals(selectedMethod, value))
            {
                return;
            }

            selectedMethod = value;

            // Notifies "SelectedMethod" the toggle bindings watch.
            Notify(nameof(SelectedMethod));
        }
    }

    public string NoteLabel { get; private set; } = string.Empty;

    /// <summary>Kept with the refund.</summary>
    public string Note
    {
        get => note;
        // No notification is raised here; the note is only read, and trimmed, at submit.
        set => note = value ?? string.Empty;
    }

    /// <summary>What the customer's balance reads as once this is posted.</summary>
    public string Preview { get; private set; } = string.Empty;

    public bool HasPreview => Preview.Length > 0;

    /// <summary>True when the amount asks for more than the balance holds.</summary>
    public bool IsPreviewWarning { get; private set; }

    public InlineNoticeTone PreviewTone =>
        IsPreviewWarning ? InlineNoticeTone.Warning : InlineNoticeTone.Positive;

    /// <summary>What the last submit refused for, in words.</summary>
    public string Refusal => refusal;

    public bool HasRefusal => refusal.Length > 0;

    /// <summary>What the last posted refund reads as.</summary>
    public string LastRefundedSentence { get; private set; } = string.Empty;

    /// <summary>
    /// For example, with 500.00 held, typing 600 fails the last test and typing 0 fails
    /// TryReadAmount. When nothing is held, HeldScaled is 0, so every positive amount exceeds it
    /// and submit stays off.
    /// </summary>
    public bool CanSubmit =>
        !busy
        && selectedMethod is not null
        && TryReadAmount(amountText, out var amount)
        && amount.ScaledUnits <= HeldScaled;

    public string CancelLabel { get; private set; } = string.Empty;

    public string EscapeKey { get; private set; } = string.Empty;

    public string EnterKey { get; private set; } = string.Empty;

    /// <summary>The button, naming what it does to the balance.</summary>
    public string RefundLabel { get; private set; } = string.Empty;

    public string ButtonLabel { get; private set; } = string.Empty;

    /// <summary>The credit the customer holds, in scaled units; zero when they hold none.</summary>
    private long HeldScaled =>
        now.Direction == BalanceDirection.ShopOwes ? now.Amount.ScaledUnits : 0L;

    /// <summary>Shows the dialog for one customer.</summary>
    /// <remarks>
    /// The amount starts on the whole balance held — the common case is settling up properly —
    /// the note cleared, and the method set to the first one on offer.
    /// </remarks>
    public Task BeginAsync(Guid customerUid)
    {
        // Without the service or permissions the dialog never opens, and the caller is not told
        // why.
        if (!CanRefund)
        {
            return Task.CompletedTask;
        }

        var customer = customers.Find(customerUid);

        // An unknown customer likewise leaves the dialog shut and every field as it was.
        if (customer is null)
        {
            return Task.CompletedTask;
        }

        CustomerUid = customerUid;
        CustomerName = CustomerNames.Of(customer);
        note = string.Empty;
        refusal = string.Empty;
        busy = false;
        clientKey = newKey();
        now = khata.Balances.BalanceOf(customerUid, PartyKind.Customer);

        Methods.Clear();

        foreach (var method in methods())
        {
            Methods.Add(new ReceiveMoneyMethodChoice(method));
        }

        // The first method is preselected, or nothing when the list is empty; CanSubmit then stays
        // false.
        selectedMethod = Methods.Count > 0 ? Methods[0] : null;

        // The whole held credit is pre-filled. With nothing held the field starts empty, and no
        // number is offered for a refund that cannot happen.
        amountText = HeldScaled > 0
            ? Formatter.AmountPlain(now.Amount)
            : string.Empty;

        // The dialog still opens so the cashier can read why it will not go through. Having no
        // credit is reported ahead of having no method.
        if (HeldScaled <= 0)
        {
            refusal = Localiser.Text(CreditRefundStringKeys.RefusedNoCredit, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = CustomerName,
            });
        }
        else if (Methods.Count == 0)
        {
            refusal = Localiser.Text(CreditRefundStringKeys.RefusedNoMethod);
        }

        // Resolve only builds the balance sentence and preview while IsOpen is true, so this must
        // come before Refresh.
        IsOpen = true;

        Refresh();

        // Refresh() notifies the strings; the selection, too, so the toggles agree with it.
        Notify(nameof(SelectedMethod));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Posts the refund.
    /// </summary>
    public async Task<CustomerRefundVerdict> RefundAsync(CancellationToken cancellationToken = default)
    {
        // A second call during a post, or a call on a closed dialog, returns AmountRequired
        // without touching the refusal text or any state.
        if (busy || !IsOpen)
        {
            return CustomerRefundVerdict.AmountRequired;
        }

        // TryReadAmount also rejects zero and negative amounts, so those fall into the unreadable
        // branch unless the text is blank.
        if (!TryReadAmount(amountText, out var amount))
        {
            // Distinguish nothing typed from a number that will not read, so the copy says what
            // is actually wrong rather than "enter an amount" over text that has one.
            refusal = Localiser.Text(amountText.Trim().Length == 0
                ? CreditRefundStringKeys.RefusedAmountRequired
                : CreditPageStringKeys.AmountUnreadable);

            Refresh();
            return CustomerRefundVerdict.AmountRequired;
        }

        var method = selectedMethod;
        var refunds = khata.Refunds;

        // Both were checked before the dialog opened; a method gone or the service absent means
        // the lists changed under it, so it refuses rather than guessing how the money leaves.
        if (method is null || refunds is null)
        {
            refusal = Localiser.Text(CreditRefundStringKeys.RefusedNoMethod);
            Refresh();
            return CustomerRefundVerdict.AccountRequired;
        }

        // Busy is set before the first await, and CanSubmit is notified at once. A second press on
        // a slow post then finds the button disabled.
        busy = true;
        Notify(nameof(CanSubmit));

        try
        {
            // The actor and the dialog values are taken here, on the calling thread. The
            // background delegate then sees what was on screen at submit even if fields change
            // meanwhile.
            var actor = actors.BeginActionAs();
            var customerUid = CustomerUid;
            var key = clientKey;
            var noteText = note.Trim();

            // Task.Run keeps the service call off the UI thread. ConfigureAwait(true) resumes on
            // the captured context, so the property updates below happen there.
            var guarded = await Task.Run(
                () => refunds.Refund.InvokeAsync(actor, new RefundCustomerCredit(
                    customerUid,
                    amount,
                    method.Method.Name,
                    method.Method.AccountCode,
                    method.Method.AccountUid,
                    string.Empty,
                    noteText,
                    key,
                    null), cancellationToken),
                cancellationToken)
                .ConfigureAwait(true);

            // When the guard did not execute the command, its verdict becomes text through
            // CreditRefusals. The caller receives UnknownCustomer whatever the guard's reason was.
            if (guarded.Verdict is not GuardVerdict.Executed)
            {
                refusal = CreditRefusals.For(guarded.Verdict, Localiser, Application.Network.CoordinatorStanding.Solo);
                return CustomerRefundVerdict.UnknownCustomer;
            }

            // The result is read as non-null whenever the guard reports Executed.
            var result = guarded.Result!;

            // A refusal from the refund itself keeps the dialog open, with the reason shown and
            // the amount left as typed.
            if (result.Verdict is not CustomerRefundVerdict.Recorded)
            {
                refusal = RefusalFor(result);
                return result.Verdict;
            }

            // Built before Close, because it uses CustomerName, which Close leaves in place.
            LastRefundedSentence = Localiser.Text(
                CreditRefundStringKeys.Done,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["amount"] = Formatter.Amount(result.Amount),
                    ["name"] = CustomerName,
                    ["number"] = DocumentNumberText.Isolate(result.DocumentNumber),
                });

            var refunded = CustomerUid;

            // Close raises Closed before Completed fires on the next line. Handlers of both events
            // therefore run on a successful refund, in that order.
            Close();

            // The document number is asserted non-null for a recorded refund.
            Completed?.Invoke(this, new RefundedMoney(refunded, result.Amount, result.DocumentNumber!));
            return CustomerRefundVerdict.Recorded;
        }
        finally
        {
            // This runs on every exit, including exceptions and cancellation, so busy is always
            // cleared and CanSubmit can come back on. After a success it runs once more after
            // Close has already refreshed.
            busy = false;
            Refresh();
        }
    }

    /// <summary>No refund; the balance is untouched.</summary>
    public void Cancel()
    {
        // A cancel during a post is ignored, so the dialog cannot shut under a refund still in
        // flight.
        if (!IsOpen || busy)
        {
            return;
        }

        Close();
    }

    /// <summary>
    /// Rebuilds every localised string from the current state. Before the first opening
    /// CustomerName is empty, so the title is filled with an empty name.
    /// </summary>
    protected override void Resolve()
    {
        Title = Localiser.Text(
            CreditRefundStringKeys.Title,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = CustomerName,
            });

        ButtonLabel = Localiser.Text(CreditRefundStringKeys.Button);
        AmountLabel = Localiser.Text(CreditRefundStringKeys.Amount);
        MethodLabel = Localiser.Text(CreditRefundStringKeys.Method);
        NoteLabel = Localiser.Text(CreditPageStringKeys.Note);
        CancelLabel = Localiser.Text(CreditPageStringKeys.Cancel);
        EscapeKey = Localiser.Text(CreditPageStringKeys.KeyEscape);
        EnterKey = Localiser.Text(CreditPageStringKeys.KeyEnter);

        // Shown only while open and only when the shop holds credit for the customer.
        BalanceNowSentence = IsOpen && HeldScaled > 0
            ? Localiser.Text(
                CreditPageStringKeys.BalanceYouOwe,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["name"] = CustomerName,
                    ["amount"] = Formatter.Amount(now.Amount),
                })
            : string.Empty;

        // The amount is parsed once here and shared by the button label and the preview.
        var hasAmount = TryReadAmount(amountText, out var amount);

        // The button names the amount only when it reads as positive; otherwise it falls back to
        // the plain submit text.
        RefundLabel = hasAmount
            ? Localiser.Text(
                CreditRefundStringKeys.SubmitAmount,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["amount"] = Formatter.Amount(amount),
                })
            : Localiser.Text(CreditRefundStringKeys.Submit);

        (Preview, IsPreviewWarning) = IsOpen && hasAmount && HeldScaled > 0
            ? PreviewFor(amount)
            : (string.Empty, false);
    }

    /// <summary>
    /// With 500 held, refunding 200 leaves 300 and gives PreviewLeft with "after" set. Refunding
    /// 500 leaves 0 and gives PreviewClears. Refunding 600 gives RefusedExceeds, flagged as a
    /// warning. In each case "amount" is the balance held, not the refund.
    /// </summary>
    private (string Text, bool Warning) PreviewFor(Money refunded)
    {
        var replacements = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = CustomerName,
            ["amount"] = Formatter.Amount(now.Amount),
        };

        // Checked before subtracting, so the result below is never negative.
        if (refunded.ScaledUnits > HeldScaled)
        {
            return (Localiser.Text(CreditRefundStringKeys.RefusedExceeds, replacements), true);
        }

        var after = now.Amount - refunded;

        if (after.ScaledUnits == 0)
        {
            return (Localiser.Text(CreditRefundStringKeys.PreviewClears, replacements), false);
        }

        replacements["after"] = Formatter.Amount(after);

        return (Localiser.Text(CreditRefundStringKeys.PreviewLeft, replacements), false);
    }

    /// <summary>What a refusal reads as, in the customer's words.</summary>
    private string RefusalFor(CustomerRefundOutcome result) => result.Verdict switch
    {
        CustomerRefundVerdict.UnknownCustomer => Localiser.Text(CreditPageStringKeys.UnknownCustomer),
        CustomerRefundVerdict.AmountRequired => Localiser.Text(CreditRefundStringKeys.RefusedAmountRequired),
        CustomerRefundVerdict.NoCreditHeld => Localiser.Text(
            CreditRefundStringKeys.RefusedNoCredit,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = CustomerName,
            }),
        CustomerRefundVerdict.ExceedsCredit => Localiser.Text(
            CreditRefundStringKeys.RefusedExceeds,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = CustomerName,
                ["amount"] = Formatter.Amount(result.Limit),
            }),
        CustomerRefundVerdict.DrawerCannotCover => Localiser.Text(
            CreditRefundStringKeys.RefusedDrawer,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = Formatter.Amount(result.Limit),
            }),
        CustomerRefundVerdict.NeedsApproval => Localiser.Text(CreditRefundStringKeys.RefusedApproval),
        CustomerRefundVerdict.NoNumberingSeries => Localiser.Text(CreditRefundStringKeys.RefusedSeries),
        CustomerRefundVerdict.AccountRequired => Localiser.Text(CreditRefundStringKeys.RefusedAccount),
        _ => Localiser.Text(CreditPageStringKeys.NotPermitted),
    };

    /// <summary>
    /// Clears the amount, note and refusal but keeps CustomerUid, CustomerName, the balance
    /// snapshot and the methods until the next BeginAsync.
    /// </summary>
    private void Close()
    {
        IsOpen = false;
        amountText = string.Empty;
        note = string.Empty;
        refusal = string.Empty;
        Refresh();

        // Closed is raised after Refresh, so handlers read the dialog as already shut.
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Reads a typed amount in the business's number format and currency; only a positive amount
    /// counts as read.</summary>
    private bool TryReadAmount(string text, out Money amount) =>
        NumericInput.TryParseAmount(text, Formatter.Profile, currency, out amount) && amount.ScaledUnits > 0;
}

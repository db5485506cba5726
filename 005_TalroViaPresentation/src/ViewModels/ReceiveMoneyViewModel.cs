using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Customers;
using TalroVia.Application.Network;
using TalroVia.Application.Printing;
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
/// One tender the cash desk will take. <paramref name="AccountCode"/> is what the
/// posting claims, because the shop's own configuration asserts the GL posting
/// rather than have it recomputed for every worker; <paramref name="AccountUid"/>
/// is the catalogue account the receipt footer resolves into an IBAN.
/// </summary>
/// <remarks>
/// Method by Name and never by Kind: two methods may map to the same
/// <c>CashAccountKind</c>, and a selection that cannot tell them apart is a
/// payment credited to the wrong account once the shop adds its second wallet.
/// </remarks>
[EditionFeature(Feature.Payments)]
public readonly record struct ReceiveMoneyMethod(Guid Uid, string Name, int AccountCode, Guid? AccountUid = null);

/// <summary>The payment the drawer just took, and the customer it belongs to.</summary>
/// <remarks>
/// The drawer does not touch the till ledger — that is command-time, like the
/// sale tender. The terminal acts on this to open the drawer over the printer
/// cable, the same door the flow opens for a cash sale.
/// </remarks>
[EditionFeature(Feature.Payments)]
public readonly record struct ReceivedMoney(Guid CustomerUid, Money Amount, Guid EntryUid);

/// <summary>
/// The drawer an operator opens to take a debt repayment, without a sale.
/// </summary>
/// <remarks>
/// <para>
/// It lives in the customer's ledger page rather than the till because that is
/// where the customer is in view — their name, who they owe, and the hand that is
/// holding the cash. The till page already listens for the completion event, so
/// opening the drawer over the printer cable is the existing reaction to it.
/// </para>
/// <para>
/// <b>The payment is typed as text.</b> Every value here is a <see cref="Money"/>,
/// and text that cannot be read as the shop's money is refused rather than having
/// its number read and its symbol thrown away. The preview, the refusal and the
/// confirmation all say the amount in the shop's currency.
/// </para>
/// <para>
/// <b>The button says what it will do.</b> <see cref="Preview"/> puts the balance
/// that will be left <i>before</i> the press, because returning the cash after it
/// was taken is how the drawer and the receipt disagree.
/// </para>
/// </remarks>
[EditionFeature(Feature.Payments)]
public sealed partial class ReceiveMoneyViewModel : LocalisedViewModel
{
    private readonly KhataService khata;
    private readonly ICustomerStore customers;
    private readonly IActorSource actors;
    private readonly IPermissionSet permissions;
    private readonly Func<IReadOnlyList<ReceiveMoneyMethod>> methods;
    private readonly IReceiptSpooler spooler;
    private readonly Func<string> shopName;
    private readonly Currency currency;

    private ReceiveMoneyMethodChoice selectedMethod;

    private string amountText = string.Empty;
    private string note = string.Empty;
    private string refusal = string.Empty;
    private bool busy;

    private LedgerBalance now;
    private CustomerPaymentOutcome? lastPayment;
    private string lastPaidBy = string.Empty;

    /// <inheritdoc/>
    /// <param name="khata">
    /// The ledger's facade. This ViewModel reads the balances and records the
    /// payment through it on behalf of the acting cashier.
    /// </param>
    /// <param name="customers">The roster the customer is resolved from.</param>
    /// <param name="actors">The acting cashier, resolved as a <see cref="UserActor"/>.</param>
    /// <param name="permissions">The standing the drawer is shown against.</param>
    /// <param name="methods">The catalogue's account rows, read at the moment the drawer opens.</param>
    /// <param name="spooler">The receipt printer the cashier chose.</param>
    /// <param name="shopName">The shop's own name, read at print time.</param>
    /// <param name="currency">The shop's money. Required — see <b>Remarks</b>.</param>
    /// <remarks>
    /// <para><paramref name="currency"/> is required, deliberately, in the shape
    /// <see cref="CustomersViewModel"/> takes.</para>
    /// </remarks>
    public ReceiveMoneyViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        KhataService khata,
        ICustomerStore customers,
        IActorSource actors,
        IPermissionSet permissions,
        Func<IReadOnlyList<ReceiveMoneyMethod>> methods,
        IReceiptSpooler spooler,
        Func<string> shopName,
        Currency currency)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(khata);
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(methods);
        ArgumentNullException.ThrowIfNull(spooler);
        ArgumentNullException.ThrowIfNull(shopName);

        Localiser = localiser;
        Formatter = formatter;
        this.khata = khata;
        this.customers = customers;
        this.actors = actors;
        this.permissions = permissions;
        this.methods = methods;
        this.spooler = spooler;
        this.shopName = shopName;
        // The currency is not null-checked, so it is taken here exactly as it was passed in.
        this.currency = currency;

        // Placeholder balance until BeginAsync reads the real one. It keeps the OwesNow check and
        // the preview away from a default struct.
        now = new LedgerBalance(BalanceDirection.Settled, Money.Zero(currency));

        Affix = MoneyAffix.From(formatter);

        // Builds the labels once up front, before the drawer has a customer; the title is filled
        // in with an empty name until BeginAsync runs.
        Resolve();
    }

    /// <summary>A payment was taken. The terminal opens the drawer and clears.</summary>
    public event EventHandler<ReceivedMoney>? Completed;

    /// <summary>The drawer closed. The page moves keyboard focus off it.</summary>
    public event EventHandler? Closed;

    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }

    /// <summary>Where the shop's currency sits. Resolved once, like the price line's.</summary>
    public MoneyAffix Affix { get; }

    /// <summary>Whether the drawer is on screen.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>The customer being repaid.</summary>
    public Guid CustomerUid { get; private set; }

    public string Title { get; private set; } = string.Empty;
    public string CustomerName { get; private set; } = string.Empty;

    /// <summary>
    /// What the customer owes the shop right now. Hidden when
    /// <see cref="Permissions.CustomerViewBalance"/> is not held, rather than replaced by a
    /// sentence about the payment.
    /// </summary>
    public string BalanceNowSentence { get; private set; } = string.Empty;

    /// <summary>Whether <see cref="BalanceNowSentence"/> has anything in it.</summary>
    public bool HasBalanceNow => BalanceNowSentence.Length > 0;

    /// <summary>
    /// Whether the customer owes the shop. Decides both the colour and which
    /// sentence the preview uses — a repayment of money the shop owes goes the
    /// other way round, and the words have to say so.
    /// </summary>
    public bool OwesNow => now.Direction == BalanceDirection.CustomerOwes;

    public string AmountLabel { get; private set; } = string.Empty;
    public string MethodLabel { get; private set; } = string.Empty;
    public string NoteLabel { get; private set; } = string.Empty;
    public string CancelLabel { get; private set; } = string.Empty;
    public string EscapeKey { get; private set; } = string.Empty;
    public string EnterKey { get; private set; } = string.Empty;
    public string ReceiveLabel { get; private set; } = string.Empty;
    public string PrintReceiptLabel { get; private set; } = string.Empty;

    /// <summary>The status line said after the last payment was taken.</summary>
    public string LastReceivedSentence { get; private set; } = string.Empty;

    /// <summary>Whether there is a recorded payment whose receipt may be printed.</summary>
    public bool CanPrintReceipt => lastPayment is not null;

    /// <summary>Spools the receipt of the last recorded payment for the chosen printer; does nothing before one.</summary>
    public void PrintReceipt()
    {
        if (lastPayment is not { } payment) return;
        var document = CashAndKhataDocuments.PaymentReceipt(payment.EntryUid, string.Empty, payment, lastPaidBy,
            new DocumentCaptions(shopName(),
                Localiser.Text(CreditPageStringKeys.ReceiptHeading),
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    [CashAndKhataDocuments.Amount] = Localiser.Text(CreditPageStringKeys.ReceiptAmount),
                    [CashAndKhataDocuments.Balance] = Localiser.Text(CreditPageStringKeys.ReceiptBalance)
                },
                Formatter.AmountPlain));
        spooler.Enqueue(document, false);
    }

    public string RequiredText => Localiser.Text(CommonStringKeys.Required);

    /// <summary>
    /// The payment, as typed. A <see cref="string"/> rather than a readable
    /// number to keep: the sink must take what was typed or not at all, so that
    /// "USD 4.50" becomes the refusal the test expects rather than 4.50.
    /// </summary>
    public string AmountText
    {
        get => amountText;
        set
        {
            // Compared ordinally, so only a real keystroke change clears the refusal and rebuilds
            // the labels.
            if (string.Equals(amountText, value, StringComparison.Ordinal))
            {
                return;
            }

            // A null value is stored as empty text, which keeps the Trim and Length calls
            // elsewhere from throwing.
            amountText = value ?? string.Empty;

            // Re-typing clears the standing refusal: a line that still condemns
            // the keystroke it used to belong to is the bug it is printed to find.
            refusal = string.Empty;

            Refresh();
        }
    }

    /// <summary>The tenders the catalogue produced. Empty before <see cref="BeginAsync"/>.</summary>
    public ObservableCollection<ReceiveMoneyMethodChoice> Methods { get; } = new();

    /// <summary>The method the drawer will put the money in. Never empty once it has methods.</summary>
    public ReceiveMoneyMethodChoice? SelectedMethod
    {
        get => selectedMethod;
        set
        {
            // Choosing the same tender again is ignored, so nothing is announced when the
            // selection has not actually changed.
            if (Equals(selectedMethod, value))
            {
                return;
            }

            selectedMethod = value;

            Notify(nameof(SelectedMethod));
        }
    }

    public string Note
    {
        get => note;
        // Setting the note does not refresh anything; it is only read when the payment is taken.
        set => note = value ?? string.Empty;
    }

    /// <summary>
    /// What pressing the button does to the customer's balance. The sentence
    /// between the amount and the figure is a quotation of the price line across
    /// the page (<c>loose_label_running_balance</c>) — the same figure priced in
    /// two places is the same fact, and saying it differently twice is the bug a
    /// bookseller would find inside the first month.
    /// </summary>
    public string Preview { get; private set; } = string.Empty;

    public bool HasPreview => Preview.Length > 0;

    /// <summary>
    /// True where the preview warns rather than confirms: a payment bigger than
    /// what the customer owes.
    /// </summary>
    public bool IsPreviewWarning { get; private set; }

    public InlineNoticeTone PreviewTone =>
        IsPreviewWarning ? InlineNoticeTone.Warning : InlineNoticeTone.Positive;

    /// <summary>
    /// Why the press did nothing, or empty.
    /// </summary>
    public string Refusal => refusal;

    public bool HasRefusal => refusal.Length > 0;

    /// <summary>
    /// Whether the button will record anything. Falls with <see cref="busy"/>,
    /// so a second press cannot take the money twice.
    /// </summary>
    public bool CanSubmit => !busy && SelectedMethod is not null && TryReadAmount(amountText, out _);

    /// <summary>
    /// Whether this cashier may take the payment at all.
    /// <see cref="Permissions.CustomerReceivePayment"/>, read on entry
    /// — and then nothing else here reads a
    /// permission again.
    /// </summary>
    public bool CanReceiveMoney => permissions.Has(Permissions.CustomerReceivePayment);

    /// <summary>
    /// Whether this cashier may see what the payment leaves the customer owing.
    /// The money goes in regardless — hiding the sentence is not hiding the
    /// ledger.
    /// </summary>
    public bool CanSeeBalance => permissions.Has(Permissions.CustomerViewBalance);

    /// <summary>
    /// Opens the drawer for one customer, offering the shop's methods.
    /// </summary>
    /// <remarks>
    /// The methods are read from <see cref="methods"/> here rather than in
    /// the constructor, for the same reason the price line reads the currency on
    /// entry: the catalogue of accounts is read once per sale,
    /// so one handed
    /// in at construction is stale the first time a shop adds a wallet.
    /// </remarks>
    public Task BeginAsync(Guid customerUid)
    {
        // A cashier without the permission, or a customer that cannot be found, leaves the drawer
        // closed and every field untouched.
        if (!CanReceiveMoney)
        {
            return Task.CompletedTask;
        }

        Customer? customer = customers.Find(customerUid);

        if (customer is null)
        {
            return Task.CompletedTask;
        }

        CustomerUid = customerUid;
        CustomerName = CustomerNames.Of(customer);

        // Assigned to the fields directly so the property setters do not refresh once per field;
        // the single Refresh below covers all of them.
        amountText = string.Empty;
        note = string.Empty;
        refusal = string.Empty;
        busy = false;

        // When the balance is hidden, the drawer still starts from Settled zero, so no preview or
        // sentence is ever built from a balance the cashier may not see.
        now = CanSeeBalance
            ? khata.Balances.BalanceOf(customerUid, PartyKind.Customer)
            : new LedgerBalance(BalanceDirection.Settled, Money.Zero(currency));

        Methods.Clear();

        foreach (ReceiveMoneyMethod method in methods())
        {
            Methods.Add(new ReceiveMoneyMethodChoice(method));
        }

        // The common case ("Cash") is the first row and nearly every customer
        // pays that way — making the cashier scroll on the routine makes the
        // touch drawer slower, so it is taken by default, as the touch methods
        // do on the destination pickers.
        selectedMethod = Methods.Count > 0 ? Methods[0] : null;

        if (Methods.Count == 0)
        {
            refusal = Localiser.Text(CreditPageStringKeys.ReceiveNoMethod);
        }

        IsOpen = true;

        Refresh();
        // selectedMethod was set on the field directly, so it has to be announced by hand here.
        Notify(nameof(SelectedMethod));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Rings the drawer: records the payment against the customer.
    /// </summary>
    /// <returns>
    /// The verdict, or <see cref="CustomerPaymentVerdict.Invalid"/> when the
    /// drawer is closed or busy, or the amount or method is missing.
    /// </returns>
    public async Task<CustomerPaymentVerdict> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        if (busy || !IsOpen)
        {
            return CustomerPaymentVerdict.AmountRequired;
        }

        // The amount is read again at press time rather than trusting CanSubmit, because the typed
        // text can change between the render and the press.
        if (!TryReadAmount(amountText, out Money amount))
        {
            // Text that is empty or only whitespace asks for an amount. Any other text that cannot
            // be read is refused as unreadable.
            refusal = Localiser.Text(amountText.Trim().Length == 0
                ? CreditPageStringKeys.ReceiveAmountRequired
                : CreditPageStringKeys.AmountUnreadable);

            Refresh();

            return CustomerPaymentVerdict.AmountRequired;
        }

        ReceiveMoneyMethodChoice? method = SelectedMethod;

        if (method is null)
        {
            refusal = Localiser.Text(CreditPageStringKeys.ReceiveNoMethod);

            Refresh();

            return CustomerPaymentVerdict.AmountRequired;
        }

        // Set before the first await, so a second press that arrives while the write is still
        // running is turned away by the busy check at the top of this method.
        busy = true;

        Notify(nameof(CanSubmit));

        try
        {
            // Ceremony-free: no dialog between the
            // cashier and the press, and the standing the press read is the permit.
            UserActor actor = actors.BeginActionAs();

            // The money rides in as a CustomerPayment and "now", "when" and "who"
            // come back as the outcome.
            // The account is the method's own code — resolved from
            // the catalogue when the drawer opened, not hard-coded — and its uid
            // rides along, because the posting claims a CODE at command time and
            // the printer needs the ID only the catalogue can give back.
            GuardedOutcome<CustomerPaymentOutcome> outcome = await khata.Payments.Receive.InvokeAsync(
                actor,
                new CustomerPayment(CustomerUid, amount, method.Method.Name, string.Empty, null, note.Trim(), method.Method.AccountCode, method.Method.AccountUid),
                cancellationToken);

            // Nothing is recorded here and the drawer stays open with its typed text, so the
            // cashier can press again. The finally block resets busy on this path too.
            if (outcome.Verdict is not GuardVerdict.Executed)
            {
                // The guard's answer is for the whole operation: a stale
                // revision or a failed write says so without saying who lost.
                refusal = CreditRefusals.For(outcome.Verdict, Localiser, CoordinatorStanding.Solo);

                // Any guard failure is reported as UnknownCustomer, whatever the guard's actual
                // reason was. The refusal text shown is built from the real guard verdict, so the
                // words on screen stay accurate even though the returned value is coarse.
                return CustomerPaymentVerdict.UnknownCustomer;
            }

            if (outcome.Result.Verdict is not CustomerPaymentVerdict.Recorded)
            {
                refusal = outcome.Result.Verdict switch
                {
                    CustomerPaymentVerdict.AmountRequired => Localiser.Text(CreditPageStringKeys.ReceiveAmountRequired),
                    CustomerPaymentVerdict.BackdatingNotPermitted => Localiser.Text(CreditPageStringKeys.ReceiveBackdating),
                    CustomerPaymentVerdict.UnknownCustomer => Localiser.Text(CreditPageStringKeys.UnknownCustomer),
                    _ => Localiser.Text(CreditPageStringKeys.NotPermitted)
                };

                return outcome.Result.Verdict;
            }

            lastPayment = outcome.Result;
            lastPaidBy = CustomerName;

            // Words for the clear panel's status line — the ceremony-free loop's
            // feedback when there is no dialog.
            LastReceivedSentence = Localiser.Text(CreditPageStringKeys.ReceiveDone, new Dictionary<string, string>
            {
                ["amount"] = Formatter.Amount(outcome.Result.Received),
                ["name"] = CustomerName,
                ["balance"] = CanSeeBalance ? BalanceSentence(outcome.Result.Balance) : string.Empty
            }).Trim();

            // The uid is copied before Close runs, so the event reports the customer who was just
            // paid even if a Closed subscriber opens the drawer for someone else.
            Guid paidCustomerUid = CustomerUid;

            // The money is taken: close and leave the drawer ready for the next
            // customer. IdCardViewModel's pattern — subscribers own what happens
            // AFTER the press (printing the receipt); closing focuses the amount
            // box for the next press.
            Close();

            Completed?.Invoke(this, new ReceivedMoney(paidCustomerUid, outcome.Result.Received, outcome.Result.EntryUid));

            return CustomerPaymentVerdict.Recorded;
        }
        finally
        {
            // Runs on every path, including when an exception is thrown or the call is cancelled.
            // Without it, a single failed write would leave CanSubmit false and the button dead
            // for good.
            busy = false;

            Refresh();
        }
    }

    /// <summary>
    /// Closes without taking anything. No receipt moved, so no ledger moved
    /// either — the same rule the loss dialog reads by.
    /// </summary>
    public void Cancel()
    {
        // A cancel is ignored while the write is running, so the drawer cannot close underneath a
        // payment that is still in flight.
        if (!IsOpen || busy)
        {
            return;
        }

        Close();
    }

    /// <inheritdoc/>
    protected override void Resolve()
    {
        Title = Localiser.Text(CreditPageStringKeys.ReceiveTitle, new Dictionary<string, string>
        {
            ["name"] = CustomerName
        });

        AmountLabel = Localiser.Text(CreditPageStringKeys.ReceiveAmount);
        MethodLabel = Localiser.Text(CreditPageStringKeys.ReceiveMethod);
        NoteLabel = Localiser.Text(CreditPageStringKeys.Note);
        CancelLabel = Localiser.Text(CreditPageStringKeys.Cancel);

        // The keys the drawer answers on, said where the cashier is about to use
        // them (the invoice's pattern).
        EscapeKey = Localiser.Text(CreditPageStringKeys.KeyEscape);
        EnterKey = Localiser.Text(CreditPageStringKeys.KeyEnter);
        PrintReceiptLabel = Localiser.Text(CreditPageStringKeys.PrintReceipt);

        // Only shown while the drawer is open and the balance permission is held; otherwise the
        // sentence is empty, so HasBalanceNow reads false.
        BalanceNowSentence = IsOpen && CanSeeBalance ? NowSentence() : string.Empty;

        // The button label and the preview are both derived from the same reading of the text, so
        // the two can never describe different amounts.
        bool readable = TryReadAmount(amountText, out Money received);

        // The verb of what will happen:
        // "Receive 50.000 IQD" says the money in words, is
        // pressed on a steady hand, and needs no re-typed figure beside it.
        ReceiveLabel = readable
            ? Localiser.Text(CreditPageStringKeys.ReceiveSubmitAmount, new Dictionary<string, string>
            {
                ["amount"] = Formatter.Amount(received)
            })
            : Localiser.Text(CreditPageStringKeys.ReceiveSubmit);

        // No preview while the drawer is closed, while the text is unreadable, or while the
        // balance is hidden; the warning flag is cleared along with it.
        if (!IsOpen || !readable || !CanSeeBalance)
        {
            Preview = string.Empty;
            IsPreviewWarning = false;

            return;
        }

        (Preview, IsPreviewWarning) = PreviewFor(received);
    }

    private (string Sentence, bool Warning) PreviewFor(Money received)
    {
        // A Settled balance, and any direction this switch does not name, counts as owing nothing.
        Money owedNow = now.Direction switch
        {
            BalanceDirection.CustomerOwes => now.Amount,
            BalanceDirection.ShopOwes => -now.Amount,
            _ => Money.Zero(currency)
        };

        // A negative result means the payment exceeds what is owed. Worked example: the customer
        // owes 30.000 and pays 50.000, so owedAfter is -20.000 and the preview warns. A credit
        // balance enters negated, so a customer already holding 10.000 in credit who pays 5.000
        // gives -15.000.
        Money owedAfter = owedNow - received;

        Dictionary<string, string> tokens = new()
        {
            ["name"] = CustomerName,
            ["now"] = Formatter.Amount(now.Amount),
            ["after"] = Formatter.Amount(owedAfter.IsNegative ? -owedAfter : owedAfter),
            ["amount"] = Formatter.Amount(received)
        };

        if (owedAfter.ScaledUnits > 0)
        {
            return (Localiser.Text(CreditPageStringKeys.PreviewStillOwes, tokens), false);
        }

        if (owedAfter.ScaledUnits == 0)
        {
            return (Localiser.Text(CreditPageStringKeys.PreviewClears, tokens), false);
        }

        // Only reached when the payment leaves the customer in credit. The sentence is picked by
        // the balance direction before the payment, because overpaying a debt, adding to an
        // existing credit and paying from a settled account each need different words. All three
        // are flagged as warnings.
        return now.Direction switch
        {
            BalanceDirection.CustomerOwes => (Localiser.Text(CreditPageStringKeys.PreviewOverpays, tokens), true),
            BalanceDirection.ShopOwes => (Localiser.Text(CreditPageStringKeys.PreviewInCredit, tokens), true),
            _ => (Localiser.Text(CreditPageStringKeys.PreviewFromSettled, tokens), true)
        };
    }

    /// <summary>
    /// What the customer owes right now.
    /// </summary>
    private string NowSentence() => BalanceSentence(now);

    /// <summary>
    /// One balance, said in words. Takes the balance rather than reading the
    /// field: the <b>after</b> of a repayment is said by the same sentence as the
    /// <b>before</b>, rather than by two separately-spelled alternatives.
    /// </summary>
    private string BalanceSentence(LedgerBalance balance) => balance.Direction switch
    {
        BalanceDirection.CustomerOwes => Localiser.Text(CreditPageStringKeys.BalanceOwesYou, new Dictionary<string, string>
        {
            ["name"] = CustomerName,
            ["amount"] = Formatter.Amount(balance.Amount)
        }),
        BalanceDirection.ShopOwes => Localiser.Text(CreditPageStringKeys.BalanceYouOwe, new Dictionary<string, string>
        {
            ["name"] = CustomerName,
            ["amount"] = Formatter.Amount(balance.Amount)
        }),
        BalanceDirection.Settled => Localiser.Text(CreditPageStringKeys.BalanceSettled, new Dictionary<string, string>
        {
            ["name"] = CustomerName
        }),
        _ => throw new ArgumentOutOfRangeException(nameof(balance), balance.Direction,
            "Every balance direction needs a sentence. A fallback would render one state as another, and "
            + "'owes nothing' shown where the customer owes money is a debt a shop stops chasing.")
    };

    private void Close()
    {
        IsOpen = false;

        // The text fields are cleared so the next BeginAsync starts blank. The method list and the
        // last balance stay as they are until BeginAsync replaces them.
        amountText = string.Empty;
        note = string.Empty;
        refusal = string.Empty;

        Refresh();

        // Raised after Refresh, so a handler that moves focus sees the drawer's closed state.
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Reads a typed amount in the business's number format and currency; only a positive amount
    /// counts as read.</summary>
    private bool TryReadAmount(string text, out Money amount) =>
        NumericInput.TryParseAmount(text, Formatter.Profile, currency, out amount) && amount.ScaledUnits > 0;
}

/// <summary>
/// One selectable tender. The record has no tone the drawer needs: a wallet and
/// cash are different labels, not different colours.
/// </summary>
[EditionFeature(Feature.Payments)]
public sealed record ReceiveMoneyMethodChoice(ReceiveMoneyMethod Method)
{
    /// <summary>The method's own display name — what the chip prints and what is persisted.</summary>
    public string Name => Method.Name;

    /// <inheritdoc/>
    public override string ToString() => Name;
}

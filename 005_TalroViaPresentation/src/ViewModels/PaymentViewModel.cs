using System.Collections.ObjectModel;
using FluentIcons.Common;
using TalroVia.Application.Customers;
using TalroVia.Application.Input;
using TalroVia.Application.Payments;
using TalroVia.Application.Sales;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Payments;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The payment screen over the sale: the methods, the amount taken on the chosen one, split
/// tenders, quick tenders, vouchers, and the confirmation that hands the settled payment to the
/// sale's completion. Every figure comes from the open <see cref="PaymentSession"/>.
/// </summary>
public sealed partial class PaymentViewModel : LocalisedViewModel
{
    private readonly Func<PaymentComposition, CancellationToken, Task<SaleConfirmationOutcome>> complete;
    private readonly Action cancel;
    private readonly List<StoreCreditVoucherUse> voucherUses = new();
    private TenderComputation current;
    private bool busy;
    private bool settled;
    private bool cancelled;

    /// <param name="localiser">The interface language.</param>
    /// <param name="formatter">How figures are written.</param>
    /// <param name="session">The open payment session the screen tenders against.</param>
    /// <param name="customerName">The sale's customer as shown.</param>
    /// <param name="payKeystroke">The key that takes the payment.</param>
    /// <param name="complete">Completes the sale with the settled payment.</param>
    /// <param name="cancel">Cancels the open payment.</param>
    /// <param name="credit">What the screen knows about selling on the customer's account.</param>
    /// <param name="billDiscount">The bill discount on the sale.</param>
    /// <param name="selectCustomer">Asks for a customer from the payment screen.</param>
    public PaymentViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        PaymentSession session,
        string customerName,
        string payKeystroke,
        Func<PaymentComposition, CancellationToken, Task<SaleConfirmationOutcome>> complete,
        Action cancel,
        CreditSaleContext? credit = null,
        Money? billDiscount = null,
        Func<Task>? selectCustomer = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(complete);
        ArgumentNullException.ThrowIfNull(cancel);
        Localiser = localiser;
        Formatter = formatter;
        Session = session;
        CustomerName = customerName ?? string.Empty;
        PayKeystroke = payKeystroke ?? string.Empty;
        this.complete = complete;
        this.cancel = cancel;
        Credit = credit;
        BillDiscount = billDiscount ?? Money.Zero(session.Totals.Currency);
        SelectCustomer = selectCustomer;
        AmountField = new InputField(InputRules.Money(formatter.Profile, false, true, null, null, true, null), localiser, true,
            value => formatter.Number(value, 2));
        current = session.Current;
        RebuildMethods();
        ResetAmount();
        Resolve();
    }

    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }
    public PaymentSession Session { get; }
    public string CustomerName { get; }
    public string PayKeystroke { get; }
    public CreditSaleContext? Credit { get; }
    public Money BillDiscount { get; }
    public Func<Task>? SelectCustomer { get; }

    public string ConfirmChordText { get; init; } = string.Empty;
    public Func<string, VoucherScanOutcome>? VoucherLookup { get; init; }
    public bool CustomerSelectable { get; init; }
    public string CustomerKeystroke { get; init; } = string.Empty;
    public string CustomerNote { get; init; } = string.Empty;
    public bool IsCustomerCreditBlocked { get; init; }

    /// <summary>Runs when the sale's customer changed under an open tender.</summary>
    public Func<Task>? CustomerChanged { get; init; }

    /// <summary>Raised once the sale is completed; the host closes the screen and shows the completion.</summary>
    public event EventHandler<PaymentSettledEventArgs>? Settled;

    /// <summary>Raised when the amount box is put back for the next tender.</summary>
    public event EventHandler? TenderBoxReset;

    /// <summary>Raised when a scanned voucher is refused.</summary>
    public event EventHandler? VoucherRefused;

    /// <summary>The amount typed for the chosen method.</summary>
    public InputField AmountField { get; }

    /// <summary>The voucher number typed or scanned.</summary>
    public string VoucherCode { get; set; } = string.Empty;

    /// <summary>The voucher box's caption, placeholder and the hint under it.</summary>
    public string VoucherCaption { get; private set; } = string.Empty;
    public string VoucherPlaceholder { get; private set; } = string.Empty;
    public string VoucherHint { get; private set; } = string.Empty;

    /// <summary>What became of the last voucher scanned: added, covering what is due, or why it was refused.</summary>
    public string VoucherStatus { get; private set; } = string.Empty;
    public bool HasVoucherStatus => VoucherStatus.Length > 0;

    /// <summary>Whether the last voucher scanned was refused.</summary>
    public bool IsVoucherStatusProblem { get; private set; }

    public ObservableCollection<PaymentMethodOption> Methods { get; } = new();
    public IReadOnlyList<QuickTenderOption> QuickTenders { get; private set; } = Array.Empty<QuickTenderOption>();
    public IReadOnlyList<string> QuickTenderTexts { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<PaymentTenderRow> TenderLines { get; private set; } = Array.Empty<PaymentTenderRow>();

    /// <summary>The vouchers spent on this payment.</summary>
    public IReadOnlyList<StoreCreditVoucherUse> VoucherUses => voucherUses;

    /// <summary>The vouchers spent on this payment, each as its status card.</summary>
    public IReadOnlyList<VoucherCard> VoucherCards => voucherUses.Select(use => new VoucherCard(
        Localiser.Text(PaymentStringKeys.VoucherCardTitle),
        Localiser.Text(PaymentStringKeys.VoucherCardValue), Formatter.Amount(use.Issued),
        Localiser.Text(PaymentStringKeys.VoucherCardRedeemed), Formatter.Amount(use.Redeemed),
        Localiser.Text(PaymentStringKeys.VoucherCardLeft), Formatter.Amount(use.Left),
        Localiser.Text(PaymentStringKeys.VoucherCardExpires),
        use.LastDay is { } day ? Formatter.BusinessDate(day) : Localiser.Text(PaymentStringKeys.VoucherCardNeverExpires))).ToList();

    public bool HasVoucherCards => voucherUses.Count > 0;

    /// <summary>The trade-ins taken against this payment.</summary>
    public IReadOnlyList<TradeInEntry> AppliedTradeIns => Session.TradeIns;

    /// <summary>The trade-in tender the host offered when the payment opened; null while none is offered.</summary>
    private TradeInTenderContext? tradeInTender;

    /// <summary>The customer the trade-ins are bought from: the sale's customer as the tender was offered, else the
    /// credit customer.</summary>
    public Guid TradeInCustomerUid => tradeInTender is { HasCustomer: true } tender
        ? tender.CustomerUid
        : Credit?.CustomerUid ?? Guid.Empty;

    /// <summary>The trade-in customer's name as shown.</summary>
    public string TradeInCustomerName => tradeInTender is { HasCustomer: true } tender ? tender.CustomerName : CustomerName;

    /// <summary>The trade-in slot the host fills, if trade-ins are taken.</summary>
    public ITradeInPanel? TradeInPanel { get; private set; }

    /// <summary>Whether the trade-in slot shows: the host attached its panel, so trade-ins are taken.</summary>
    public bool ShowsTradeInScan => TradeInPanel is not null;

    /// <summary>The method being tendered.</summary>
    public PaymentMethod SelectedMethod
    {
        get => Session.Method;
        set
        {
            if (value is null || IsFrozen || value.Uid == Session.Method.Uid) return;
            current = Session.SelectMethod(value);
            // A refusal was about the method left behind.
            Refusal = string.Empty;
            RebuildMethods();
            ResetAmount();
            Refresh();
        }
    }

    public Guid SelectedMethodUid => Session.Method.Uid;
    public string MethodName => NameOf(Session.Method);
    public Guid MethodUid => Session.Method.Uid;

    /// <summary>Whether the chosen method takes a voucher number instead of an amount.</summary>
    public bool IsVoucherMode => VoucherLookup is not null && Session.Method.BehaviourClass == PaymentBehaviourClass.Prepaid;

    /// <summary>Whether the trade-ins are worth more than the sale, so money goes out.</summary>
    public bool IsPayingOut => Session.IsPayingOut;

    /// <summary>Set once the customer changed under the tender; nothing more can be taken on it.</summary>
    public bool IsFrozen { get; private set; }

    public bool IsBusy => busy;
    public bool HasTenders => Session.SettledLines.Count > 0;
    public bool CanConfirm => !IsFrozen && !busy && current.CanConfirm && !Session.ExceedsCeiling;

    /// <summary>The change the kept tender lines and the amount on the chosen method give back.</summary>
    private Money ChangeDue => Session.SettledLines.Aggregate(current.ChangeGiven, (sum, line) => sum + line.Change);

    /// <summary>The tender as last computed; the customer display mirrors it.</summary>
    public TenderComputation Displayed => current;

    public string TotalText { get; private set; } = string.Empty;
    public string TenderedText { get; private set; } = string.Empty;
    public string RemainingText { get; private set; } = string.Empty;
    public string ChangeText { get; private set; } = string.Empty;
    /// <summary>Why the last step was refused, else why Confirm is off while something is still due, else the credit limit's warning.</summary>
    public string Refusal { get => field.Length > 0 ? field : ConfirmBlocked.Length > 0 ? ConfirmBlocked : CreditWarning; private set; } = string.Empty;
    public bool HasRefusal => Refusal.Length > 0;

    // "Warn and allow": while the amount on credit runs over the customer's limit the payment says so, and Confirm still sells.
    private string CreditWarning { get; set; } = string.Empty;

    // Only once the cashier takes something: the amount the screen opens with is taken by Enter, and an exchange's credit is settled by the screen itself.
    // Store credit on the payment is a credit method set up, so with it only what is still due is said.
    private string ConfirmBlocked => IsFrozen || busy || IsPayingOut || CanConfirm || current.RemainingDue.ScaledUnits <= 0
        || (current.Tendered.IsZero && Session.SettledLines.All(line => line.MethodClass == ExchangeCredit.Class)) ? string.Empty
        : Localiser.Text(Credit is { HasCreditMethod: false } credit && credit.CustomerUid != Guid.Empty && Session.Method.BehaviourClass != PaymentBehaviourClass.CustomerStoreCredit
            && Session.SettledLines.All(line => line.MethodClass != PaymentBehaviourClass.CustomerStoreCredit)
            ? PaymentStringKeys.BlockedNoCreditMethod : PaymentStringKeys.BlockedUnderpaid);

    /// <summary>The chosen method's reference boxes, in their order; the payment is confirmed only once the required ones are filled.</summary>
    public IReadOnlyList<PaymentReferenceFieldViewModel> ReferenceFields
    {
        get
        {
            if (Session.IsPayingOut) return [];
            IReadOnlyDictionary<string, string> captured = Session.CapturedReference;
            string optional = Localiser.Text(PaymentStringKeys.ReferenceOptional);
            return [.. Session.Method.ReferenceFields.OrderBy(each => each.Order).Select(each =>
                new PaymentReferenceFieldViewModel(each.Code, PaymentStringKeys.ReferenceLabel(each) is { } key ? Localiser.Text(key) : each.Code,
                    captured.TryGetValue(each.Code, out string? value) ? value : string.Empty, each.IsRequired, optional))];
        }
    }

    public bool HasReferenceFields => ReferenceFields.Count > 0;

    /// <summary>Hands a typed reference to the session; the refusal asking for it goes.</summary>
    public void CaptureReference(string code, string text)
    {
        // A box filled from what was captured already changes nothing.
        if (IsFrozen || busy || (Session.CapturedReference.TryGetValue(code, out string? had) ? had : string.Empty) == (text ?? string.Empty)) return;
        Session.CaptureReference(code, text ?? string.Empty);
        Refusal = string.Empty;
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
    }

    public string TotalLabel { get; private set; } = string.Empty;
    public string TenderedLabel { get; private set; } = string.Empty;
    public string RemainingLabel { get; private set; } = string.Empty;
    public string ChangeLabel { get; private set; } = string.Empty;
    public string ConfirmLabel { get; private set; } = string.Empty;
    public string CancelLabel { get; private set; } = string.Empty;
    public string AddTenderLabel { get; private set; } = string.Empty;

    /// <summary>The icon a method shows, by what the method does with the money.</summary>
    public static Symbol IconFor(PaymentMethod method)
    {
        ArgumentNullException.ThrowIfNull(method);
        return IconFor(method.BehaviourClass);
    }

    private static Symbol IconFor(PaymentBehaviourClass behaviour)
    {
        return behaviour switch
        {
            PaymentBehaviourClass.Cash => Symbol.Money,
            PaymentBehaviourClass.BankCard or PaymentBehaviourClass.CardWithDelay => Symbol.Payment,
            PaymentBehaviourClass.Credit => Symbol.PersonMoney,
            PaymentBehaviourClass.Prepaid => Symbol.Wallet,
            PaymentBehaviourClass.TradeIn => Symbol.ArrowSwap,
            PaymentBehaviourClass.SystemExchangeCredit or PaymentBehaviourClass.Refund => Symbol.ReceiptMoney,
            _ => Symbol.Building,
        };
    }

    /// <summary>Chooses the method <paramref name="methodUid"/>.</summary>
    public void SelectMethod(Guid methodUid)
    {
        if (Methods.FirstOrDefault(option => option.Uid == methodUid) is { IsAvailable: true } option) SelectedMethod = option.Method;
    }

    /// <summary>Chooses the method bound to the key <paramref name="token"/>; false when none is.</summary>
    public bool SelectMethodByShortcut(string token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        var option = Methods.FirstOrDefault(each => each.IsAvailable
            && string.Equals(each.ShortcutToken, token, StringComparison.OrdinalIgnoreCase));
        if (option is null) return false;
        SelectedMethod = option.Method;
        return true;
    }

    /// <summary>Takes the typed amount on the chosen method.</summary>
    public void ApplyEntered()
    {
        if (IsFrozen || busy) return;
        if (!AmountField.TryGetMoney(Session.Totals.Currency, out var amount) || amount.IsNegative)
        {
            if (!AmountField.HasMessage) AmountField.Refuse(Localiser.Text(PaymentStringKeys.BlockedUnderpaid));
            return;
        }

        Take(amount);
    }

    /// <summary>Takes the <paramref name="position"/>th quick tender (1-based).</summary>
    public void ApplyQuickTender(int position)
    {
        if (IsFrozen || busy || position < 1 || position > QuickTenders.Count) return;
        // The box shows the chosen figure, so a later Enter or Confirm takes the same amount.
        AmountField.Text = Formatter.Editable(QuickTenders[position - 1].Tendered);
        Take(QuickTenders[position - 1].Tendered);
    }

    /// <summary>Keeps what was taken on the chosen method as one tender line and opens the next.</summary>
    public void AddTender()
    {
        if (IsFrozen || busy) return;
        // Store credit is spent, never overdrawn: the line is refused with its message.
        if (Session.ExceedsCeiling)
        {
            Refusal = Localiser.Text(PaymentStringKeys.BlockedStoreCreditCeiling);
            Refresh();
            return;
        }
        current = Session.AddTender();
        RebuildMethods();
        ResetAmount();
        Refresh();
    }

    /// <summary>Takes tender line <paramref name="lineNo"/> off the payment.</summary>
    public void RemoveTender(int lineNo)
    {
        if (IsFrozen || busy || Session.IsLocked(lineNo)) return;
        var line = lineNo >= 1 && lineNo <= Session.SettledLines.Count ? Session.SettledLines[lineNo - 1] : null;
        current = Session.RemoveTender(lineNo);
        // A voucher line taken off gives its voucher back.
        if (line is not null && voucherUses.FindIndex(use => use.Redeemed == line.Amount) is var spent and >= 0
            && line.MethodClass == PaymentBehaviourClass.Prepaid)
        {
            voucherUses.RemoveAt(spent);
        }
        RebuildMethods();
        ResetAmount();
        Refresh();
    }

    /// <summary>Spends the scanned voucher against what is still owed.</summary>
    public void ApplyVoucher()
    {
        if (IsFrozen || busy || VoucherLookup is not { } lookup) return;
        var code = VoucherCode.Trim();
        if (code.Length == 0) return;

        var outcome = lookup(code);
        if (!outcome.Applied || voucherUses.Any(use => use.IssueUid == outcome.IssueUid))
        {
            Refusal = outcome.Applied ? Localiser.Text(PaymentStringKeys.VoucherAlready) : outcome.Message;
            VoucherStatus = Refusal;
            IsVoucherStatusProblem = true;
            VoucherRefused?.Invoke(this, EventArgs.Empty);
            Refresh();
            return;
        }

        var owed = Session.Outstanding;
        var spend = outcome.Remaining < owed ? outcome.Remaining : owed;
        var method = Session.Method;
        Session.ApplyCredit(method.Uid, NameOf(method), method.BehaviourClass, method.AccountCode, spend);
        voucherUses.Add(new StoreCreditVoucherUse(outcome.IssueUid, outcome.Number, outcome.Issued, spend, outcome.Remaining - spend, outcome.LastDay));
        current = Session.Current;
        VoucherCode = string.Empty;
        Refusal = string.Empty;
        VoucherStatus = Localiser.Text(Session.Outstanding.ScaledUnits > 0 ? PaymentStringKeys.VoucherAddedStatus : PaymentStringKeys.VoucherCovered);
        IsVoucherStatusProblem = false;
        RebuildMethods();
        ResetAmount();
        Refresh();
    }

    /// <summary>
    /// Offers the trade-in tender: the host's scan panel goes on the screen, and the sale's customer (when there is
    /// one) is who the trade-ins are bought from.
    /// </summary>
    public void UseTradeIn(TradeInTenderContext context)
    {
        tradeInTender = context;
        AttachTradeInPanel(context.Panel);
        Notify(nameof(TradeInCustomerUid));
        Notify(nameof(TradeInCustomerName));
    }

    /// <summary>Lets the host put its trade-in slot on the screen.</summary>
    public void AttachTradeInPanel(ITradeInPanel? panel)
    {
        if (ReferenceEquals(TradeInPanel, panel)) return;
        TradeInPanel?.Detach(this);
        TradeInPanel = panel;
        panel?.Attach(this);
        Notify(nameof(TradeInPanel));
        Notify(nameof(ShowsTradeInScan));
    }

    /// <summary>
    /// Confirms the payment: the session composes the settled lines and the sale is completed
    /// with them. A refusal keeps the screen open with the reason.
    /// </summary>
    public async Task ConfirmAsync(CancellationToken cancellationToken)
    {
        if (IsFrozen || busy || settled) return;
        if (!current.CanConfirm && !IsPayingOut)
        {
            Refusal = Localiser.Text(current.Verdict == TenderVerdict.OverTenderRefused
                ? PaymentStringKeys.BlockedOverTender
                : PaymentStringKeys.BlockedUnderpaid);
            Refresh();
            return;
        }

        if (!await CreditAdmittedAsync(cancellationToken).ConfigureAwait(true)) return;

        var composition = Session.Confirm();
        if (composition is null)
        {
            Refusal = Localiser.Text(Session.ExceedsCeiling ? PaymentStringKeys.BlockedStoreCreditCeiling : PaymentStringKeys.BlockedReferenceRequired);
            Refresh();
            return;
        }

        busy = true;
        Refusal = string.Empty;
        Refresh();
        var change = ChangeDue;
        try
        {
            var outcome = await complete(composition, cancellationToken).ConfigureAwait(true);
            if (outcome.Accepted && outcome.Completion is { IsCompleted: true })
            {
                settled = true;
                Settled?.Invoke(this, new PaymentSettledEventArgs(outcome, change));
                return;
            }

            // A refusal reached after admission says its own reason; anything else, the generic one.
            Refusal = outcome.Completion is { } refused
                ? TalroVia.Presentation.Sales.SaleFinalisationText.Render(Localiser, refused.Finalisation)
                : Localiser.Text(PaymentStringKeys.CompletionOutcomeFailed);
            // Its confirmation has ended the session, so nothing more can be taken on it; Cancel leaves.
            IsFrozen = true;
        }
        finally
        {
            busy = false;
            Refresh();
        }
    }

    /// <summary>
    /// Judges the credit on this payment against the customer's limit while the payment is still open: a refusing
    /// policy says why, so the cashier can lower the credit or take the rest another way; an approving one asks.
    /// </summary>
    private async Task<bool> CreditAdmittedAsync(CancellationToken cancellationToken)
    {
        var onCredit = Session.Method.BehaviourClass == PaymentBehaviourClass.Credit ? current.Settled : Money.Zero(Session.Totals.Currency);
        if (Credit is not { Evaluate: { } evaluate } credit || (onCredit.IsZero && Session.CreditTendered.IsZero)) return true;
        // A person whose role may not sell on credit is refused; the limit's approval would ask the same permission of them.
        if (!credit.IsPermitted)
        {
            Refusal = Localiser.Text(PaymentStringKeys.BlockedCreditNotPermitted);
            Refresh();
            return false;
        }

        var verdict = evaluate(onCredit);
        if (verdict.Permits) return true;
        if (verdict.Decision == CreditDecision.RequireApproval && credit.ApproveCredit is { } approve
            && await approve(Session.CreditTendered + onCredit, verdict, null, cancellationToken).ConfigureAwait(true) is not null) return true;
        Refusal = Localiser.Text(verdict.Decision switch
        {
            CreditDecision.ManuallyBlocked => PaymentStringKeys.BlockedCreditCustomerBlocked,
            CreditDecision.RequireApproval => PaymentStringKeys.CreditOverLimitWarning,
            _ => PaymentStringKeys.BlockedCreditLimit,
        });
        Refresh();
        return false;
    }

    /// <summary>Removes the sale's bill discount from the payment screen; null when the host offers no way.</summary>
    public Func<Task>? RemoveBillDiscount { get; init; }

    /// <summary>Whether the short-payment question is open.</summary>
    public bool IsShortfallOpen { get; private set; }

    /// <summary>The short-payment question's words, from the catalog.</summary>
    public string ShortfallTitle => Localiser.Text(PaymentStringKeys.ShortfallTitle);
    public string ShortfallRetryLabel => Localiser.Text(PaymentStringKeys.ShortfallRetryLabel);
    public string ShortfallSplitLabel => Localiser.Text(PaymentStringKeys.ShortfallSplitLabel);
    public string ShortfallBackLabel => Localiser.Text(PaymentStringKeys.ShortfallBackLabel);
    public string ShortfallContinueLabel => Localiser.Text(PaymentStringKeys.ShortfallContinueLabel);

    /// <summary>
    /// Asks what to do when the typed amount leaves part of the bill owed on a method that does
    /// not carry a balance. True when the question opened, so the confirm waits for the answer.
    /// </summary>
    public bool TryOpenShortfallPrompt(bool always)
    {
        if (IsFrozen || busy || IsPayingOut) return false;
        if (AmountField.TryGetMoney(Session.Totals.Currency, out var entered) && !entered.IsNegative && entered != current.Tendered)
        {
            current = Session.Tender(entered);
        }

        var owes = current.Verdict == TenderVerdict.Underpaid && current.RemainingDue.ScaledUnits > 0;
        if (!owes || (!always && Session.Method.BehaviourClass == PaymentBehaviourClass.Credit)) return false;
        IsShortfallOpen = true;
        // The question opens on its first answer, typing the amount again.
        IsShortfallSplitHighlighted = false;
        Refresh();
        return true;
    }

    /// <summary>Which of the shortfall's two answers Up/Down has on: "split" when true, "type again" when false.</summary>
    public bool IsShortfallSplitHighlighted { get; private set; }

    /// <summary>Moves the highlight to the shortfall's other answer.</summary>
    public void MoveShortfallSelection()
    {
        if (!IsShortfallOpen) return;
        IsShortfallSplitHighlighted = !IsShortfallSplitHighlighted;
        Notify(nameof(IsShortfallSplitHighlighted));
    }

    /// <summary>Enter on the shortfall question: the highlighted answer.</summary>
    public void PerformShortfallChoice()
    {
        if (!IsShortfallOpen) return;
        if (IsShortfallSplitHighlighted) SplitShortfall();
        else CloseShortfall();
    }

    /// <summary>The shortfall's "split": keeps what was taken and opens a tender for the rest.</summary>
    public void SplitShortfall()
    {
        if (!IsShortfallOpen) return;
        IsShortfallOpen = false;
        AddTender();
    }

    /// <summary>The shortfall's "back": closes the question so the amount can be typed again.</summary>
    public void CloseShortfall()
    {
        if (!IsShortfallOpen) return;
        IsShortfallOpen = false;
        TenderBoxReset?.Invoke(this, EventArgs.Empty);
        Refresh();
    }

    /// <summary>Appraises the scanned or typed trade-in code through the host's trade-in slot.</summary>
    public Task ScanTradeInAsync() => IsFrozen ? Task.CompletedTask : TradeInPanel?.ScanAsync() ?? Task.CompletedTask;

    /// <summary>Opens trade-in line <paramref name="lineNo"/> for editing.</summary>
    public Task EditTradeInAsync(int lineNo) =>
        !IsFrozen && TradeInPanel is { } panel && Session.TradeInOf(lineNo) is { } entry ? panel.EditAsync(lineNo, entry) : Task.CompletedTask;

    /// <summary>Changes who the trade-ins are bought from: the sale's customer.</summary>
    public Task EditTradeInCustomerAsync() => SelectCustomer?.Invoke() ?? Task.CompletedTask;

    /// <summary>Takes the trade-in lines off the payment.</summary>
    public Task RemoveTradeInAsync()
    {
        if (IsFrozen || busy) return Task.CompletedTask;
        for (var lineNo = Session.SettledLines.Count; lineNo >= 1; lineNo--)
        {
            if (Session.IsTradeInLine(lineNo)) current = Session.RemoveTender(lineNo);
        }

        RebuildMethods();
        ResetAmount();
        Refresh();
        return Task.CompletedTask;
    }

    /// <summary>Removes the bill discount, then puts the tender back to the new total.</summary>
    public async Task RemoveBillDiscountAsync()
    {
        if (IsFrozen || busy || RemoveBillDiscount is not { } remove) return;
        await remove().ConfigureAwait(true);
        current = Session.Current;
        ResetAmount();
        Refresh();
    }

    /// <summary>The currency the sale is paid in.</summary>
    public Currency SaleCurrency => Session.Totals.Currency;

    /// <summary>Takes a trade-in against the payment.</summary>
    public TradeInVerdict ApplyTradeIn(TradeInEntry entry) => IsFrozen ? TradeInVerdict.NothingDue : AfterTradeIn(Session.ApplyTradeIn(entry));

    /// <summary>Replaces trade-in line <paramref name="lineNo"/>.</summary>
    public TradeInVerdict ReplaceTradeIn(int lineNo, TradeInEntry entry) =>
        IsFrozen ? TradeInVerdict.NothingDue : AfterTradeIn(Session.ReplaceTradeIn(lineNo, entry));

    /// <summary>The trade-in form closed: the keyboard goes back to the amount box.</summary>
    public void TradeInFormClosed() => TenderBoxReset?.Invoke(this, EventArgs.Empty);

    private TradeInVerdict AfterTradeIn(TradeInVerdict verdict)
    {
        if (verdict == TradeInVerdict.Applied)
        {
            current = Session.Current;
            RebuildMethods();
            ResetAmount();
            Notify(nameof(AppliedTradeIns));
            Notify(nameof(IsPayingOut));
            Refresh();
        }

        return verdict;
    }

    /// <summary>Cancels the open payment unless it already settled.</summary>
    public void Cancel()
    {
        if (settled || cancelled) return;
        cancelled = true;
        cancel();
    }

    /// <summary>The customer changed under the tender: nothing more can be taken on it.</summary>
    public void FreezeForCustomerChange()
    {
        if (IsFrozen) return;
        IsFrozen = true;
        Refusal = Localiser.Text(PaymentStringKeys.CustomerChangeBlocked);
        Refresh();
    }

    private void Take(Money amount)
    {
        current = Session.Tender(amount);
        Refusal = current.Verdict == TenderVerdict.OverTenderRefused ? Localiser.Text(PaymentStringKeys.BlockedOverTender)
            : Session.ExceedsCeiling ? Localiser.Text(PaymentStringKeys.BlockedStoreCreditCeiling) : string.Empty;
        Refresh();
    }

    private void ResetAmount()
    {
        AmountField.Clear();
        var owed = Session.Outstanding;
        if (owed.ScaledUnits > 0) AmountField.Text = Formatter.Editable(owed);
        QuickTenders = Session.QuickTenderOptions;
        QuickTenderTexts = QuickTenders.Select(option => Formatter.Amount(option.Tendered)).ToArray();
        TenderBoxReset?.Invoke(this, EventArgs.Empty);
    }

    private void RebuildMethods()
    {
        var chosen = Session.Method.Uid;
        var unavailable = Session.UnavailableMethods.Select(each => each.Method.Uid).ToHashSet();
        Methods.Clear();
        foreach (var method in Session.AvailableMethods)
        {
            Methods.Add(new PaymentMethodOption(method, NameOf(method), IconFor(method),
                method.IsSelectable && !unavailable.Contains(method.Uid), method.Uid == chosen));
        }
    }

    private string NameOf(PaymentMethod method) =>
        method.CustomName.Length > 0 ? method.CustomName
        : method.NameKey.Length > 0 ? Localiser.Text(ResourceKey.For(method.NameKey))
        : method.Code;

    /// <inheritdoc />
    protected override void Resolve()
    {
        TotalLabel = Localiser.Text(PaymentStringKeys.LabelTotalPayable);
        TenderedLabel = Localiser.Text(PaymentStringKeys.LabelTendered);
        RemainingLabel = Localiser.Text(PaymentStringKeys.LabelRemainingDue);
        ChangeLabel = Localiser.Text(PaymentStringKeys.LabelChangeDue);
        ConfirmLabel = Localiser.Text(PaymentStringKeys.ActionConfirm);
        CancelLabel = Localiser.Text(PaymentStringKeys.ActionCancel);
        AddTenderLabel = Localiser.Text(PaymentStringKeys.ActionAddTender);
        VoucherCaption = Localiser.Text(PaymentStringKeys.VoucherLabel);
        VoucherPlaceholder = Localiser.Text(PaymentStringKeys.VoucherPlaceholder);
        VoucherHint = Localiser.Text(PaymentStringKeys.VoucherHint);

        // The bill's total, and what the kept tender lines and the amount on the chosen method have taken of it; a
        // refused over-tender, or store credit past what the customer holds, takes nothing.
        TotalText = Formatter.Amount(Session.Totals.Total);
        TenderedText = Formatter.Amount(Session.ExceedsCeiling ? Session.SettledSoFar : Session.SettledSoFar
            + (current.Verdict == TenderVerdict.OverTenderRefused ? current.Settled : current.Tendered));
        RemainingText = Formatter.Amount(Session.ExceedsCeiling ? Session.Outstanding : current.RemainingDue);
        ChangeText = Formatter.Amount(ChangeDue);
        CreditWarning = Session.Method.BehaviourClass == PaymentBehaviourClass.Credit && !current.Settled.IsZero
            && Credit is { IsPermitted: true, Evaluate: { } evaluate } && evaluate(current.Settled).Decision == CreditDecision.Warn
            ? Localiser.Text(PaymentStringKeys.CreditOverLimitWarning) : string.Empty;
        TenderLines = Session.SettledLines
            .Select(line => new PaymentTenderRow(line.LineNo, IconFor(line.MethodClass), line.MethodName, Formatter.Amount(line.Amount),
                !IsFrozen && TradeInPanel is not null && Session.IsTradeInLine(line.LineNo), !Session.IsLocked(line.LineNo),
                Localiser.Text(PaymentStringKeys.TradeInEdit), Localiser.Text(PaymentStringKeys.ActionRemoveTender),
                ReferenceOf(line).Label, ReferenceOf(line).Value, line.Note))
            .ToArray();
    }

    // A kept line's stored reference reads as its boxes' labels and values; the first label leads the row.
    private (string Label, string Value) ReferenceOf(PaymentLine line)
    {
        IReadOnlyDictionary<string, string> stored = PaymentReference.Decode(line.Reference);
        (string Label, string Value)[] parts = [.. (Session.AvailableMethods.FirstOrDefault(each => each.Uid == line.MethodUid)?.ReferenceFields ?? [])
            .OrderBy(each => each.Order).Where(each => stored.ContainsKey(each.Code))
            .Select(each => (PaymentStringKeys.ReferenceLabel(each) is { } key ? Localiser.Text(key) : each.Code, stored[each.Code]))];
        if (parts.Length == 0) return (Localiser.Text(PaymentStringKeys.LabelReference), line.Reference);
        return (parts[0].Label, string.Join(" · ", [parts[0].Value, .. parts[1..].Select(each => each.Label + " " + each.Value)]));
    }
}

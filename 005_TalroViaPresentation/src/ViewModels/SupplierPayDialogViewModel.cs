namespace TalroVia.Presentation.ViewModels;

using System.Collections.Generic;
using System.Collections.ObjectModel;

using FluentIcons.Common;

using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

/// <summary>
/// The supplier-payment dialog. A supplier is chosen, the money owed shows in the clear, the
/// amount comes pre-filled, and the open bills can be chosen by hand for the odd case, so the
/// ordinary payment is one picker, one amount and a button. Refusals from the payment come back
/// as a <see cref="SupplierPaymentOutcome"/> and are worded under the fields.
/// </summary>
[EditionFeature(Feature.PurchaseDocuments)]
public sealed partial class SupplierPayDialogViewModel : LocalisedViewModel
{
    /// <summary>
    /// Above this many bills the preview names only the first three and counts the rest. At exactly
    /// this many, every bill is still named.
    /// </summary>
    const int ListedBillsBeforeMore = 4;

    readonly SupplierPaymentsServices services;
    readonly Dictionary<Guid, string> accountBalances = [];
    readonly List<PayAccount> allAccounts = [];
    readonly ObservableCollection<PayOptionItem> options = [];
    readonly ObservableCollection<PayMethodItem> methods = [];
    readonly ObservableCollection<PayAccountItem> accounts = [];
    readonly ObservableCollection<PayBillItem> openBills = [];
    string supplierName = string.Empty;
    PickerOption? selectedSupplier;
    SupplierPayable? payable;
    string amountText = string.Empty;
    bool useCredit = true;
    string reference = string.Empty;
    PayMethodItem? selectedMethod;
    PayOptionItem? selectedOption;
    PayAccountItem? selectedAccount;
    SupplierPaymentPlanPreview? plan;
    bool isChoosingBills;
    bool isBusy;
    string refusal = string.Empty;
    string supplierMessage = string.Empty;
    string amountMessage = string.Empty;
    Guid? submitKey;
    /// <summary>
    /// Bumped by every open, supplier pick, clear and cancel. A supplier load that finishes after a
    /// newer bump is dropped, so a slow read cannot overwrite a later choice.
    /// </summary>
    int generation;

    /// <summary>The dialog's captions, keyed for the view.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The localised caption of the Escape key.</summary>
    public string EscapeKey { get; private set; } = string.Empty;

    /// <summary>The localised caption of the Enter key.</summary>
    public string EnterKey { get; private set; } = string.Empty;

    /// <summary>Every supplier there is, named and told apart by phone where the phone is there.</summary>
    public IReadOnlyList<PickerOption> SupplierOptions { get; private set; } = [];

    /// <summary>The money owed, said in the clear under the supplier's name.</summary>
    public string OwedLine { get; private set; } = string.Empty;

    /// <summary>
    /// The supplier's own advance, when they hold one to come off the amount, in the clear
    /// above the credit tick.
    /// </summary>
    public string OwesYouLine { get; private set; } = string.Empty;

    /// <summary>The tick's caption, composed with the sum and the supplier's name.</summary>
    public string CreditTickText { get; private set; } = string.Empty;

    /// <summary>The label that fills the debt, composed with the sum due.</summary>
    public string PayAllText { get; private set; } = string.Empty;

    /// <summary>The label that fills this week's bills, composed with the sum.</summary>
    public string PayDueText { get; private set; } = string.Empty;

    /// <summary>The ways the money can leave paired with the account each one takes it from.</summary>
    public ObservableCollection<PayOptionItem> Options => options;

    /// <summary>The payment methods on offer.</summary>
    public ObservableCollection<PayMethodItem> Methods => methods;

    /// <summary>The accounts this method takes the money from.</summary>
    public ObservableCollection<PayAccountItem> Accounts => accounts;

    /// <summary>What the amount buys, said in the clear before it is paid.</summary>
    public string Preview { get; private set; } = string.Empty;

    /// <summary>The notice's colour for the preview, <see cref="InlineNoticeTone.Warning"/> when part of the sum goes on as an advance.</summary>
    public InlineNoticeTone PreviewTone { get; private set; } = InlineNoticeTone.Positive;

    /// <summary>The supplier's open bills, oldest first, ticked by hand while choosing.</summary>
    public ObservableCollection<PayBillItem> OpenBills => openBills;

    /// <summary>The caption on the button that runs the payment; re-read whenever it changes.</summary>
    public string SubmitLabel { get; private set; } = string.Empty;

    /// <summary>Creates the dialog over the services that read and pay suppliers.</summary>
    public SupplierPayDialogViewModel(SupplierPaymentsServices services)
    {
        ArgumentNullException.ThrowIfNull(services);

        this.services = services;
        Affix = MoneyAffix.From(services.Formatter);

        Resolve();
    }

    /// <summary>Raised once when the payment stands on the books.</summary>
    public event EventHandler<SupplierPaid>? Paid;

    /// <summary>Raised when the dialog is to close, confirmed or dismissed alike.</summary>
    public event EventHandler? Closed;

    /// <summary>How the amount field shows the currency.</summary>
    public MoneyAffix Affix { get; }

    /// <summary>Whether the dialog is open.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>Whether the user is cleared to see the money owed.</summary>
    public bool CanSeeBalance =>
        services.Permissions.Has(Permissions.SupplierViewBalance);

    /// <summary>Whether any account's balance may be read; without it the line under the account stays away.</summary>
    public bool CanSeeAccountBalance =>
        services.Permissions.Has(Permissions.FinanceView);

    /// <summary>
    /// The supplier to pay; choosing one loads what is owed, clearing it clears the dialog.
    /// </summary>
    public PickerOption? SelectedSupplier
    {
        get => selectedSupplier;
        set
        {
            if (Equals(selectedSupplier, value))
            {
                return;
            }

            selectedSupplier = value;
            supplierMessage = string.Empty;

            Notify(nameof(SelectedSupplier));
            Notify(nameof(SupplierMessage));

            if (value?.Key is Guid key)
            {
                _ = SelectSupplierAsync(key);
            }
            else
            {
                ClearSupplier();
            }
        }
    }

    /// <summary>The supplier being paid; empty until one is chosen.</summary>
    public Guid SupplierUid { get; private set; }

    /// <summary>Whether there is an owed line to show.</summary>
    public bool HasOwedLine => OwedLine.Length > 0;

    /// <summary>Whether the supplier holds an advance of their own; said in the clear above the tick.</summary>
    public bool HasOwesYouLine => OwesYouLine.Length > 0;

    /// <summary>
    /// Whether the sum is to come off the supplier's advance as well as the chosen account,
    /// ticked by default. Untick and the whole figure is taken from the money, the advance
    /// staying on account as it was.
    /// </summary>
    public bool UseCredit
    {
        get => useCredit;
        set
        {
            if (useCredit == value)
            {
                return;
            }

            // The amount counts as untouched when it is empty or still equals the default for the
            // old tick state. Only then does it follow the tick. For example, owed 500 with an
            // advance of 120 moves the amount from 380 to 500 when the tick is cleared. A typed
            // 250 stays 250.
            var untouched = amountText.Length is 0
                || string.Equals(amountText, DefaultAmountText(), StringComparison.Ordinal);

            // The default for the new state can only be read after the flag changes, because
            // DefaultAmountText goes through CreditToUse.
            useCredit = value;
            refusal = string.Empty;

            if (untouched)
            {
                amountText = DefaultAmountText();
            }

            Recompute();
            NotifyAll();
            Notify(nameof(UseCredit));
        }
    }

    /// <summary>Whether a supplier's own advance is waiting to come off the amount.</summary>
    public bool ShowsCreditTick => CreditOffered.ScaledUnits > 0;

    /// <summary>The amount as typed; any change clears the refusal and recomputes the preview.</summary>
    public string AmountText
    {
        get => amountText;
        set
        {
            if (string.Equals(amountText, value, StringComparison.Ordinal))
            {
                return;
            }

            // A null from the binding is held as empty, so amountText is never null.
            amountText = value ?? string.Empty;
            refusal = string.Empty;
            amountMessage = string.Empty;

            Recompute();
            NotifyAll();
        }
    }

    /// <summary>The line under the supplier; set when a payment is tried with none chosen.</summary>
    public string SupplierMessage => supplierMessage;

    /// <summary>The line under the amount; set when the amount cannot be read.</summary>
    public string AmountMessage => amountMessage;

    /// <summary>The shared <c>Common.Required</c> under a field the user has left.</summary>
    public string RequiredText => services.Localiser.Text(CommonStringKeys.Required);

    /// <summary>Whether there is a sum to fill the amount with.</summary>
    public bool HasPayAll => PayAllText.Length > 0;

    /// <summary>Whether this week's bills are to be had as a figure of their own.</summary>
    public bool HasPayDue => PayDueText.Length > 0;

    /// <summary>Whether there are any ways to show.</summary>
    public bool HasOptions => Options.Count > 0;

    /// <summary>
    /// The way the money leaves and the account it leaves from, as one; picking an option
    /// sets both the method and the account.
    /// </summary>
    public PayOptionItem? SelectedOption
    {
        get => selectedOption;
        set
        {
            // A null pick is ignored rather than clearing the method and account, so one option
            // always stays chosen once one has been.
            if (value is null || Equals(selectedOption, value))
            {
                return;
            }

            selectedOption = value;

            // Method and account are set from the option's own values without RefillAccounts. The
            // account list keeps following the method that was last picked directly.
            selectedMethod = new PayMethodItem(value.Method);

            selectedAccount = value.Account is { } account
                ? new PayAccountItem(account)
                : null;

            Notify(nameof(SelectedOption));
            Notify(nameof(SelectedMethod));
            Notify(nameof(SelectedAccount));
            NotifyAll();
        }
    }

    /// <summary>Whether there is anything to choose between.</summary>
    public bool HasMethods => Methods.Count > 0;

    /// <summary>How the money is leaving; choosing a different way moves the accounts to the ways it takes.</summary>
    public PayMethodItem? SelectedMethod
    {
        get => selectedMethod;
        set
        {
            if (Equals(selectedMethod, value))
            {
                return;
            }

            selectedMethod = value;
            RefillAccounts();

            Notify(nameof(SelectedMethod));
            NotifyAll();
        }
    }

    /// <summary>Whether the way has any account to take the money from.</summary>
    public bool ShowsAccounts => Accounts.Count > 0;

    /// <summary>The account the money is taken from.</summary>
    public PayAccountItem? SelectedAccount
    {
        get => selectedAccount;
        set
        {
            if (Equals(selectedAccount, value))
            {
                return;
            }

            selectedAccount = value;

            Notify(nameof(SelectedAccount));
            Notify(nameof(AccountBalanceLine));
            Notify(nameof(HasAccountBalanceLine));
        }
    }

    /// <summary>The balance under the chosen account, empty where the user may not read account balances.</summary>
    public string AccountBalanceLine
    {
        get
        {
            if (!CanSeeAccountBalance || selectedAccount is not { } account)
            {
                return string.Empty;
            }

            // Each account's formatted balance is read once and cached for this opening. The cache
            // is cleared when the dialog opens afresh.
            if (!accountBalances.TryGetValue(account.Account.Uid, out var balance))
            {
                balance = services.Formatter.Amount(services.Sources.Balance(account.Account));
                accountBalances[account.Account.Uid] = balance;
            }

            return services.Localiser.Text(
                SupplierPaymentsStringKeys.DialogAccountBalance,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["balance"] = balance });
        }
    }

    /// <summary>Whether there is an account balance to show.</summary>
    public bool HasAccountBalanceLine => AccountBalanceLine.Length > 0;

    /// <summary>The cheque number or transfer reference, for a way that has one.</summary>
    public string Reference
    {
        get => reference;
        // Setting the reference does not notify or recompute. It feeds only the request built on
        // submit.
        set => reference = value ?? string.Empty;
    }

    /// <summary>Whether the way has a reference at all; cash does not.</summary>
    public bool ShowsReference =>
        selectedMethod is { Method: { IsCash: false } };

    /// <summary>
    /// What the reference is asked as, sharpened to a cheque number where the way is a
    /// cheque.
    /// </summary>
    public string ReferenceLabel => services.Localiser.Text(
        selectedMethod?.Method is { IsCheque: true }
            ? SupplierPaymentsStringKeys.DialogReferenceCheque
            : SupplierPaymentsStringKeys.DialogReference);

    /// <summary>Whether the cheque note shows under the reference; only for a cheque.</summary>
    public bool ShowsChequeNote => selectedMethod is { Method.IsCheque: true };

    /// <summary>Whether there is something to say before the payment is confirmed.</summary>
    public bool HasPreview => Preview.Length > 0;

    /// <summary>Whether the supplier has any open bills to list.</summary>
    public bool HasOpenBills => OpenBills.Count > 0;

    /// <summary>Whether the bills list stops at a page and says so.</summary>
    public bool IsTruncated => payable?.Truncated ?? false;

    /// <summary>Whether the bills under the amount are being chosen by hand.</summary>
    public bool IsChoosingBills => isChoosingBills;

    /// <summary>Whether the link to choose bills is on offer; absent when there are no open bills to pick.</summary>
    public bool ShowsChooseLink => HasOpenBills && !isChoosingBills;

    /// <summary>Whether the way back to the oldest first is on offer.</summary>
    public bool ShowsOldestFirstLink => isChoosingBills;

    /// <summary>Why the payment did not go through; empty when nothing has been refused.</summary>
    public string Refusal => refusal;

    /// <summary>Whether there is anything to show under the fields.</summary>
    public bool HasRefusal => refusal.Length > 0;

    /// <summary>
    /// Whether a supplier, a method and a readable amount are in and no payment is
    /// already underway.
    /// </summary>
    public bool CanSubmit
    {
        get
        {
            // Reading the amount here also decides the button. Unreadable text keeps submit off
            // without any message until a submit is tried.
            return !isBusy && SupplierUid != Guid.Empty && selectedMethod is not null
                && TryReadCash(out _);
        }
    }

    /// <summary>
    /// Whether the user is cleared to pay suppliers at all.
    /// </summary>
    public bool CanPay =>
        services.Permissions.Has(Permissions.PurchasePay);

    /// <summary>
    /// Opens the dialog afresh with the suppliers, the payment methods and the accounts read
    /// off the UI thread, and preselects <paramref name="supplierUid"/> and, among its open
    /// bills, <paramref name="billUid"/> when they are given.
    /// </summary>
    public async Task BeginAsync(Guid? supplierUid = null, Guid? billUid = null)
    {
        if (!CanPay)
        {
            return;
        }

        // The suppliers, methods, accounts and any preselected party are read on a worker thread.
        // ConfigureAwait(true) brings the rest back to the UI thread, which owns the observable
        // collections.
        var (list, payMethods, away, adding) = await Task.Run(() =>
        {
            var source = services.Sources;
            var list = source.Suppliers();
            var methods = source.Methods();
            var accounts = source.Accounts();

            // Looks up the preselected supplier on its own. It may be missing from the payable
            // list, and it still has to be offered in the picker.
            var add = supplierUid is { } reachedIn ? source.Party(reachedIn) : null;

            // Only a party with a name becomes an extra picker entry. A nameless lookup adds
            // nothing, and the preselection then finds no option and leaves no supplier chosen.
            PayableSupplier? added = add is { Name.Length: > 0 } typed
                ? new PayableSupplier(supplierUid!.Value, typed.Name, typed.Phone)
                : null;

            return (list, methods, accounts, added);
        }).ConfigureAwait(true);

        // Invalidates any supplier load still running from before this opening.
        generation++;

        payable = null;
        plan = null;

        SupplierUid = Guid.Empty;
        supplierName = string.Empty;
        selectedSupplier = null;

        amountText = string.Empty;
        reference = string.Empty;
        refusal = string.Empty;
        supplierMessage = string.Empty;
        amountMessage = string.Empty;
        isChoosingBills = false;
        isBusy = false;
        useCredit = true;

        // One client key per opening. Every send in this dialog, including resends after a
        // shortfall answer, carries the same key.
        submitKey = services.NewClientKey?.Invoke();

        openBills.Clear();
        accountBalances.Clear();

        List<PickerOption> fresh = [.. list.Select(supplier =>
            new PickerOption(supplier.Uid, supplier.Name, supplier.Phone))];

        // Adds the preselected supplier only when the list lacks it, so the picker never shows it
        // twice.
        if (adding is not null && list.All(supplier => supplier.Uid != adding.Uid))
        {
            fresh.AddRange([new PickerOption(adding.Uid, adding.Name, adding.Phone)]);
        }

        SupplierOptions = fresh;

        methods.Clear();

        foreach (var method in payMethods)
        {
            methods.Add(new PayMethodItem(method));
        }

        allAccounts.Clear();
        allAccounts.AddRange(away);

        // The first method is chosen up front, so the accounts and options below have a method to
        // follow.
        selectedMethod = methods.Count > 0 ? methods[0] : null;
        RefillAccounts();
        BuildOptions();

        // The id is set before the picker option is found. If no option matches, the id still
        // stands, though nothing is selected in the picker.
        if (supplierUid is { } reached)
        {
            SupplierUid = reached;
        }

        IsOpen = true;

        // With no method at all, nothing can be paid. The refusal is shown at once rather than
        // waiting for a submit.
        if (methods.Count == 0)
        {
            refusal = services.Localiser.Text(SupplierPaymentsStringKeys.RefuseNoMethod);
        }

        NotifyAll();
        Notify(nameof(SelectedMethod));

        if (supplierUid is { } chosen)
        {
            var option = SupplierOptions.FirstOrDefault(option => Equals(option.Key, chosen));

            if (option is not null)
            {
                // Sets the backing field directly, not the property, so the load is awaited here
                // once rather than started again by the setter.
                selectedSupplier = option;
                Notify(nameof(SelectedSupplier));

                await SelectSupplierAsync(chosen).ConfigureAwait(true);

                // A preselected bill switches to choosing by hand with only that bill ticked. The
                // amount becomes that bill's outstanding sum, overriding the default set by the
                // load.
                if (billUid is { } bill && OpenBills.FirstOrDefault(item => item.BillUid == bill) is { } tick)
                {
                    isChoosingBills = true;

                    // Ticks quietly so OnBillTicked does not run. The amount is set just below
                    // instead.
                    tick.SetQuietly(true);
                    amountText = services.Formatter.Editable(tick.OutstandingAmount);

                    Recompute();
                    NotifyAll();
                }
            }
        }
    }

    /// <summary>
    /// Picks the supplier whose money the dialog shows, reads their balance and open bills off the
    /// UI thread, resets the amount to whatever the credit tick will be taking off it, and
    /// refreshes the preview.
    /// </summary>
    public async Task SelectSupplierAsync(Guid supplierUid)
    {
        // Claims this load's generation before the await. The check after the read compares
        // against it.
        var mine = ++generation;

        SupplierUid = supplierUid;

        supplierName = SupplierOptions
            .FirstOrDefault(option => Equals(option.Key, supplierUid))?.Title
            ?? string.Empty;

        // Leaves any hand-picked bills of the previous supplier behind. Choosing restarts unticked
        // for the new one.
        isChoosingBills = false;
        openBills.Clear();
        payable = null;
        amountText = string.Empty;
        refusal = string.Empty;

        // The acting user and the as-of time are taken on the UI thread before the worker read.
        // The overdue days below are counted from the same as-of.
        var actor = services.Actors.BeginActionAs();
        var asOf = services.Now();

        var read = await Task.Run(() =>
            services.Payable.InvokeAsync(actor, new SupplierPayableQuery(supplierUid, asOf)))
            .ConfigureAwait(true);

        // A newer open, pick, clear or cancel has happened during the read. This result belongs to
        // a stale supplier and must not touch the fields.
        if (mine != generation)
        {
            return;
        }

        // A refused or empty read leaves payable null. The dialog then shows only the refusal,
        // with no owed line, bills or default amount.
        if (read is not { Verdict: GuardVerdict.Executed, Result: { } card })
        {
            refusal = Refused(read.Verdict, SupplierPaymentsStringKeys.RefuseGeneric);
            Recompute();
            NotifyAll();
            return;
        }

        payable = card;

        foreach (var bill in card.OpenBills)
        {
            var dated = services.Localiser.Text(SupplierPaymentsStringKeys.DialogBillRow,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["number"] = bill.DocumentNumber,
                    ["date"] = services.Formatter.BusinessDate(bill.BusinessDay),
                });

            // Only a bill that is actually late gets the late caption. Zero or fewer days leaves
            // that column empty.
            var overdue = bill.DaysOverdue(asOf);

            openBills.Add(new PayBillItem(
                bill.BillUid,
                dated,
                overdue > 0
                    ? services.Localiser.Plural(SupplierPaymentsStringKeys.DialogBillLate, overdue,
                        new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["count"] = services.Formatter.Count(overdue),
                        })
                    : string.Empty,
                services.Formatter.Amount(bill.Outstanding),
                bill.Outstanding,
                dated,
                OnBillTicked));
        }

        // Each new supplier starts with the credit tick on, so the default amount is the owed less
        // their advance.
        useCredit = true;
        amountText = DefaultAmountText();

        Recompute();
        NotifyAll();
    }

    /// <summary>Fills the sum with what is owed in the clear: the debt, less the credit where the tick takes it off.</summary>
    public void PayAll()
    {
        var sum = DefaultAmountText();

        if (sum.Length > 0)
        {
            AmountText = sum;
        }
    }

    /// <summary>Fills the sum with this week's bills only.</summary>
    public void PayDue()
    {
        if (payable is { DueThisWeek.ScaledUnits: > 0 } supplier)
        {
            AmountText = services.Formatter.Editable(supplier.DueThisWeek);
        }
    }

    /// <summary>
    /// Opens or closes the choosing of bills by hand; closing it unticks every bill.
    /// </summary>
    public void ToggleChoosingBills()
    {
        isChoosingBills = !isChoosingBills;

        if (!isChoosingBills)
        {
            foreach (var item in OpenBills)
            {
                item.SetQuietly(false);
            }
        }

        Recompute();
        NotifyAll();
    }

    /// <summary>
    /// Runs the payment from the chosen method and account, asking the user what to do when
    /// the money would not cover it. Returns whether it went through.
    /// </summary>
    public async Task<bool> SubmitAsync(CancellationToken cancellationToken = default)
    {
        // A second submit while one is in flight, or after the dialog has closed, does nothing and
        // reports failure.
        if (isBusy || !IsOpen)
        {
            return false;
        }

        // The field messages from the last attempt are cleared first, so only this attempt's
        // problem shows.
        supplierMessage = string.Empty;
        amountMessage = string.Empty;

        // A missing supplier is reported under the supplier field, not as a refusal under the
        // form.
        if (SupplierUid == Guid.Empty)
        {
            supplierMessage = services.Localiser.Text(SupplierPaymentsStringKeys.RefuseSupplier);
            NotifyAll();
            return false;
        }

        if (selectedMethod is not { } method)
        {
            return Refuse(SupplierPaymentsStringKeys.RefuseNoMethod);
        }

        // An unreadable amount is reported under the amount field and never reaches the payment.
        if (!TryReadCash(out var cash))
        {
            amountMessage = services.Localiser.Text(SupplierPaymentsStringKeys.RefuseAmount);
            NotifyAll();
            return false;
        }

        // The credit is asked for only where the tick stands; otherwise none is passed.
        var credit = CreditToUse;
        var account = selectedAccount?.Account;

        // Cash paid from a cash account, or from none, leaves the bank untouched.
        var untouchesBank = method.Method.IsCash
            && account is null or { IsCash: true };

        // Bills chosen by hand are settled exactly as the preview split them; otherwise
        // the oldest are settled first.
        var plan = this.plan;
        // Hand-picked ids are gathered only while choosing. Otherwise this stays null and the
        // oldest-first rule applies.
        HashSet<Guid>? chosen = isChoosingBills
            ? [.. OpenBills.Where(item => item.IsChosen).Select(item => item.BillUid)]
            : null;

        // Falls back to oldest first when nothing is ticked or no preview exists. An exact split
        // needs the preview's lines to copy.
        var oldestFirst = chosen is not { Count: > 0 }
            || plan is null;

        // The exact allocation is the preview's lines as they stand, so what is paid matches what
        // was shown.
        var allocation = oldestFirst
            ? PaymentAllocationChoice.OldestFirst
            : PaymentAllocationChoice.Exactly([.. plan!.Lines.Select(line =>
                new PaymentAllocation(line.Bill.BillUid, line.Applied))]);

        // Busy is set before the first await. Any further submit or cancel is shut out until the
        // finally clears it.
        isBusy = true;
        Notify(nameof(CanSubmit));

        try
        {
            var actor = services.Actors.BeginActionAs();

            var request = new PaySupplier(
                SupplierUid,
                cash,
                method.Method.Name,
                account?.Uid,
                untouchesBank,
                reference.Trim(),
                string.Empty,
                allocation,
                null,
                submitKey,
                credit,
                false);

            // The payment runs on a worker thread, with the same token for both the start and the
            // call.
            var verdict = await Task.Run(() =>
                services.Pay.InvokeAsync(actor, request, cancellationToken), cancellationToken)
                .ConfigureAwait(true);

            // A payment the money would not cover is put to the user, and sent again on their answer.
            while (verdict is { Verdict: GuardVerdict.Executed, Result: { } shortfall }
                && shortfall.Verdict is SupplierPaymentVerdict.ExceedsDrawer or SupplierPaymentVerdict.OverAllocated
                && services.FundsGuidance is { } guidance)
            {
                // The available sum goes to the prompt only when the user may read account
                // balances. Otherwise it is null.
                var answer = await guidance.AskAsync(
                        new FundsShortfall(account?.Name ?? string.Empty,
                            CanSeeAccountBalance ? shortfall.Available : null,
                            cash, supplierName, account?.Uid, untouchesBank, FundsOffer.OtherAccount),
                        cancellationToken)
                    .ConfigureAwait(true);

                // With no answer the loop ends. The shortfall result below then becomes the
                // refusal.
                if (answer is FundsAnswer.Back)
                {
                    break;
                }

                // Returns without applying anything, and the dialog stays open for another
                // account. The finally still clears busy and notifies.
                if (answer is FundsAnswer.OtherAccount)
                {
                    refusal = services.Localiser.Text(FundsGuidanceStringKeys.ChooseAnotherAccount);
                    return false;
                }

                if (answer is FundsAnswer.PayAnyway)
                {
                    // Only this answer lifts the overdraft bar. Any other answer that reaches the
                    // resend sends the request unchanged.
                    request = request with { AllowOverdraft = true };
                }

                // The lambda captures a local copy, not the request variable, which the next pass
                // of the loop may reassign.
                var again = request;

                verdict = await Task.Run(() =>
                    services.Pay.InvokeAsync(actor, again, cancellationToken), cancellationToken)
                    .ConfigureAwait(true);
            }

            if (verdict.Verdict != GuardVerdict.Executed)
            {
                // An over-limit refusal names the user's limit where one is held. Other refusals
                // fall back to the generic wording or the locked message.
                refusal = verdict.Verdict == GuardVerdict.PermissionDenied
                    ? OverLimit(verdict.Limit)
                    : Refused(verdict.Verdict, SupplierPaymentsStringKeys.RefuseGeneric);

                return false;
            }

            var result = verdict.Result;
            if (!result.Applied)
            {
                // Names the chosen account in the reason, or the method when there is no account.
                refusal = ReasonFor(result, account?.Name ?? method.Method.Name);

                return false;
            }

            var payee = supplierName;

            // A payment applied with an overdraft still goes through, but the user is told the
            // account went below zero.
            if (result.OverdrawnFrom is not null)
            {
                FundsNotices.WentBelowZero(services.Notifier, services.Localiser, account?.Name ?? string.Empty);
            }

            // Closed before the events, so a handler that reads IsOpen sees the dialog already
            // shut.
            IsOpen = false;
            refusal = string.Empty;

            Paid?.Invoke(this, new SupplierPaid(
                result.PaymentUid,
                result.DocumentNumber,
                payee,
                result.Amount,
                result.Advance,
                result.CreditApplied));

            Closed?.Invoke(this, EventArgs.Empty);

            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            refusal = services.Localiser.Text(SupplierPaymentsStringKeys.RefuseFailed);

            return false;
        }
        finally
        {
            // Runs on every exit, including the early returns and a cancellation, so the dialog is
            // never left busy.
            isBusy = false;
            NotifyAll();
        }
    }

    /// <summary>Closes the dialog without touching the books.</summary>
    public void Cancel()
    {
        // Cannot close while a payment is being sent, so a result never arrives to a closed
        // dialog.
        if (!IsOpen || isBusy)
        {
            return;
        }

        // Drops any supplier load still running, so it cannot refill a closed dialog.
        generation++;
        IsOpen = false;
        refusal = string.Empty;

        NotifyAll();

        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        var localiser = services.Localiser;

        Words = SupplierPaymentsStringKeys.Labels.ToDictionary(
            pair => pair.Key,
            pair => localiser.Text(pair.Value),
            StringComparer.Ordinal);

        EscapeKey = localiser.Text(StringKeys.SalesKeyEscape);
        EnterKey = localiser.Text(StringKeys.SalesKeyEnter);

        // Runs in the constructor as well, before any supplier is chosen, when an empty amount
        // gives the plain pay caption.
        var paying = TryReadCash(out var cash);

        // The caption has three forms. Unreadable amount: plain pay. A zero amount: a credit-only
        // payment. Otherwise the amount named, worded as an advance when the preview says all of
        // it goes on account.
        SubmitLabel = !paying
            ? localiser.Text(SupplierPaymentsStringKeys.DialogPay)
            : cash.IsZero
                ? localiser.Text(SupplierPaymentsStringKeys.DialogUseCredit)
                : localiser.Text(plan is { IsWholeAdvance: true }
                    ? SupplierPaymentsStringKeys.DialogPayAdvance
                    : SupplierPaymentsStringKeys.DialogPayAmount,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["amount"] = services.Formatter.Amount(cash),
                    });

        OwedLine = OwedSentence();
        OwesYouLine = OwesYouSentence();

        CreditTickText = ShowsCreditTick
            ? localiser.Text(SupplierPaymentsStringKeys.DialogCreditTick,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["amount"] = services.Formatter.Amount(CreditOffered),
                    ["supplier"] = supplierName,
                })
            : string.Empty;

        // The pay-all figure follows the tick. It is the payable after the advance when credit is
        // used, and the full owed otherwise. It hides when the default is empty.
        PayAllText = payable is not null && CanSeeBalance && DefaultAmountText().Length > 0
            ? localiser.Text(SupplierPaymentsStringKeys.DialogPayAll,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["owed"] = services.Formatter.Amount(
                        CreditToUse is not null ? payable.Payable : payable.Owed),
                })
            : string.Empty;

        // The due-this-week shortcut is hidden when it equals the whole owed, since pay-all then
        // says the same.
        PayDueText = payable is { DueThisWeek.ScaledUnits: > 0 } againstWeek
            && CanSeeBalance
            && againstWeek.DueThisWeek != againstWeek.Owed
            ? localiser.Text(SupplierPaymentsStringKeys.DialogPayDue,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["due"] = services.Formatter.Amount(againstWeek.DueThisWeek),
                })
            : string.Empty;

        var (preview, tone) = PreviewSentence();

        Preview = preview;
        PreviewTone = tone;
    }

    /// <summary>
    /// Told everything at once; a change of the supplier carries the sums and, behind them,
    /// every caption, so there is nothing narrower that is true.
    /// </summary>
    void NotifyAll() => Refresh();

    /// <summary>
    /// Clears the supplier, and with it the sums, the bills and the amount.
    /// </summary>
    void ClearSupplier()
    {
        // Drops any supplier load still running, so a cleared picker stays cleared.
        generation++;

        SupplierUid = Guid.Empty;
        supplierName = string.Empty;
        payable = null;
        isChoosingBills = false;
        openBills.Clear();
        amountText = string.Empty;

        Recompute();
        NotifyAll();
    }

    /// <summary>
    /// Keeps the amount the sum of what has been ticked while the user is choosing, so the
    /// figure is never one the user did not see; with nothing ticked the amount is empty.
    /// </summary>
    void OnBillTicked(PayBillItem item)
    {
        // Ticks outside hand-picking are ignored, including the mass untick when choosing is
        // closed.
        if (!isChoosingBills)
        {
            return;
        }

        var total = Money.Zero(services.Currency);

        foreach (var each in OpenBills.Where(each => each.IsChosen))
        {
            total += each.OutstandingAmount;
        }

        // No ticked bill, or a total of zero, empties the amount rather than showing a zero.
        amountText = total.ScaledUnits > 0
            ? services.Formatter.Editable(total)
            : string.Empty;

        refusal = string.Empty;

        Recompute();
        NotifyAll();
    }

    /// <summary>The ids ticked, nothing when the bills are not being chosen; they are the allocation.</summary>
    HashSet<Guid> ChosenBills()
    {
        // An empty set while not choosing tells the preview to settle oldest first.
        return isChoosingBills
            ? [.. OpenBills.Where(item => item.IsChosen).Select(item => item.BillUid)]
            : [];
    }

    /// <summary>
    /// What the tick is offering, nought when nothing is: no tick where the user cannot see
    /// the money owed, and none while bills are being chosen by hand.
    /// </summary>
    Money CreditOffered =>
        CanSeeBalance && !isChoosingBills && payable?.Credit is { ScaledUnits: > 0 } credit
            ? credit
            : Money.Zero(services.Currency);

    /// <summary>
    /// What the payment is asked to take off the supplier's advance: the offered sum where the
    /// tick stands, none where it does not.
    /// </summary>
    Money? CreditToUse => ShowsCreditTick && useCredit
        ? CreditOffered
        : null;

    /// <summary>
    /// What the sum is pre-filled with: the owed less the credit where the tick will be taking
    /// it off, the owed where it will not, and nothing where there is nothing against the
    /// supplier or the figures are not the user's to read.
    /// </summary>
    string DefaultAmountText()
    {
        // Without leave to see balances nothing is prefilled, so the figure is never put in a
        // field the user may not read.
        if (!CanSeeBalance || payable is not { } supplier)
        {
            return string.Empty;
        }

        var figure = CreditToUse is not null ? supplier.Payable : supplier.Owed;

        // A figure of zero or less, such as a supplier already settled by their advance, leaves
        // the amount empty.
        return figure.ScaledUnits > 0
            ? services.Formatter.Editable(figure)
            : string.Empty;
    }

    /// <summary>Works out, as the amount, the credit and the chosen bills change, how the money would settle once paid.</summary>
    void Recompute()
    {
        // No supplier or an unreadable amount leaves no plan. The preview and the exact allocation
        // on submit then both fall away.
        plan = payable is not null && TryReadCash(out var cash)
            ? SupplierPaymentPreview.For(payable.OpenBills, cash, ChosenBills(), CreditToUse)
            : null;
    }

    /// <summary>The line saying what the supplier owes back; blank where balances are hidden.</summary>
    string OwesYouSentence()
    {
        if (!CanSeeBalance
            || payable is not { SupplierOwesYou.ScaledUnits: > 0 } card)
        {
            return string.Empty;
        }

        return services.Localiser.Text(SupplierPaymentsStringKeys.DialogOwesYou,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["supplier"] = supplierName,
                ["amount"] = services.Formatter.Amount((Money)card.SupplierOwesYou!),
            });
    }

    /// <summary>
    /// The sum owed, and by how much of it the bills are late; blank where the user is not
    /// cleared to see a figure of that kind at all.
    /// </summary>
    string OwedSentence()
    {
        if (!CanSeeBalance || payable is not { } supplier)
        {
            return string.Empty;
        }

        var localiser = services.Localiser;

        // A supplier owed nothing, or in credit, gets the none line rather than a figure.
        if (supplier.Owed.ScaledUnits <= 0)
        {
            return localiser.Text(SupplierPaymentsStringKeys.DialogOwedNone);
        }

        var figures = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["owed"] = services.Formatter.Amount(supplier.Owed),
        };

        if (supplier.Late.ScaledUnits <= 0)
        {
            return localiser.Text(SupplierPaymentsStringKeys.DialogOwed, figures);
        }

        figures["late"] = services.Formatter.Amount(supplier.Late);

        return localiser.Text(SupplierPaymentsStringKeys.DialogOwedLate, figures);
    }

    /// <summary>
    /// What the amount buys, bill by bill, with the credit used and any advance on top of it;
    /// empty while there is nothing to pay.
    /// </summary>
    (string Text, InlineNoticeTone Tone) PreviewSentence()
    {
        // With no plan or no readable amount the preview is empty, and the tone reverts to
        // positive.
        if (this.plan is not { } plan || !TryReadCash(out var cash))
        {
            return (string.Empty, InlineNoticeTone.Positive);
        }

        var localiser = services.Localiser;
        var formatter = services.Formatter;

        // The credit sentence has two forms. Credit only when the cash is zero, credit and cash
        // otherwise.
        var advance = plan.CreditSettled.ScaledUnits > 0
            ? localiser.Text(
                cash.IsZero
                    ? SupplierPaymentsStringKeys.PreviewCreditOnly
                    : SupplierPaymentsStringKeys.PreviewCreditAndCash,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["supplier"] = supplierName,
                    ["credit"] = formatter.Amount(plan.CreditSettled),
                    ["cash"] = formatter.Amount(cash),
                })
            : string.Empty;

        // When the whole sum goes on account, the bill-by-bill sentence and the credit sentence
        // are both left out.
        if (plan.IsWholeAdvance)
        {
            return (
                localiser.Text(SupplierPaymentsStringKeys.PreviewAdvanceOnly,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["supplier"] = supplierName,
                        ["amount"] = formatter.Amount(cash),
                    }),
                InlineNoticeTone.Warning);
        }

        var cleared = plan.Lines.Where(line => line.ClearsInFull).ToArray();
        var partial = plan.Partial;

        // Zero cleared and no partial says nothing. Zero cleared with a partial names only the
        // part. Otherwise the cleared bills are counted and named, with the partial added when
        // there is one.
        var about = cleared.Length switch
        {
            0 when partial is null => string.Empty,
            0 => localiser.Text(SupplierPaymentsStringKeys.PreviewPartOnly,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["amount"] = formatter.Amount(partial!.Applied),
                    ["partial"] = BillLabel(partial.Bill),
                }),
            _ when partial is null => localiser.Plural(SupplierPaymentsStringKeys.PreviewClears, cleared.Length,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = formatter.Count(cleared.Length),
                    ["bills"] = JoinBills(cleared),
                }),
            _ => localiser.Plural(SupplierPaymentsStringKeys.PreviewClearsAndPart, cleared.Length,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = formatter.Count(cleared.Length),
                    ["bills"] = JoinBills(cleared),
                    ["amount"] = formatter.Amount(partial.Applied),
                    ["partial"] = BillLabel(partial.Bill),
                }),
        };

        // Any surplus beyond the bills turns the notice to a warning, with the advance sentence
        // between the bills and the credit.
        if (plan.Advance.ScaledUnits > 0)
        {
            return (
                $"{about} {localiser.Text(SupplierPaymentsStringKeys.PreviewAdvanceMore, new Dictionary<string, string>(StringComparer.Ordinal) { ["advance"] = formatter.Amount(plan.Advance), ["supplier"] = supplierName })} {advance}".Trim(),
                InlineNoticeTone.Warning);
        }

        // The owe-less figures are added only when balances may be seen and no credit sentence is
        // present, so the two never stack.
        if (CanSeeBalance && plan.Allocated.ScaledUnits > 0 && advance.Length is 0)
        {
            about = $"{about} {MoneySentence.Compose(
                localiser,
                MoneySentenceKind.OweLess,
                formatter.Amount(plan.Allocated),
                formatter.Amount(plan.OwedNow),
                formatter.Amount(plan.OwedAfter))}".Trim();
        }

        return ($"{about} {advance}".Trim(), InlineNoticeTone.Positive);
    }

    /// <summary>One bill's place, the number and date together.</summary>
    string BillLabel(BillBalance bill) => services.Localiser.Text(
        SupplierPaymentsStringKeys.PreviewBill,
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["number"] = bill.DocumentNumber,
            ["date"] = services.Formatter.BusinessDate(bill.BusinessDay),
        });

    /// <summary>
    /// The bills the preview names, joined the way a list of them reads in prose; a long
    /// settlement is cut at the few it leads with and the count of the rest, so the sentence
    /// stays true without running off the panel.
    /// </summary>
    string JoinBills(IReadOnlyList<SupplierPaymentPreviewLine> lines)
    {
        var localiser = services.Localiser;
        var labels = lines.Select(line => BillLabel(line.Bill)).ToList();

        if (labels.Count is 1)
        {
            return labels[0];
        }

        // More than four bills are cut short. With six, three are named and the other three
        // counted.
        if (labels.Count > ListedBillsBeforeMore)
        {
            var front = Comma(Comma(labels[0], labels[1]), labels[2]);
            // Three, to match the three labels joined just above.
            var rest = labels.Count - 3;

            return localiser.Plural(SupplierPaymentsStringKeys.PreviewMore, rest,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["front"] = front,
                    ["count"] = services.Formatter.Count(rest),
                });
        }

        if (labels.Count is 2)
        {
            return localiser.Text(SupplierPaymentsStringKeys.PreviewJoinTwo,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["first"] = labels[0],
                    ["second"] = labels[1],
                });
        }

        // Three or four bills reach here. All but the last are joined by commas, and the last is
        // joined by the closing word.
        var front3 = labels[0];

        for (var index = 1; index < labels.Count - 1; index++)
        {
            front3 = Comma(front3, labels[index]);
        }

        return localiser.Text(SupplierPaymentsStringKeys.PreviewJoinLast,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["front"] = front3,
                ["last"] = labels[^1],
            });
    }

    string Comma(string front, string next) => services.Localiser.Text(
        SupplierPaymentsStringKeys.PreviewJoinComma,
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["front"] = front,
            ["next"] = next,
        });

    /// <summary>
    /// Lays out the options: for every method, one per account it takes the money from (the
    /// accounts whose code it names, or else every account), or the method alone where there
    /// are no accounts at all. The first option is selected.
    /// </summary>
    void BuildOptions()
    {
        options.Clear();

        foreach (var item in Methods)
        {
            // A method takes the accounts whose code it names. If no account carries that code,
            // every account is offered.
            var behind = allAccounts.Where(account => account.Code == item.Method.AccountCode).ToList();
            var from = behind.Count > 0 ? behind : allAccounts.ToList();

            // With no accounts at all, each method still gets a single option, so a payment can go
            // out from no account.
            if (from.Count == 0)
            {
                options.Add(new PayOptionItem(item.Method, null, item.Name));
                continue;
            }

            foreach (var account in from)
            {
                options.Add(new PayOptionItem(
                    item.Method,
                    account,
                    services.Localiser.Text(SupplierPaymentsStringKeys.DialogOption,
                        new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["method"] = item.Name,
                            ["account"] = account.Name,
                        })));
            }
        }

        // Set through the field, so the setter's rebuild of the method and account does not run.
        selectedOption = options.Count > 0 ? options[0] : null;

        Notify(nameof(SelectedOption));
        Notify(nameof(HasOptions));
    }

    /// <summary>
    /// Lists the accounts the chosen way takes the money from: the accounts whose code it names,
    /// or, when none does, every account, keeping the chosen account where it is still listed.
    /// </summary>
    void RefillAccounts()
    {
        // Holds the previous account so a method change keeps it when the new list still has it.
        // Otherwise the first account is taken, or none.
        var keep = selectedAccount;

        accounts.Clear();

        if (selectedMethod is not null)
        {
            var behind = allAccounts
                .Where(account => account.Code == selectedMethod.Method.AccountCode)
                .ToList();

            var from = behind.Count > 0 ? behind : allAccounts.ToList();

            foreach (var account in from)
            {
                accounts.Add(new PayAccountItem(account));
            }
        }

        selectedAccount = keep is not null
            && accounts.Any(item => item.Account.Uid == keep.Account.Uid)
                ? accounts.First(item => item.Account.Uid == keep.Account.Uid)
                : accounts.Count > 0 ? accounts[0] : null;

        Notify(nameof(SelectedAccount));
    }

    /// <summary>Stands a local refusal in words and puts it under the fields.</summary>
    bool Refuse(ResourceKey key)
    {
        refusal = services.Localiser.Text(key);
        NotifyAll();

        return false;
    }

    string Refused(GuardVerdict verdict, ResourceKey otherwise) => verdict switch
    {
        GuardVerdict.LicenceLocked => services.Localiser.Text(AccessStringKeys.LockedBackOffice),
        _ => services.Localiser.Text(otherwise),
    };

    /// <summary>
    /// A limit not held, or unbounded, gets the wording with no figure, since there is no sum to
    /// name.
    /// </summary>
    string OverLimit(PermissionLimit limit) => !limit.IsHeld || limit.IsUnbounded
        ? services.Localiser.Text(SupplierPaymentsStringKeys.RefuseLimitNone)
        : services.Localiser.Text(SupplierPaymentsStringKeys.RefuseLimit,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["limit"] = services.Formatter.Amount(Money.FromScaledUnits(limit.ScaledUnits, services.Currency)),
            });

    /// <summary>
    /// The typed cash amount in the shop's money; <c>false</c> while it is blank, unreadable or below zero.
    /// </summary>
    bool TryReadCash(out Money cash) =>
        services.Formatter.TryParseAmount(amountText.Trim(), out cash) && cash.ScaledUnits >= 0;

    string ReasonFor(SupplierPaymentOutcome result, string accountName) => result.Verdict switch
    {
        SupplierPaymentVerdict.AmountRequired => services.Localiser.Text(SupplierPaymentsStringKeys.RefuseAmount),
        SupplierPaymentVerdict.CreditChanged => services.Localiser.Text(SupplierPaymentsStringKeys.RefuseCreditChanged),
        SupplierPaymentVerdict.UnknownSupplier => services.Localiser.Text(SupplierPaymentsStringKeys.RefuseUnknownSupplier),
        SupplierPaymentVerdict.AllocationNotOpen => services.Localiser.Text(SupplierPaymentsStringKeys.RefuseNotOpen),
        SupplierPaymentVerdict.NoNumberingSeries => services.Localiser.Text(SupplierPaymentsStringKeys.RefuseNoSeries),
        SupplierPaymentVerdict.InsufficientFunds or SupplierPaymentVerdict.NoOpenSession or SupplierPaymentVerdict.DrawerNotPermitted
            => services.Localiser.Text(SupplierPaymentsStringKeys.RefuseDrawer),
        SupplierPaymentVerdict.ExceedsDrawer => services.Localiser.Text(
            SupplierPaymentsStringKeys.RefuseExceedsDrawer,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["available"] = services.Formatter.Amount(result.Available),
            }),
        SupplierPaymentVerdict.OverAllocated => CanSeeAccountBalance
            ? services.Localiser.Text(SupplierPaymentsStringKeys.RefuseInsufficient,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["account"] = accountName,
                    ["available"] = services.Formatter.Amount(result.Available),
                })
            : services.Localiser.Text(SupplierPaymentsStringKeys.RefuseInsufficientNoFigure,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["account"] = accountName }),
        _ => services.Localiser.Text(SupplierPaymentsStringKeys.RefuseGeneric),
    };
}

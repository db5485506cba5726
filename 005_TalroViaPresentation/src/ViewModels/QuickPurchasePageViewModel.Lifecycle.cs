/*
 * Drives the quick-purchase page's lifecycle. It loads sellers, pay methods, accounts and balances
 * off the UI thread, then rebuilds the account list and payment options from them. It previews the
 * bill as lines change, routes Escape and the leave-page question through the open dialogs, and
 * resets the page after a save or once it is hidden. Counters such as loadGeneration,
 * previewGeneration and scanGeneration let results that arrive late from awaited work be dropped.
 * The seller and credit helpers call guarded services and turn any refusal into text to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentIcons.Common;
using TalroVia.Application.Parties;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Records a purchase quickly: scan, pick the prices, choose the seller and the payment, save.
/// Escape only ever asks first.
/// </summary>
public sealed partial class QuickPurchasePageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IPageKeepGate, IDraftSource
{
    /// <summary>
    /// A known device that is held is refused. A device that already sits on one of this purchase's
    /// lines is also refused. Otherwise its product is added with the device attached.
    /// </summary>
    private async Task UseKnownDeviceAsync(
        string text, KnownDevice known, CancellationToken cancellationToken)
    {
        if (known.Kind == KnownDeviceKind.Held) { SayScan(Say(QuickPurchaseStringKeys.KnownHeld, ("text", text))); return; }

        // The device's codes go into a set, so checking every code on every line's devices is a
        // lookup, and repeated codes collapse.
        var codes = new HashSet<string>(); foreach (string c in known.Entry.Codes.Select(code => code.Code)) codes.Add(c);
        bool listed = Lines.SelectMany(line => line.Devices).SelectMany(device => device.Codes).Any(code => codes.Contains(code.Code));
        if (listed) { SayScan(Say(QuickPurchaseStringKeys.KnownOnPurchase, ("text", text))); return; }

        await AddProductAsync(known.ProductUid, false, null, false, known, cancellationToken);
    }

    /// <summary>
    /// Each pay method gets one option per account whose Code equals the method's AccountCode. When
    /// no account matches, it gets one per account of every kind, and with no accounts at all it
    /// gets a single option without an account. For example, accounts A(X) and B(Y) give a method
    /// coded X one option, A, and a method coded Z two options, A and B.
    /// </summary>
    private void BuildOptions()
    {
        Options.Clear();
        foreach (PayMethodItem item in Methods)
        {
            IEnumerable<PayAccount> matching = allAccounts.Where(account => account.Code == item.Method.AccountCode);
            List<PayAccount> targets = (matching.Any() ? matching : allAccounts).ToList();
            if (targets.Count == 0) Options.Add(new PayOptionItem(item.Method, null, item.Name));
            else foreach (PayAccount a in targets)
                Options.Add(new PayOptionItem(item.Method, a, Localiser.Text(QuickPurchaseStringKeys.PayOption, Named(("method", item.Name), ("account", a.Name)))));
        }
        // Backing fields are written directly, so the explicit notifications below are what update
        // the bindings.
        selectedOption = Options.Count > 0 ? Options[0] : null;
        selectedMethod = Methods.Count > 0 ? Methods[0] : null;
        // The selected account follows the first option's account, or is null when that option has
        // none.
        selectedAccount = selectedOption?.Account is { } account ? new PayAccountItem(account) : null;
        Notify(nameof(HasMethods)); Notify(nameof(SelectedOption)); Notify(nameof(SelectedMethod));
        Notify(nameof(SelectedAccount)); Notify(nameof(AccountBalanceLine)); Notify(nameof(HasAccountBalanceLine));
    }

    /// <summary>Deletes one line of the bill.</summary>
    public void RemoveLine(ReceiptLineViewModel line)
    {
        // AfterLinesChanged runs only when the line was actually in the list.
        if (Lines.Remove(line)) AfterLinesChanged();
    }

    /// <summary>Starts a brand-new supplier dialog.</summary>
    public bool BeginAddSupplier(string? typed = null)
    {
        // Refused while another dialog is open, after the purchase is done, or when the quick-add
        // itself declines to begin.
        if (IsAnyDialogOpen || isDone || !supplierQuickAdd.Begin(typed)) return false;
        // An empty property name is the property-changed convention for all properties, so every
        // dialog-dependent binding re-reads.
        Notify(string.Empty);
        return true;
    }

    /// <summary>Starts a new customer.</summary>
    public bool BeginAddCustomer(string? typed = null)
    {
        if (!canAddCustomer || IsAnyDialogOpen || isDone) return false;
        // A missing typed name reaches the dialog as an empty string, not null.
        Customer.Begin(typed ?? string.Empty);
        Notify(string.Empty);
        return true;
    }

    /// <summary>Starts the new-product dialog with the scanned text already in hand, as a barcode or as a name.</summary>
    public bool BeginAddProduct()
    {
        if (!canCreateProduct || IsAnyDialogOpen || isDone) return false;
        string text = scanText.Trim();
        // The trimmed scan text fills the barcode slot when it looks like one, and the name slot
        // otherwise.
        if (LooksLikeBarcode(text)) Product.Begin(text, string.Empty, null);
        else Product.Begin(string.Empty, text, null);
        Notify(string.Empty);
        return true;
    }

    /// <summary>Takes the supplier's held credit off the new bill, up to its total, and returns what to say about it.</summary>
    private async Task<string> ApplyCreditAsync(UserActor actor, Guid supplier, Guid billUid, Money wanted, CancellationToken cancellationToken)
    {
        // Nothing is said when no credit is wanted or either service is missing.
        if (wanted.ScaledUnits <= 0 || services.Payable is not { } payable || services.PayCredit is not { } pay) return string.Empty;
        string name = selectedSupplier?.Title ?? string.Empty;
        try
        {
            // The payable is read as of now on a pool thread, and ConfigureAwait(true) resumes on
            // the captured context so the page can be updated.
            GuardedOutcome<SupplierPayable> credit = await Task.Run(
                () => payable.InvokeAsync(actor, new SupplierPayableQuery(supplier, DateTimeOffset.UtcNow), cancellationToken), cancellationToken).ConfigureAwait(true);
            // Only an executed read with a positive held credit goes on.
            if (credit.Verdict != GuardVerdict.Executed || credit.Result?.Credit is not { ScaledUnits: > 0 } held) return SayCreditNotApplied(name);
            // The smaller of held and wanted is taken: with 300 held and 500 wanted, 300 is
            // applied; with 800 held, 500 is applied.
            Money apply = held < wanted ? held : wanted;

            // The payment carries zero cash and the credit as Credit, allocated exactly to this
            // bill, with a fresh id on every call.
            GuardedOutcome<SupplierPaymentOutcome> outcome = await Task.Run(
                () => pay.InvokeAsync(actor, new PaySupplier(supplier, Money.Zero(apply.Currency), string.Empty, null, false,
                    string.Empty, null, PaymentAllocationChoice.Exactly([new PaymentAllocation(billUid, apply)]), null,
                    Guid.NewGuid(), Credit: apply),
                    cancellationToken), cancellationToken).ConfigureAwait(true);
            // Success needs both an executed guard and Applied set on the result.
            return outcome.Verdict == GuardVerdict.Executed && outcome.Result is { Applied: true }
                ? Say(QuickPurchaseStringKeys.DoneCredit, ("credit", formatter.Amount(apply)), ("supplier", name))
                : SayCreditNotApplied(name);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            return SayCreditNotApplied(name);
        }
    }

    private string SayCreditNotApplied(string supplierName) =>
        Say(QuickPurchaseStringKeys.CreditNotApplied, ("supplier", supplierName));

    /// <summary>Makes the chosen seller a supplier before the receipt is written, checking the national id typed for it.
    /// Returns the supplier id to write against, <see cref="Guid.Empty"/> when nothing needs doing, or null when refused.</summary>
    private async Task<Guid?> PrepareSellerAsync(UserActor actor, CancellationToken cancellationToken)
    {
        var become = services.BecomeSupplier;
        if (become is null || ChosenSeller is not { } seller) return Guid.Empty;
        // The CNIC is used only when typed, and the address only when this seat may keep CNICs and
        // the page asks for seller devices.
        string cnic = SellerCnicIsTyped ? sellerCnic.Trim() : string.Empty;
        string address = canKeepCnic && AsksSellerDevices ? sellerAddress.Trim() : string.Empty;
        // A seller that is not a customer needs no call when it has no linked customer, or when
        // neither a CNIC nor an address was typed.
        if (!seller.IsCustomer && (seller.CustomerUid is null || (cnic.Length == 0 && address.Length == 0))) return Guid.Empty;
        // A malformed national id stops here with a message on the CNIC box, before any service
        // call.
        if (cnic.Length > 0 && !CustomerIdentifiers.IsWellFormedNationalId(cnic))
        {
            sellerCnicMessage = Localiser.Text(QuickPurchaseStringKeys.VCnic);
            Notify(nameof(SellerCnicMessage));
            return null;
        }

        // For a customer seller the customer id is its own Uid; otherwise it is the linked
        // CustomerUid.
        Guid customerUid = seller.IsCustomer ? seller.Uid : seller.CustomerUid ?? Guid.Empty;
        GuardedOutcome<BecomeSupplierOutcome> outcome = await Task.Run(
            () => become.InvokeAsync(actor, new BecomeSupplierRequest(customerUid, cnic, address), cancellationToken), cancellationToken).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed) { SetRefusal(GuardText(outcome.Verdict)); return null; }
        // The service can still demand a CNIC; that shows on the CNIC box rather than as a page
        // refusal.
        if (outcome.Result!.Verdict == BecomeSupplierVerdict.CnicRequired)
        {
            sellerCnicMessage = Localiser.Text(QuickPurchaseStringKeys.VCnicRequired);
            Notify(nameof(SellerCnicMessage));
            return null;
        }
        if (!outcome.Result.Applied) { SetRefusal(Say(QuickPurchaseStringKeys.VSeller, ("name", seller.Name))); return null; }

        // Only a seller that was a customer triggers OnSupplierAdded with the new supplier id.
        if (seller.IsCustomer) OnSupplierAdded(outcome.Result.SupplierUid);
        return outcome.Result.SupplierUid;
    }

    /// <summary>Reads what the purchase comes to as it stands: the bill and its due.</summary>
    public async Task RefreshPreviewAsync(CancellationToken cancellationToken = default)
    {
        // The counter moves before the isDone check, so even a finished page invalidates any
        // preview still in flight.
        int generation = ++previewGeneration;
        if (isDone) return;
        // Lines whose ToPurchaseLine gives null are left out of the question.
        PurchaseLine[] lines = [.. Lines.Select(line => line.ToPurchaseLine()).OfType<PurchaseLine>()];
        Guid supplier = SupplierForReads();
        // Paid text that cannot be read counts as zero in the page currency.
        Money paid = TryReadPaid(out Money read) ? read : Money.Zero(services.Currency);
        GuardedOutcome<QuickPurchasePreview> outcome = await Task.Run(
            () => services.Preview.InvokeAsync(
                services.Actors.BeginActionAs(), new QuickPurchasePreviewQuestion(supplier, lines, paid), cancellationToken),
            cancellationToken).ConfigureAwait(true);
        // A newer preview started while this one was awaited, so this result is stale and dropped.
        if (generation != previewGeneration) return;
        preview = outcome.Verdict == GuardVerdict.Executed ? outcome.Result : null;
        // FollowTotal may rewrite paidText; comparing it with the earlier value catches that
        // change.
        string before = paidText;
        FollowTotal();
        Notify(nameof(ShowsCreditTick)); Notify(nameof(CreditTickText));
        RaiseSentence();
        if (!string.Equals(before, paidText, StringComparison.Ordinal)) SchedulePreview();   // The tick flipped: the preview follows it.
    }

    /// <summary>Escape on the page: only ever asks first; refused while a save is actually running.</summary>
    public bool Cancel()
    {
        // Refused while done or saving. An open dialog is closed, topmost first. With nothing
        // typed, false is returned.
        if (isDone || busy) return false;
        if (IsAnyDialogOpen) { CloseDialog(); return true; }
        if (!HasAnythingTyped()) return false;
        // The question gets an empty action to run on agreement.
        LeaveQuestion.Ask(() => { });
        return true;
    }

    /// <summary>Closes the topmost open dialog.</summary>
    public void CloseDialog()
    {
        // Dialogs are closed in a fixed order: the leave question, device capture, supplier,
        // product, customer, then the picker.
        if (LeaveQuestion.IsOpen) { LeaveQuestion.Dismiss(); ScanFocusRequested?.Invoke(this, EventArgs.Empty); return; }
        if (IsDevicesOpen) { services.DeviceCapture!.Dismiss(); return; }
        if (Supplier.IsOpen) { Supplier.RequestClose(); return; }
        if (Product.IsOpen) { Product.Close(); return; }
        if (Customer.IsOpen) { Customer.Close(); return; }
        // On the picker, the first Escape clears its filter, and only when there is no filter to
        // clear does it close.
        if (whichOne is { IsOpen: true } picker && !picker.ClearFilter()) picker.Close();
    }

    NavigationDestination IDraftSource.Destination => NavigationDestination.PurchasesQuick;

    private bool HoldsDraft => !isDone && !busy && HasAnythingTyped();

    /// <summary>
    /// A supplier dialog with unsaved edits makes the page dirty even when no purchase is typed.
    /// </summary>
    bool IDraftSource.IsDirty => HoldsDraft || Supplier.IsDirty;

    void IDraftSource.AskToLeave(Action proceed)
    {
        // The supplier dialog asks first. Once it lets go, the page asks its own question only if
        // a purchase is still held.
        if (Supplier.IsDirty) { Supplier.AskToLeave(() => { if (HoldsDraft) LeaveQuestion.Ask(proceed); else proceed(); }); return; }
        LeaveQuestion.Ask(proceed);
    }

    private void ClearPurchase() => Reset(false, true);

    /// <summary>Starts the next purchase once the current one is done.</summary>
    public void StartAnother()
    {
        // Only a finished purchase can be followed by another; isDone is cleared before the reset.
        if (!isDone) return;
        isDone = false;
        Reset(true, true);
    }

    /// <summary>Opens the saved bill.</summary>
    public bool OpenBill()
    { return isDone && canOpenBill && billUid != Guid.Empty && services.Route!.Invoke(PurchasesIntent.Bill(billUid)); }

    /// <summary>Opens the saved receipt.</summary>
    public bool OpenReceipt()
    { return isDone && canOpenReceipt && receiptUid != Guid.Empty && services.Route!.Invoke(PurchasesIntent.Receipt(receiptUid)); }

    /// <summary>Texts, scan modes and price boxes follow the culture.</summary>
    protected override void Resolve()
    {
        // Labels are rebuilt in the current culture, and the save key's label is added from the
        // page keys.
        Dictionary<string, string> words = QuickPurchaseStringKeys.Labels.ToDictionary(pair => pair.Key, pair => Localiser.Text(pair.Value));
        EmptyLines.Refresh();
        words["key_save"] = PageKeys.Label(SalesCommand.PageSave);
        Words = words;
        // The chosen scan mode survives the rebuild, defaulting to Steps. First always finds it
        // because both modes are re-added.
        QuickScanMode chosen = selectedScanMode?.Mode ?? QuickScanMode.Steps;
        ScanModes.Clear();
        ScanModes.Add(new QuickScanModeItem(QuickScanMode.Steps, Localiser.Text(QuickPurchaseStringKeys.ScanModeSteps), Localiser.Text(QuickPurchaseStringKeys.ScanModeStepsHint)));
        ScanModes.Add(new QuickScanModeItem(QuickScanMode.KeepScanning, Localiser.Text(QuickPurchaseStringKeys.ScanModeKeep), Localiser.Text(QuickPurchaseStringKeys.ScanModeKeepHint)));
        selectedScanMode = ScanModes.First(item => item.Mode == chosen);
        Supplier.RefreshKeys();
        foreach (ReceiptLineViewModel line in Lines) line.Refresh();
        RaisePrices();
    }

    /// <summary>Loads the suppliers, the pay methods, the accounts and, when this seat may see them, their balances;
    /// whether this seat may change prices; and the shop's business type and variant attributes.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Each load takes a new generation so an older load finishing later can tell that it is
        // stale.
        int mine = ++loadGeneration;
        // The permission is captured before the pool thread runs, so the background read uses this
        // snapshot.
        bool readsBalances = canSeeAccountBalance;
        // The supplier quick-add refresh runs alongside the background read and is awaited below.
        Task standingRead = supplierQuickAdd.RefreshAsync(cancellationToken);
        (IReadOnlyList<QuickSupplier> found, IReadOnlyList<PayMethod> ways, IReadOnlyList<PayAccount> places,
            IReadOnlyList<(Guid Account, Money Held)> held) = await Task.Run(() =>      // OFF the UI thread.
            {
                IReadOnlyList<PayAccount> accounts = services.Sources.Accounts();
                IReadOnlyList<(Guid Account, Money Held)> balances = readsBalances
                    ? [.. accounts.Select(account => (account.Uid, services.Sources.Balance(account)))]
                    : [];
                return (services.Sources.Suppliers(), services.Sources.Methods(), accounts, balances);
            }, cancellationToken).ConfigureAwait(true);
        // Without a price carry-forward this computer changes no prices.
        bool mayChangePrices = services.Prices is { } prices
            && await prices.ThisComputerMayChangePricesAsync(cancellationToken).ConfigureAwait(true);
        // The refresh is awaited even when this load has gone stale.
        await standingRead.ConfigureAwait(true);
        // A newer load has started, so this one stops before touching any list.
        if (mine != loadGeneration) return;
        FillSuppliers(found);
        Notify(nameof(SupplierActionText));
        Notify(nameof(CanAddSupplier));
        priceContext.ThisComputerMayChange = mayChangePrices;
        foreach (ReceiptLineViewModel line in Lines) line.RefreshPrices();
        RaisePrices();
        ScheduleLotReads();
        Methods.Clear();
        foreach (PayMethod method in ways) Methods.Add(new PayMethodItem(method));
        allAccounts.Clear();
        allAccounts.AddRange(places);
        accountBalances.Clear();
        // Balances are stored as formatted text keyed by account Uid.
        foreach ((Guid account, Money amount) in held) accountBalances[account] = formatter.Amount(amount);
        // The method is reset to the first before RefillAccounts, because the accounts shown
        // depend on it.
        selectedMethod = Methods.Count > 0 ? Methods[0] : null;
        RefillAccounts();
        BuildOptions();
        Notify(nameof(HasMethods)); Notify(nameof(SelectedMethod));

        // The business type is read separately and applied only if this load is still the current
        // one.
        BusinessType businessType = await Task.Run(() => services.Sources.ShopBusinessType(), cancellationToken).ConfigureAwait(true);
        if (mine == loadGeneration) Product.ShopBusinessType = businessType;
        Task? nothing = null;
        // ReadShopVariantAttributes may hand back a task through the ref; it is awaited only when
        // one was set.
        ReadShopVariantAttributes(mine, cancellationToken, ref nothing);
        if (nothing is not null) await nothing.ConfigureAwait(true);
    }

    /// <summary>On coming back to the page: reloads the lists and refocuses the scan box.</summary>
    public void OnShown(bool firstTime)
    {
        // Registration happens on any show where none is held, since OnHidden disposes it.
        draftRegistration ??= draftLeave?.Register(this);
        if (firstTime) return;
        // PaidRule is re-raised when the formatter profile changed while the page was away.
        if (paidRuleProfile is not null && paidRuleProfile != formatter.Profile) Notify(nameof(PaidRule));
        // The reload is not awaited, so the scan box gets focus at once.
        _ = LoadAsync();
        ScanFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    public void OnHidden()
    {
        draftRegistration?.Dispose();
        draftRegistration = null;
        // stepEnding decides, given whether work is still running, whether and when EndPurchase
        // runs.
        stepEnding.Hidden(IsOperationRunning, EndPurchase);
    }

    public bool MayBeShownAgain => stepEnding.MayBeShownAgain;

    /// <summary>
    /// A product dialog that is still busy counts as running work, as well as an open one.
    /// </summary>
    private bool IsOperationRunning => busy || Supplier.IsOpen || Product.IsOpen || Product.IsBusy;

    private void EndPurchase()
    {
        LeaveQuestion.Dismiss();
        services.DeviceCapture?.Release();
        isDone = false;
        // A background scan finishing after the going-away must not reopen the product dialog.
        scanGeneration++;                           // A background scan finishing after the going-away must not reopen the product dialog.
        Reset(false, false);
        selectedMethod = Methods.Count > 0 ? Methods[0] : null;
        // The account is cleared so RefillAccounts picks the first one instead of keeping the old
        // choice.
        selectedAccount = null;
        RefillAccounts();
        BuildOptions();
        Notify(nameof(HasMethods)); Notify(nameof(SelectedMethod));
        RaiseDialogs();
    }

    /// <summary>Re-fills the seller list after a new supplier was written.</summary>
    private void ReloadSuppliers()
    { FillSuppliers(services.Sources.Suppliers()); }

    /// <summary>Puts the sellers into the picker, each marked as a supplier or a customer.</summary>
    private void FillSuppliers(IReadOnlyList<QuickSupplier> found)
    {
        // Customers are tagged with a positive tone and suppliers with an info tone, each with its
        // localised label.
        suppliers.Clear();
        suppliers.AddRange(found);
        SupplierOptions.Clear();
        string supplier = Localiser.Text(QuickPurchaseStringKeys.SellerSupplier), customer = Localiser.Text(QuickPurchaseStringKeys.SellerCustomer);
        foreach (QuickSupplier row in suppliers)
            SupplierOptions.Add(row.IsCustomer
                ? new PickerOption(row.Uid, row.Name, row.Phone, null, string.Empty, false, false, customer, StatusTone.Positive, false)
                : new PickerOption(row.Uid, row.Name, row.Phone, null, string.Empty, false, false, supplier, StatusTone.Info, false));
    }

    /// <summary>
    /// Lists the accounts for the selected method using the same code-matching fallback as
    /// BuildOptions. The previous choice is kept when its Uid is still listed; otherwise the first
    /// account, or null, is chosen.
    /// </summary>
    private void RefillAccounts()
    {
        // The selection is captured before Accounts is cleared, because clearing the list does not
        // change it.
        PayAccountItem? keep = selectedAccount;
        Accounts.Clear();
        if (selectedMethod is { } method)
        {
            IEnumerable<PayAccount> matching = allAccounts.Where(account => account.Code == method.Method.AccountCode);
            foreach (PayAccount account in matching.Any() ? matching : allAccounts)
                Accounts.Add(new PayAccountItem(account));
        }
        selectedAccount = keep is not null && Accounts.Any(item => item.Account.Uid == keep.Account.Uid)
            ? Accounts.First(item => item.Account.Uid == keep.Account.Uid)
            : Accounts.Count > 0 ? Accounts[0] : null;
        Notify(nameof(SelectedAccount));
        Notify(nameof(ShowsAccounts));
        Notify(nameof(AccountBalanceLine));
        Notify(nameof(HasAccountBalanceLine));
    }
}

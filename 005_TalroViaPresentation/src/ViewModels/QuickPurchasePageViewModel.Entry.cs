/*
 * Drives the entry form for a quick supplier purchase. It handles supplier choice, seller identity
 * and device-seller declarations, the paid amount and payment method, dialog layout, the finished
 * state and barcode scanning. Most properties are computed from a few private fields, so each
 * setter raises change notices for every property that reads the field it changes. Choosing a
 * supplier resets all seller-specific input, then refreshes the summary and starts a preview. The
 * completeness checks set their messages as a side effect and return whether the input passed. The
 * scan path uses a generation counter to drop results that arrive after a newer scan began.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Input;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Quantities;
using TalroVia.Core.Search;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;
using QuickPurchaseKeys = TalroVia.Presentation.Localisation.QuickPurchaseStringKeys;
using PackKeys = TalroVia.Presentation.Localisation.PurchasePackStringKeys;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Create one supplier bill, or put it off.
/// </summary>
public sealed partial class QuickPurchasePageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IPageKeepGate, IDraftSource
{
    public QuickCustomerDialogViewModel Customer { get; }

    public bool CanAddCustomer => canAddCustomer;

    /// <summary>
    /// Without the permission the text is empty, so the add-customer action has no label to show.
    /// </summary>
    public string CustomerActionText =>
        canAddCustomer ? Localiser.Text(QuickPurchaseKeys.AddCustomer) : string.Empty;

    public bool CanCreateProduct => canCreateProduct;

    public string CreateProductFormat => canCreateProduct ? Words["create_product"] : string.Empty;

    public string CreateProductHint => canCreateProduct ? Words["create_product_hint"] : string.Empty;

    public bool IsForm => !isDone;

    public bool IsDone => isDone;

    /// <summary>
    /// Derived from the built text, so the supplier lookup runs on every read.
    /// </summary>
    public bool HasSupplierTerms => SupplierTermsLine.Length > 0;

    public string SupplierTermsLine
    {
        get
        {
            // A selection whose key is not a Guid counts as no supplier, and no terms line is
            // shown.
            if (selectedSupplier?.Key is not Guid uid)
            {
                return string.Empty;
            }
            QuickSupplier supplier = suppliers.FirstOrDefault(row => row.Uid == uid);
            // Zero or negative terms show nothing; 30 days yields the terms text with the count
            // formatted as 30.
            if (supplier.TermsDays <= 0)
            {
                return string.Empty;
            }
            return Localiser.Text(QuickPurchaseKeys.SupplierTerms, Named(("days", formatter.Count(supplier.TermsDays))));
        }
    }

    public PickerOption? SelectedSupplier
    {
        get => selectedSupplier;
        set
        {
            // Re-selecting the same option returns early, so typed seller details and the preview
            // are not reset for nothing.
            if (Equals(selectedSupplier, value))
            {
                return;
            }
            selectedSupplier = value;
            Notify(nameof(SelectedSupplier));
            Notify(nameof(SupplierTermsLine));
            Notify(nameof(HasSupplierTerms));
            // Details typed for one seller must never carry over to another, so the refusal,
            // messages, CNIC, address and ownership tick are all cleared.
            refusal = string.Empty;
            supplierMessage = string.Empty;
            Notify(nameof(SupplierMessage));
            sellerCnic = string.Empty;
            sellerCnicMessage = string.Empty;
            sellerAddress = string.Empty;
            sellerOwns = false;
            sellerOwnsMessage = string.Empty;
            // ShowsBillNumber is read with the new selection, so a typed bill number is cleared
            // only when the new seller hides the box.
            if (!ShowsBillNumber)
            {
                billNumber = string.Empty;
                Notify(nameof(BillNumber));
            }
            Notify(nameof(ShowsBillNumber));
            Notify(nameof(SellerCnic));
            Notify(nameof(SellerCnicMessage));
            Notify(nameof(ShowsSellerCnic));
            Notify(nameof(SellerCnicOnFile));
            Notify(nameof(SellerCnicIsTyped));
            Notify(nameof(SellerCnicNumber));
            Notify(nameof(SellerCnicNote));
            Notify(nameof(CanSave));
            Notify(nameof(SaveBlockedLine));
            Notify(nameof(HasSaveBlockedLine));
            NotifySellerDevices();
            Notify(nameof(SellerBecomesLine));
            Notify(nameof(HasSellerBecomesLine));
            // RefreshPreviewAsync is not awaited, so the setter returns before the preview
            // finishes.
            RaiseSummary();
            RefreshPreviewAsync();
        }
    }

    /// <summary>
    /// The CNIC box appears only for a seller who is a customer; it needs typing only when no CNIC
    /// is on file.
    /// </summary>
    public bool ShowsSellerCnic => ChosenSeller is { IsCustomer: true };

    public bool SellerCnicOnFile => ChosenSeller is { IsCustomer: true, HasCnic: true };

    public bool SellerCnicIsTyped => ShowsSellerCnic && !SellerCnicOnFile;

    public string SellerCnicNumber =>
        ChosenSeller is { IsCustomer: true } seller ? seller.Cnic : string.Empty;

    public string SellerCnicNote
    {
        get
        {
            if (ChosenSeller is not { IsCustomer: true } seller)
            {
                return string.Empty;
            }
            return Localiser.Text(
                seller.HasCnic ? SellerCnicStringKeys.CnicOnFile : SellerCnicStringKeys.CnicRequiredNote,
                Named(("name", seller.Name)));
        }
    }

    /// <summary>
    /// Counts as missing only while the CNIC must be typed: blank after trimming, or not a
    /// well-formed national ID.
    /// </summary>
    private bool SellerCnicMissing =>
        SellerCnicIsTyped
        && (sellerCnic.Trim().Length == 0 || !CustomerIdentifiers.IsWellFormedNationalId(sellerCnic));

    /// <summary>
    /// Saving needs an idle form, at least one line, a usable seller CNIC, and no library line
    /// flagged by HasLibraryNeedsPrice.
    /// </summary>
    public bool CanSave => !IsBusy && HasLines && !SellerCnicMissing && !HasLibraryNeedsPrice;

    public string SaveBlockedLine
    {
        get
        {
            // Only the CNIC block is explained here; when saving is blocked for being busy or
            // having no lines, this stays empty.
            if (SellerCnicMissing && ChosenSeller is { } seller)
            {
                return Localiser.Text(SellerCnicStringKeys.CnicSaveBlocked, Named(("name", seller.Name)));
            }
            return string.Empty;
        }
    }

    public bool HasSaveBlockedLine => SaveBlockedLine.Length > 0;

    public string SellerCnic
    {
        get => sellerCnic;
        set
        {
            // Null becomes empty, and the old error is cleared while typing, so it returns only at
            // the next completeness check.
            sellerCnic = value ?? string.Empty;
            sellerCnicMessage = string.Empty;
            Notify(nameof(SellerCnic));
            Notify(nameof(SellerCnicMessage));
            Notify(nameof(CanSave));
            Notify(nameof(SaveBlockedLine));
            Notify(nameof(HasSaveBlockedLine));
        }
    }

    public string SellerCnicMessage => sellerCnicMessage;

    public bool HasDeviceLines => Lines.Any(line => line.IsDeviceLine);

    public string SellerCnicRequiredText => SellerCnicIsTyped ? RequiredText : string.Empty;

    public string SellerDevicesNote => AsksSellerDevices ? Words["seller_devices_note"] : string.Empty;

    public bool HasSellerDevicesNote => AsksSellerDevices;

    /// <summary>
    /// The seller address is asked only when device sellers are asked about and the user may keep
    /// CNIC data.
    /// </summary>
    public bool ShowsSellerAddress => AsksSellerDevices && canKeepCnic;

    public string SellerAddress
    {
        get => sellerAddress;
        set
        {
            sellerAddress = value ?? string.Empty;
            Notify(nameof(SellerAddress));
        }
    }

    public bool SellerOwns
    {
        get => sellerOwns;
        set
        {
            sellerOwns = value;
            sellerOwnsMessage = string.Empty;
            Notify(nameof(SellerOwns));
            Notify(nameof(SellerOwnsMessage));
        }
    }

    public string SellerOwnsMessage => sellerOwnsMessage;

    /// <summary>
    /// These properties all hang on HasDeviceLines and the seller choice, so they are raised
    /// together whenever either can change.
    /// </summary>
    private void NotifySellerDevices()
    {
        Notify(nameof(HasDeviceLines));
        Notify(nameof(AsksSellerDevices));
        Notify(nameof(SellerCnicRequiredText));
        Notify(nameof(SellerDevicesNote));
        Notify(nameof(HasSellerDevicesNote));
        Notify(nameof(ShowsSellerAddress));
        Notify(nameof(SellerAddress));
        Notify(nameof(SellerOwns));
        Notify(nameof(SellerOwnsMessage));
    }

    /// <summary>
    /// Returns true when no device-seller declaration is needed. Otherwise it checks both phone and
    /// ownership without stopping at the first failure, so both messages can show at once.
    /// </summary>
    private bool SellerOfDevicesIsComplete()
    {
        if (!AsksSellerDevices || ChosenSeller is not { } seller)
        {
            return true;
        }
        bool complete = true;
        if (seller.Phone.Trim().Length == 0)
        {
            // The phone message is handed to SetFieldMessages together with the current paid
            // message.
            SetFieldMessages(Say(QuickPurchaseKeys.VSellerPhone, ("name", seller.Name)), paidMessage);
            complete = false;
        }
        if (!sellerOwns)
        {
            sellerOwnsMessage = Localiser.Text(QuickPurchaseKeys.VSellerOwns);
            complete = false;
        }
        // Raised even when passing, so the view picks up whatever ownership message is current.
        Notify(nameof(SellerOwnsMessage));
        return complete;
    }

    /// <summary>
    /// Returns true when the CNIC need not be typed. A blank entry gets the required message, a
    /// malformed one gets the format message, and the message is raised only on failure.
    /// </summary>
    private bool SellerCnicIsComplete()
    {
        if (!SellerCnicIsTyped)
        {
            return true;
        }
        string cnic = sellerCnic.Trim();
        if (cnic.Length == 0)
        {
            sellerCnicMessage = Localiser.Text(QuickPurchaseKeys.VCnicRequired);
        }
        else if (!CustomerIdentifiers.IsWellFormedNationalId(cnic))
        {
            sellerCnicMessage = Localiser.Text(QuickPurchaseKeys.VCnic);
        }
        else
        {
            return true;
        }
        Notify(nameof(SellerCnicMessage));
        return false;
    }

    public string SellerBecomesLine =>
        ChosenSeller is { IsCustomer: true } seller
            ? Say(QuickPurchaseKeys.SellerBecomes, ("name", seller.Name))
            : string.Empty;

    public bool HasSellerBecomesLine => SellerBecomesLine.Length > 0;

    /// <summary>
    /// Null when nothing is picked or the picked key is no longer in the loaded supplier list.
    /// </summary>
    private QuickSupplier? ChosenSeller
    {
        get
        {
            if (selectedSupplier?.Key is not Guid uid)
            {
                return null;
            }
            int index = suppliers.FindIndex(row => row.Uid == uid);
            if (index < 0)
            {
                return null;
            }
            return suppliers[index];
        }
    }

    /// <summary>
    /// Picks the supplier key used for reads. It is Guid.Empty with no seller and the picked key
    /// for a plain supplier. A customer seller gives their linked SupplierUid, or Guid.Empty when
    /// they have none yet.
    /// </summary>
    private Guid SupplierForReads()
    {
        if (selectedSupplier?.Key is not Guid uid || ChosenSeller is not { } seller)
        {
            return Guid.Empty;
        }
        if (!seller.IsCustomer)
        {
            return uid;
        }
        return seller.SupplierUid ?? Guid.Empty;
    }

    /// <summary>
    /// With no seller the bill number box shows. Customer sellers and suppliers linked to a
    /// customer hide it.
    /// </summary>
    public bool ShowsBillNumber
    {
        get
        {
            if (ChosenSeller is not { } seller)
            {
                return true;
            }
            return !seller.IsCustomer && !seller.CustomerUid.HasValue;
        }
    }

    public string BillNumber
    {
        get => billNumber;
        set
        {
            billNumber = value ?? string.Empty;
            Notify(nameof(BillNumber));
            Notify(nameof(BarLead));
        }
    }

    /// <summary>
    /// The rule is cached per profile object and rebuilt when the formatter's profile is a
    /// different instance, so a format change yields a fresh rule.
    /// </summary>
    public IInputRule PaidRule
    {
        get
        {
            FormatProfile profile = formatter.Profile;
            if (paidRule is null || !ReferenceEquals(paidRuleProfile, profile))
            {
                paidRule = InputRules.Money(profile, false, true, null, null, false, 0);
                paidRuleProfile = profile;
            }
            return paidRule;
        }
    }

    /// <summary>Whether the purchase asks about the seller of its devices: it carries a device line bought back from a
    /// customer. A supplier who sells new stock owns nothing to declare.</summary>
    public bool AsksSellerDevices => HasDeviceLines && ChosenSeller is { IsCustomer: true };

    /// <summary>Reads the paid box in the business's number format: blank is nothing paid; a negative or unreadable
    /// amount does not read.</summary>
    private bool TryReadPaid(out TalroVia.Core.Monetary.Money paid)
    {
        // A blank box reads as zero in the business currency and succeeds.
        if (paidText.Trim().Length == 0)
        {
            paid = TalroVia.Core.Monetary.Money.Zero(services.Currency);
            return true;
        }

        // Fails on unreadable text and also on a negative amount, even though paid then holds the
        // parsed value.
        return NumericInput.TryParseAmount(paidText, formatter.Profile, services.Currency, out paid) && !paid.IsNegative;
    }

    /// <summary>Whether two paid texts say the same amount — "500" and "500.00", or both blank.</summary>
    private bool SamePaidAmount(string first, string second)
    {
        // An exact trimmed match, including both blank, short-circuits the parse.
        if (string.Equals(first.Trim(), second.Trim(), StringComparison.Ordinal))
        {
            return true;
        }

        // Both must parse and be equal, so "500" and "500.00" match while "500" and "abc" do not.
        return NumericInput.TryParseAmount(first, formatter.Profile, services.Currency, out var one)
            && NumericInput.TryParseAmount(second, formatter.Profile, services.Currency, out var other)
            && one == other;
    }

    public string PaidText
    {
        get => paidText;
        set
        {
            string previous = paidText;
            paidText = value ?? string.Empty;
            // paidTouched is set only by a real change of amount from outside a programmatic set,
            // so reformatting "500" as "500.00" does not mark the box as touched.
            if (!settingPaid && !SamePaidAmount(previous, paidText))
            {
                paidTouched = true;
            }
            Notify(nameof(PaidText));
            refusal = string.Empty;
            paidMessage = string.Empty;
            Notify(nameof(PaidMessage));
            RaiseSummary();
            // Unlike a supplier change, a paid edit schedules the preview rather than starting it
            // at once.
            SchedulePreview();
        }
    }

    public bool UseCredit
    {
        get => useCredit;
        set
        {
            // Unchanged values return early; FollowTotal runs before the notices so they report
            // the adjusted state.
            if (useCredit == value)
            {
                return;
            }
            useCredit = value;
            FollowTotal();
            Notify(nameof(UseCredit));
            RaiseSummary();
            RaiseSentence();
        }
    }

    /// <summary>
    /// Hidden once the purchase is done, or when no credit is on offer.
    /// </summary>
    public bool ShowsCreditTick => !isDone && CreditOffered.ScaledUnits > 0L;

    public string CreditTickText
    {
        get
        {
            if (!ShowsCreditTick)
            {
                return string.Empty;
            }
            // Falls back to a generic supplier word when no supplier title is picked.
            return Say(
                QuickPurchaseKeys.CreditTick,
                ("amount", formatter.Amount(CreditOffered)),
                ("supplier", selectedSupplier?.Title ?? Localiser.Text(QuickPurchaseKeys.SupplierFallback)));
        }
    }

    public string DoneCredit => doneCredit;

    public bool HasDoneCredit => doneCredit.Length > 0;

    public PayMethodItem? SelectedMethod
    {
        get => selectedMethod;
        set
        {
            // Null is ignored, so the list cannot clear the selection; the account list is
            // refilled for the new method before notices go out.
            if (value is null || Equals(selectedMethod, value))
            {
                return;
            }
            selectedMethod = value;
            RefillAccounts();
            Notify(nameof(SelectedMethod));
            RaiseSummary();
        }
    }

    public PayAccountItem? SelectedAccount
    {
        get => selectedAccount;
        set
        {
            if (value is null || Equals(selectedAccount, value))
            {
                return;
            }
            selectedAccount = value;
            Notify(nameof(SelectedAccount));
            Notify(nameof(AccountBalanceLine));
            Notify(nameof(HasAccountBalanceLine));
            RaiseSummary();
        }
    }

    public bool HasMethods => Methods.Count > 0;

    /// <summary>
    /// The account picker appears only when there is a real choice, that is more than one account.
    /// </summary>
    public bool ShowsAccounts => Accounts.Count > 1;

    public string AccountBalanceLine
    {
        get
        {
            // The balance line needs the permission, a selected account and a cached balance for
            // that account; any one missing gives empty text.
            if (!canSeeAccountBalance || selectedAccount is not { } account)
            {
                return string.Empty;
            }
            if (!accountBalances.TryGetValue(account.Account.Uid, out string? balance))
            {
                return string.Empty;
            }
            return Localiser.Text(QuickPurchaseKeys.AccountBalance, Named(("balance", balance)));
        }
    }

    public bool HasAccountBalanceLine => AccountBalanceLine.Length > 0;

    public string ScanText
    {
        get => scanText;
        set
        {
            scanText = value ?? string.Empty;
            Notify(nameof(ScanText));
        }
    }

    public string ChoicesNote => choicesNote;

    public bool HasChoicesNote => choicesNote.Length > 0;

    public bool HasScanChoices => ScanChoices.Count > 0;

    public string Refusal => refusal;

    public bool HasRefusal => refusal.Length > 0;

    public string SupplierMessage => supplierMessage;

    public string PaidMessage => paidMessage;

    public string RequiredText => Localiser.Text(CommonStringKeys.Required);

    public DraftLeaveQuestion LeaveQuestion { get; }

    public bool IsLeaveOpen => LeaveQuestion.IsOpen;

    public string BarLead =>
        HasAnythingTyped() ? Localiser.Text(PurchasesStringKeys.EditorUnsaved) : string.Empty;

    public bool IsBusy => busy;

    public bool HasLines => Lines.Count > 0;

    public bool HasNoLines => Lines.Count == 0;

    public string LinesText => formatter.Count(Lines.Count);

    /// <summary>
    /// Pieces are shown only when SingleUnit returns a unit, so quantities in different units are
    /// never summed.
    /// </summary>
    public bool ShowsPieces => Lines.Count > 0 && SingleUnit() is not null;

    public string PiecesText
    {
        get
        {
            Unit? unit = SingleUnit();
            if (unit is null)
            {
                return string.Empty;
            }
            return formatter.QuantityPlain(TotalQuantity(unit));
        }
    }

    /// <summary>
    /// The total needs both cost visibility and at least one line.
    /// </summary>
    public bool ShowsTotal => showsCost && Lines.Count > 0;

    public string TotalText => ShowsTotal ? formatter.Amount(Totals().Total) : string.Empty;

    public string Sentence => BuildSentence();

    public bool HasSentence => Sentence.Length > 0;

    public string BalanceSentence => BuildBalanceSentence(out _);

    public bool HasBalanceSentence => BalanceSentence.Length > 0;

    /// <summary>
    /// The balance sentence is built a second time here to get its tone; with no sentence the tone
    /// is Positive.
    /// </summary>
    public InlineNoticeTone BalanceTone =>
        BuildBalanceSentence(out InlineNoticeTone tone).Length > 0 ? tone : InlineNoticeTone.Positive;

    public bool IsAnyDialogOpen =>
        Supplier.IsOpen
        || Product.IsOpen
        || Customer.IsOpen
        || whichOne?.IsOpen == true
        || LeaveQuestion.IsOpen
        || IsDevicesOpen;

    public IDeviceCapturePanel? DeviceCapture => services.DeviceCapture;

    public bool IsDevicesOpen => DeviceCapture is { IsOpen: true };

    /// <summary>
    /// The supplier and device panels sit at the inline end; every other dialog is centred.
    /// </summary>
    public ModalDialogPlacement DialogPlacement =>
        Supplier.IsOpen || IsDevicesOpen ? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;

    public double DialogWidth
    {
        get
        {
            // Checked in priority order: supplier or devices 640, product 800, the which-one
            // choice 560, and anything else (customer, leave question) 520.
            if (Supplier.IsOpen || IsDevicesOpen)
            {
                return 640d;
            }
            if (Product.IsOpen)
            {
                return 800d;
            }
            if (whichOne?.IsOpen == true)
            {
                return 560d;
            }
            return 520d;
        }
    }

    public bool DialogFillsCard => Supplier.IsOpen || IsDevicesOpen;

    public string DialogAccessibleName
    {
        get
        {
            if (Supplier.IsOpen)
            {
                return Supplier.Title;
            }
            if (IsDevicesOpen)
            {
                // IsDevicesOpen is true only when DeviceCapture is non-null, so the dereference
                // follows that check.
                return services.DeviceCapture!.Title;
            }
            if (Product.IsOpen)
            {
                return Product.Title;
            }
            if (Customer.IsOpen)
            {
                return Words["nc_title"];
            }
            if (whichOne is { IsOpen: true } choice)
            {
                return choice.Title;
            }
            // With nothing else open this falls back to the leave question's title, or empty when
            // it has no dialog.
            return LeaveQuestion.Dialog?.Title ?? string.Empty;
        }
    }

    public string DoneAdded => doneAdded;

    public string DoneBalance => doneBalance;

    public bool HasDoneBalance => doneBalance.Length > 0;

    public string DoneWarning => doneWarning;

    public bool HasDoneWarning => doneWarning.Length > 0;

    public bool CanOpenBill => canOpenBill;

    public bool CanOpenReceipt => canOpenReceipt;

    /// <summary>
    /// Handles a scan by trying a receipt pack first, then a barcode product search. It adds a
    /// product when the match is clear and lists choices otherwise.
    /// </summary>
    public async Task SubmitScanAsync(CancellationToken cancellationToken = default)
    {
        string text = scanText.Trim();
        // The counter is bumped before any await; each later check compares against it, so a newer
        // submit makes this one stop.
        int generation = ++scanGeneration;
        ClearScan();
        if (text.Length == 0 || isDone)
        {
            return;
        }

        // The pack lookup runs off the UI thread; ConfigureAwait(true) resumes on the captured
        // context so later updates touch bound state there.
        ReceiptPackScan? pack = await Task.Run(
            () => services.Sources.ScanPackAsync(text, cancellationToken),
            cancellationToken).ConfigureAwait(true);
        if (pack is not null)
        {
            if (generation != scanGeneration)
            {
                return;
            }
            // Archived or never-bought packs are refused with a message; otherwise the pack's
            // product is added with its unit code.
            if (pack.IsArchived)
            {
                SayScan(Localiser.Text(PackKeys.ScanArchived));
                return;
            }
            if (!pack.IsBought)
            {
                SayScan(Localiser.Text(PackKeys.ScanNotBought));
                return;
            }
            await AddProductAsync(pack.ProductUid, false, pack.UnitCode, true, null, cancellationToken);
            return;
        }
        if (generation != scanGeneration)
        {
            return;
        }

        // No pack matched, so fall back to a barcode search as the acting user.
        UserActor searcher = services.Actors.BeginActionAs();
        GuardedOutcome<ProductSearchResult> outcome = await Task.Run(
            () => services.Search.InvokeAsync(
                searcher,
                new ProductSearchRequest(
                    text,
                    false,
                    9,
                    ProductSearchMode.Barcode,
                    false,
                    default(CustomerGroupDiscount),
                    ProductSearchScope.All,
                    null,
                    false,
                    false,
                    null,
                    null),
                cancellationToken),
            cancellationToken).ConfigureAwait(true);
        if (generation != scanGeneration)
        {
            return;
        }
        // Any verdict other than Executed shows its guard text and adds nothing.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            SayScan(GuardText(outcome.Verdict));
            return;
        }

        // A null hit list is treated as empty.
        IReadOnlyList<ProductHit> hits = outcome.Result.Hits ?? Array.Empty<ProductHit>();
        if (hits.Count == 0)
        {
            await NoProductMatchedAsync(text, generation, cancellationToken, false);
            return;
        }
        // A product is added at once for one unambiguous hit, or when the top hit is Exact. For
        // example, three hits led by an Exact match add that first hit, flagged as exact.
        if ((hits.Count == 1 && !hits[0].GtinFormsAmbiguous) || hits[0].MatchTier == SearchMatchTier.Exact)
        {
            await AddProductAsync(hits[0].Uid, false, null, hits[0].MatchTier == SearchMatchTier.Exact, null, cancellationToken);
            return;
        }

        // Otherwise up to eight hits become picker choices for the user.
        foreach (ProductHit hit in hits.Take(8))
        {
            ScanChoices.Add(new PickerOption(hit.Uid, hit.Name, hit.Sku, null, "", false, false, "", StatusTone.Neutral, false));
        }
        // The note appears when hits exceed eight or the search itself reported truncation.
        if (hits.Count > 8 || outcome.Result.Truncated)
        {
            choicesNote = Words["scan_truncated"];
            Notify(nameof(ChoicesNote));
            Notify(nameof(HasChoicesNote));
        }
        Notify(nameof(HasScanChoices));
    }

    public async Task ChooseScanAsync(Guid productUid, CancellationToken cancellationToken = default)
    {
        // Clears the choice list, then adds the chosen product with no unit code and not flagged
        // as exact.
        ClearScan();
        await AddProductAsync(productUid, false, null, false, null, cancellationToken);
    }
}

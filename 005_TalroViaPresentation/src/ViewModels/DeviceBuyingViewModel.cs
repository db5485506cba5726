/*
 * Drives the panel for buying a device in, either from a supplier or from one of the shop's
 * customers. It holds the picked seller, the CNIC, address and ownership inputs, the bill number,
 * the paid amount, the payment option and an open purchase order. LoadAsync reads sellers and
 * payment methods off the UI thread, and LoadOrdersAsync reads the chosen supplier's open orders;
 * each uses a version counter so only its latest call writes results. The host passes the running
 * total to SetTotal, which fills the paid box until the user edits it. Before saving, the host
 * calls Validate and then ResolveSellerAsync, and reads BillNumberToSend, NoteToSend and PayWith.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using FluentIcons.Common;

using TalroVia.Application.Customers;
using TalroVia.Application.Parties;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Suppliers;

using TalroVia.Presentation.Views;
namespace TalroVia.Presentation.ViewModels;

/// <summary>The buy box where a device comes in - from a supplier or from a customer.</summary>
[EditionFeature(Feature.PointOfSale)]
public sealed partial class DeviceBuyingViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly IDeviceBuying buying;
    private readonly IPermissionSet permissions;
    /// <summary>
    /// Optional. When it is null, CanAddSupplier is false and SupplierActionText is empty.
    /// </summary>
    private readonly SupplierQuickAdd? supplierQuickAdd;

    /// <summary>
    /// Every service except the supplier quick-add is required, and a null one throws
    /// ArgumentNullException before any state is set.
    /// </summary>
    public DeviceBuyingViewModel(

        ILocaliser localiser,
        IValueFormatter formatter,
        IDeviceBuying buying,
        IPermissionSet permissions,
        IActorSource actors,
        SupplierQuickAdd? supplierQuickAdd)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(buying);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(actors);

        this.localiser = localiser;
        this.formatter = formatter;
        this.buying = buying;
        this.permissions = permissions;
        this.supplierQuickAdd = supplierQuickAdd;
        Localiser = localiser;
        Affix = MoneyAffix.From(formatter);
        // The total starts at zero in the profile's currency, so TotalLine and OwedLine can be
        // read before the host first calls SetTotal.
        total = Money.Zero(formatter.Profile.Currency);

        // The customer dialog receives the create, edit and load-for-edit operations of the buying
        // service, so customers are written through the same service that lists sellers.
        Customer = new DeviceCustomerDialogViewModel(
            localiser,
            actors,
            buying.NewCustomer,
            buying.EditCustomer,
            buying.CustomerForEdit);

        // A customer created in the dialog is reloaded and picked as the seller. The returned task
        // is discarded, so the reload runs without the event waiting for it.
        Customer.Created += (_, created) => _ = ChooseSellerAsync(created.CustomerUid);
        // An edited customer is refreshed in place, and whatever was typed in the form below is
        // kept.
        Customer.Edited += (_, edited) => _ = RefreshSellerAsync(edited.CustomerUid);
        // At this point the lists are empty, so Resolve only fills the label texts.
        Resolve();
    }

    /// <summary>
    /// Raised by the SelectedSeller setter and after RefreshSellerAsync, but not when a load or
    /// Reset writes the pick directly.
    /// </summary>
    public event EventHandler? SellerChanged;

    /// <summary>Raised when an order is picked or dropped.</summary>
    public event EventHandler<DeviceOrderChoice?>? OrderChosen;

    /// <summary>Raised when something the caller's live total depends on changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Asks the host to open the supplier quick-add, with what was typed in the seller box.</summary>
    public event EventHandler<string>? AddSupplierRequested;

    public ILocaliser Localiser { get; }

    public DeviceCustomerDialogViewModel Customer { get; }

    public MoneyAffix Affix { get; }

    /// <summary>
    /// Read on each access, so it follows the current language without waiting for Resolve.
    /// </summary>
    public string RequiredText => localiser.Text(CommonStringKeys.Required);

    /// <summary>
    /// This label and the ones below it are written only by Resolve, so they change language when
    /// Resolve runs again.
    /// </summary>
    public string Heading { get; private set; } = string.Empty;

    public string FromLabel { get; private set; } = string.Empty;

    public string SellerPlaceholder { get; private set; } = string.Empty;

    public string SellerNone { get; private set; } = string.Empty;

    public string SellerClear { get; private set; } = string.Empty;

    public string CnicLabel { get; private set; } = string.Empty;

    public string CnicHint { get; private set; } = string.Empty;

    public string AddressLabel { get; private set; } = string.Empty;

    public string AddressHint { get; private set; } = string.Empty;

    public string OwnsLabel { get; private set; } = string.Empty;

    public string DevicesNote { get; private set; } = string.Empty;

    public string BillLabel { get; private set; } = string.Empty;

    public string PaidLabel { get; private set; } = string.Empty;

    public string PaidHint { get; private set; } = string.Empty;

    public string HowLabel { get; private set; } = string.Empty;

    public string NoMethodText { get; private set; } = string.Empty;

    public string OrderLabel { get; private set; } = string.Empty;

    public string OrderPlaceholder { get; private set; } = string.Empty;

    public string OrderNone { get; private set; } = string.Empty;

    public string OrderClear { get; private set; } = string.Empty;

    /// <summary>Switched on while the session runs in this box - other boxes leave the panel out.</summary>
    public bool IsActive
    {
        get => active;
        set
        {
            // Setting the same value raises no notifications.
            if (active == value) return;

            active = value;
            Notify(nameof(IsActive));
            // ShowsOrder includes the active flag, so the order row appears or hides as soon as
            // the panel is switched on or off.
            Notify(nameof(ShowsOrder));
            Notify(nameof(ShowsOrderHint));
        }
    }

    /// <summary>
    /// Holds the raw seller rows behind SellerOptions, in the same order. Each picker key is a
    /// seller uid that is looked up in this list.
    /// </summary>
    private readonly List<SellerChoice> sellers = [];

    /// <summary>
    /// Rebuilt from sellers by BuildSellerOptions, which creates new option objects each time. For
    /// that reason a pick is restored by uid, not by reference.
    /// </summary>
    public ObservableCollection<PickerOption> SellerOptions { get; } = [];

    /// <summary>The seller picked, with what came of it - null until one is picked.</summary>
    public SellerChoice? ChosenSeller
    {
        get
        {
            // No pick, or a key that is not a Guid, reads as no seller.
            if (selectedSeller?.Key is not Guid uid) return null;

            // A pick whose uid is no longer among the loaded rows also yields null.
            var index = sellers.FindIndex(row => row.Uid == uid);

            return index < 0 ? null : sellers[index];
        }
    }

    /// <summary>Whether PII may be kept and this role may keep it on the customer.</summary>
    public bool CanKeepCnic => offersCustomers
        && permissions.Has(Permissions.CustomerEdit)
        && permissions.Has(Permissions.CustomerViewPii);

    /// <summary>Whether the picked seller is a customer.</summary>
    public bool IsCustomerBought => ChosenSeller is { IsCustomer: true };

    /// <summary>
    /// Needs three things: a customer seller, a dialog that offers editing, and all three customer
    /// permissions checked by MayChangeCustomers.
    /// </summary>
    public bool CanEditSeller => IsCustomerBought && Customer.IsEditAvailable && MayChangeCustomers;

    /// <summary>Edit or remove customers at all.</summary>
    public bool MayChangeCustomers => permissions.Has(Permissions.CustomerEdit)
        && permissions.Has(Permissions.CustomerCreate)
        && permissions.Has(Permissions.CustomerViewPii);

    /// <summary>The name the menu shows - who would be changed.</summary>
    public string SellerEditName => ChosenSeller is { IsCustomer: true } seller
        ? localiser.Text(DeviceBuyingStringKeys.SellerEdit, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = seller.Name,
        })
        : string.Empty;

    /// <summary>
    /// Completes at once without doing anything unless the picked seller is a customer this user
    /// may edit. Otherwise it opens the dialog on that customer's uid.
    /// </summary>
    public Task EditSellerAsync()
        => CanEditSeller && ChosenSeller is { IsCustomer: true } seller
            ? Customer.BeginEditAsync(seller.Uid)
            : Task.CompletedTask;

    /// <summary>Whether the seller's CNIC is already on file - show it, and there is nothing to ask.</summary>
    public bool CnicOnFile => ChosenSeller is { IsCustomer: true, HasCnic: true };

    /// <summary>Whether there is a CNIC to take - only when there is none on file.</summary>
    public bool CnicIsTyped => IsCustomerBought && !CnicOnFile;

    /// <summary>The CNIC on file - empty for a seller who is not a customer.</summary>
    public string CnicNumber => ChosenSeller is { IsCustomer: true } seller ? seller.Cnic : string.Empty;

    /// <summary>
    /// Chooses between the on-file note and the required note by whether the customer has a CNIC,
    /// and puts the customer's name into the text.
    /// </summary>
    public string CnicNote => ChosenSeller is { IsCustomer: true } seller
        ? localiser.Text(
            seller.HasCnic ? SellerCnicStringKeys.CnicOnFile : SellerCnicStringKeys.CnicRequiredNote,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = seller.Name })
        : string.Empty;

    public bool CanAddSupplier => supplierQuickAdd is not null && supplierQuickAdd.IsOffered;

    public string SupplierActionText => supplierQuickAdd?.ActionText ?? string.Empty;

    /// <summary>
    /// Raises nothing when the quick-add is not offered. A null typed text is passed on as an empty
    /// string.
    /// </summary>
    public void RequestAddSupplier(string typed)
    {
        if (CanAddSupplier)
        {
            AddSupplierRequested?.Invoke(this, typed ?? string.Empty);
        }
    }

    /// <summary>
    /// Needs customers offered by the last seller load, an available dialog and the create
    /// permission.
    /// </summary>
    public bool CanAddCustomer => offersCustomers
        && Customer.IsAvailable
        && permissions.Has(Permissions.CustomerCreate);

    public string CustomerActionText => CanAddCustomer
        ? localiser.Text(DeviceBuyingStringKeys.AddCustomer)
        : string.Empty;

    /// <summary>Opens the customer form with the seller box's text.</summary>
    public void RequestAddCustomer(string? typed = null)
    {
        // Opening the form is silently refused when adding customers is not allowed.
        if (!CanAddCustomer) return;

        Customer.Begin(typed ?? string.Empty);
        // An empty property name, under the usual property-change convention, asks bindings to
        // re-read every property. This picks up the dialog state and the action texts.
        Notify(string.Empty);
    }

    /// <summary>
    /// Loads and resets write this field directly, which restores a pick without wiping the typed
    /// fields the setter clears.
    /// </summary>
    private PickerOption? selectedSeller;

    /// <summary>The seller - text boxes below change for this one.</summary>
    public PickerOption? SelectedSeller
    {
        get => selectedSeller;
        set
        {
            // Picking the same option again keeps everything typed below.
            if (Equals(selectedSeller, value)) return;

            selectedSeller = value;
            // A new seller starts with a blank CNIC, a blank address, no ownership tick and no
            // error messages.
            sellerCnic = string.Empty;
            sellerAddress = string.Empty;
            sellerOwns = false;
            ClearMessages();
            // The bill number survives only when the new pick is still a supplier or no one. A
            // customer buy-back has no bill.
            if (!ShowsBillNumber) billNumber = string.Empty;
            // Bumps the order version, so an order load still running for the previous seller is
            // discarded. It also raises OrderChosen with null if an order had been picked.
            ClearOrders();
            Notify(string.Empty);
            // The host can react here, for example by calling LoadOrdersAsync for a newly picked
            // supplier.
            SellerChanged?.Invoke(this, EventArgs.Empty);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The customer named here would hold store credit - shown the moment one is picked.</summary>
    public string SellerBecomesLine => ChosenSeller is { IsCustomer: true } seller
        ? localiser.Text(
            DeviceBuyingStringKeys.SellerBecomes,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = seller.Name })
        : string.Empty;

    /// <summary>
    /// True only for a customer seller, because the line is empty otherwise.
    /// </summary>
    public bool HasSellerBecomesLine => SellerBecomesLine.Length > 0;

    /// <summary>
    /// Written by Validate, ResolveSellerAsync and SaySeller. It is cleared when the seller changes
    /// and at the start of each validation.
    /// </summary>
    private string sellerMessage = string.Empty;
    public string SellerMessage => sellerMessage;

    /// <summary>The CNIC row shows for a customer seller.</summary>
    public bool ShowsCnic => IsCustomerBought;

    private string sellerCnic = string.Empty;

    /// <summary>Their national ID.</summary>
    public string SellerCnic
    {
        get => sellerCnic;
        set
        {
            // A null value is stored as an empty string. Any edit clears the CNIC error straight
            // away.
            sellerCnic = value ?? string.Empty;
            cnicMessage = string.Empty;
            Notify(nameof(SellerCnic));
            Notify(nameof(CnicMessage));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private string cnicMessage = string.Empty;
    public string CnicMessage => cnicMessage;

    /// <summary>The asterisk after the CNIC - there is one to take, and a sale waits on it.</summary>
    public string CnicRequiredText => CnicIsTyped ? RequiredText : string.Empty;

    /// <summary>Only asked for when the CNIC is, and only where it may be kept.</summary>
    public bool ShowsAddress => ShowsCnic && CanKeepCnic;

    private string sellerAddress = string.Empty;

    public string SellerAddress
    {
        get => sellerAddress;
        set
        {
            // A null value is stored as an empty string. An address is sent only when CanKeepCnic
            // holds and the seller is a customer.
            sellerAddress = value ?? string.Empty;
            Notify(nameof(SellerAddress));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Only a buy-back asks - a supplier who sells new stock owns nothing.</summary>
    public bool AsksSellerOwns => IsCustomerSeller;

    private bool sellerOwns;

    public bool SellerOwns
    {
        get => sellerOwns;
        set
        {
            // Clears the ownership error. Unlike the text boxes, this setter does not raise
            // Changed.
            sellerOwns = value;
            ownsMessage = string.Empty;
            Notify(nameof(SellerOwns));
            Notify(nameof(OwnsMessage));
        }
    }

    private string ownsMessage = string.Empty;
    public string OwnsMessage => ownsMessage;

    public bool ShowsDevicesNote => IsCustomerSeller;

    /// <summary>A supplier's bill number - a buy-back from a customer asks for none.</summary>
    public bool ShowsBillNumber => !IsCustomerSeller;

    /// <summary>
    /// Sent only while ShowsBillNumber holds. It survives a switch between suppliers.
    /// </summary>
    private string billNumber = string.Empty;

    public string BillNumber
    {
        get => billNumber;
        set
        {
            billNumber = value ?? string.Empty;
            Notify(nameof(BillNumber));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The cached money rule, together with the profile object it was built for.
    /// </summary>
    private IInputRule? paidRule;
    private FormatProfile? paidRuleProfile;

    /// <summary>Money as the profile writes it.</summary>
    public IInputRule PaidRule
    {
        get
        {
            var profile = formatter.Profile;

            // The profile is compared by reference, so any new profile object rebuilds the rule,
            // even one with the same settings.
            if (paidRule is null || !ReferenceEquals(paidRuleProfile, profile))
            {
                // Zero is allowed, since paying nothing now is valid. Validate then asks for a
                // payment option only when the amount is above zero.
                paidRule = Application.Input.InputRules.Money(profile, allowZero: true);
                paidRuleProfile = profile;
            }

            return paidRule;
        }
    }

    /// <summary>Whether the chosen seller is one of the shop's customers rather than a supplier.</summary>
    public bool IsCustomerSeller =>
        selectedSeller is { Key: Guid uid } && sellers.Any(seller => seller.Uid == uid && seller.IsCustomer);

    /// <summary>Reads the paid box as money in the business's format; blank or unreadable text reads as nothing.</summary>
    private bool TryReadPaid(out Money paid)
    {
        // The out value is zero whenever the result is false, so callers can read it either way.
        paid = Money.Zero(formatter.Profile.Currency);
        // A blank box returns false without being parsed. Validate treats that as invalid, while
        // OwedLine treats it as zero paid.
        return paidText.Trim().Length > 0 && formatter.TryParseAmount(paidText, out paid);
    }

    /// <summary>Whether two texts read as the same amount, however each is written ("5000" and "5,000.00").</summary>
    private bool SamePaidAmount(string first, string second) =>
        formatter.TryParseAmount(first, out var a) && formatter.TryParseAmount(second, out var b) && a == b;

    /// <summary>
    /// Written by the setter and also directly by FollowTotal and Reset.
    /// </summary>
    private string paidText = string.Empty;

    /// <summary>How much is paid now.</summary>
    public string PaidText
    {
        get => paidText;
        set
        {
            // The previous text is kept so the touched check can compare amounts, not strings.
            var was = paidText;
            paidText = value ?? string.Empty;

            // Only an edit that changes the amount marks the box as touched. For example,
            // rewriting "5,000" as "5000" does not. settingPaid is true only while FollowTotal
            // writes, so that write echoed back through this setter is not taken as the user's own
            // edit.
            if (!settingPaid && !SamePaidAmount(was, paidText)) paidTouched = true;

            paidMessage = string.Empty;
            Notify(nameof(PaidText));
            Notify(nameof(PaidMessage));
            // The owed line depends on the paid amount, so the sentence is re-announced.
            // RaiseSentence raises Changed as well, which means Changed fires twice for one edit.
            RaiseSentence();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// False when no payment methods were loaded, or when BuildPayOptions found nothing to list.
    /// </summary>
    public bool HasMethods => PayOptions.Count > 0;

    /// <summary>
    /// Once set, the paid box stops following the total. Only Reset clears it.
    /// </summary>
    private bool paidTouched;
    private bool settingPaid;

    private string paidMessage = string.Empty;
    public string PaidMessage => paidMessage;

    /// <summary>
    /// Raw methods and accounts from the last load, kept so that BuildPayOptions can rerun on Reset
    /// or Resolve.
    /// </summary>
    private readonly List<DeviceBuyingMethod> methods = [];
    private readonly List<DeviceBuyingAccount> accounts = [];

    /// <summary>Each method, with each account it could be paid out of - all accounts when none matches its code.</summary>
    public ObservableCollection<DeviceBuyOption> PayOptions { get; } = [];

    /// <summary>
    /// Overwritten by BuildPayOptions, which resets it to the first option.
    /// </summary>
    private DeviceBuyOption? selectedOption;

    public DeviceBuyOption? SelectedOption
    {
        get => selectedOption;
        set
        {
            // A null value is ignored, so a picker that clears its own selection cannot leave the
            // panel without a payment option.
            if (value is null || Equals(selectedOption, value)) return;

            selectedOption = value;
            paidMessage = string.Empty;
            Notify(nameof(SelectedOption));
            Notify(nameof(PaidMessage));
            RaiseSentence();
        }
    }

    // -- the order ----------------------------------------------------------

    private IReadOnlyList<DeviceOrderChoice> orders = [];

    /// <summary>A customer keeps what they sold out, so an order buys nothing off them - only a supplier.</summary>
    public bool ShowsOrder => active
        && OrderOptions.Count > 0
        && !IsCustomerSeller
        && permissions.Has(Permissions.PurchaseReceive);

    public ObservableCollection<PickerOption> OrderOptions { get; } = [];

    private PickerOption? selectedOrder;

    /// <summary>
    /// Raises OrderChosen with the matching order, which is null when the pick was cleared or no
    /// longer matches a loaded order.
    /// </summary>
    public PickerOption? SelectedOrder
    {
        get => selectedOrder;
        set
        {
            if (Equals(selectedOrder, value)) return;

            selectedOrder = value;
            Notify(nameof(SelectedOrder));
            Notify(nameof(OrderHint));
            Notify(nameof(ShowsOrderHint));
            OrderChosen?.Invoke(this, ChosenOrder);
        }
    }

    /// <summary>The order the picked row stands for - null until one is picked.</summary>
    public DeviceOrderChoice? ChosenOrder
    {
        get
        {
            // No pick, or a key that is not a Guid, reads as no order.
            if (selectedOrder?.Key is not Guid uid) return null;

            return orders.FirstOrDefault(order => order.OrderUid == uid);
        }
    }

    public string OrderHint
    {
        get
        {
            var order = ChosenOrder;

            if (order is null) return string.Empty;

            // Each order line becomes one localised phrase, and the phrases are joined by commas.
            // For example, lines with 3 and 1 still to come give two phrases.
            var lines = string.Join(", ", order.Lines.Select(line => localiser.Text(
                DeviceBuyingStringKeys.OrderLine,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = formatter.Count(line.StillToCome),
                    ["product"] = line.ProductName,
                })));

            return localiser.Text(
                DeviceBuyingStringKeys.OrderHint,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["number"] = order.Number,
                    ["lines"] = lines,
                });
        }
    }

    /// <summary>
    /// True only while the picked row matches a loaded order.
    /// </summary>
    public bool ShowsOrderHint => ChosenOrder is not null;

    // -- the sentence -------------------------------------------------------

    public string TotalLine => localiser.Text(
        DeviceBuyingStringKeys.TotalLine,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["total"] = formatter.Amount(total) });

    public string OwedLine
    {
        get
        {
            // Blank or unreadable paid text counts as zero, so the whole total is shown as owed.
            var paid = TryReadPaid(out var money) ? money : Money.Zero(formatter.Profile.Currency);
            // Clamped at zero. For example, a total of 10,000 with 4,000 paid leaves 6,000 owed,
            // while paying 12,000 leaves nothing.
            var owed = total > paid ? total - paid : Money.Zero(formatter.Profile.Currency);

            // No line is shown when nothing is owed or no seller is picked, because the sentence
            // needs the seller's name.
            if (owed.ScaledUnits <= 0 || ChosenSeller is not { } seller) return string.Empty;

            return localiser.Text(
                DeviceBuyingStringKeys.OwedLine,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["owed"] = formatter.Amount(owed),
                    ["seller"] = seller.Name,
                });
        }
    }

    public bool HasOwedLine => OwedLine.Length > 0;

    /// <summary>
    /// A zero total hides the total line.
    /// </summary>
    public bool ShowsTotal => total.ScaledUnits > 0;

    // -- Loading ------------------------------------------------------------

    /// <summary>Reads the sellers and the ways to pay, keeping the seller already picked.</summary>
    public async Task LoadAsync()
    {
        // The incremented version marks this call; unchecked lets the counter wrap instead of
        // throwing. Any later call makes this one stale.
        var mine = unchecked(++loadVersion);

        // After a profile change the cached rule is stale. Notifying makes the binding read
        // PaidRule again, which rebuilds it.
        if (paidRuleProfile is not null && !ReferenceEquals(paidRuleProfile, formatter.Profile))
        {
            Notify(nameof(PaidRule));
        }

        // Whether customers may be offered as sellers depends on all three permissions, and the
        // result is passed to the seller read.
        var mayOffer = permissions.Has(Permissions.CustomerView)
            && permissions.Has(Permissions.CustomerEdit)
            && permissions.Has(Permissions.SupplierCreate);

        // The quick-add refresh starts before the reads so it runs alongside them.
        var standingRead = supplierQuickAdd?.RefreshAsync() ?? Task.CompletedTask;

        // Both reads run together on the thread pool. ConfigureAwait(true) resumes on the captured
        // context, so the collections below are changed there.
        var (found, payment) = await Task.Run(() => (buying.Sellers(mayOffer), buying.Payment()))
            .ConfigureAwait(true);

        await standingRead.ConfigureAwait(true);

        // A stale load drops its results, but only after the quick-add refresh has finished.
        if (mine != loadVersion) return;

        // The pick is remembered by uid, because rebuilding the options replaces the option
        // objects.
        var uid = selectedSeller?.Key as Guid?;

        offersCustomers = found.OffersCustomers;

        sellers.Clear();
        sellers.AddRange(found.Choices);

        methods.Clear();
        methods.AddRange(payment.Methods);
        accounts.Clear();
        accounts.AddRange(payment.Accounts);

        BuildSellerOptions();
        BuildPayOptions();

        // The seller is reselected through the field, so typed inputs stay. If the seller is no
        // longer listed, the pick becomes null without the setter's clearing.
        selectedSeller = uid is null
            ? null
            : SellerOptions.FirstOrDefault(option => option.Key is Guid id && id == uid.Value);
        Notify(string.Empty);
    }

    /// <summary>The running total and device count the host keeps.</summary>
    public void SetTotal(Money newTotal, int devices)
    {
        // The host owns the total. The paid box follows it unless the user has already changed the
        // amount.
        total = newTotal;
        deviceCount = devices;
        FollowTotal();
        RaiseSentence();
    }

    public int DeviceCount => deviceCount;

    /// <summary>Everything blank again.</summary>
    public void Reset()
    {
        // Fields are written directly, so Reset raises neither SellerChanged, Changed nor
        // OrderChosen.
        selectedSeller = null;
        selectedOrder = null;
        orders = [];
        OrderOptions.Clear();
        billNumber = string.Empty;
        paidText = string.Empty;
        paidTouched = false;
        sellerCnic = string.Empty;
        sellerAddress = string.Empty;
        sellerOwns = false;
        total = Money.Zero(formatter.Profile.Currency);
        deviceCount = 0;
        ClearMessages();
        Customer.Close();
        // Bumping the version makes any order load still running write nothing.
        unchecked { ordersVersion++; }
        // Also resets the payment option to the first one listed.
        BuildPayOptions();
        Notify(string.Empty);
    }

    /// <summary>
    /// Bumped by each LoadOrdersAsync, by ClearOrders and by Reset. Only the call holding the
    /// latest value may write results.
    /// </summary>
    private int ordersVersion = 0;

    /// <summary>Everything the chosen supplier has open - run after they are picked, off the UI thread.</summary>
    public async Task LoadOrdersAsync(UserActor actor, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The version is bumped even when the guard below clears the list, so earlier calls still
        // in flight become stale.
        var mine = unchecked(++ordersVersion);

        // Orders are listed only while the panel is active, a supplier is picked and the user may
        // receive purchases. Otherwise the list is emptied.
        if (!active || ChosenSeller is not { IsCustomer: false } seller || !permissions.Has(Permissions.PurchaseReceive))
        {
            ClearOrders();
            Notify(nameof(ShowsOrder));
            return;
        }

        // The token reaches both Task.Run and the service, and a cancellation surfaces from the
        // await as an exception.
        var found = await Task.Run(() => buying.OpenOrdersAsync(actor, seller.Uid, cancellationToken), cancellationToken)
            .ConfigureAwait(true);

        // Superseded by a newer call, ClearOrders or Reset, so the result is dropped.
        if (mine != ordersVersion) return;

        // The current pick is remembered by uid before the options are replaced.
        var uid = selectedOrder?.Key as Guid?;

        orders = found;

        OrderOptions.Clear();

        foreach (var order in found)
        {
            // The detail shows how many units are still to come across all lines of the order. For
            // example, lines with 2 and 3 show 5.
            OrderOptions.Add(new PickerOption(
                order.OrderUid,
                order.Number,
                localiser.Text(
                    DeviceBuyingStringKeys.OrderDetail,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["count"] = formatter.Count(order.Lines.Sum(line => line.StillToCome)),
                    }),
                null,
                "",
                false,
                true));
        }

        var picked = uid is null
            ? null
            : OrderOptions.FirstOrDefault(option => option.Key is Guid id && id == uid.Value);

        // OrderChosen is raised with null only when a real pick vanished. A pick that was kept, or
        // an empty pick, stays silent.
        if (picked is null && selectedOrder is not null)
        {
            selectedOrder = null;
            OrderChosen?.Invoke(this, null);
        }
        else
        {
            selectedOrder = picked;
        }

        Notify(nameof(OrderOptions));
        Notify(nameof(SelectedOrder));
        Notify(nameof(ShowsOrder));
        Notify(nameof(OrderHint));
        Notify(nameof(ShowsOrderHint));
    }

    /// <summary>
    /// Bumped by each LoadAsync so that only the latest load writes the lists.
    /// </summary>
    private int loadVersion = 0;

    /// <summary>Another customer was just added here - refreshes and chooses them, from any box with this panel.</summary>
    public async Task ChooseSellerAsync(Guid uid)
    {
        var mayOffer = permissions.Has(Permissions.CustomerView)
            && permissions.Has(Permissions.CustomerEdit)
            && permissions.Has(Permissions.SupplierCreate);

        // Reads the sellers again so the new customer can be found among them.
        var found = await Task.Run(() => buying.Sellers(mayOffer)).ConfigureAwait(true);

        offersCustomers = found.OffersCustomers;

        sellers.Clear();
        sellers.AddRange(found.Choices);
        BuildSellerOptions();

        // The new customer's own row, or the row whose supplier it is.
        var linked = sellers.FirstOrDefault(row =>
            row.Uid == uid || (row.SupplierUid is { } supplier && supplier == uid));

        var chosen = linked.Uid != Guid.Empty ? linked.Uid : uid;

        // Goes through the setter, so the per-seller inputs are cleared and SellerChanged and
        // Changed are raised. If nothing matches, the pick becomes null.
        SelectedSeller = SellerOptions.FirstOrDefault(option => option.Key is Guid id && id == chosen);
        Notify(nameof(SellerOptions));
        Notify(nameof(CustomerActionText));
    }

    /// <summary>One customer was edited - refreshed in place, keeping what was typed below.</summary>
    public async Task RefreshSellerAsync(Guid uid)
    {
        var mayOffer = permissions.Has(Permissions.CustomerView)
            && permissions.Has(Permissions.CustomerEdit)
            && permissions.Has(Permissions.SupplierCreate);

        var found = await Task.Run(() => buying.Sellers(mayOffer)).ConfigureAwait(true);

        // The typed inputs are saved first so that they can be put back after the reload.
        var keptCnic = sellerCnic;
        var keptAddress = sellerAddress;
        var keptOwns = sellerOwns;
        var keptBill = billNumber;

        offersCustomers = found.OffersCustomers;

        sellers.Clear();
        sellers.AddRange(found.Choices);
        BuildSellerOptions();

        // Reselects without the handler - the form below is for this seller and stays as it stands.
        selectedSeller = SellerOptions.FirstOrDefault(option => option.Key is Guid id && id == uid);

        // The setter's clearing is skipped, so the CNIC, address, ownership tick and bill number
        // come back as they were.
        sellerCnic = keptCnic;
        sellerAddress = keptAddress;
        sellerOwns = keptOwns;
        billNumber = keptBill;

        ClearMessages();
        Notify(string.Empty);
        SellerChanged?.Invoke(this, EventArgs.Empty);
        Changed?.Invoke(this, EventArgs.Empty);
    }
    // -- Validation ---------------------------------------------------------

    public bool Validate(out Money paid)
    {
        // paid is zero whenever validation fails before the amount is read.
        paid = Money.Zero(formatter.Profile.Currency);
        ClearMessages();

        var ok = true;

        // A seller is always required. The checks that follow apply only to customer sellers.
        if (ChosenSeller is not { } seller)
        {
            sellerMessage = localiser.Text(DeviceBuyingStringKeys.VSellerRequired);
            ok = false;
        }
        else if (IsCustomerSeller)
        {
            var cnic = sellerCnic.Trim();

            // Asked only when none is on file - then it must be there and well formed.
            if (CnicIsTyped)
            {
                if (cnic.Length == 0)
                {
                    cnicMessage = localiser.Text(DeviceBuyingStringKeys.VCnicRequired);
                    ok = false;
                }
                else if (!TalroVia.Domain.Customers.CustomerIdentifiers.IsWellFormedNationalId(cnic))
                {
                    cnicMessage = localiser.Text(DeviceBuyingStringKeys.VCnic);
                    ok = false;
                }
            }

            // Picks the phone message by whether the seller is a customer and whether this user
            // can open the edit form, so the text can point to a way to add the phone.
            var phoneKey = !IsCustomerBought
                        ? DeviceBuyingStringKeys.VSellerPhoneSupplier
                        : CanEditSeller
                            ? DeviceBuyingStringKeys.VSellerPhonePencil
                            : DeviceBuyingStringKeys.VSellerPhone;

            // A customer seller with no phone on file fails validation.
            if (seller.Phone.Trim().Length == 0)
            {
                sellerMessage = localiser.Text(
                    phoneKey,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = seller.Name });
                ok = false;
            }

            // A customer must confirm they own the device being sold.
            if (!sellerOwns)
            {
                ownsMessage = localiser.Text(DeviceBuyingStringKeys.VSellerOwns);
                ok = false;
            }
        }

        // A blank or unreadable paid amount fails, so even zero has to be written out.
        if (!TryReadPaid(out paid))
        {
            paidMessage = localiser.Text(DeviceBuyingStringKeys.VPaidInvalid);
            ok = false;
        }
        else if (paid > total)
        {
            paidMessage = localiser.Text(DeviceBuyingStringKeys.VPaidExceeds);
            ok = false;
        }
        else if (paid.ScaledUnits > 0 && selectedOption is null)
        {
            paidMessage = localiser.Text(DeviceBuyingStringKeys.VNoMethod);
            ok = false;
        }

        // All four messages are notified, which also clears errors left from a previous run.
        Notify(nameof(SellerMessage));
        Notify(nameof(CnicMessage));
        Notify(nameof(OwnsMessage));
        Notify(nameof(PaidMessage));

        return ok;
    }

    /// <summary>
    /// Settles the picked seller before anything is kept and gives the supplier to charge.
    /// <c>null</c> when that was refused - the form already says how.
    /// </summary>
    public async Task<Guid?> ResolveSellerAsync(UserActor actor, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        if (ChosenSeller is not { } seller) return null;

        // Only a typed CNIC is sent; one already on file is not sent again.
        var cnic = CnicIsTyped ? sellerCnic.Trim() : string.Empty;
        // The address is sent only where the CNIC may be kept and the seller is a customer.
        var address = CanKeepCnic && IsCustomerSeller ? sellerAddress.Trim() : string.Empty;

        // The format is checked again, because the host may call this without validating first.
        if (cnic.Length > 0 && !TalroVia.Domain.Customers.CustomerIdentifiers.IsWellFormedNationalId(cnic))
        {
            cnicMessage = localiser.Text(DeviceBuyingStringKeys.VCnic);
            Notify(nameof(CnicMessage));

            return null;
        }

        var resolution = await Task
            .Run(() => buying.ResolveSellerAsync(actor, seller, cnic, address, cancellationToken), cancellationToken)
            .ConfigureAwait(true);

        // The service's request for a CNIC is shown against the CNIC field instead of the seller
        // field.
        if (resolution.Refusal == BecomeSupplierVerdict.CnicRequired)
        {
            cnicMessage = localiser.Text(DeviceBuyingStringKeys.VCnicRequired);
            Notify(nameof(CnicMessage));

            return null;
        }

        // Any other refusal is reported against the seller, using the seller's name.
        if (!resolution.Applied)
        {
            sellerMessage = localiser.Text(
                DeviceBuyingStringKeys.VSeller,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = seller.Name });
            Notify(nameof(SellerMessage));

            return null;
        }

        return resolution.SupplierUid;
    }

    /// <summary>The bill number to keep - blank when none was written, which is never an error.</summary>
    public string BillNumberToSend => ShowsBillNumber ? billNumber.Trim() : string.Empty;

    /// <summary>Why the bought device has no supplier to charge for it.</summary>
    public string NoteToSend => IsCustomerSeller && sellerOwns
        ? localiser.Text(DeviceBuyingStringKeys.SellerOwnsNote)
        : string.Empty;

    /// <summary>
    /// The payment option picked, or the first one listed, or null when no methods are loaded.
    /// </summary>
    public DeviceBuyOption? PayWith => selectedOption;

    /// <summary>
    /// Lets the host show its own message under the seller box. It is cleared by the next seller
    /// change or validation.
    /// </summary>
    public void SaySeller(string message)
    {
        sellerMessage = message;
        Notify(nameof(SellerMessage));
    }

    /// <summary>
    /// Lets the host show its own message under the paid box. It is cleared by the next edit,
    /// option change or validation.
    /// </summary>
    public void SayPaid(string message)
    {
        paidMessage = message;
        Notify(nameof(PaidMessage));
    }

    /// <summary>Whether anything was typed or picked here yet.</summary>
    public bool HasWork => selectedSeller is not null
        || billNumber.Length > 0
        || (paidTouched && paidText.Length > 0)
        || sellerCnic.Length > 0
        || sellerAddress.Length > 0;

    /// <summary>
    /// Empty while no listed seller is picked.
    /// </summary>
    public string SellerName => ChosenSeller?.Name ?? string.Empty;

    protected override void Resolve()
    {
        // The heading is upper-cased invariantly, so the result does not depend on the thread's
        // culture.
        Heading = localiser.Text(DeviceBuyingStringKeys.Heading).ToUpperInvariant();
        FromLabel = localiser.Text(DeviceBuyingStringKeys.FieldFrom);
        SellerPlaceholder = localiser.Text(DeviceBuyingStringKeys.SellerPlaceholder);
        SellerNone = localiser.Text(DeviceBuyingStringKeys.SellerNone);
        SellerClear = localiser.Text(DeviceBuyingStringKeys.SellerClear);
        CnicLabel = localiser.Text(DeviceBuyingStringKeys.FieldCnic);
        CnicHint = localiser.Text(DeviceBuyingStringKeys.CnicHint);
        AddressLabel = localiser.Text(DeviceBuyingStringKeys.FieldAddress);
        AddressHint = localiser.Text(DeviceBuyingStringKeys.AddressHint);
        OwnsLabel = localiser.Text(DeviceBuyingStringKeys.SellerOwns);
        DevicesNote = localiser.Text(DeviceBuyingStringKeys.SellerDevicesNote);
        BillLabel = localiser.Text(DeviceBuyingStringKeys.FieldBill);
        PaidLabel = localiser.Text(DeviceBuyingStringKeys.FieldPaid);
        PaidHint = localiser.Text(DeviceBuyingStringKeys.PaidHint);
        HowLabel = localiser.Text(DeviceBuyingStringKeys.FieldHow);
        NoMethodText = localiser.Text(DeviceBuyingStringKeys.NoMethod);
        OrderLabel = localiser.Text(DeviceBuyingStringKeys.FieldOrder);
        OrderPlaceholder = localiser.Text(DeviceBuyingStringKeys.OrderPlaceholder);
        OrderNone = localiser.Text(DeviceBuyingStringKeys.OrderNone);
        OrderClear = localiser.Text(DeviceBuyingStringKeys.OrderClear);

        // Rebuilt so the badges show in the new language, and the pick is restored by uid without
        // the setter's clearing.
        if (sellers.Count > 0 || SellerOptions.Count > 0)
        {
            var uid = selectedSeller?.Key as Guid?;

            BuildSellerOptions();

            selectedSeller = uid is null
                ? null
                : SellerOptions.FirstOrDefault(option => option.Key is Guid id && id == uid.Value);
        }

        // The previous option is matched by method name and account uid. If there is no match, or
        // nothing was picked, the first option chosen by BuildPayOptions is kept.
        if (methods.Count > 0 || PayOptions.Count > 0)
        {
            var was = selectedOption;

            BuildPayOptions();

            selectedOption = was is null
                ? selectedOption
                : PayOptions.FirstOrDefault(option =>
                      option.Method.Name == was.Method.Name
                      && option.Account?.Uid == was.Account?.Uid)
                  ?? selectedOption;
        }
    }

    // -- Plumbing -----------------------------------------------------------

    private bool offersCustomers;
    private bool active;
    private Money total;
    private int deviceCount;

    /// <summary>
    /// Marks each row as customer or supplier with a badge and tone. It leaves selectedSeller
    /// alone, so callers must reselect.
    /// </summary>
    private void BuildSellerOptions()
    {
        SellerOptions.Clear();

        var suppliers = localiser.Text(DeviceBuyingStringKeys.SellerSupplier);
        var customers = localiser.Text(DeviceBuyingStringKeys.SellerCustomer);

        foreach (var seller in sellers)
        {
            SellerOptions.Add(seller.IsCustomer
                ? new PickerOption(seller.Uid, seller.Name, seller.Phone, Badge: customers, BadgeTone: StatusTone.Positive)
                : new PickerOption(seller.Uid, seller.Name, seller.Phone, Badge: suppliers, BadgeTone: StatusTone.Info));
        }
    }

    /// <summary>
    /// Builds one option per method and account pair. A method with no matching account is offered
    /// with every account, and with no accounts at all it becomes one option without an account.
    /// </summary>
    private void BuildPayOptions()
    {
        PayOptions.Clear();

        foreach (var method in methods)
        {
            // For example, a method whose code matches two accounts yields two options.
            var picked = accounts.Where(account => account.Code == method.AccountCode).ToArray();
            var slots = picked.Length == 0 ? accounts.ToArray() : picked;

            if (slots.Length == 0)
            {
                PayOptions.Add(new DeviceBuyOption(method, null, method.Name));

                continue;
            }

            foreach (var account in slots)
            {
                PayOptions.Add(new DeviceBuyOption(
                    method,
                    account,
                    localiser.Text(
                        DeviceBuyingStringKeys.PayOption,
                        new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["method"] = method.Name,
                            ["account"] = account.Name,
                        })));
            }
        }

        // The first option is always picked after a rebuild, and Resolve then restores an earlier
        // pick where it can.
        selectedOption = PayOptions.Count > 0 ? PayOptions[0] : null;
    }
    /// <summary>
    /// Writes the total into the paid box, but only until the user has changed the amount.
    /// </summary>
    private void FollowTotal()
    {
        if (paidTouched) return;

        // A zero total empties the box instead of writing a zero.
        var amount = total.ScaledUnits > 0 ? formatter.Editable(total) : string.Empty;

        // Skips the write when the box already holds the same amount in any format, so the user's
        // formatting is left alone.
        if (amount == paidText || (amount.Length > 0 && SamePaidAmount(amount, paidText))) return;

        // Marks this write so the PaidText setter does not take an echo of it as the user's edit.
        // The finally block resets the flag even if the notification throws.
        settingPaid = true;

        try { paidText = amount; Notify(nameof(PaidText)); }
        finally { settingPaid = false; }
    }

    /// <summary>
    /// Clears the messages without notifying; each caller announces them itself.
    /// </summary>
    private void ClearMessages()
    {
        sellerMessage = string.Empty;
        cnicMessage = string.Empty;
        ownsMessage = string.Empty;
        paidMessage = string.Empty;
    }

    /// <summary>
    /// Bumps the order version, so an order load still in flight for the previous seller writes
    /// nothing.
    /// </summary>
    private void ClearOrders()
    {
        unchecked { ordersVersion++; }

        orders = [];
        OrderOptions.Clear();

        // OrderChosen is raised only when an order had actually been picked.
        if (selectedOrder is null) return;

        selectedOrder = null;
        OrderChosen?.Invoke(this, null);
    }

    /// <summary>
    /// Refreshes the total and owed lines and tells the host through Changed.
    /// </summary>
    private void RaiseSentence()
    {
        Notify(nameof(TotalLine));
        Notify(nameof(ShowsTotal));
        Notify(nameof(OwedLine));
        Notify(nameof(HasOwedLine));
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/*
 * Runs the quick purchase page, where each row brings stock in and the chosen payment pays the
 * supplier. The constructor reads the user's permissions once into readonly flags, builds every
 * collection and dialog, and routes their events into this class. A scanned main product either
 * opens the variant chooser (with familyChoice saved first) or adds one empty-quantity row per
 * active variant not already on the page; library picks work the same way through their own
 * options. After rows are added, AfterLinesChanged runs, a single outcome sentence is shown, and
 * focus moves to the first new row or back to the scan box.
 */
using TalroVia.Application.Catalog;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.Views;
using System.Collections.ObjectModel;
using System.Threading;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A quick purchase: its rows bring stock in; its payment pays the supplier.
/// </summary>
public sealed partial class QuickPurchasePageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IPageKeepGate, IDraftSource
{
    /// <summary>
    /// The pending family the variant chooser is answering for; it is set before Variants.Begin so
    /// the chooser's result can find the parent, the variant facts or the library head.
    /// </summary>
    private FamilyChoice? familyChoice;
    private const int ChoiceLimit = 8;
    private const int ShortestBarcode = 6;
    /// <summary>
    /// Default for the constructor's previewPause argument.
    /// </summary>
    private const int DefaultPreviewPauseMilliseconds = 300;
    private readonly QuickPurchaseServices services;
    private readonly int previewPause;
    private readonly IValueFormatter formatter;
    private readonly bool showsCost;
    private readonly bool canSeeBalance;
    private readonly bool canApplyCredit;
    private readonly bool canSeeAccountBalance;
    private readonly SupplierQuickAdd supplierQuickAdd;
    private readonly bool canAddCustomer;
    private readonly bool canKeepCnic;
    private readonly bool canCreateProduct;
    private readonly bool canOpenBill;
    private readonly bool canOpenReceipt;
    private readonly List<QuickSupplier> suppliers;
    private readonly List<PayAccount> allAccounts;
    /// <summary>
    /// Balance text per account uid, shown only when canSeeAccountBalance allows it.
    /// </summary>
    private readonly Dictionary<Guid, string> accountBalances;
    private readonly ObservableCollection<QuickWrittenDocument> documents;
    private Guid clientKey;
    private PickerOption? selectedSupplier;
    private PayMethodItem? selectedMethod;
    private PayAccountItem? selectedAccount;
    private PayOptionItem? selectedOption;
    private QuickScanModeItem? selectedScanMode;
    private string billNumber;
    private string paidText;
    private bool paidTouched;
    private bool settingPaid;
    private string scanText;
    private string choicesNote;
    private string refusal;
    private string supplierMessage;
    private string sellerCnic;
    private string sellerCnicMessage;
    private string sellerAddress;
    private bool sellerOwns;
    private string sellerOwnsMessage;
    private string paidMessage;
    private bool busy;
    private bool isDone;
    private int scanGeneration;
    private int documentVersion;
    private int previewGeneration;
    private int pauseGeneration;
    private QuickPurchasePreview? preview;
    /// <summary>
    /// Bumped elsewhere when a new load starts; async reads compare their captured value with it
    /// and drop their results if a newer load has begun.
    /// </summary>
    private int loadGeneration;
    private readonly StepEndingOnLeave stepEnding;
    private readonly INotifier notifier;
    private readonly IPurchasePrices prices;
    private readonly PurchasePriceContext priceContext;
    private Task lotReads;
    private readonly DraftLeaveGuard draftLeave;
    private IDisposable? draftRegistration;
    private Guid receiptUid;
    private Guid billUid;
    private string doneAdded;
    private string doneBalance;
    private string doneWarning;
    private string doneCredit;
    private bool useCredit;
    private IListChoiceDialog? whichOne;
    private IInputRule? paidRule;
    private FormatProfile paidRuleProfile;

    public QuickPurchasePageViewModel(
        QuickPurchaseServices services,
        ILocaliser localiser,
        IValueFormatter formatter,
        INotifier notifier,
        SupplierEditorViewModel supplier,
        DraftLeaveGuard? draftLeave = null,
        int previewPause = DefaultPreviewPauseMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(supplier);
        this.services = services;
        this.previewPause = previewPause;
        this.formatter = formatter;
        this.notifier = notifier;
        this.draftLeave = draftLeave!;
        Localiser = localiser;
        // What this seat may do is read once, from the person the page opened for.
        var can = services.Actors.BeginActionAs().Permissions;
        showsCost = can.Has(Permissions.ProductViewCost);
        canSeeBalance = can.Has(Permissions.SupplierViewBalance);
        // Credit can be applied only when both the credit and payable services exist and the user
        // may pay purchases; a missing service turns the option off, whatever the permissions.
        canApplyCredit = services.PayCredit is not null && services.Payable is not null && can.Has(Permissions.PurchasePay);
        canSeeAccountBalance = can.Has(Permissions.FinanceView);
        canAddCustomer = services.NewCustomer is not null && can.Has(Permissions.CustomerCreate);
        // Keeping a seller's CNIC depends only on the become-supplier service being present, not
        // on a permission.
        canKeepCnic = services.BecomeSupplier is not null;
        canCreateProduct = can.Has(Permissions.ProductCreate);
        canOpenBill = services.CanOpen(NavigationDestination.PurchasesBills);
        canOpenReceipt = services.CanOpen(NavigationDestination.PurchasesReceipts);
        prices = services.Prices!;
        // The price context holds both edit rights, so each row decides its own price-cell
        // behaviour from it.
        priceContext = new PurchasePriceContext(services.PriceSettings!, can.Has(Permissions.ProductEdit),
            can.Has(Permissions.InventoryBatchManage), services.ExpiryInBuild);
        suppliers = [];
        allAccounts = [];
        accountBalances = [];
        documents = [];
        stepEnding = new StepEndingOnLeave();
        // Starts completed so LotReadsAsync can be awaited before any lot read has been started.
        lotReads = Task.CompletedTask;
        // Ordinal comparison, so word keys must match exactly, case included.
        Words = new Dictionary<string, string>(StringComparer.Ordinal);
        PageKeys = new PageKeys(localiser, null, SalesCommand.PageSave);
        ProductScope = ProductPickScope.Any;
        Affix = MoneyAffix.From(formatter);
        Lines = [];
        SupplierOptions = [];
        ScanModes = [];
        ScanChoices = [];
        Methods = [];
        Accounts = [];
        Options = [];
        EmptyLines = new EmptyLinesNotice(localiser, formatter);
        // EndPurchase is the action the leave question runs when the user agrees to drop the
        // draft.
        LeaveQuestion = new DraftLeaveQuestion(localiser, EndPurchase);
        // Every dialog's property changes, and the device capture's when it raises them, go to one
        // handler, so the page can react whenever any dialog opens or closes.
        LeaveQuestion.PropertyChanged += OnDialogPropertyChanged;
        Supplier = supplier;
        // The lambda captures the permission set read above, so the quick-add offer checks
        // SupplierCreate against the same user.
        supplierQuickAdd = new SupplierQuickAdd(supplier, () => can.Has(Permissions.SupplierCreate), localiser);
        Supplier.Created += OnSupplierCreated;
        Supplier.ExistingChosen += OnSupplierSelected;
        Supplier.Closed += OnCreateClosed;
        Supplier.PropertyChanged += OnDialogPropertyChanged;
        Product = new QuickProductDialogViewModel(localiser, formatter, services.Catalogue);
        Product.Created += OnProductCreated;
        Product.Closed += OnProductDialogClosed;
        Product.PropertyChanged += OnDialogPropertyChanged;
        Customer = new QuickCustomerDialogViewModel(localiser, services.Actors, services.NewCustomer);
        Customer.Created += OnCustomerCreated;
        Customer.Closed += OnCustomerDialogClosed;
        Customer.PropertyChanged += OnDialogPropertyChanged;
        if (services.DeviceCapture is System.ComponentModel.INotifyPropertyChanged devices) devices.PropertyChanged += OnDialogPropertyChanged;
        ConstructVariants(localiser, formatter);
        // Reset and Resolve come after every collection, dialog and handler above is in place.
        Reset(false, false);
        Resolve();
    }

    public QuickVariantChoiceViewModel Variants { get; private set; }

    private async Task AddFamilyAsync(ReceiptProductFacts facts, Guid productUid, bool isNew, CancellationToken cancellationToken)
    {
        // Reads the parent's variant family and then each active variant's product facts; both
        // reads finish before the code decides whether to ask or to add.
        var family = await MainProductFanOut.ReadAsync(services.ParentVariants, productUid, cancellationToken);
        var variantFacts = await ReadVariantFactsAsync(family, cancellationToken);

        // With any active variant the user is asked; otherwise AddEveryVariantAsync runs with an
        // empty active list, which adds no row and only reports the outcome (including any
        // archived count) and returns focus to the scan box.
        if (family?.Active is { Count: > 0 })
        {
            // Variants are ticked in advance for a new product, or when neither the parent nor any
            // variant is serial-tracked; for example, an existing product with one serial-tracked
            // variant opens with tickAll false.
            var anySerial = facts.IsSerialTracked || variantFacts.Values.Any(each => each.IsSerialTracked);
            await AskWhichVariantAsync(facts, family, variantFacts, isNew || !anySerial, cancellationToken);
            return;
        }

        await AddEveryVariantAsync(facts, family, variantFacts, cancellationToken);
    }

    private async Task ReadShopVariantAttributesAsync(int mine, CancellationToken cancellationToken)
    {
        // A newer load has already started, so these attributes would belong to a page state that
        // is gone.
        if (mine != loadGeneration)
        {
            return;
        }

        var variantSource = Product.VariantMaker;
        if (variantSource is null || !Product.WantsVariantAttributes)
        {
            return;
        }

        // The value-maker refresh is started first and awaited last, so it runs while the
        // attribute read happens on a background thread.
        var mayMake = Product.RefreshValueMakerAsync(cancellationToken);
        var attributes = await Task.Run(() => variantSource.Attributes(), cancellationToken).ConfigureAwait(true);
        // Checked again after the await: if loadGeneration moved from 3 to 4 during the read, the
        // attributes are dropped, but the refresh started earlier is still awaited.
        if (mine == loadGeneration)
        {
            Product.SetVariantAttributes(attributes);
        }

        await mayMake.ConfigureAwait(true);
    }

    private void AddLibraryFamily(LibraryPick head)
    {
        var options = head.Options
            .Select(option => new QuickVariantOption(option.ItemUid, option.Name, string.Empty))
            .ToList();
        // Only the library head is filled; the parent, the family and the facts map stay empty
        // because library options carry their own facts.
        familyChoice = new FamilyChoice(null, null, new Dictionary<Guid, ReceiptProductFacts>(), head);
        if (!Variants.Begin(head.Name, options, tickAll: true))
        {
            // Cleared when the chooser does not open, so no stale family is left to answer a later
            // choice.
            familyChoice = null;
        }
    }

    private void AddLibraryOptions(LibraryPick head, IReadOnlyList<Guid> chosen)
    {
        var there = Lines.Select(line => line.Product.ProductUid).ToHashSet();
        var ticked = chosen.ToHashSet();
        // Only options that are ticked and not already on a row become new rows, so picking the
        // same option twice never adds a duplicate.
        var fresh = head.Options.Where(option => ticked.Contains(option.ItemUid) && !there.Contains(option.ItemUid)).ToArray();

        var outcomes = new List<string>();
        ReceiptLineViewModel? focus = null;
        var added = 0;

        foreach (var option in fresh)
        {
            // Rows start at zero in the option's base unit and then have their quantity text
            // blanked, so the buyer types the amount instead of overwriting a zero.
            var line = NewLibraryLine(option, Quantity.FromDecimal(0, LibraryLines.FactsOf(option).BaseUnit));
            line.Quantity.Text = string.Empty;
            line.MarkCameWithMainProduct();
            Lines.Add(line);
            focus ??= line;
            added++;
        }

        var picked = head.Options.Count(option => ticked.Contains(option.ItemUid));
        // Example: 3 options ticked, 1 already on a row, gives picked 3, fresh 2, added 2 and
        // withheld 1; archived is always 0 here and no per-option outcomes are collected.
        var withheld = picked - fresh.Length;
        var outcome = new FanOutOutcome(head.Name, picked, added, withheld, 0, outcomes);
        var sentence = MainProductFanOut.Sentence(Localiser, formatter, outcome, VariantFanOutStringKeys.DocumentPurchase);

        if (added > 0)
        {
            AfterLinesChanged();
        }

        // A clean outcome becomes a passing notice; anything else is said next to the scan box,
        // where the user is looking.
        if (MainProductFanOut.WasClean(outcome))
        {
            notifier.Info(sentence);
        }
        else
        {
            SayScan(sentence);
        }

        // Focus goes to the first added row so the quantity can be typed straight away; with
        // nothing added it returns to the scan box.
        if (focus is not null)
        {
            LineFocusRequested?.Invoke(this, focus);
        }
        else
        {
            ScanFocusRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task AddEveryVariantAsync(ReceiptProductFacts parent, ParentVariantSet? set, IReadOnlyDictionary<Guid, ReceiptProductFacts> variantFacts,
        CancellationToken cancellationToken)
    {
        var active = set?.Active ?? Array.Empty<ParentVariant>();
        // The family's own name is preferred; the parent product's name is used when the family
        // has none.
        var productName = set?.ParentName is { Length: > 0 } name ? name : parent.Name;

        var there = Lines.Select(line => line.Product.ProductUid).ToHashSet();
        // Variants already on a row are left out here and counted as withheld below.
        var fresh = active.Where(variant => !there.Contains(variant.Uid)).ToArray();

        var uids = fresh.Select(variant => variant.Uid).ToArray();
        // Pack levels and supplier history are read only when at least one variant is new, so an
        // all-duplicate family does no store reads.
        var levels = uids.Length > 0
            ? await Task.Run(() => services.Sources.Packs(uids), cancellationToken).ConfigureAwait(true)
            : new Dictionary<Guid, ReceiptPackSet>();

        var facts = uids.Length > 0 ? await SupplierFactsManyAsync(uids, cancellationToken) : new Dictionary<Guid, PurchaseLineFacts>();

        var outcomes = new List<string>();
        ReceiptLineViewModel? focus = null;
        var added = 0;

        foreach (var variant in fresh)
        {
            // A variant whose facts could not be read is reported by name as unknown and gets no
            // row.
            if (!variantFacts.TryGetValue(variant.Uid, out var productFacts))
            {
                outcomes.Add(variant.Name + ": " + Localiser.Text(QuickPurchaseStringKeys.VUnknownProduct));
                continue;
            }

            // A refused variant gets no row; its refusal text joins the outcomes shown in the
            // sentence.
            var refused = RefusalFor(productFacts);
            if (refused is not null)
            {
                outcomes.Add(refused);
                continue;
            }

            if (levels.TryGetValue(variant.Uid, out var more))
            {
                // Pack levels read for this variant replace the packs carried in its product
                // facts.
                productFacts = productFacts with { Packs = more };
            }

            facts.TryGetValue(variant.Uid, out var mine);
            var line = new ReceiptLineViewModel(Localiser, formatter, productFacts, null, mine?.LastCost, Quantity.FromDecimal(0, productFacts.BaseUnit), showsCost, services.ExpiryInBuild, 0, OnLineChanged, mine, services.DeviceCapture is not null, priceContext);

            // A starting pack other than the product's own unit is applied at once with a zero
            // quantity.
            var packChoice = PackEntry.StartingChoice(line.PackChoices);
            if (!packChoice.IsOwn)
            {
                line.SetPack(packChoice, 0m);
            }
            // Device rows keep their quantity text and never take focus, but they still count as
            // added.
            if (!line.IsDeviceLine)
            {
                line.Quantity.Text = string.Empty;
            }

            line.MarkCameWithMainProduct();
            Lines.Add(line);
            if (!line.IsDeviceLine)
            {
                focus ??= line;
            }
            added++;
        }

        // Example: 4 active, 1 already on a row and 1 refused gives fresh 3, withheld 1, added 2
        // and one outcome line.
        var withheld = active.Count - fresh.Length;
        var outcome = new FanOutOutcome(productName, active.Count, added, withheld, set?.ArchivedCount ?? 0, outcomes);
        var sentence = MainProductFanOut.Sentence(Localiser, formatter, outcome, VariantFanOutStringKeys.DocumentPurchase);

        if (added > 0)
        {
            AfterLinesChanged();
        }

        if (MainProductFanOut.WasClean(outcome))
        {
            notifier.Info(sentence);
        }
        else
        {
            SayScan(sentence);
        }

        if (focus is not null)
        {
            LineFocusRequested?.Invoke(this, focus);
        }
        else
        {
            ScanFocusRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task<Dictionary<Guid, ReceiptProductFacts>> ReadVariantFactsAsync(ParentVariantSet? family, CancellationToken cancellationToken)
    {
        // No active variants means nothing to read, so an empty map is returned without going to a
        // background thread.
        if (family?.Active is not { Count: > 0 })
        {
            return new Dictionary<Guid, ReceiptProductFacts>();
        }

        var uids = family.Active.Select(variant => variant.Uid).ToArray();
        return await Task.Run(() =>
        {
            var found = new Dictionary<Guid, ReceiptProductFacts>();
            foreach (var uid in uids)
            {
                var facts = services.Sources.ProductFacts(uid);
                // Variants with no facts are left out of the map, which is how
                // AddEveryVariantAsync later spots them as unknown.
                if (facts is not null)
                {
                    found[uid] = facts;
                }
            }
            return found;
        }, cancellationToken).ConfigureAwait(true);
    }

    public Task Choosing { get; private set; } = Task.CompletedTask;

    private async Task AskWhichVariantAsync(ReceiptProductFacts parent, ParentVariantSet family, Dictionary<Guid, ReceiptProductFacts> variantFacts, bool tickAll, CancellationToken cancellationToken)
    {
        var uids = family.Active.Select(variant => variant.Uid).ToArray();
        // Supplier history is read only when costs may be shown, because it is used only for the
        // last-cost note.
        var facts = showsCost ? await SupplierFactsManyAsync(uids, cancellationToken) : new Dictionary<Guid, PurchaseLineFacts>();
        // The purchase may have finished during the read; if so, no chooser is opened for it.
        if (isDone)
        {
            return;
        }

        var separator = Localiser.Text(SalesEntryStringKeys.VariantSeparator);
        var productName = family.ParentName.Length > 0 ? family.ParentName : parent.Name;
        var options = new List<QuickVariantOption>();
        foreach (var variant in family.Active)
        {
            // Option words are joined with the localised separator; a variant without option words
            // is shown by its name.
            var words = variant.OptionWords.Count > 0 ? string.Join(separator, variant.OptionWords) : variant.Name;

            var note = string.Empty;
            // The last-cost note appears only when costs may be shown and the supplier history
            // holds a last cost for that variant.
            if (showsCost && facts.TryGetValue(variant.Uid, out var history) && history.LastCost is { } cost)
            {
                note = Localiser.Text(QuickPurchaseVariantStringKeys.LastCost, Named(("cost", formatter.Amount(cost))));
            }

            options.Add(new QuickVariantOption(variant.Uid, words, note));
        }

        // Saved before Begin, so the chooser's answer can be matched to this parent, family and
        // set of facts.
        familyChoice = new FamilyChoice(parent, family, variantFacts, null);
        Variants.Begin(productName, options, tickAll);
    }

    public PageKeys PageKeys { get; }

    public event EventHandler? ScanFocusRequested;
    public event EventHandler<ReceiptLineViewModel>? LineFocusRequested;
    public event EventHandler<LineBoxFocusEventArgs>? LineBoxFocusRequested;

    public IProductPicking ProductSource => services.Picking;

    public ILibraryPicking LibrarySource => services.Library;

    public bool HasLibraryLines => Lines.Any(line => line.IsLibrary);

    public string LibraryMakesText => LibraryLines.MakesText(Localiser, formatter, LibraryLines.ProductsToMake(Lines));

    public string LibraryNeedsPriceText => LibraryLines.NeedsPriceText(Localiser, formatter, LibraryLines.NeedingPrice(Lines));

    public bool HasLibraryNeedsPrice => LibraryLines.NeedingPrice(Lines) > 0;

    public ProductPickScope ProductScope { get; }

    private ProductPickerWords? productWords;
    public ProductPickerWords ProductWords => productWords ??= new ProductPickerWords(Localiser, formatter);

    public ILocaliser Localiser { get; }

    public IReadOnlyDictionary<string, string> Words { get; private set; }

    public SupplierEditorViewModel Supplier { get; }
    public QuickProductDialogViewModel Product { get; }
    public ObservableCollection<ReceiptLineViewModel> Lines { get; }
    public ObservableCollection<PickerOption> SupplierOptions { get; }
    public ObservableCollection<QuickScanModeItem> ScanModes { get; }
    public QuickScanModeItem? SelectedScanMode
    {
        get => selectedScanMode;
        set
        {
            // A null value or the current mode is ignored, so no notifications or focus requests
            // are raised for it.
            if (value is null || Equals(selectedScanMode, value))
            {
                return;
            }
            selectedScanMode = value;
            Notify();
            Notify(nameof(ScanModeHint));
            ScanFocusRequested?.Invoke(this, EventArgs.Empty); // The cue belongs wherever they are typing, not nowhere.
        }
    }

    public string ScanModeHint => selectedScanMode?.Hint ?? string.Empty;
    public bool StepsThroughLine => selectedScanMode?.Mode == QuickScanMode.Steps;
    public ObservableCollection<PickerOption> ScanChoices { get; }
    public ObservableCollection<PayMethodItem> Methods { get; }
    public ObservableCollection<PayAccountItem> Accounts { get; }
    public ObservableCollection<PayOptionItem> Options { get; }
    public PayOptionItem? SelectedOption
    {
        get => selectedOption;
        set
        {
            // Null or an unchanged option is ignored; otherwise method and account are rebuilt
            // from the option.
            if (value is null || Equals(selectedOption, value))
            {
                return;
            }
            selectedOption = value;
            selectedMethod = new PayMethodItem(value.Method);
            // An option without an account leaves the selected account null, which the account
            // balance line depends on.
            selectedAccount = value.Account is null ? null : new PayAccountItem(value.Account);
            Notify();
            Notify(nameof(SelectedMethod));
            Notify(nameof(SelectedAccount));
            Notify(nameof(AccountBalanceLine));
            Notify(nameof(HasAccountBalanceLine));
            // The summary is refreshed because the payment choice feeds it.
            RaiseSummary();
        }
    }
    public ObservableCollection<QuickWrittenDocument> Documents => documents;
    public MoneyAffix Affix { get; }

    public bool ShowsCost => showsCost;

    /// <summary>The Expiry column, which holds the batch box too, is only put up when the build has expiry and a line shows either.</summary>
    public bool ShowsExpiryColumn => services.ExpiryInBuild && Lines.Any(line => line.ShowsExpiry || line.ShowsLot);

    /// <summary>
    /// The header is empty rather than hidden when the column is off, so the grid keeps its layout.
    /// </summary>
    public string ExpiryHeader => !ShowsExpiryColumn ? string.Empty : Localiser.Text(GoodsReceivedStringKeys.HeadExpires);

    /// <summary>
    /// True as soon as any single row shows prices.
    /// </summary>
    public bool ShowsPriceColumns => Lines.Any(line => line.PricesShown);

    public string PriceHeader => !ShowsPriceColumns ? string.Empty : Localiser.Text(PurchasePriceStringKeys.HeadPrice);
    public string MrpHeader => !ShowsPriceColumns ? string.Empty : Localiser.Text(PurchasePriceStringKeys.HeadMrp);

    /// <summary>What underneath the two price cells tells the buyer, so the control does not have to.</summary>
    public string PricesNote
    {
        get
        {
            if (!ShowsPriceColumns)
            {
                return string.Empty;
            }

            // Missing product-edit rights is checked first, so it wins over whether this computer
            // may change prices.
            if (!priceContext.CanEditProduct)
            {
                return Localiser.Text(PurchasePriceStringKeys.CardNotAllowed);
            }

            return priceContext.ThisComputerMayChange ? Localiser.Text(PurchasePriceStringKeys.CardEditable) : Localiser.Text(PurchasePriceStringKeys.CardClient);
        }
    }

    /// <summary>
    /// The Words indexer throws when the key is missing, so Words must hold card_what_hint before
    /// this is read; the prices note is appended only when it is not empty.
    /// </summary>
    public string CardNote => PricesNote.Length > 0 ? Words["card_what_hint"] + " · " + PricesNote : Words["card_what_hint"];

    /// <summary>
    /// Returns whatever lot-read task is current; it starts as a completed task.
    /// </summary>
    public Task LotReadsAsync => lotReads;

    /// <summary>
    /// Whether the quick add is offered comes from SupplierQuickAdd, which checks SupplierCreate
    /// for the user each time it is asked.
    /// </summary>
    public bool CanAddSupplier => supplierQuickAdd.IsOffered;

    public string SupplierActionText => supplierQuickAdd.ActionText;
}

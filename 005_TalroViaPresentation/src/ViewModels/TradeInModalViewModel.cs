using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using TalroVia.Application.Input;
using TalroVia.Application.Payments;
using TalroVia.Application.Sales;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.TradeIn;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The trade-in form: which product, which seller, its value, its CNIC, and
/// the device itself from the shared capture panel.
///
/// One layer at a time (sheet 4): the seller chooser, the add-customer form,
/// the add-product form and a picker suggestion each stand in for their parent
/// rather than stacking, and Escape goes down one level at a time before it
/// goes back to the cart.
///
/// The product question: a product without variants is chosen at once; a
/// parent with variants lists them and asks which one.
///
/// Editing re-enters the same form over a line already taken.
/// Product, seller and CNIC start where that line is.
/// </summary>
[EditionFeature(Feature.TradeIns)]
public sealed partial class TradeInModalViewModel : LocalisedViewModel, ITradeInModal
{
    private enum ProductStage
    {
        Search,
        Variants,
        Chosen
    }

    private const int ListLimit = 8;
    private const int SearchDelayMilliseconds = 120;

    private readonly ILocaliser localiser;
    private readonly TradeInServices services;
    private PaymentViewModel payment;
    private bool isOpen;
    private bool busy;

    /// <summary>0 while a line is being taken; the ordinal of the line under
    /// edit otherwise.</summary>
    private int editingLine;

    private TradeInEntry editing;

    private bool loadingSale;
    private int version;
    private int productSearchVersion;

    private ProductStage stage = ProductStage.Search;
    private TradeInProduct product;
    private TradeInProduct heading;
    private bool productFixed;
    private bool searchedEmpty;
    private bool variantsEmpty;

    private TradeInSeller seller;
    private bool choosingSeller;
    private bool cnicLoading;
    private int sellerVersion;
    private string titleNew = string.Empty;
    private string titleEdit = string.Empty;
    private string acceptNew = string.Empty;
    private string acceptEdit = string.Empty;
    private Task loading = Task.CompletedTask;
    private Task searching = Task.CompletedTask;
    private Task accepting = Task.CompletedTask;
    private TradeInCnic cnicOnFile = new TradeInCnic(false, false, string.Empty);
    private string refusal = string.Empty;

    public string ColumnWhat { get; private set; } = string.Empty;
    public string ColumnChecks { get; private set; } = string.Empty;
    public string CloseLabel { get; private set; } = string.Empty;
    public string RequiredText { get; private set; } = string.Empty;
    public string CancelLabel { get; private set; } = string.Empty;
    public string EscapeKey { get; private set; } = string.Empty;
    public string EnterKey { get; private set; } = string.Empty;

    public string ProductLabel { get; private set; } = string.Empty;
    public string ProductPlaceholder { get; private set; } = string.Empty;
    public string ProductBoxName { get; private set; } = string.Empty;
    public string ChangeLabel { get; private set; } = string.Empty;
    public string CreateProductLabel { get; private set; } = string.Empty;
    public string CreateProductNotice { get; private set; } = string.Empty;
    public string HadBeforeLabel { get; private set; } = string.Empty;
    public string BackToProductsLabel { get; private set; } = string.Empty;

    /// <summary>Product results or variants, never both.</summary>
    public ObservableCollection<TradeInPickRow> ProductResults { get; } = [];

    public string ProductNoneText { get; private set; } = string.Empty;
    public ObservableCollection<TradeInPickRow> Variants { get; } = [];

    public string SellerLabel { get; private set; } = string.Empty;
    public string ChangeSellerLabel { get; private set; } = string.Empty;
    public string SellerSearchPlaceholder { get; private set; } = string.Empty;
    public string SellerSearchHint { get; private set; } = string.Empty;
    public ObservableCollection<TradeInPickRow> SellerResults { get; } = [];
    public string SellerNoneText { get; private set; } = string.Empty;

    public string CnicBoxName { get; private set; } = string.Empty;

    public string ValueLabel { get; private set; } = string.Empty;
    public string ValueNote { get; private set; } = string.Empty;

    public TradeInModalViewModel(
        ILocaliser localiser,
        TradeInServices services,
        DeviceCapturePanelViewModel panel)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(panel);

        this.localiser = localiser;
        this.services = services;

        Panel = panel;
        ValueField = new InputField(
            InputRules.Money(services.Formatter().Profile), localiser);
        CnicField = new InputField(InputRules.For(Core.Input.InputKind.NationalId), localiser);
        NewCustomer = new TradeInNewCustomerViewModel(localiser, services.Sellers);
        NewProduct = new TradeInNewProductViewModel(localiser, services.Catalogue);

        ValueField.PropertyChanged += OnFieldChanged;
        CnicField.PropertyChanged += OnFieldChanged;
        Panel.PropertyChanged += (_, _) => OnPanelChanged();
        NewCustomer.Opened += (_, _) => NotifyLayers();
        NewCustomer.Closed += (_, _) => NotifyLayers();
        NewCustomer.Added += OnCustomerAdded;
        NewProduct.Opened += (_, _) => NotifyLayers();
        NewProduct.Closed += (_, _) => NotifyLayers();
        NewProduct.Chosen += OnProductCreated;
        Resolve();
    }

    public event EventHandler Opened;
    public event EventHandler<string> FocusRequested;

    /// <summary>The row the view brings into sight.</summary>
    public event EventHandler<TradeInPickRow> HighlightMoved;

    public DeviceCapturePanelViewModel Panel { get; }
    public InputField ValueField { get; }

    /// <summary>
    /// The seller's national ID, typed where the seller's record has none.
    /// The IMEI or serial in the panel is the device's; this is the customer's.
    /// </summary>
    public InputField CnicField { get; }

    public TradeInNewCustomerViewModel NewCustomer { get; }
    public TradeInNewProductViewModel NewProduct { get; }

    public MoneyAffix ValueAffix => MoneyAffix.From(services.Formatter());

    public bool IsOpen => isOpen;

    /// <summary>The last load the form started, so a caller can await it.</summary>
    public Task Loading => loading;

    /// <summary>The last product search, including its typing delay, so a
    /// test can read what that search found.</summary>
    public Task Searching => searching;

    /// <summary>The last Accept, so a test can read its outcome.</summary>
    public Task Accepting => accepting;

    /// <summary>The edit title over a line already taken, the new one
    /// otherwise.</summary>
    public string Title => editing is null ? titleNew : titleEdit;

    /// <summary>True while a line already taken is being edited.</summary>
    public bool IsEditing => editing is not null;

    /// <summary>The seller, with the product once one is chosen; empty while
    /// there is no seller.</summary>
    public string Subtitle =>
        seller is null
            ? string.Empty
            : product is null
                ? localiser.Text(TradeInStringKeys.SubtitleFrom, new Dictionary<string, string>
                {
                    ["seller"] = seller.Name
                })
                : localiser.Text(TradeInStringKeys.SubtitleProductFrom, new Dictionary<string, string>
                {
                    ["product"] = TradeInText.ProductOf(localiser, product),
                    ["seller"] = seller.Name
                });

    public string AcceptLabel => editing is null ? acceptNew : acceptEdit;

    /// <summary>The product step shows the search, the chosen product or the
    /// variants, never two of them.</summary>
    public bool ShowsProductSearch => stage == ProductStage.Search;

    public bool ShowsChosenProduct => stage == ProductStage.Chosen;
    public bool ShowsVariants => stage == ProductStage.Variants;

    public string ChosenProductText =>
        product is null ? string.Empty : TradeInText.ProductOf(localiser, product);

    /// <summary>A fixed product cannot be changed, and Change does not
    /// appear.</summary>
    public bool CanChangeProduct => !productFixed;

    public bool ShowsHadBefore => productFixed;

    /// <summary>Only where products may be created here, and not while
    /// variants are listed.</summary>
    public bool ShowsCreateProduct =>
        services.Catalogue.CanCreate && !productFixed && stage != ProductStage.Variants;

    /// <summary>Where creating is for the master only: the notice says it
    /// cannot be done here.</summary>
    public bool ShowsCreateProductNotice =>
        services.Catalogue.CreateIsMasterOnly && !productFixed && stage != ProductStage.Variants;

    public string ProductQuery
    {
        get => productQuery;
        set
        {
            var cleaned = value ?? string.Empty;
            if (string.Equals(productQuery, cleaned, StringComparison.Ordinal))
            {
                return;
            }

            productQuery = cleaned;
            Notify(nameof(ProductQuery));

            if (stage == ProductStage.Search && isOpen)
            {
                searching = SearchProductsAsync(cleaned);
            }
        }
    }
    private string productQuery = string.Empty;

    public bool HasProductResults => stage == ProductStage.Search && ProductResults.Count > 0;
    public bool ShowsProductNone => stage == ProductStage.Search && searchedEmpty && productQuery.Trim().Length > 0;

    public string VariantsHeading =>
        heading is null
            ? string.Empty
            : localiser.Text(TradeInStringKeys.WhichOne, new Dictionary<string, string>
            {
                ["product"] = heading.Name
            });

    public bool ShowsVariantsNone => stage == ProductStage.Variants && variantsEmpty;

    public string VariantsNoneText =>
        heading is null
            ? string.Empty
            : localiser.Text(TradeInStringKeys.VariantsNone, new Dictionary<string, string>
            {
                ["product"] = heading.Name
            });

    public bool ShowsSeller => !choosingSeller;
    public bool ShowsSellerSearch => choosingSeller;

    /// <summary>The chosen seller, name first with the phone alongside.</summary>
    public string SellerLine =>
        seller is null
            ? string.Empty
            : seller.Phone.Length == 0
                ? seller.Name
                : localiser.Text(TradeInStringKeys.SellerLine, new Dictionary<string, string>
                {
                    ["name"] = seller.Name,
                    ["phone"] = seller.Phone
                });

    public string SellerQuery
    {
        get => sellerQuery;
        set
        {
            var cleaned = value ?? string.Empty;
            if (string.Equals(sellerQuery, cleaned, StringComparison.Ordinal))
            {
                return;
            }

            sellerQuery = cleaned;
            Notify(nameof(SellerQuery));

            if (choosingSeller)
            {
                FillSellers();
            }
        }
    }
    private string sellerQuery = string.Empty;

    private IReadOnlyList<TradeInSeller> sellerList = [];

    public bool ShowsSellerList => choosingSeller && SellerResults.Count > 0;
    public bool ShowsSellerNone => choosingSeller && SellerResults.Count == 0;

    /// <summary>CNIC shown as one read-only column: not
    /// editable, and not a removable box.</summary>
    public bool CnicOnRecord =>
        !choosingSeller && !cnicLoading && cnicOnFile.HasCnic;

    /// <summary>The CNIC is typed rather than read from the seller's record.
    /// The modal shows it as an ordinary labelled input.</summary>
    public bool CnicIsTyped => !choosingSeller && !CnicOnRecord;

    /// <summary>The seller chooser is open; the CNIC waits for the seller.</summary>
    public bool CnicIsChoosing => choosingSeller;

    /// <summary>Disabled only while the seller's CNIC is being looked up.</summary>
    public bool CnicBoxEnabled => !cnicLoading;

    public string CnicLabel =>
        localiser.Text(CnicOnRecord ? TradeInStringKeys.CnicOnFile : TradeInStringKeys.CnicLabel);

    public string CnicRequiredText => CnicIsTyped ? RequiredText : string.Empty;

    public string CnicNumber => cnicOnFile.Number;

    public string CnicNote =>
        choosingSeller
            ? localiser.Text(TradeInStringKeys.CnicFillsIn)
            : CnicOnRecord
                ? localiser.Text(TradeInStringKeys.CnicFromRecord)
                : localiser.Text(TradeInStringKeys.CnicTypedNote, new Dictionary<string, string>
                {
                    ["name"] = seller?.Name ?? string.Empty
                });

    /// <summary>Why Accept is off, named where it is off, the same
    /// line the panel's own Accept shows.</summary>
    public string Reason => ReasonNow().Text;
    public bool ReasonIsOk => ReasonNow().Ready;
    public bool ReasonIsProblem => !ReasonNow().Ready;

    public bool CanAccept => isOpen && !busy && ReasonNow().Ready;

    /// <summary>One layer at a time (sheet 4).</summary>
    public bool HasLayer => NewCustomer.IsOpen || NewProduct.IsOpen;

    /// <summary>
    /// The facts of the device being taken, or null while the form is closed,
    /// no product is chosen or the panel holds no device.
    /// </summary>
    public TradeInTakingFacts Taking
    {
        get
        {
            if (!isOpen)
            {
                return null;
            }

            var chosen = product;
            if (chosen is null)
            {
                return null;
            }

            var entry = Panel.FormEntry();
            if (entry is null)
            {
                return null;
            }

            return new TradeInTakingFacts(
                chosen.DisplayFacts,
                entry.Condition,
                DeviceCodes.Unify(entry.Codes));
        }
    }

    /// <summary>Opens the form for a new line. Returns the task the loading
    /// runs as.</summary>
    public Task OpenAsync(
        PaymentViewModel payment,
        IReadOnlyList<DeviceCode> codes,
        Serial comingBack)
    {
        ArgumentNullException.ThrowIfNull(payment);
        ArgumentNullException.ThrowIfNull(codes);

        return OpenCore(payment, codes, comingBack, 0, null);
    }

    /// <summary>Opens it over a line already taken: the product,
    /// seller, value and CNIC come from that line, and the device is reopened
    /// with its codes and facts so only what is wrong is retyped. Returns the
    /// task the loading runs as, so a test can wait for it.</summary>
    public Task OpenForEditAsync(PaymentViewModel payment, int lineNo, TradeInEntry entry)
    {
        ArgumentNullException.ThrowIfNull(payment);
        ArgumentNullException.ThrowIfNull(entry);

        return OpenCore(payment, entry.Device.Codes, null, lineNo, entry);
    }

    private Task OpenCore(
        PaymentViewModel payment,
        IReadOnlyList<DeviceCode> codes,
        Serial comingBack,
        int lineNo,
        TradeInEntry edited)
    {
        // Each open takes a new version; every async load, search and Accept started earlier
        // compares against it and drops its result once the form has been reopened or closed.
        var mine = ++version;
        this.payment = payment;
        isOpen = true;
        busy = false;
        refusal = string.Empty;
        // Bumping the search version here makes a product search still waiting on its typing delay
        // from the last opening return without touching the lists.
        productSearchVersion++;

        editingLine = edited is null ? 0 : lineNo;
        editing = edited;
        stage = ProductStage.Search;
        product = null;
        heading = null;
        productFixed = false;
        productQuery = string.Empty;
        searchedEmpty = false;
        variantsEmpty = false;
        ProductResults.Clear();
        Variants.Clear();

        // An edited line keeps its own seller; a new line starts from the sale's trade-in
        // customer. The name is only known when that uid is the sale's customer, otherwise it
        // stays empty until the seller is chosen again.
        var sellerUid = edited?.SellerCustomerUid ?? payment.TradeInCustomerUid;
        seller = new TradeInSeller(
            sellerUid,
            sellerUid == payment.TradeInCustomerUid ? payment.TradeInCustomerName : string.Empty,
            string.Empty,
            false);
        choosingSeller = false;
        sellerQuery = string.Empty;
        sellerList = [];
        SellerResults.Clear();
        cnicOnFile = new TradeInCnic(false, false, string.Empty);
        // Both flags hold Accept back with an empty reason until the seller's CNIC lookup ends.
        cnicLoading = true;
        loadingSale = true;
        sellerVersion++;

        ValueField.Clear();
        ValueField.ClearMessage();
        CnicField.Clear();
        CnicField.ClearMessage();
        // Value and CNIC are filled only after the fields were cleared, so the edited line's text
        // replaces anything left from an earlier opening rather than being cleared with it.
        if (edited is not null)
        {
            ValueField.Text = services.Formatter().Editable(edited.Value);
            var cnic = edited.SellerCnic;
            if (cnic is { Length: > 0 })
            {
                CnicField.Text = CustomerIdentifiers.FormatNationalId(cnic);
            }
        }

        // Layers close before the panel is reopened so no add-customer or add-product form stays
        // over a new opening.
        NewCustomer.Close();
        NewProduct.Close();

        // The device starts from the edited line, else from the unit coming back with its battery,
        // lock and approval facts and uid, else from the bare codes; all of them begin as Used.
        var current = edited is not null
            ? edited.Device
            : comingBack is null
                ? new DeviceUnitEntry(codes, DeviceCondition.Used)
                : new DeviceUnitEntry(
                    codes,
                    DeviceCondition.Used,
                    BatteryHealthPercent: comingBack.BatteryHealthPercent,
                    BatteryCycleCount: comingBack.BatteryCycleCount,
                    Facts: new DeviceFacts
                    {
                        CarrierLocked = comingBack.Facts.CarrierLocked,
                        PtaApproved = comingBack.Facts.PtaApproved
                    },
                    ReadmitSerialUid: comingBack.Uid);
        // The panel opens with a phone type, and with no product unless an edited line names its own, whose
        // cover boxes take the days the line carries; SetProduct reopens it for the chosen product's type,
        // carrying over what was typed.
        BeginPanel(current, DeviceType.Phone, edited?.ProductUid ?? Guid.Empty, string.Empty);

        // An empty property name tells the view that every property may have changed.
        Notify(string.Empty);
        Opened?.Invoke(this, EventArgs.Empty);
        loading = LoadAsync(mine, payment, comingBack, sellerUid, edited);
        return loading;
    }

    /// <summary>Closes the form and lets the sale behind it know.</summary>
    public void Release()
    {
        // A second Release, or one on a form never opened, does nothing and does not tell the sale
        // twice.
        if (!isOpen && payment is null)
        {
            return;
        }

        // The sale is told only when the form was open, and only after every field is reset, so
        // its handler sees a closed form.
        var closing = isOpen ? payment : null;
        // All three versions move on so loads, searches and CNIC lookups in flight drop their
        // results.
        version++;
        productSearchVersion++;
        sellerVersion++;
        isOpen = false;
        busy = false;
        payment = null;
        refusal = string.Empty;
        editingLine = 0;
        editing = null;
        NewCustomer.Close();
        NewProduct.Close();
        Panel.Release();
        ValueField.Clear();
        CnicField.Clear();
        ProductResults.Clear();
        Variants.Clear();
        SellerResults.Clear();
        product = null;
        heading = null;
        Notify(string.Empty);

        closing?.TradeInFormClosed();
    }

    /// <summary>
    /// Reads what the form opens on: the product of the line being edited or of the unit coming back (fixed for a
    /// unit coming back), the seller's name where the sale did not give it, the sellers to choose from, and the
    /// seller's CNIC on file. A newer opening, or a close, drops the answers.
    /// </summary>
    private async Task LoadAsync(int mine, PaymentViewModel payment, Serial comingBack, Guid sellerUid, TradeInEntry edited)
    {
        var sellerMine = sellerVersion;
        var productUid = edited?.ProductUid ?? comingBack?.ProductUid;
        TradeInProduct found = null;
        TradeInSeller named = null;
        try
        {
            if (productUid is { } uid && uid != Guid.Empty)
            {
                found = await services.Catalogue.FindAsync(uid, CancellationToken.None).ConfigureAwait(true);
            }
            if (sellerUid != Guid.Empty && seller.Name.Length == 0)
            {
                named = await services.Sellers.FindAsync(sellerUid, CancellationToken.None).ConfigureAwait(true);
            }
        }
        catch (InvalidOperationException)
        {
            // A product or seller that cannot be read leaves the form to be filled by hand.
        }

        if (mine != version || !isOpen || !ReferenceEquals(this.payment, payment))
        {
            return;
        }

        if (found is not null)
        {
            SetProduct(found, fixedProduct: comingBack is not null);
        }
        if (named is not null && sellerMine == sellerVersion)
        {
            seller = named;
        }
        loadingSale = false;
        Notify(string.Empty);

        await LoadSellersAsync(mine).ConfigureAwait(true);
        if (sellerUid == Guid.Empty)
        {
            cnicLoading = false;
            Notify(string.Empty);
            return;
        }
        await LoadCnicAsync(mine, sellerMine, seller).ConfigureAwait(true);
    }

    /// <summary>
    /// The seller version lets a later seller choice, or a customer just added, win over a slower
    /// lookup for the earlier seller.
    /// </summary>
    private async Task LoadCnicAsync(int mine, int sellerMine, TradeInSeller picked)
    {
        TradeInCnic on;
        try
        {
            on = await services.Sellers
                .CnicOnFileAsync(picked.CustomerUid, CancellationToken.None)
                .ConfigureAwait(true);
        }
        catch (InvalidOperationException)
        {
            on = new TradeInCnic(false, false, string.Empty);
        }

        // Checked after the await: the form may have closed, reopened or changed seller while the
        // lookup ran.
        if (mine != version || sellerMine != sellerVersion || !isOpen)
        {
            return;
        }

        cnicOnFile = on;
        cnicLoading = false;
        Notify(string.Empty);
    }

    private async Task LoadSellersAsync(int mine)
    {
        IReadOnlyList<TradeInSeller> all;
        try
        {
            all = await services.Sellers.ListAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (InvalidOperationException)
        {
            all = [];
        }

        if (mine != version || !isOpen)
        {
            return;
        }

        sellerList = all;
        // The list is kept even when the chooser has closed, so the next opening does not load it
        // again.
        if (choosingSeller)
        {
            FillSellers();
            Notify(string.Empty);
        }
    }

    private async Task LoadVariantsAsync(int mine, TradeInProduct parent)
    {
        IReadOnlyList<TradeInProduct> children;
        try
        {
            children = await services.Catalogue.VariantsOfAsync(parent.Uid, CancellationToken.None).ConfigureAwait(true);
        }
        catch (InvalidOperationException)
        {
            children = [];
        }

        // The variants belong only to the parent still being asked about; going back or picking
        // another parent drops them.
        if (mine != version || !isOpen || stage != ProductStage.Variants || heading?.Uid != parent.Uid)
        {
            return;
        }

        Variants.Clear();
        foreach (var child in children)
        {
            // A variant shows its detail where it has one, the name otherwise.
            Variants.Add(new TradeInPickRow(child, child.Detail.Length > 0 ? child.Detail : child.Name, string.Empty, string.Empty, string.Empty, false, false, string.Empty));
        }

        // variantsEmpty is set only after loading, so the none message does not flash while
        // variants are on their way.
        variantsEmpty = Variants.Count == 0;
        if (Variants.Count > 0)
        {
            Variants[0].IsHighlighted = true;
        }

        Notify(string.Empty);

        if (Variants.Count > 0)
        {
            HighlightMoved?.Invoke(this, Variants[0]);
        }
    }

    /// <summary>
    /// Every keystroke starts a search; only the newest one that outlives the delay and its own
    /// await fills the list.
    /// </summary>
    private async Task SearchProductsAsync(string text)
    {
        var mine = ++productSearchVersion;
        var typed = text.Trim();

        // A blank query clears at once, without waiting, and does not show the none message.
        if (typed.Length == 0)
        {
            ProductResults.Clear();
            searchedEmpty = false;
            NotifyProducts();
            return;
        }

        await Task.Delay(SearchDelayMilliseconds).ConfigureAwait(true);
        // Checked again after the delay and after the search: typing, a chosen product or a closed
        // form each drop this search.
        if (mine != productSearchVersion || !isOpen || stage != ProductStage.Search)
        {
            return;
        }

        IReadOnlyList<TradeInProduct> found;
        try
        {
            found = await services.Catalogue
                .SearchAsync(typed, ListLimit, CancellationToken.None)
                .ConfigureAwait(true);
        }
        catch (InvalidOperationException)
        {
            found = [];
        }

        if (mine != productSearchVersion || !isOpen || stage != ProductStage.Search)
        {
            return;
        }

        ProductResults.Clear();
        // Trimmed to the limit again here as well as in the request, so the list never shows more
        // than 8 rows.
        foreach (var match in found.Take(ListLimit))
        {
            ProductResults.Add(new TradeInPickRow(
                match,
                TradeInText.ProductOf(localiser, match),
                localiser.Text(DeviceStringKeys.OfType(match.Type)),
                string.Empty,
                string.Empty,
                false,
                false,
                string.Empty));
        }

        if (ProductResults.Count > 0)
        {
            ProductResults[0].IsHighlighted = true;
        }

        searchedEmpty = ProductResults.Count == 0;
        NotifyProducts();
    }

    /// <summary>
    /// A seller matches when the query is empty, when every typed word is in the name ignoring
    /// case, or when at least 3 typed digits appear in the phone's digits. For example "ali 0300"
    /// requires both "ali" and "0300" in the name, or matches a phone whose digits hold "0300".
    /// </summary>
    private void FillSellers()
    {
        var typed = sellerQuery.Trim();
        var words = typed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var digits = new string(typed.Where(char.IsAsciiDigit).ToArray());

        var shown = sellerList.Where(each =>
            typed.Length == 0 || words.Length > 0 && words.All(word =>
                each.Name.Contains(word, StringComparison.CurrentCultureIgnoreCase)) ||
            digits.Length >= 3 && new string(each.Phone.Where(char.IsAsciiDigit).ToArray()).Contains(digits, StringComparison.Ordinal));

        SellerResults.Clear();
        foreach (var each in shown.Take(ListLimit))
        {
            SellerResults.Add(new TradeInPickRow(
                each,
                each.Name,
                each.Phone,
                localiser.Text(TradeInStringKeys.ChipCustomer),
                localiser.Text(each.HasCnic ? TradeInStringKeys.ChipCnic : TradeInStringKeys.ChipNoCnic),
                secondChipIsWarning: !each.HasCnic,
                isAdd: false));
        }

        // The add row is last and shows only for a typed name, which becomes the new customer's
        // starting text.
        if (services.Sellers.CanCreate && typed.Length > 0)
        {
            SellerResults.Add(new TradeInPickRow(
                null,
                localiser.Text(TradeInStringKeys.SellerAddNew, new Dictionary<string, string>
                {
                    ["name"] = typed
                }),
                string.Empty,
                string.Empty,
                string.Empty,
                false,
                true,
                string.Empty));
        }

        // The first row is highlighted so Enter picks it without any arrow key.
        if (SellerResults.Count > 0)
        {
            SellerResults[0].IsHighlighted = true;
        }

        Notify(nameof(SellerResults));
        Notify(nameof(ShowsSellerList));
        Notify(nameof(ShowsSellerNone));
    }

    private void BeginPanel(DeviceUnitEntry current, DeviceType type, Guid productUid, string productName)
    {
        // The panel is released before it begins again so the host it had is left behind.
        Panel.Release();

        // Codes already taken on other trade-ins of this sale may not be taken
        // again; the line under edit does not count against itself.
        var held = payment is null
            ? Array.Empty<string>()
            : payment.AppliedTradeIns.Where(each => !ReferenceEquals(each, editing))
                .SelectMany(each => each.Device.Codes)
                .Select(code => code.Code)
                .ToArray();

        // The unit comes from the customer; the form's own Accept takes what the panel holds.
        Panel.Begin(new DeviceCaptureHost(
            ProductUid: productUid,
            ProductName: productName,
            Type: type,
            CostSentence: string.Empty,
            CostFigure: string.Empty,
            Shape: DeviceCaptureShape.Form,
            Current: current is null ? [] : [current],
            Ordered: null,
            Confirmed: _ => Task.CompletedTask,
            FromCustomer: true,
            OtherLines: held));
    }

    /// <summary>
    /// The checks run in the order the form reads, so the footer names the first thing still
    /// missing. Refusal comes first because it is the answer to the last Accept.
    /// </summary>
    private (string Text, bool Ready) ReasonNow()
    {
        if (refusal.Length > 0)
        {
            return (refusal, false);
        }

        if (stage == ProductStage.Variants)
        {
            return (localiser.Text(TradeInStringKeys.ReasonVariant), false);
        }

        if (product is null)
        {
            return (localiser.Text(TradeInStringKeys.ReasonProduct), false);
        }

        if (Panel.FooterText.Length > 0)
        {
            return (Panel.FooterText, false);
        }

        var row = Panel.FormRow;
        if (row is not null)
        {
            switch (row.State)
            {
                case DeviceCaptureRowState.TwoDevices:
                    return (localiser.Text(TradeInStringKeys.ReasonTwoDevices), false);
                case DeviceCaptureRowState.Held:
                case DeviceCaptureRowState.Repeated:
                    return (localiser.Text(TradeInStringKeys.ReasonCodes), false);
                case DeviceCaptureRowState.Left:
                    return (localiser.Text(TradeInStringKeys.ReasonDecision), false);
            }
        }

        if (choosingSeller || seller is null)
        {
            return (localiser.Text(TradeInStringKeys.ReasonSeller), false);
        }

        // A seller with no CNIC on record must have one typed.
        if (CnicIsTyped && !HasANationalId(CnicField.Text))
        {
            return (localiser.Text(TradeInStringKeys.ReasonCnic), false);
        }

        if (!ValueIsPositive())
        {
            return (localiser.Text(TradeInStringKeys.ReasonValue), false);
        }

        // While the sale or the CNIC is still loading, Accept stays off with no reason shown,
        // since the seller checks above may not be settled.
        if (loadingSale || cnicLoading)
        {
            return (string.Empty, false);
        }

        return (localiser.Text(TradeInStringKeys.ReasonReady), true);
    }

    /// <summary>Anything that still reads as a national ID once
    /// normalised.</summary>
    private static bool HasANationalId(string typed)
    {
        return CustomerIdentifiers.NormaliseNationalId(typed).Length > 0;
    }

    /// <summary>
    /// The value must be typed, read as money in the sale's currency, and above zero; zero or a
    /// negative amount keeps Accept off.
    /// </summary>
    private bool ValueIsPositive()
    {
        var current = payment;
        return current is not null
            && ValueField.Text.Trim().Length > 0
            && ValueField.TryGetMoney(current.SaleCurrency, out var value)
            && value.ScaledUnits > 0;
    }

    /// <summary>Collects the device from the panel, asks for a manager's
    /// approval where the value is above the limit, and applies or replaces
    /// the line on the sale. Returned so a test can read the outcome.</summary>
    public Task AcceptAsync()
    {
        // Stored so Accepting always holds the latest attempt.
        return accepting = AcceptCoreAsync();
    }

    private async Task AcceptCoreAsync()
    {
        // Busy keeps a second Enter or click from applying the line twice while the first runs.
        if (!isOpen || busy || payment is not { } current)
        {
            return;
        }

        // A key that raced the button's gate ends here; the footer line
        // already says why.
        if (ReasonNow() is not { Ready: true } || product is not { } chosen || seller is not { } selling)
        {
            Notify(nameof(Reason));
            return;
        }

        // A form reopened or closed meanwhile discards this one's outcome
        // through the version check below.
        var mine = version;
        // Busy is set before any await, so a second Accept returns at the check above.
        busy = true;
        refusal = string.Empty;
        Notify(string.Empty);

        try
        {
            var result = await Panel.CollectAsync().ConfigureAwait(true);
            if (mine != version)
            {
                return;
            }

            // Accept goes on only with exactly one device; a cancelled or empty collection ends
            // without a refusal.
            if (result is null || result.Devices is not { Count: 1 } devices)
            {
                return;
            }

            var device = devices[0];
            // The value is read again after collecting, since the field may have changed while the
            // panel ran.
            if (!ValueField.TryGetMoney(current.SaleCurrency, out var value) || value.ScaledUnits <= 0)
            {
                refusal = localiser.Text(TradeInStringKeys.VerdictValueNotPositive);
                return;
            }

            var codes = device.Codes;
            // The first code stands for the device in the approval request and in the
            // same-as-before check.
            var code = codes is { Count: > 0 } ? codes[0].Code : string.Empty;

            // A correction that changes nothing keeps the approval the line
            // already had.
            Guid? approver = null;
            var limit = services.Limit();
            // The earlier approval is kept only when value, product, seller, first code and
            // condition are all unchanged. Changing any of them while above the limit asks for
            // approval again.
            var sameAsLast = editing is { ApprovedByUid: not null }
                && editing.Value.ScaledUnits == value.ScaledUnits
                && editing.ProductUid == chosen.Uid
                && editing.SellerCustomerUid == selling.CustomerUid
                && string.Equals(editing.PrimaryCode, code, StringComparison.Ordinal)
                && editing.Device.Condition == device.Condition;

            if (sameAsLast && limit.IsAboveLimit(value))
            {
                approver = editing!.ApprovedByUid;
            }
            // Above the limit, a manager must approve; a refusal stops here.
            else if (limit.IsAboveLimit(value) && limit.Current is { } cap)
            {
                var details = new TradeInApprovalDetails(
                    current.TradeInCustomerName,
                    selling.Name,
                    TradeInText.ProductOf(localiser, chosen),
                    code,
                    Panel.SelectedCondition.Name,
                    value,
                    cap);
                var outcome = await services.Authorise(details, CancellationToken.None).ConfigureAwait(true);
                // The form may have closed or reopened while the manager answered; that answer is
                // then dropped.
                if (mine != version)
                {
                    return;
                }

                if (!outcome.MayProceed)
                {
                    refusal = localiser.Text(TradeInStringKeys.ApprovalRefused);
                    return;
                }

                approver = outcome.ApproverUid;
            }

            // A CNIC typed on the form goes with the line; one on record stays
            // on the record.
            var typedNational = CnicIsTyped
                ? CustomerIdentifiers.NormaliseNationalId(CnicField.Text)
                : null;

            var entry = new TradeInEntry(
                chosen.Uid,
                device,
                selling.CustomerUid,
                typedNational,
                value,
                approver,
                TradeInText.ProductOf(localiser, chosen))
            {
                // The taking record renders from the product's facts.
                Display = chosen.DisplayFacts
            };

            // A non-zero editingLine replaces that line; 0 adds a new one.
            var verdict = editingLine > 0
                ? current.ReplaceTradeIn(editingLine, entry)
                : current.ApplyTradeIn(entry);

            if (verdict == TradeInVerdict.Applied)
            {
                // Applied: the form closes and the sale goes on.
                Release();
                return;
            }

            // Any other verdict stays on the footer as the refusal until a field or selection
            // changes.
            refusal = verdict switch
            {
                TradeInVerdict.ValueNotPositive => localiser.Text(TradeInStringKeys.VerdictValueNotPositive),
                TradeInVerdict.ValueNotInCurrencyUnits => localiser.Text(TradeInStringKeys.VerdictNotInUnits),
                TradeInVerdict.DeviceAlreadyApplied => localiser.Text(TradeInStringKeys.VerdictAlreadyApplied),
                TradeInVerdict.NothingDue => localiser.Text(TradeInStringKeys.VerdictNothingDue),
                TradeInVerdict.CreditBlocksPayout => localiser.Text(TradeInStringKeys.VerdictCreditBlocks),
                _ => localiser.Text(TradeInStringKeys.VerdictFailed)
            };
        }
        finally
        {
            // A form closed or reopened meanwhile owns busy now; this call leaves it alone.
            if (mine == version)
            {
                busy = false;
                Notify(string.Empty);
            }
        }
    }

    private void OnFieldChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(InputField.Text))
        {
            return;
        }

        // Typing in either field clears the last refusal, so the footer shows the current reason
        // again.
        refusal = string.Empty;
        NotifyFooter();
    }

    private void OnPanelChanged()
    {
        if (isOpen)
        {
            NotifyFooter();
            Notify(nameof(Subtitle));
            Notify(nameof(Taking));
        }
    }

    private void NotifyFooter()
    {
        Notify(nameof(Reason));
        Notify(nameof(ReasonIsOk));
        Notify(nameof(ReasonIsProblem));
        Notify(nameof(CanAccept));
    }

    private void NotifyProducts()
    {
        Notify(nameof(HasProductResults));
        Notify(nameof(ShowsProductNone));
    }

    private void NotifyLayers()
    {
        Notify(nameof(HasLayer));
    }

    /// <summary>
    /// Moves the highlight one row in the direction's sign and stops at the ends. With no
    /// highlight, down goes to the first row and up stays on it.
    /// </summary>
    internal static TradeInPickRow Highlight(
        ObservableCollection<TradeInPickRow> rows, int direction)
    {
        if (rows.Count == 0)
        {
            return null;
        }

        var current = -1;
        for (var index = 0; index < rows.Count; index++)
        {
            if (rows[index].IsHighlighted)
            {
                current = index;
                break;
            }
        }

        var next = Math.Clamp(current + Math.Sign(direction), 0, rows.Count - 1);
        for (var index = 0; index < rows.Count; index++)
        {
            rows[index].IsHighlighted = index == next;
        }

        return rows[next];
    }

    private void ChooseHighlighted(ObservableCollection<TradeInPickRow> rows)
    {
        // With no highlight the first row is taken.
        var row = rows.FirstOrDefault(each => each.IsHighlighted) ?? rows.FirstOrDefault();
        if (row is not null)
        {
            Choose(row);
        }
    }

    protected override void Resolve()
    {
        titleNew = localiser.Text(TradeInStringKeys.ModalTitle);
        titleEdit = localiser.Text(TradeInStringKeys.ModalTitleEdit);
        ColumnWhat = localiser.Text(TradeInStringKeys.ColumnWhat);
        ColumnChecks = localiser.Text(TradeInStringKeys.ColumnChecks);
        CloseLabel = localiser.Text(ModalStringKeys.Close);
        RequiredText = localiser.Text(CommonStringKeys.Required);
        CancelLabel = localiser.Text(DeviceCaptureStringKeys.Cancel);
        acceptNew = localiser.Text(TradeInStringKeys.Accept);
        acceptEdit = localiser.Text(TradeInStringKeys.AcceptEdit);
        EscapeKey = localiser.Text(DeviceCaptureStringKeys.KeyEscape);
        EnterKey = localiser.Text(DeviceCaptureStringKeys.KeyEnter);

        ProductLabel = localiser.Text(TradeInStringKeys.ProductLabel);
        ProductPlaceholder = localiser.Text(TradeInStringKeys.ProductPlaceholder);
        ProductBoxName = localiser.Text(TradeInStringKeys.ProductName);
        ChangeLabel = localiser.Text(TradeInStringKeys.ProductChange);
        CreateProductLabel = localiser.Text(TradeInStringKeys.ProductCreate);
        CreateProductNotice = localiser.Text(TradeInStringKeys.ProductCreateOnMaster);
        HadBeforeLabel = localiser.Text(TradeInStringKeys.HadBefore);
        BackToProductsLabel = localiser.Text(TradeInStringKeys.BackToProducts);
        ProductNoneText = localiser.Text(TradeInStringKeys.ProductNone);

        SellerLabel = localiser.Text(TradeInStringKeys.SellerLabel);
        ChangeSellerLabel = localiser.Text(TradeInStringKeys.SellerChange);
        SellerSearchPlaceholder = localiser.Text(TradeInStringKeys.SellerSearch);
        SellerSearchHint = localiser.Text(TradeInStringKeys.SellerSearchHint);
        SellerNoneText = localiser.Text(TradeInStringKeys.SellerNone);

        CnicBoxName = localiser.Text(TradeInStringKeys.CnicName);
        ValueLabel = localiser.Text(TradeInStringKeys.ValueLabel);
        ValueNote = localiser.Text(TradeInStringKeys.ValueNote);
    }
    /// <summary>The product the add-product layer created becomes the
    /// trade-in's product, through its variants where it has them.</summary>
    private void OnProductCreated(object sender, TradeInProduct created)
    {
        ChooseProduct(created);
    }

    /// <summary>Opens the chooser over the shop's customers,
    /// starting from an empty search.</summary>
    public void ChangeSeller()
    {
        if (!isOpen || choosingSeller)
        {
            return;
        }

        choosingSeller = true;
        sellerQuery = string.Empty;
        refusal = string.Empty;
        FillSellers();
        Notify(string.Empty);
        FocusRequested?.Invoke(this, "seller");

        // The sellers load once per opening and after a customer is added, not on every time the
        // chooser opens.
        if (sellerList.Count == 0)
        {
            loading = LoadSellersAsync(version);
        }
    }

    private void StopChoosingSeller()
    {
        choosingSeller = false;
        sellerQuery = string.Empty;
        SellerResults.Clear();
        Notify(string.Empty);
    }

    private void ChooseSeller(TradeInSeller picked)
    {
        seller = picked;
        choosingSeller = false;
        sellerQuery = string.Empty;
        SellerResults.Clear();
        refusal = string.Empty;
        CnicField.Clear();
        CnicField.ClearMessage();
        cnicOnFile = new TradeInCnic(false, false, string.Empty);
        // The CNIC field is cleared for the new seller; Accept waits until their record is read.
        cnicLoading = true;
        Notify(string.Empty);

        loading = LoadCnicAsync(version, ++sellerVersion, picked);
    }

    private void OnCustomerAdded(object sender, TradeInCustomerAdded added)
    {
        seller = added.Seller;
        choosingSeller = false;
        sellerQuery = string.Empty;
        SellerResults.Clear();
        refusal = string.Empty;
        // A customer just added has a CNIC, so its record is not looked up; moving the seller
        // version drops any lookup still running.
        cnicOnFile = new TradeInCnic(true, false, string.Empty);
        cnicLoading = false;
        sellerVersion++;

        // The list loaded before does not hold the new customer yet.
        sellerList = [];

        CnicField.Text = CustomerIdentifiers.FormatNationalId(added.Cnic);
        Notify(string.Empty);
    }

    /// <summary>Escape, one level at a time: an open layer first, then the
    /// chooser, then the product stage — only at the top level does it reach
    /// the sale.</summary>
    public bool Dismiss()
    {
        if (!isOpen)
        {
            return false;
        }

        if (NewCustomer.IsOpen)
        {
            NewCustomer.Close();
            return true;
        }

        if (NewProduct.IsOpen)
        {
            // Open suggestions close first; the layer stays.
            if (!NewProduct.CloseSuggestions())
            {
                NewProduct.Close();
            }

            return true;
        }

        if (choosingSeller)
        {
            StopChoosingSeller();
            return true;
        }

        if (stage == ProductStage.Variants)
        {
            BackToProducts();
            return true;
        }

        Cancel();
        return true;
    }

    public void Cancel()
    {
        if (!isOpen)
        {
            return;
        }

        Release();
    }

    public void Enter()
    {
        if (!isOpen)
        {
            return;
        }

        if (NewCustomer.IsOpen)
        {
            _ = NewCustomer.SubmitAsync();
            return;
        }

        if (NewProduct.IsOpen)
        {
            _ = NewProduct.EnterAsync();
            return;
        }

        if (choosingSeller)
        {
            ChooseHighlighted(SellerResults);
            return;
        }

        if (stage == ProductStage.Variants)
        {
            ChooseHighlighted(Variants);
            return;
        }

        // Enter picks a highlighted product; without one it tries Accept.
        if (stage == ProductStage.Search && ProductResults.Any(each => each.IsHighlighted))
        {
            ChooseHighlighted(ProductResults);
            return;
        }

        _ = AcceptAsync();
    }

    public void Move(int direction)
    {
        if (!isOpen || direction == 0)
        {
            return;
        }

        TradeInPickRow row = null;
        // The add-product layer takes the keys first; no row is reported here for it.
        if (NewProduct.IsOpen)
        {
            // The add-product layer moves through its own lists.
            NewProduct.Move(direction);
        }
        else if (choosingSeller)
        {
            row = Highlight(SellerResults, direction);
        }
        else if (stage == ProductStage.Variants)
        {
            row = Highlight(Variants, direction);
        }
        else if (stage == ProductStage.Search)
        {
            row = Highlight(ProductResults, direction);
        }

        if (row is not null)
        {
            HighlightMoved?.Invoke(this, row);
        }
    }

    /// <summary>Drops the chosen product and goes back to the search.</summary>
    public void ChangeProduct()
    {
        if (!isOpen || productFixed)
        {
            return;
        }

        product = null;
        heading = null;
        stage = ProductStage.Search;
        refusal = string.Empty;
        productQuery = string.Empty;
        searchedEmpty = false;
        ProductResults.Clear();
        Variants.Clear();
        Notify(string.Empty);

        FocusRequested?.Invoke(this, "product");
    }

    private void ChooseProduct(TradeInProduct picked)
    {
        // A parent with variants does not become the product; its variants are loaded and one of
        // them must be picked.
        if (picked.HasVariants)
        {
            heading = picked;
            stage = ProductStage.Variants;
            variantsEmpty = false;
            Variants.Clear();
            ProductResults.Clear();
            refusal = string.Empty;
            Notify(string.Empty);
            loading = LoadVariantsAsync(version, picked);
            return;
        }

        SetProduct(picked, fixedProduct: false);
    }

    /// <summary>Puts the chosen product on the record: the stage moves on,
    /// the panel is reopened for that product's type keeping what it held,
    /// and focus goes to the codes.</summary>
    private void SetProduct(TradeInProduct exact, bool fixedProduct)
    {
        product = exact;
        heading = null;
        productFixed = fixedProduct;
        stage = ProductStage.Chosen;
        refusal = string.Empty;
        variantsEmpty = false;
        ProductResults.Clear();
        Variants.Clear();
        // The panel reopens for the product's type with what it already held, so codes typed
        // before are kept.
        BeginPanel(Panel.FormEntry(), exact.Type, exact.Uid, TradeInText.ProductOf(localiser, exact));

        Notify(string.Empty);
        FocusRequested?.Invoke(this, "codes");
    }

    public void BackToProducts()
    {
        if (!isOpen || stage != ProductStage.Variants)
        {
            return;
        }

        stage = ProductStage.Search;
        heading = null;
        variantsEmpty = false;
        Variants.Clear();
        Notify(string.Empty);

        FocusRequested?.Invoke(this, "product");
    }

    /// <summary>The add-product layer over the typed query, only where the
    /// create link shows.</summary>
    public void OpenNewProduct()
    {
        if (!isOpen || !ShowsCreateProduct)
        {
            return;
        }

        NewProduct.Begin(productQuery);
    }

    /// <summary>Chooses a row from whichever list it is on: a seller, a
    /// product or a variant, or the row that adds a new seller.</summary>
    public void Choose(TradeInPickRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (!isOpen)
        {
            return;
        }

        // The add row carries no subject; it opens the add-customer layer with the typed query.
        if (row.IsAdd)
        {
            NewCustomer.Begin(sellerQuery);
            return;
        }

        switch (row.Subject)
        {
            case TradeInSeller picked:
                ChooseSeller(picked);
                break;
            case TradeInProduct picked:
                // In the variants stage the pick is taken as is, even when it reports variants of
                // its own.
                if (stage == ProductStage.Variants)
                {
                    // A variant is the product itself.
                    SetProduct(picked, fixedProduct: false);
                }
                else
                {
                    ChooseProduct(picked);
                }

                break;
        }
    }
}

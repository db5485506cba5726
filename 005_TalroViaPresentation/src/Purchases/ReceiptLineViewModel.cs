using System.ComponentModel;
using System.Windows.Input;
using TalroVia.Application;
using TalroVia.Application.Catalog;
using TalroVia.Application.Input;
using TalroVia.Application.Procurement;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Purchases;

/// <summary>
/// One product line of the receive-goods screen, with one unit selected.
/// </summary>
public sealed class ReceiptLineViewModel : IProductLineRow, INotifyPropertyChanged, IProductLineExtras, IProductLinePack,
    IProductLineDerivedQuantity, IProductLineRun, IProductLinePrices
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly bool showsCost;
    private readonly long tolerancePercent;
    private readonly bool expiryInBuild;
    private readonly PurchasePriceContext priceContext;
    private readonly Action changed;
    private ReceiptOrderBasis? order;
    private Money? lastCost;
    private readonly PurchaseLineFacts? supplierFacts;
    private DateOnly? expiryDate;
    private string note = string.Empty;
    private bool noteIsPositive;
    private bool noteIsWarning;
    private string costNote = string.Empty;
    private string totalText = string.Empty;
    private string problem = string.Empty;
    private string detail = string.Empty;
    private string externalProblem = string.Empty;
    private string badge = string.Empty;
    private LibraryPick? libraryPick;
    private string libraryName = string.Empty;
    private LibraryPackPricesBlock? packPrices;
    private LibraryPackSizes? packSizes;
    private LibraryDocument? libraryDocument;
    private bool libraryNeedsPrice;
    private string defaultCostText = string.Empty;
    private string packNote = string.Empty;
    private string costUnitText = string.Empty;
    private IReadOnlyList<PackChoice> choices;
    private PackChoice selected;

    private readonly bool takesDevices;
    private IReadOnlyList<DeviceUnitEntry> devices = [];
    private int leftOut;
    private readonly ReceiptLinePrices prices;

    /// <summary>
    /// Creates the line. The quantity box starts on the quantity, and the cost box on the order's cost, then the
    /// supplier's agreed price, then what the last purchase paid, then the product's own recorded cost; the cost box is
    /// left alone when cost is not being shown.
    /// </summary>
    /// <param name="supplierFacts">
    /// What the supplier charges for this product. Its agreed price seeds the cost box and its note is shown under the line.
    /// </param>
    public ReceiptLineViewModel(ILocaliser localiser, IValueFormatter formatter, ReceiptProductFacts product, ReceiptOrderBasis? order, Money? lastCost, Quantity initialQuantity, bool showsCost, bool expiryInBuild, long tolerancePercent, Action changed, PurchaseLineFacts? supplierFacts = null, bool takesDevices = false, PurchasePriceContext? priceContext = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(changed);

        this.localiser = localiser;
        this.formatter = formatter;
        this.showsCost = showsCost;
        this.tolerancePercent = tolerancePercent;
        this.changed = changed;
        this.order = order;
        this.lastCost = lastCost;
        this.supplierFacts = supplierFacts;
        this.takesDevices = takesDevices;
        this.expiryInBuild = expiryInBuild;
        this.priceContext = priceContext;
        Product = product;
        choices = PackEntry.ChoicesOf(product.BaseUnit, product.ProductUnit, product.Packs);
        // ChoicesOf is taken to return at least one choice; the first is the product's own unit,
        // and the line starts counted in it.
        selected = this.choices[0];

        // Expiry turned off for the document drops the expiry column entirely, and the lot with it.
        ShowsExpiry = expiryInBuild && product.TracksExpiry;
        ShowsLot = expiryInBuild && product.TracksLot;
        Quantity = new InputField(InputRules.Quantity(formatter.Profile, selected.EntryUnit, false), localiser);
        Cost = new InputField(InputRules.Money(formatter.Profile, allowNegative: false, allowZero: false), localiser);
        Lot = new InputField(InputRules.For(Core.Input.InputKind.ReceiptReference), localiser);
        ExpiryRule = InputRules.Date(formatter.Profile);
        Quantity.Text = formatter.Editable(PackEntry.InEntryUnit(initialQuantity, selected));
        // The seed order is the order's cost, then the supplier's agreed price, then the last
        // purchase's cost, then the product's recorded cost, each for one of the unit counted in;
        // the first non-null wins.
        Cost.Text = DefaultCostText(selected);
        // The seeded text is remembered so a later unit change can tell a prompted cost from one
        // the cashier typed; when cost is hidden both stay empty.
        defaultCostText = Cost.Text;

        Quantity.PropertyChanged += OnFieldChanged;
        Cost.PropertyChanged += OnFieldChanged;
        Lot.PropertyChanged += OnFieldChanged;
        // Without a price context the prices block gets a fallback context built from fixed
        // settings, so it never receives null.
        prices = new ReceiptLinePrices(localiser, formatter, product,
            priceContext ?? new PurchasePriceContext(() => new PurchasePriceSettings(false, 5, false), false, false, false),
            showsCost, IsDeviceLine, CostForPriceBoxes, OwnUnitShort, Raise);
        // Recompute runs last because it reads the quantity, cost and prices boxes, which must all
        // exist and be seeded by now.
        Recompute();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// What the line shows for the product — <em>corrected</em> when the line becomes a product or its pack sizes are
    /// changed.
    /// </summary>
    public ReceiptProductFacts Product { get; private set; }

    /// <summary>
    /// Whether the quantity follows the devices taken down on this line rather than being typed: a serialised product
    /// whose every unit arrives individually.
    /// </summary>
    public bool IsDeviceLine => takesDevices && Product.IsSerialTracked;

    /// <summary>Whether the quantity follows the devices — the line view's quantity box is read-only then.</summary>
    public bool QuantityIsDerived => IsDeviceLine;

    /// <summary>The devices taken down on this line — one entry per device.</summary>
    public IReadOnlyList<DeviceUnitEntry> Devices => devices;

    /// <summary>How many devices the line holds.</summary>
    public string DevicesText => devices.Count == 0
        ? localiser.Text(PurchaseDeviceStringKeys.LineNoDevices)
        : localiser.Plural(PurchaseDeviceStringKeys.LineDevices, devices.Count,
            new Dictionary<string, string> { ["count"] = formatter.Count(devices.Count) });

    /// <summary>The link's face: opening a line that has devices enters another, so the words say what the link does.</summary>
    public string DevicesLinkText => localiser.Text(devices.Count > 0
        ? PurchaseDeviceStringKeys.LineAnother
        : PurchaseDeviceStringKeys.LineLink);

    /// <summary>
    /// The accessible name of the devices link — the line's product is read inside what is named, because several
    /// product lines carry the same link down the same column.
    /// </summary>
    public string DevicesName => DevicesText + " · " + Product.Name;

    /// <summary>The order the delivery is against, when there is one.</summary>
    public ReceiptOrderBasis? Order => order;

    public string ProductName => Product.Name;

    public string Detail => detail;

    public string Badge => badge.Length > 0 ? badge : libraryPick?.MarkText ?? string.Empty;

    public InputField Quantity { get; }

    /// <summary>The unit the quantity is counted in, with its inflection following the count.</summary>
    public string Unit => UnitPlural.For(
            HasPacks || selected.RootFactor > 1 ? selected.Abbreviation : (Product.BaseUnitShort is { Length: > 0 } baseShort ? baseShort : Product.BaseUnit.Code),
            TypedCount ?? 1);

    /// <summary>Whether the stock can be taken in a pack as well as in the unit it is kept in — the unit box then becomes a choice.</summary>
    public bool HasPacks => choices.Count > 1;

    public IReadOnlyList<PackChoice> PackChoices => choices;

    /// <summary>The unit the line is being counted in. Setting it re-bases the cost box on the pack's price, as long as the cost has not been typed.</summary>
    public PackChoice SelectedPackChoice
    {
        get => selected;
        set { if (value is not null) ChangeUnit(value); }
    }

    /// <summary>The unit the cost box is priced in — blank while the product has no packs or cost is hidden.</summary>
    public string CostUnitText => costUnitText;

    /// <summary>The pack "N items per carton" detail under the quantity box when the line is counted in packs.</summary>
    public string PackNote => packNote;

    /// <summary>What the supplier charges for the product. Blank when the delivery is against an order.</summary>
    public string SupplierNote =>
        order is not null ? string.Empty : SupplierLineNote.For(localiser, formatter, supplierFacts, showsCost, selected.RootFactor);

    /// <summary>The pack selector's accessible name, naming the product.</summary>
    public string PackName => localiser.Text(PurchasePackStringKeys.UnitName,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = Product.Name });

    public InputField Cost { get; }

    /// <summary>The line's worth — the summary figure that sits beside the totals.</summary>
    public string TotalText => totalText;

    /// <summary>No extra cell after the total.</summary>
    public string ExtraOneText => string.Empty;

    /// <summary>No second extra cell either.</summary>
    public string ExtraTwoText => string.Empty;

    /// <summary>The column's words name the product — at the stand a stranger cannot tell which line a field belongs to.</summary>
    public string QuantityName => Say(GoodsReceivedStringKeys.QuantityName);

    public string CostName => Say(GoodsReceivedStringKeys.CostName);

    public string RemoveName => Say(GoodsReceivedStringKeys.RemoveName);

    /// <summary>
    /// Why the line cannot be received. Blank when the line can be received; it decides whether the receive control
    /// enables.
    /// </summary>
    public string Problem => externalProblem.Length > 0 ? externalProblem : problem;

    /// <summary>The small order recap under the figures — "all 5 ordered", "1 more than ordered", … Blank off-order.</summary>
    public string Note => note;

    public bool NoteIsPositive => noteIsPositive;

    public bool NoteIsWarning => noteIsWarning;

    /// <summary>How the cost compares with what the order, or the last purchase, charged. Blank when there is nothing to compare with.</summary>
    public string CostNote => costNote;

    /// <summary>Whether this line carries an expiry date: expiry is on for the document and the product tracks it.</summary>
    public bool ShowsExpiry { get; }

    /// <summary>
    /// The date this line expires, when the product is tracked and a date has been given. Changes raise ExpiryDate
    /// only, so the line is not recomputed.
    /// </summary>
    public DateOnly? ExpiryDate
    {
        get => expiryDate;
        set
        {
            if (expiryDate == value) return;
            expiryDate = value;
            Raise(nameof(ExpiryDate));
        }
    }

    /// <summary>The expiry box's text as typed: a text that is no real date leaves <see cref="ExpiryDate"/> empty, and saving refuses it.</summary>
    public string? ExpiryText
    {
        get;
        set
        {
            if (field == value) return;
            field = value;
            // Typing the date again dismisses its refusal, as typing in the other boxes does.
            Refuse(null);
        }
    }

    /// <summary>Whether a lot or an expiry has been given on the line, which makes it one lot's own line.</summary>
    public bool HasLotOrExpiryTyped
        => (ShowsLot && Lot.Text.Trim().Length > 0) || (ShowsExpiry && expiryDate is not null);

    /// <summary>The date rule for the row's box.</summary>
    public IInputRule ExpiryRule { get; }

    /// <summary>The date cell's label, naming the product.</summary>
    public string ExpiryName => Say(GoodsReceivedStringKeys.ExpiryName);

    /// <summary>The spoken name of the date button.</summary>
    public string CalendarName => localiser.Text(GoodsReceivedStringKeys.CalendarLabel);

    /// <summary>Whether this line carries a supplier lot number: expiry is on for the document and the product tracks lots.</summary>
    public bool ShowsLot { get; }

    /// <summary>The supplier's lot number for this delivery line; blank when none was given.</summary>
    public InputField Lot { get; }

    /// <summary>The shared cell's name when it holds just the lot.</summary>
    public string LotLabel => localiser.Text(GoodsReceivedStringKeys.LotLabel);

    /// <summary>The line's retail-price boxes.</summary>
    public ReceiptLinePrices Prices => prices;

    /// <summary>The line as the host of its prices, or null while prices are not shown.</summary>
    public IProductLinePrices? PricesHost => prices.PricesShown ? this : null;

    public bool PricesShown => prices.PricesShown;

    public bool PricesEditable => prices.PricesEditable;

    public InputField PriceBox => prices.PriceBox;

    public InputField MrpBox => prices.MrpBox;

    public string PriceName => Say(PurchasePriceStringKeys.PriceName);

    public string MrpName => Say(PurchasePriceStringKeys.MrpName);

    public string PriceUnitText => prices.PriceUnitText;

    /// <summary>The suggested price's text.</summary>
    public string PriceHintText => prices.PriceHintText;

    public string PriceUseText => prices.PriceUseText;

    public ICommand UseHintCommand => prices.UseHintCommand;

    /// <summary>The margin and below-cost note.</summary>
    public string PriceNoteText => prices.PriceNoteText;

    /// <summary>The prices' problem sentence.</summary>
    public string PriceProblemText => prices.PriceProblemText;

    public string BelowCostText => prices.BelowCostText;

    public string MarkupText => prices.MarkupText;

    /// <summary>Whether the lot tick shows.</summary>
    public bool ShowsLotTick => prices.ShowsLotTick;

    public bool LotTick { get => prices.LotTick; set => prices.LotTick = value; }

    public string LotTickText => prices.LotTickText;

    /// <summary>Which lot the tick applies to.</summary>
    public string LotTickDetail => prices.LotTickDetail;

    /// <summary>Recomputes the prices alone.</summary>
    public void RefreshPrices() => prices.Recompute();

    /// <summary>Whether the line cannot be received as it stands.</summary>
    public bool IsRefused => Problem.Length > 0;

    /// <summary>
    /// The cost the summary derives from the quantity, or null when the figures can't be read yet. Always the cost of
    /// one <em>unit</em> — when the line is counted in a pack, the pack's price spread over the units it holds.
    /// </summary>
    public Money? EffectiveCost => showsCost ? selected.RootFactor == 1 ? TypedEntryCost : PackTotal is { } paid && TypedQuantity is { ScaledUnits: > 0 } boxes ? PackEntry.DerivedCost(paid, boxes) : null : order?.OrderCost ?? supplierFacts?.Agreed?.PerBaseUnit ?? lastCost ?? KnownDefaultCostPerBase;

    // what the cost box was read as, in the unit the line is counted in.
    private Money? TypedEntryCost => showsCost && Cost.TryGetMoney(formatter.Profile.Currency, out var money) ? money : null;

    /// <summary>
    /// What was paid for the packs entered: the cost typed for one pack times the packs counted. Null while the cost or
    /// the count is not validly typed, or for a line counted in the base unit itself.
    /// </summary>
    public Money? PackTotal => selected.RootFactor == 1 || TypedEntryCost is not { } each || TypedCount is not { } count
        ? null
        : each.Multiply(count);

    /// <summary>What the quantity box reads as, in the unit it is currently being counted in — or null.</summary>
    public decimal? TypedCount => Quantity.TryGetQuantity(selected.EntryUnit, out var quantity) ? quantity.ToDecimal() : null;

    /// <summary>Whether the line came with the main product.</summary>
    public bool CameWithMainProduct { get; private set; }

    /// <summary>Marks the line as having come with the main product.</summary>
    public void MarkCameWithMainProduct() => CameWithMainProduct = true;

    /// <summary>Whether the boxes are left empty — a line to pick and type later, which is not a mistake.</summary>
    public bool HasNoQuantity => (Quantity.Text.Trim().Length == 0
            || Quantity.TryGetQuantity(selected.EntryUnit, out var quantity) && quantity.ScaledUnits == 0)
                                 && devices.Count == 0;

    /// <summary>What the quantity box reads as, in the unit the stock is kept in — or null.</summary>
    public Quantity? TypedQuantity => Quantity.TryGetQuantity(selected.EntryUnit, out var quantity) ? PackEntry.ToBase(quantity, selected) : null;

    /// <summary>
    /// The rate the cost is compared against: the ordered price when the delivery is against an order, otherwise the
    /// price the product was last bought at.
    /// </summary>
    public Money? ReferenceCost => order?.OrderCost ?? lastCost;

    /// <summary>The product's own recorded cost, when it is positive.</summary>
    private Money? KnownDefaultCost => Product.DefaultCost is { ScaledUnits: > 0 } known ? known : null;

    // the recorded cost spread over the base units of the product's own unit.
    private Money? KnownDefaultCostPerBase => PackEntry.PerBase(KnownDefaultCost, PackEntry.OwnFactor(Product.ProductUnit));

    /// <summary>The sentence for where <see cref="ReferenceCost"/> comes from — "last bought at" when there is no order to be against.</summary>
    public string ReferenceBasis => localiser.Text(order is not null
        ? GoodsReceivedStringKeys.BasisOrder
        : GoodsReceivedStringKeys.BasisLast);

    /// <summary>
    /// The short name of the unit a single one of the product is kept in, for reading a multi-pack price per single
    /// pack; it falls back to the unit's own code.
    /// </summary>
    private string OwnUnitShort() => (IsInPack
        ? (string?)selected.Abbreviation
        : (HasPacks || PackEntry.OwnFactor(Product.ProductUnit) > 1
            ? Product.Packs?.ProductNames?.Abbreviation ?? Product.ProductUnit?.Code : null)) ?? string.Empty;

    /// <summary>The line's cost in its <em>selected</em> unit — what the prices block divides by.</summary>
    private Money? CostForPriceBoxes() => IsInPack ? TypedEntryCost : CostPerOwnUnit();

    /// <summary>
    /// What one of the product's own unit cost: what the boxes are paid for, spread over what is in them.
    /// </summary>
    private Money? CostPerOwnUnit()
    {
        // The own unit's factor: above 1 when the product's own unit holds several base units.
        var per = PackEntry.OwnFactor(Product.ProductUnit);
        // A readable line gives the most exact figure, its total spread over own units; only
        // without one is the effective cost scaled up.
        if (ToLine() is { } line)
            return per > 1 ? PackEntry.CostPerOwnUnit(line.LineTotal, line.Quantity, per) : line.UnitCost;

        if (EffectiveCost is not { } cost)
            return null;

        // Scaling a per-base cost up by the factor can overflow on a large factor, and then no
        // figure is shown instead of throwing.
        try { return per > 1 ? cost.Multiply(per) : cost; }
        catch (OverflowException) { return null; }
    }

    /// <summary>
    /// The receipt line, or null while any figure can't be read. The total is taken from the cost and quantity rather
    /// than re-derived by the committer.
    /// </summary>
    public GoodsReceiptLine? ToLine()
    {
        // A zero or negative quantity yields no line, so an empty line is never committed as a
        // receipt of nothing.
        if (TypedQuantity is not { } quantity || quantity.ScaledUnits <= 0 || EffectiveCost is not { } cost)
            return null;

        return new GoodsReceiptLine(Product.ProductUid, quantity, cost, order?.OrderLineUid,
            ExpiresOn: ShowsExpiry ? expiryDate : null,
            BatchNo: ShowsLot ? Lot.Text.Trim() : string.Empty,
            // the row keeps the figure it was counted in, so the ledger can print it beside the received box count.
            LineTotalAsWritten: PackTotal, PackUnitCode: selected.UnitCode, PackFactor: selected.IsOwn ? 1 : selected.RootFactor,
            PackQuantity: selected.IsOwn ? null : TypedCount);
    }

    /// <summary>What the line is worth — its total — or null while that can't be read or cost is hidden.</summary>
    public Money? Worth() => ToLine() is { } line && showsCost ? line.LineTotal : null;

    /// <summary>The line as a purchase line, or null while any figure can't be read.</summary>
    public PurchaseLine? ToPurchaseLine()
    {
        if (TypedQuantity is not { } quantity || quantity.ScaledUnits <= 0 || EffectiveCost is not { } cost)
            return null;

        // The line's discount is zero in the effective cost's currency; the per-unit cost
        // travels in the third argument.
        return new PurchaseLine(Product.ProductUid, quantity, cost, Discount: Money.Zero(cost.Currency),
            ExpiresOn: ShowsExpiry ? expiryDate : null,
            BatchNo: ShowsLot ? Lot.Text.Trim() : string.Empty,
            LineTotalAsWritten: PackTotal, PackUnitCode: selected.UnitCode, PackFactor: selected.IsOwn ? 1 : selected.RootFactor,
            PackQuantity: selected.IsOwn ? null : TypedCount);
    }

    /// <summary>Fills the line from a dropped product, counted in the unit the package comes as; called by the screen when a product is dropped onto it.</summary>
    public void SetPack(PackChoice choice, decimal count)
    {
        ArgumentNullException.ThrowIfNull(choice);

        selected = choice;
        // The quantity rule must follow the new entry unit before the text is written, or the
        // count would be read against the old unit's places.
        Quantity.Rule = InputRules.Quantity(formatter.Profile, choice.EntryUnit, false);

        // the cost follows the unit the package comes as.
        defaultCostText = DefaultCostText(choice);
        if (showsCost)
            Cost.Text = defaultCostText;

        // The quantity is written last because it raises OnFieldChanged, which recomputes against
        // the pack and cost already set.
        Quantity.Text = formatter.Editable(Core.Quantities.Quantity.FromDecimal(count, choice.EntryUnit));
        Recompute();
        RaisePack();
        changed();
    }

    /// <summary>Whether the line is the library's own proposal.</summary>
    public bool IsLibrary => libraryPick is not null;

    /// <summary>Whether a library line still lacks the retail price it needs to be received.</summary>
    public bool LibraryLacksPrice => libraryPick is not null && libraryNeedsPrice && (prices.PriceBox.Text.Trim().Length == 0 || (packPrices?.HasMissing ?? false));

    /// <summary>
    /// The library line's per-pack price block — null for a non-library line or before it is enabled.
    /// </summary>
    public LibraryPackPricesBlock? PackPricesHost => libraryPick is null ? null : packPrices;

    /// <summary>Shows the per-pack prices box for a multi-pack library pick — no-op for a non-library line, a single-size pick, or a device line.</summary>
    public void EnableLibraryPackPrices()
    {
        // Runs at most once: an existing block is kept, so typed per-pack prices are not lost by a
        // second call.
        if (libraryPick is null || libraryPick.Packs is not { Count: > 0 } || IsDeviceLine || packPrices is not null) return;

        packPrices = new LibraryPackPricesBlock(localiser, formatter, libraryPick,
            () => selected.UnitCode, () => prices.TypedPrice, () => prices.TypedMrp, () =>
            {
                externalProblem = string.Empty;
                Recompute();
                changed();
            });
        // pack sizes corrected before the block existed carry over to it.
        if (packSizes?.ToMap() is not null)
            packPrices.SetSizes(packSizes.Sized().Packs.ToDictionary(pack => pack.UnitCode, pack => pack.Factor, StringComparer.OrdinalIgnoreCase));
        Recompute();
        Raise(nameof(PackPricesHost));
    }

    /// <summary>Library line with more than one pack size: inline editor for the pack sizes; null for device, non-library, or single-size lines.</summary>
    public LibraryPackSizes? PackSizesHost => libraryPick is null ? null : packSizes;

    /// <summary>The pack sizes corrected on the line, for the checkout; null for non-library lines.</summary>
    public IReadOnlyDictionary<string, long>? CorrectedPackSizes => libraryPick is null ? null : packSizes?.ToMap();

    private void ApplyPackSizes(IReadOnlyDictionary<string, long> sizes)
    {
        if (libraryPick is null || packSizes is null) return;
        // The current unit code is kept so the same pack stays selected after the choices are
        // rebuilt; if it has gone, the first choice is used.
        var currentUnit = selected.UnitCode;

        var overridden = LibraryLines.WithSizes(libraryPick, sizes);
        Product = Product with { Packs = LibraryLines.PacksOf(overridden) };
        choices = PackEntry.ChoicesOf(Product.BaseUnit, Product.ProductUnit, Product.Packs);
        selected = currentUnit is not null
            ? choices.FirstOrDefault(choice => string.Equals(choice.UnitCode, currentUnit, StringComparison.Ordinal)) ?? choices[0]
            : choices[0];
        Quantity.Rule = InputRules.Quantity(formatter.Profile, selected.EntryUnit, false);
        packPrices?.SetSizes(sizes);
        externalProblem = string.Empty;
        Recompute();
        Raise(nameof(Product));
        Raise(nameof(PackChoices));
        Raise(nameof(HasPacks));
        RaisePack();
        changed();
    }

    /// <summary>The library entry behind the line; null on every other line.</summary>
    public LibraryPick? LibraryItem => libraryPick;

    /// <summary>The line is a library line counted in a pack of the product rather than the unit itself.</summary>
    public bool IsInPack => libraryPick is not null && !selected.IsOwn;

    /// <summary>
    /// Marks the line as the library's own proposal for <paramref name="item"/>; unless <paramref name="allowNoPrice"/>
    /// is set, receiving waits for a retail price.
    /// </summary>
    public void MarkLibrary(LibraryPick item, LibraryDocument? document, bool allowNoPrice)
    {
        ArgumentNullException.ThrowIfNull(item);

        libraryPick = item;
        libraryDocument = document;
        libraryName = item.Name;
        // Device lines get no pack-size editor, and never need a retail price to be received.
        if (item.Packs.Count > 0 && !IsDeviceLine)
        {
            packSizes = new LibraryPackSizes(localiser, formatter, item, ApplyPackSizes);
            Raise(nameof(PackSizesHost));
        }

        libraryNeedsPrice = !allowNoPrice && !IsDeviceLine;
        prices.MarkLibrary(libraryNeedsPrice, () => localiser.Text(CatalogueLibraryBuyingStringKeys.LineRequired));
        // Only text changes count. Typing a price clears a refusal handed over from the checkout
        // and recomputes, so the needs-price problem can lift.
        PropertyChangedEventHandler onPrice = (_, e) =>
        {
            if (e.PropertyName is not "Text") return;
            externalProblem = string.Empty;
            Recompute();
            changed();
        };
        prices.PriceBox.PropertyChanged += onPrice;
        prices.MrpBox.PropertyChanged += onPrice;
        Recompute();
        Raise(nameof(Badge));
        Raise(nameof(IsLibrary));
    }

    /// <summary>Links a library line to a product once it exists. The retail price the cashier typed flows through to the product.</summary>
    public void BecomeProduct(Guid productUid)
    {
        if (libraryPick is null) return;

        // What the cashier typed for this product wins over what the product carried.
        var retail = prices.TypedPrice ?? Product.RetailPrice;
        var mrp = prices.TypedMrp ?? Product.Mrp;
        libraryPick = null;
        packPrices = null;
        packSizes = null;
        Product = Product with { ProductUid = productUid, RetailPrice = retail, Mrp = mrp };
        prices.BecomeProduct(Product);
        Recompute();
        Raise(nameof(PackPricesHost));
        Raise(nameof(PackSizesHost));
        Raise(nameof(Product));
        Raise(nameof(ProductName));
        Raise(nameof(Badge));
        Raise(nameof(IsLibrary));
    }

    /// <summary>The library line as the checkout resolves it — the cost and the retail price when given; null off-library.</summary>
    public LibraryMakeLine? ToLibraryMakeLine(bool allowNoPrice)
    {
        if (libraryPick is null) return null;

        // a line counted in a pack gives the pack's typed cost, any other the cost of one of the product's own unit.
        var cost = showsCost ? IsInPack ? TypedEntryCost : CostPerOwnUnit() : null;
        return new LibraryMakeLine(libraryPick.ItemUid, prices.TypedPrice?.ToDecimal(), prices.TypedMrp?.ToDecimal(),
            cost is { ScaledUnits: > 0 } priced ? priced.ToDecimal() : null,
            AllowNoPrice: allowNoPrice || !libraryNeedsPrice,
            PackUnit: IsInPack ? selected.UnitCode ?? "" : "",
            PackPrices: packPrices?.ToMap(), PackSizes: packSizes?.ToMap());
    }

    /// <summary>A library line whose retail price is still wanted: none typed while one is required.</summary>
    public bool PriceUnknown => libraryPick is not null && libraryNeedsPrice && prices.TypedPrice is null;

    /// <summary>
    /// Turns a library line into the product made for it: folded into the pack the line is
    /// counted in where the new product has that pack, otherwise linked by its id.
    /// </summary>
    public void Rebuild(Func<ReceiptProductFacts?> readMade)
    {
        ArgumentNullException.ThrowIfNull(readMade);
        if (libraryPick is null || readMade() is not { } made) return;
        if (!BecomeProductInPack(made))
        {
            BecomeProduct(made.ProductUid);
        }
    }

    /// <summary>Folds a new product into a library line, keeping the pack the line is counted in. False when there is no such pack to fold into.</summary>
    public bool BecomeProductInPack(ReceiptProductFacts made)
    {
        ArgumentNullException.ThrowIfNull(made);
        if (libraryPick is null || selected.UnitCode is not { } unit) return false;

        var choices = PackEntry.ChoicesOf(made.BaseUnit, made.ProductUnit, made.Packs);
        // The fold only goes ahead when the new product has a pack with the same unit code and
        // root factor; otherwise nothing changes.
        if (PackEntry.FindChoice(choices, unit, selected.RootFactor) is not { } choice) return false;

        libraryPick = null;
        packPrices = null;
        packSizes = null;
        this.choices = choices;
        selected = choice;
        Product = made;
        Quantity.Rule = InputRules.Quantity(formatter.Profile, choice.EntryUnit, false);
        prices.BecomeProduct(made);
        Recompute();
        RaisePack();
        Raise(nameof(PackChoices));
        Raise(nameof(HasPacks));
        Raise(nameof(PackPricesHost));
        Raise(nameof(PackSizesHost));
        Raise(nameof(Product));
        Raise(nameof(ProductName));
        Raise(nameof(Badge));
        Raise(nameof(IsLibrary));
        return true;
    }

    /// <summary>The refusal sentence for this line when its pack could not be found.</summary>
    public string PackNotFoundSentence() => localiser.Text(CatalogueLibraryBuyingStringKeys.FailurePack, new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = libraryName, ["pack"] = selected.Name });

    /// <summary>Sets the badge shown beside the product.</summary>
    public void MarkBadge(string text)
    {
        badge = text ?? string.Empty;
        Raise(nameof(Badge));
    }

    /// <summary>The devices the cashier captured for the line — one entry is one device. Setting them <em>is</em> the quantity on a device line.</summary>
    public void SetDevices(IReadOnlyList<DeviceUnitEntry> handedBack, int skipped)
    {
        ArgumentNullException.ThrowIfNull(handedBack);

        devices = handedBack;
        // A negative skip count is clamped to zero, so the skipped note never shows a negative
        // number.
        leftOut = Math.Max(0, skipped);
        externalProblem = string.Empty;
        // On a device line the quantity is the device count, written into the box so the usual
        // reading and checks apply.
        Quantity.Text = formatter.Editable(Core.Quantities.Quantity.FromDecimal(handedBack.Count, selected.EntryUnit));
        Recompute();
        Raise(nameof(Devices));
        Raise(nameof(DevicesText));
        Raise(nameof(DevicesLinkText));
        Raise(nameof(DevicesName));
        changed();
    }

    /// <summary>Another line of the same product. The cost carries over but the quantity does not.</summary>
    public ReceiptLineViewModel AnotherLineOfTheSameProduct()
    {
        var line = new ReceiptLineViewModel(localiser, formatter, Product, order, lastCost,
            Core.Quantities.Quantity.Zero(Product.BaseUnit), showsCost, expiryInBuild, tolerancePercent, changed, supplierFacts,
            takesDevices, priceContext);
        // The cost text is copied after construction, overwriting the seeded cost, so a cost the
        // cashier typed carries onto the copy; a per-pack cost stays behind, as the copy starts in the own unit.
        if (selected.IsOwn)
            line.Cost.Text = Cost.Text;
        // the badge follows onto the copy
        if (badge.Length > 0) line.MarkBadge(badge);
        if (CameWithMainProduct) line.MarkCameWithMainProduct();
        return line;
    }

    /// <summary>The screen sets the cost — only when cost is being shown.</summary>
    public void SetCost(Money cost)
    {
        if (showsCost)
            Cost.Text = formatter.Editable(cost);
    }

    /// <summary>Adds one to the quantity — never on a device line.</summary>
    public void AddOne() { if (!IsDeviceLine) AddCount(1); }

    /// <summary>Adds <paramref name="count"/> to whatever the quantity box already reads.</summary>
    public void AddCount(decimal count)
    {
        var now = TypedCount ?? 0;
        Quantity.Text = formatter.Editable(Core.Quantities.Quantity.FromDecimal(now + count, selected.EntryUnit));
    }

    /// <summary>The screen hands the line a basis once its order has been opened and the quantity measured against it.</summary>
    public void SetOrder(ReceiptOrderBasis? basis)
    {
        order = basis;
        Recompute();
        Raise(nameof(Order));
        Raise(nameof(ReferenceBasis));
        Raise(nameof(SupplierNote));
    }

    /// <summary>The screen refuses a line for a reason it read off the product, not the boxes — a pack the product does not have, say.</summary>
    public void Refuse(string? sentence)
    {
        externalProblem = sentence ?? string.Empty;
        Raise(nameof(Problem));
        Raise(nameof(IsRefused));
    }

    /// <summary>Recomputes the line and raises every property.</summary>
    public void Refresh()
    {
        Recompute();
        Raise(string.Empty);
    }

    private void ChangeUnit(PackChoice choice)
    {
        // Choosing the current unit, or one not among this line's choices, does nothing.
        if (choice == selected || !choices.Contains(choice))
            return;

        // the prompted price follows a unit change, but a price the cashier typed is their own and is left alone.
        var wasPromptedCost = string.Equals(Cost.Text, defaultCostText, StringComparison.Ordinal) || Cost.Text.Length == 0;

        selected = choice;
        Quantity.Rule = InputRules.Quantity(formatter.Profile, choice.EntryUnit, false);
        var nextDefault = DefaultCostText(choice);
        defaultCostText = nextDefault;
        if (showsCost && wasPromptedCost)
            Cost.Text = nextDefault;

        externalProblem = string.Empty;
        Recompute();
        RaisePack();
        changed();
    }

    /// <summary>The prompted cost in <paramref name="choice"/>'s unit; empty when the cost hides or there is nothing to prompt with.</summary>
    private string DefaultCostText(PackChoice choice) => !showsCost
        ? string.Empty
        : PackEntry.DefaultCost(choice, OrderPackCostFor(choice), order?.OrderCost, lastCost, KnownDefaultCost,
            PackEntry.OwnFactor(Product.ProductUnit), supplierFacts?.Agreed) is { } value
            ? formatter.Editable(value) : string.Empty;

    /// <summary>
    /// What the order's <see cref="ReceiptOrderBasis"/> charged for its recorded pack, spread over it, or for one of the
    /// product's own unit on a line ordered in it — null when the order carries no pack or <paramref name="choice"/> is
    /// not that same pack.
    /// </summary>
    private Money? OrderPackCostFor(PackChoice choice) =>
        order is { Pack: { IsPack: true, Count: { } count } basis, LineTotal: { } paid }
            && string.Equals(basis.UnitCode, choice.UnitCode, StringComparison.Ordinal) && basis.Factor == choice.RootFactor
                ? paid.Divide(count)
                : choice is { IsOwn: true, RootFactor: > 1 } && order is { Pack.IsPack: false, LineTotal: { } total }
                    ? PackEntry.CostPerOwnUnit(total, order.Ordered, choice.RootFactor)
                    : null;

    private void RaisePack()
    {
        Raise(nameof(SupplierNote));
        Raise(nameof(SelectedPackChoice));
        Raise(nameof(Unit));
        Raise(nameof(CostUnitText));
        Raise(nameof(PackNote));
    }

    private string Say(ResourceKey key) => GoodsReceivedText.Say(localiser, key, ("product", Product.Name));

    private void OnFieldChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not nameof(InputField.Text))
            return;

        // Typing again also dismisses a refusal handed over from the checkout sheet — whether or not the new figures are right.
        externalProblem = string.Empty;
        Recompute();
        // Unit is raised only for quantity edits, because its plural form follows the typed count.
        if (sender == Quantity)
            Raise(nameof(Unit));
        changed();
    }

    private void Recompute()
    {
        var typed = TypedQuantity;
        note = string.Empty;
        noteIsPositive = false;
        noteIsWarning = false;
        problem = string.Empty;
        // The detail falls back through three levels: the SKU, then the pack summary off-order,
        // then the ordered and received recap, which wins.
        detail = Product.Sku;

        if (HasPacks && order is null && PackEntry.DetailOf(localiser, formatter, choices) is { Length: > 0 } packDetail)
            detail = packDetail;

        if (order is { } basis)
        {
            // An order line in the product's own unit (a kilogram) reads in it, as the order page reads it.
            Unit?[] own = [basis.Pack.IsPack ? null : basis.Pack.OwnUnit];
            detail = basis.AlreadyReceived.IsZero
                ? GoodsReceivedText.Say(localiser, GoodsReceivedStringKeys.LineOrdered, ("ordered", formatter.QuantityPlain(PackEntry.InOwnUnit(basis.Ordered, own))))
                : GoodsReceivedText.Say(localiser, GoodsReceivedStringKeys.LineOrderedIn,
                    ("ordered", formatter.QuantityPlain(PackEntry.InOwnUnit(basis.Ordered, own))),
                    ("received", formatter.QuantityPlain(PackEntry.InOwnUnit(basis.AlreadyReceived, own))));

            if (typed is { } quantity && quantity.ScaledUnits > 0)
                QuantityAgainst(basis, quantity);
        }

        // With cost hidden and no fallback cost at all, the line cannot be valued, so it is
        // refused.
        if (!showsCost && EffectiveCost is null)
            problem = Say(GoodsReceivedStringKeys.LineNoCost);

        // a device line that holds nothing yet has no quantity to measure — the count follows the devices — so it is
        // a line to attend to, not one that can be received empty.
        if (IsDeviceLine && devices.Count == 0 && problem.Length == 0)
            problem = localiser.Text(PurchaseDeviceStringKeys.LineAsk);

        if (IsDeviceLine && leftOut > 0)
        {
            var skipped = localiser.Plural(PurchaseDeviceStringKeys.LineSkipped, leftOut,
                new Dictionary<string, string> { ["count"] = formatter.Count(leftOut) });
            note = note.Length > 0 ? note + " " + skipped : skipped;
            noteIsWarning = true;
        }

        // a library line says where it comes from, and what it still needs before it can be received
        if (libraryPick is not null)
        {
            var stocking = libraryPick.NoteFor(selected.UnitCode);
            // The library's own note goes before any skipped-devices note.
            note = note.Length > 0 ? stocking + " " + note : stocking;
            noteIsPositive = true;
            // prices is still null while the constructor builds it, so the check keeps a Recompute
            // from that window from failing.
            if (libraryNeedsPrice && prices is not null && prices.PriceBox.Text.Trim().Length == 0 && problem.Length == 0)
                problem = localiser.Text(CatalogueLibraryBuyingStringKeys.LineNeedsPrice, new Dictionary<string, string>(StringComparer.Ordinal)
                    { ["name"] = libraryName, ["document"] = localiser.Text(LibraryDocumentWords.Key(libraryDocument ?? LibraryDocument.Receipt)) });

            // a pack size that cannot be read disables receiving too.
            if (packSizes is { IsValid: false } && problem.Length == 0)
                problem = localiser.Text(CatalogueLibraryBuyingStringKeys.PackSizesLineProblem, new Dictionary<string, string>(StringComparer.Ordinal)
                    { ["name"] = libraryName, ["problem"] = packSizes.Problem });

            if (packPrices is not null)
            {
                packPrices.Refresh();
                if (libraryNeedsPrice && problem.Length == 0 && packPrices.HasMissing)
                    problem = localiser.Text(CatalogueLibraryBuyingStringKeys.PackPricesNeeded, new Dictionary<string, string>(StringComparer.Ordinal)
                        { ["name"] = libraryName, ["packs"] = packPrices.MissingNames, ["document"] = localiser.Text(LibraryDocumentWords.Key(libraryDocument ?? LibraryDocument.Receipt)) });
                else if (problem.Length == 0 && packPrices.FirstProblem is { Length: > 0 } packProblem)
                    problem = packProblem;
            }
        }

        // The pack figures come before the cost comparison and total, and may set the problem only
        // if none was set earlier.
        PackFigures(typed);
        CostAgainst();
        TotalFigure();
        Raise(nameof(Detail));
        Raise(nameof(Note));
        Raise(nameof(NoteIsPositive));
        Raise(nameof(NoteIsWarning));
        Raise(nameof(CostNote));
        Raise(nameof(PackNote));
        Raise(nameof(CostUnitText));
        Raise(nameof(TotalText));
        Raise(nameof(Problem));
        Raise(nameof(IsRefused));

        // the prices follow the line's cost
        prices?.Recompute();
    }

    /// <summary>The count the unit box is showing in the base unit, the price of it in the same unit, whether those are worth sharing, and what to say about a count the pack cannot reach.</summary>
    private void PackFigures(Quantity? typed)
    {
        packNote = string.Empty;
        costUnitText = HasPacks && showsCost ? PackEntry.CostUnit(localiser, selected) : string.Empty;
        if (selected.IsOwn) return;

        if (selected.IsWithdrawn && problem.Length == 0)
            problem = GoodsReceivedText.Say(localiser, PurchasePackStringKeys.Withdrawn,
                ("unit", selected.Name), ("product", Product.Name));
        // A count that parses in the pack but gives no base quantity has no base form the pack can
        // express, so the line is refused.
        if (Quantity.TryGetQuantity(selected.EntryUnit, out var typedQuantity) && typedQuantity.ScaledUnits > 0 && typed is null)
        {
            // a typed unit the pack cannot even be expressed in disables receiving, rather than quietly saying nothing.
            if (problem.Length == 0)
                problem = GoodsReceivedText.Say(localiser, PurchasePackStringKeys.TooMany, ("product", Product.Name));
            return;
        }

        if (typed is { ScaledUnits: > 0 } baseQuantity && TypedCount is { } count)
            packNote = PackEntry.Note(localiser, formatter, selected, count, baseQuantity, showsCost ? PackTotal : null,
                Product.ProductUnit, Product.Packs);
    }

    /// <summary>
    /// The line's state against its order — "all 5 ordered", "2 more than ordered", "1 fewer than ordered". A line past
    /// the order's tolerance is refused, naming the most it may hold.
    /// </summary>
    private void QuantityAgainst(ReceiptOrderBasis basis, Quantity quantity)
    {
        var wanted = basis.Ordered.ScaledUnits;
        // The tolerance is measured on everything received against the order, earlier deliveries
        // included, not on this line alone.
        var total = basis.AlreadyReceived.ScaledUnits + quantity.ScaledUnits;

        if (!OverReceipt.Within(wanted, total, tolerancePercent))
        {
            // the most the line may hold, cut down to the places the product's unit is counted in.
            var ceiling = (Int128)wanted * (100 + Math.Max(0, tolerancePercent)) / 100;
            var most = Math.Max(0L, (long)(ceiling - basis.AlreadyReceived.ScaledUnits));
            long step = 1;
            // ScaledUnits are taken to hold six places; rounding down to the unit's own places
            // keeps the stated maximum typeable. With 0 places the step is 1,000,000.
            for (var places = Product.BaseUnit.DecimalPlaces; places < 6; places++)
                step *= 10;
            most = most / step * step;

            problem = GoodsReceivedText.Say(localiser, GoodsReceivedStringKeys.LineBeyond,
                ("count", formatter.QuantityPlain(quantity - basis.StillToCome)),
                ("percent", formatter.Number(tolerancePercent, 0)),
                ("most", formatter.QuantityPlain(Core.Quantities.Quantity.FromScaledUnits(most, quantity.Unit))));
            return;
        }

        var stillToCome = basis.StillToCome;
        if (quantity > stillToCome)
        {
            note = GoodsReceivedText.Say(localiser, GoodsReceivedStringKeys.LineMore,
                ("count", formatter.QuantityPlain(quantity - stillToCome)), ("percent", formatter.Number(tolerancePercent, 0)));
            // Over-receipt within tolerance is only noted, not shown as a warning; a shortfall is
            // the warning.
            noteIsWarning = false;
        }
        else if (quantity < stillToCome)
        {
            note = GoodsReceivedText.Say(localiser, GoodsReceivedStringKeys.LineFewer,
                ("count", formatter.QuantityPlain(stillToCome - quantity)));
            noteIsWarning = true;
        }
        else
        {
            note = GoodsReceivedText.Say(localiser, GoodsReceivedStringKeys.LineAllIn, ("ordered", formatter.QuantityPlain(basis.Ordered)));
            noteIsPositive = true;
        }
    }

    private void CostAgainst()
    {
        costNote = string.Empty;
        if (showsCost is not true) return;

        // What the line was last taken in at, and what the one in front of the cashier is being taken in at — priced the same way, so a carton against a carton.
        var previous = selected.RootFactor == 1 ? ReferenceCost : OrderPackCostFor(selected) ?? (ReferenceCost is { } per ? per.Multiply(selected.RootFactor) : null);
        var current = selected.RootFactor == 1 ? EffectiveCost : TypedEntryCost;
        // A zero or negative reference, no current rate, or an equal rate leaves the note blank.
        if (previous is not { ScaledUnits: > 0 } reference || current is not { } rate || rate == reference)
            return;

        var difference = rate - reference;
        var rising = !difference.IsNegative;
        var magnitude = rising ? difference : -difference;
        var basis = ReferenceBasis;
        // The percent is a fraction rounded to three places: 10.00 against 8.00 gives 0.250, shown
        // as 25%.
        var percent = Math.Round(Math.Abs((decimal)difference.ScaledUnits / reference.ScaledUnits), 3, MidpointRounding.AwayFromZero);
        costNote = GoodsReceivedText.Say(localiser, rising ? GoodsReceivedStringKeys.CostMore : GoodsReceivedStringKeys.CostLess,
            ("difference", formatter.Amount(magnitude)), ("basis", basis), ("previous", formatter.Amount(reference)),
            ("percent", formatter.Percent(percent)));
    }

    /// <summary>The line's worth lands as a plain figure — the amounts column is for reading.</summary>
    private void TotalFigure() => totalText = Worth() is { } worth ? formatter.AmountPlain(worth) : string.Empty;

    /// <summary>
    /// An empty property name, as Refresh sends, tells bindings that every property changed.
    /// </summary>
    private void Raise(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys of the "product details" pane on the product list and the inline add / edit
/// form layout - <c>products.details.*</c>, the pane is the lift the layout
/// specs finish, and <c>forms.product.layout.*</c>, the form beneath it. The
/// shared labels on each (<c>Name</c>, <c>Sku</c>, <c>Tags</c>, the <c>more_toggle</c>
/// flip) ride <c>ProductStringKeys</c> and <c>ProductFormStringKeys</c>. English stays the
/// last-resort fallback, in the resource strings file.
/// </summary>
public static class ProductDetailsStringKeys
{
    // ---- The pane's own chrome -----------------------------------------------
    public static readonly ResourceKey Title = ResourceKey.For("products.details.title");
    /// <summary>
    /// Hide and Show are the pane's two toggle states; the view picks one by whether the pane is
    /// open, so both need a translation.
    /// </summary>
    public static readonly ResourceKey Hide = ResourceKey.For("products.details.hide");
    public static readonly ResourceKey Show = ResourceKey.For("products.details.show");
    public static readonly ResourceKey OpenProduct = ResourceKey.For("products.details.open_product");

    /// <summary>Tooltip announcing a double-click on the pane's own title opens the product.</summary>
    public static readonly ResourceKey OpenHint = ResourceKey.For("products.details.open_hint");
    /// <summary>
    /// Empty, Refused and Missing are the pane's three non-content states, each with its own text.
    /// </summary>
    public static readonly ResourceKey Empty = ResourceKey.For("products.details.empty");
    public static readonly ResourceKey Refused = ResourceKey.For("products.details.refused");
    public static readonly ResourceKey Missing = ResourceKey.For("products.details.missing");

    // ---- The state pill ------------------------------------------------------
    public static readonly ResourceKey PillActive = ResourceKey.For("products.details.pill_active");
    /// <summary>
    /// A product's pill shows one state at a time; PillOptions sits beside Active and Archived, so
    /// a missing translation shows on every product in that state.
    /// </summary>
    public static readonly ResourceKey PillArchived = ResourceKey.For("products.details.pill_archived");
    public static readonly ResourceKey PillOptions = ResourceKey.For("products.details.pill_options");

    // ---- The shelf pairs -----------------------------------------------------
    public static readonly ResourceKey Mrp = ResourceKey.For("products.details.mrp");

    /// <summary>"Price (per {0})" - a weighed good travels with its weighing unit.</summary>
    public static readonly ResourceKey PricePer = ResourceKey.For("products.details.price_per");

    /// <summary>
    /// StockByPlace heads the per-place breakdown; StockInAll below is the total line with quantity
    /// {0} and unit {1}.
    /// </summary>
    public static readonly ResourceKey StockByPlace = ResourceKey.For("products.details.stock_by_place");

    /// <summary>"In stock (all places)" - {0} quantity, {1} unit.</summary>
    public static readonly ResourceKey StockInAll = ResourceKey.For("products.details.stock_in_all");
    /// <summary>
    /// Options heads a variable product's block; OptionsStockEach below covers the case where stock
    /// is held per option.
    /// </summary>
    public static readonly ResourceKey Options = ResourceKey.For("products.details.options");

    /// <summary>"Options set per option (each)" - a variable product's settled pattern.</summary>
    public static readonly ResourceKey OptionsStockEach = ResourceKey.For("products.details.options_stock_each");
    /// <summary>
    /// BarcodesInAll and BarcodesMore below refine this heading; "+{0} more" counts the barcodes
    /// not listed, e.g. 5 barcodes with 3 shown gives "+2 more".
    /// </summary>
    public static readonly ResourceKey Barcodes = ResourceKey.For("products.details.barcodes");

    /// <summary>"Barcodes in use by every branch" - one across more than one place.</summary>
    public static readonly ResourceKey BarcodesInAll = ResourceKey.For("products.details.barcodes_in_all");

    /// <summary>"+{0} more" - a barcode the pane has the room not to list.</summary>
    public static readonly ResourceKey BarcodesMore = ResourceKey.For("products.details.barcodes_more");

    /// <summary>"Supplier" - the block's own label, not the provenance line's "Supplier".</summary>
    public static readonly ResourceKey Supplier = ResourceKey.For("products.details.supplier");

    /// <summary>"{0} (your preferred supplier)" - the line's own first segment.</summary>
    public static readonly ResourceKey SupplierPreferred = ResourceKey.For("products.details.supplier_preferred");

    /// <summary>"Last bought from {0}" - the one that bought it most recently.</summary>
    public static readonly ResourceKey SupplierLast = ResourceKey.For("products.details.supplier_last");

    /// <summary>"agreed {0}" - the supplier's own agreed cost.</summary>
    public static readonly ResourceKey SupplierAgreedCost = ResourceKey.For("products.details.supplier_agreed_cost");

    // ---- The facility blocks - Pharmacy -------------------------------------
    public static readonly ResourceKey GenericName = ResourceKey.For("products.details.generic_name");
    /// <summary>
    /// The Pharmacy block keys are only drawn for pharmacy products; StrengthForm is one label
    /// covering both strength and form.
    /// </summary>
    public static readonly ResourceKey SaltComposition = ResourceKey.For("products.details.salt_composition");
    public static readonly ResourceKey StrengthForm = ResourceKey.For("products.details.strength_form");
    public static readonly ResourceKey Storage = ResourceKey.For("products.details.storage");

    // ---- The facility blocks - Supermarket pack ladder ----------------------
    public static readonly ResourceKey Packs = ResourceKey.For("products.details.packs");

    /// <summary>"Buy & sell in this place" / "Buy in this place" - the ladder's own footnote.</summary>
    public static readonly ResourceKey PacksNote = ResourceKey.For("products.details.packs_note");
    /// <summary>
    /// The pack ladder's five column headings belong to one table and should stay in this order:
    /// Pack, Holds, Price, Mrp, Sold.
    /// </summary>
    public static readonly ResourceKey PackColumnPack = ResourceKey.For("products.details.pack_column_pack");
    public static readonly ResourceKey PackColumnHolds = ResourceKey.For("products.details.pack_column_holds");
    public static readonly ResourceKey PackColumnPrice = ResourceKey.For("products.details.pack_column_price");
    public static readonly ResourceKey PackColumnMrp = ResourceKey.For("products.details.pack_column_mrp");
    public static readonly ResourceKey PackColumnSold = ResourceKey.For("products.details.pack_column_sold");

    /// <summary>"1 {0} = {1} {2}" - a pack and what it holds, in words.</summary>
    public static readonly ResourceKey PackHolds = ResourceKey.For("products.details.pack_holds");

    /// <summary>"1 {0} = {1} {2} of {3}" - a held pack, down the chain.</summary>
    public static readonly ResourceKey PackHoldsLevel = ResourceKey.For("products.details.pack_holds_level");
    /// <summary>
    /// PackYes, PackBoughtOnly and PackNo fill the Sold column: sold, bought but not sold, or
    /// neither.
    /// </summary>
    public static readonly ResourceKey PackYes = ResourceKey.For("products.details.pack_yes");
    public static readonly ResourceKey PackBoughtOnly = ResourceKey.For("products.details.pack_bought_only");
    public static readonly ResourceKey PackNo = ResourceKey.For("products.details.pack_no");

    // ---- The facility blocks - batch and expiry -----------------------------
    public static readonly ResourceKey Lots = ResourceKey.For("products.details.lots");

    /// <summary>"Held per lot, by expiry date"</summary>
    public static readonly ResourceKey LotsNote = ResourceKey.For("products.details.lots_note");
    /// <summary>
    /// The lot table's three column headings; LotFresh, LotNoDate and LotExpired below fill the
    /// Status column.
    /// </summary>
    public static readonly ResourceKey LotColumnLot = ResourceKey.For("products.details.lot_column_lot");
    public static readonly ResourceKey LotColumnExpires = ResourceKey.For("products.details.lot_column_expires");
    public static readonly ResourceKey LotColumnStatus = ResourceKey.For("products.details.lot_column_status");
    public static readonly ResourceKey LotFresh = ResourceKey.For("products.details.lot_fresh");
    public static readonly ResourceKey LotNoDate = ResourceKey.For("products.details.lot_no_date");
    public static readonly ResourceKey LotExpired = ResourceKey.For("products.details.lot_expired");

    /// <summary>"+{0} more lots" - past the pane's own line budget.</summary>
    public static readonly ResourceKey LotsMore = ResourceKey.For("products.details.lots_more");

    // ---- The facility blocks - units and serials ----------------------------
    public static readonly ResourceKey Units = ResourceKey.For("products.details.units");
    /// <summary>
    /// UnitsCount labels the count of tracked units; UnitsMore counts the rows past the pane's line
    /// budget.
    /// </summary>
    public static readonly ResourceKey UnitsCount = ResourceKey.For("products.details.units_count");

    /// <summary>"+{0} more units" - past the pane's own line budget.</summary>
    public static readonly ResourceKey UnitsMore = ResourceKey.For("products.details.units_more");

    /// <summary>"In {0}" - where an IMEI stopped being just a place in the list.</summary>
    public static readonly ResourceKey UnitCameIn = ResourceKey.For("products.details.unit_came_in");

    /// <summary>"{0} d" - warranty days left.</summary>
    public static readonly ResourceKey UnitWarranty = ResourceKey.For("products.details.unit_warranty");

    /// <summary>"Battery {0}%" - a reported battery health.</summary>
    public static readonly ResourceKey UnitBattery = ResourceKey.For("products.details.unit_battery");
    /// <summary>
    /// These four condition words map one to one onto a unit's condition, so a new condition needs
    /// a new key here.
    /// </summary>
    public static readonly ResourceKey ConditionNewSealed = ResourceKey.For("products.details.condition_new_sealed");
    public static readonly ResourceKey ConditionNewOpenBox = ResourceKey.For("products.details.condition_new_open_box");
    public static readonly ResourceKey ConditionUsed = ResourceKey.For("products.details.condition_used");
    public static readonly ResourceKey ConditionRefurbished = ResourceKey.For("products.details.condition_refurbished");
    /// <summary>
    /// UnitToCheck flags a unit whose state needs checking.
    /// </summary>
    public static readonly ResourceKey UnitToCheck = ResourceKey.For("products.details.unit_to_check");

    /// <summary>"PTA approved" - the forced PTA tri-state, the only one not to ride the tax key pair.</summary>
    public static readonly ResourceKey PtaApproved = ResourceKey.For("products.details.pta_approved");

    /// <summary>"Not PTA approved"</summary>
    public static readonly ResourceKey PtaNot = ResourceKey.For("products.details.pta_not");

    // ---- The inventory worth line and the shortage strip ----------------------
    public static readonly ResourceKey StockValue = ResourceKey.For("products.details.stock_value");

    /// <summary>"Cost {0}" - the shortage strip's acting-user footnote. The pane names the translated field, so one word stays.</summary>
    public static readonly ResourceKey Cost = ResourceKey.For("products.details.cost");

    /// <summary>"Selling floor {0}" - the shortage strip's acting-user footnote.</summary>
    public static readonly ResourceKey MinPrice = ResourceKey.For("products.details.min_price");

    /// <summary>"{0} TO SELL" - an item listed against its cost, announced in red.</summary>
    public static readonly ResourceKey CostNote = ResourceKey.For("products.details.cost_note");

    /// <summary>"{0}d left" - the earliest-lot line's footnote, coloured on the lot's own status.</summary>
    public static readonly ResourceKey LotDaysLeft = ResourceKey.For("products.details.lot_days_left");

    /// <summary>The " - " a line runs label and value together with.</summary>
    public static readonly ResourceKey Separator = ResourceKey.For("products.details.separator");

    // Keys the screens ask for that this class had not declared.
    public static readonly ResourceKey LotFrozen = ResourceKey.For("products.details.lot_frozen");
    public static readonly ResourceKey LotHeld = ResourceKey.For("products.details.lot_held");
}

namespace TalroVia.Core.Editions;

/// <summary>
/// The features each edition grants, and the tests that read them.
/// </summary>
/// <remarks>
/// These const toggles are the last thin slice of the product in source. Everything else is structured
/// against an edition (<see cref="Entitlements.EditionModel"/>), which is the shape the product label will
/// eventually have: one build, the licence decides. The toggles are kept until the real selling edition
/// switching surface lands, because Basic is about to split for pilot testing and the next build is the
/// one that asks how to switch it.
/// </remarks>
public static class EditionFeatures
{
    /// <summary>
    /// The six catalogue-scale limits differ by edition and are enforced as entitlements
    /// (<see cref="Entitlements.EditionLimits"/>); every other flag is the same for Basic and
    /// Professional.
    /// </summary>
    public const bool FreeLimits = false;

    /// <summary>Selling edition toggle. Basic has variant products.</summary>
    public const bool Variants = true;
    /// <summary>Selling edition toggle. Basic has serial number products and their tracking.</summary>
    public const bool Serials = true;
    /// <summary>Selling edition toggle. Basic has reorder reports and purchase reorder.</summary>
    public const bool Reorder = true;
    /// <summary>Selling edition toggle. Basic has customer groups and per-group pricing.</summary>
    public const bool CustomerGroups = true;
    /// <summary>Selling edition toggle. Basic has credit sales across customers, and the credit ledger behind them.</summary>
    public const bool Credit = true;
    /// <summary>Selling edition toggle. Basic has purchase documents: request lists, quotes, orders, receipts, returns.</summary>
    public const bool PurchaseDocuments = true;
    /// <summary>Selling edition toggle. Basic has the expenses module.</summary>
    public const bool Expenses = true;
    /// <summary>Selling edition toggle. Basic has finance: receipts and payments, and the reports for them.</summary>
    public const bool Finance = true;
    /// <summary>Selling edition toggle. Basic has reports: profit, expenses, collections, purchases, outstanding.</summary>
    public const bool Reports = true;
    /// <summary>Selling edition toggle. Basic has staff administration.</summary>
    public const bool StaffAdmin = true;
    /// <summary>Selling edition toggle. Basic has POS settings beyond what any edition has.</summary>
    public const bool PosSettings = true;
    /// <summary>Selling edition toggle. Basic has receipt settings.</summary>
    public const bool ReceiptSettings = true;
    /// <summary>Selling edition toggle. Basic has numbering rules and their series.</summary>
    public const bool Numbering = true;
    /// <summary>Selling edition toggle. Basic has backup and restore.</summary>
    public const bool Backup = true;
    /// <summary>Selling edition toggle. Basic has data exchange: spreadsheet, CSV and XML, in and out.</summary>
    public const bool Interchange = true;
    /// <summary>Selling edition toggle. Basic has the A4 invoice.</summary>
    public const bool A4Invoice = true;
    /// <summary>Selling edition toggle. Basic has the licence.</summary>
    public const bool Licence = true;
    /// <summary>Selling edition toggle. Basic has LAN.</summary>
    public const bool Lan = true;
    /// <summary>Selling edition toggle. Basic has bulk label batches.</summary>
    public const bool Labels = true;
    /// <summary>Reserved. No food service shape ships before 31 August 2026.</summary>
    public const bool FoodService = false;
    /// <summary>Selling edition toggle. Basic has stock count sessions.</summary>
    public const bool StockCounts = true;
    /// <summary>Selling edition toggle. Basic has location transfers.</summary>
    public const bool Transfers = true;
    /// <summary>Selling edition toggle. Basic has product batches and expiry.</summary>
    public const bool Batches = true;
    /// <summary>Selling edition toggle. Basic has inventory locations and per-location stock.</summary>
    public const bool Locations = true;
    /// <summary>Selling edition toggle. Basic has the customer display.</summary>
    public const bool CustomerDisplay = true;
    /// <summary>Selling edition toggle. Basic has store credit payments and credits.</summary>
    public const bool StoreCredit = true;
    /// <summary>Selling edition toggle. Basic has per-customer-group pricing; Lite ignores group entries.</summary>
    public const bool PriceLists = true;
    /// <summary>Selling edition toggle. Basic has printed priced lists per customer group.</summary>
    public const bool PrintPriceLists = true;
    /// <summary>Selling edition toggle. Basic has staff pay calculation; Lite renders hours-only.</summary>
    public const bool StaffPay = true;
    /// <summary>Selling edition toggle. Basic has the integrations.</summary>
    public const bool Integrations = true;
    /// <summary>Selling edition toggle. Basic has invoice design (logo, footer, A4 terms).</summary>
    public const bool InvoiceDesign = true;
    /// <summary>Selling edition toggle. Basic has supplier management for products.</summary>
    public const bool ProductSuppliers = true;
    /// <summary>Selling edition toggle. Basic has promotions.</summary>
    public const bool Promotions = true;
    /// <summary>Selling edition toggle. Basic has salesperson commission at the point of sale.</summary>
    public const bool SalespersonCommission = true;
    /// <summary>Selling edition toggle. Basic has the unpaid bill path: save a bill now and pay it later.</summary>
    public const bool UnpaidBill = true;

    /// <summary>
    /// Reads one feature for the edition <i>the build is configured for</i>.
    /// </summary>
    /// <remarks>
    /// <b>Do not reach for this from a screen.</b> It answers for the edition the build was compiled for,
    /// not for the edition the Edition Switcher has switched to — so a switched store of any edition sees
    /// Basic, and a screen gated on it shows paths that then refuse on execution. The switched build is
    /// the <i>only</i> build serving every edition at once, so this is not a corner case.
    /// <b>Screens: ask <see cref="Entitlements.LiveEdition"/>.<see cref="Entitlements.EditionModel.Has"/>.</b>
    /// Delegates keep seeing this unswitched definition, which is why it is left in place.
    /// </remarks>
    /// <param name="feature">The feature.</param>
    /// <returns>Whether the edition has it.</returns>
    public static bool Has(Feature feature) => feature switch
    {
        Feature.FreeLimits => FreeLimits,
        Feature.Variants => Variants,
        Feature.Serials => Serials,
        Feature.Reorder => Reorder,
        Feature.CustomerGroups => CustomerGroups,
        Feature.Credit => Credit,
        Feature.PurchaseDocuments => PurchaseDocuments,
        Feature.Expenses => Expenses,
        Feature.Finance => Finance,
        Feature.Reports => Reports,
        Feature.StaffAdmin => StaffAdmin,
        Feature.PosSettings => PosSettings,
        Feature.ReceiptSettings => ReceiptSettings,
        Feature.Numbering => Numbering,
        Feature.Backup => Backup,
        Feature.Interchange => Interchange,
        Feature.A4Invoice => A4Invoice,
        Feature.Licence => Licence,
        Feature.Lan => Lan,
        Feature.Labels => Labels,
        Feature.FoodService => FoodService,
        Feature.StockCounts => StockCounts,
        Feature.Transfers => Transfers,
        Feature.Batches => Batches,
        Feature.Locations => Locations,
        Feature.CustomerDisplay => CustomerDisplay,
        Feature.StoreCredit => StoreCredit,
        Feature.PriceLists => PriceLists,
        Feature.PrintPriceLists => PrintPriceLists,
        Feature.StaffPay => StaffPay,
        Feature.Integrations => Integrations,
        Feature.InvoiceDesign => InvoiceDesign,
        Feature.ProductSuppliers => ProductSuppliers,
        Feature.Promotions => Promotions,
        Feature.SalespersonCommission => SalespersonCommission,
        Feature.UnpaidBill => UnpaidBill,
        // The kitchen seams are food service shapes, reserved with it.
        Feature.Kds or Feature.KitchenDisplaySystem or Feature.KitchenManagement or Feature.KitchenPrinting
            or Feature.KitchenTicket or Feature.KitchenTickets => FoodService,
        // Every other named feature has no toggle of its own and is the same for every edition.
        _ when Enum.IsDefined(feature) => true,
        _ => throw new ArgumentOutOfRangeException(nameof(feature), feature, null),
    };

    /// <summary>
    /// Reads one feature for a build the entitlement has not sent — a store that has never been through
    /// the Edition Switcher. Every feature is its own flag, so this follows <see cref="Has(Feature)"/>.
    /// </summary>
    /// <param name="feature">The feature, or <see langword="null"/>.</param>
    /// <returns>Whether a build with no edition switching has it.</returns>
    public static bool Has(Feature? feature) => feature is null || Has(feature.Value);

    /// <summary>
    /// The features the configured build has, in the register's order.
    /// </summary>
    /// <remarks>
    /// <b>Do not reach for this from a screen.</b> It is the build's flags, and the switched build —
    /// which is the only Basic build in practice — therefore reads as Basic regardless of the edition
    /// selected. <b>Screens: ask <see cref="Entitlements.LiveEdition"/>.<see cref="Entitlements.EditionModel.Has"/>.</b>
    /// The property stays so the test that writes both readings down can compare them.
    /// </remarks>
    public static IReadOnlyList<Feature> Present { get; } = Enum.GetValues<Feature>()
        .Where(Has)
        .ToArray();
}

namespace TalroVia.Presentation.Navigation;

/// <summary>
/// A navigation may say where within the Products
/// workspace to go, so no Products target is reduced to its workspace list and
/// expects a second click. "New product" lands on the adder; the point of
/// commercial decision lands on that group's prices; a register chip or a
/// catalogue row lands on that filter, that item's detail.
///
/// <para>Built by the surface's route builders, read by the screen that can act
/// on the intent — and never type-tested. A new shape
/// without its own builder is the error, so each kind keeps a factory that gives
/// it its fields: a silently missing field would open the workspace somewhere the
/// user did not ask for, and nothing would say so.</para>
/// </summary>
public sealed record ProductsIntent : IEquatable<ProductsIntent>
{
    /// <summary>
    /// Private so that each kind's fields come only from its factory; the defaults (All chip, all
    /// flags false, all UIDs null) are what every field a factory does not name falls back to.
    /// </summary>
    private ProductsIntent(
        ProductsIntentKind kind,
        NavigationDestination target,
        Guid? productUid = null,
        Guid? categoryUid = null,
        Guid? brandUid = null,
        ProductListChip chip = ProductListChip.All,
        Guid? groupUid = null,
        bool uncategorised = false,
        bool showsHistory = false,
        bool opensDistribution = false,
        Guid? importRecordUid = null)
    {
        // No field is checked against Kind, so a FilterList intent may carry any mix of category,
        // brand, chip or import record that its factory set; today each factory sets only its own.
        Kind = kind;
        Target = target;
        ProductUid = productUid;
        CategoryUid = categoryUid;
        BrandUid = brandUid;
        Chip = chip;
        GroupUid = groupUid;
        Uncategorised = uncategorised;
        ShowsHistory = showsHistory;
        OpensDistribution = opensDistribution;
        ImportRecordUid = importRecordUid;
    }

    /// <summary>
    /// FilterList covers five shapes (category, brand, no-category, import batch, worklist chip)
    /// and ShowProduct covers three (plain detail, history, distribution); the screen must read the
    /// fields, not just the kind.
    /// </summary>
    public ProductsIntentKind Kind { get; }

    /// <summary>The page that must be showing for the intent to mean anything —
    /// what the memory keeps alive and what the surface checks before acting.</summary>
    public NavigationDestination Target { get; }
    /// <summary>
    /// Set by ProductHistory, DistributeStock and Product, and optionally by GroupPrices, where it
    /// is null for the all-versions workspace.
    /// </summary>
    public Guid? ProductUid { get; }
    public Guid? CategoryUid { get; }
    public Guid? BrandUid { get; }
    /// <summary>
    /// Defaults to All, so InCategory, OfBrand and AddedByImport land on the All chip with their
    /// own scope field; only WithoutCategory and Worklist pick another chip.
    /// </summary>
    public ProductListChip Chip { get; }
    /// <summary>
    /// Set only by GroupPrices, always non-null there, and the only intent whose Target is
    /// ProductsPriceLists.
    /// </summary>
    public Guid? GroupUid { get; }

    /// <summary>The no-shelf row itself.</summary>
    public bool Uncategorised { get; }

    /// <summary>The shared import register's Added-by-import chip — completion's
    /// link, distinct from the shelf row.</summary>
    public Guid? ImportRecordUid { get; }

    /// <summary>A product's own page carrying the History section, not
    /// the default detail. One item, one route — so this is a flag, not a second
    /// product UID.</summary>
    public bool ShowsHistory { get; }

    /// <summary>Open that product's detail and raise its
    /// distribution dialog — "Distribute stock" is an action on the item, not a
    /// second page.</summary>
    public bool OpensDistribution { get; }

    /// <summary>True for the Products pages an intent can act on — the product
    /// register and its sections, the price-group workspace among them.</summary>
    public static bool IsProductsPage(NavigationDestination destination) =>
        destination
            is NavigationDestination.ProductsProducts or NavigationDestination.ProductsCategories
            or NavigationDestination.ProductsPriceLists;

    /// <summary>Products → a page — a product register, the tag
    /// register or a shelf. Carries no item.</summary>
    public static ProductsIntent Page(NavigationDestination page) =>
        IsProductsPage(page)
            ? new ProductsIntent(ProductsIntentKind.OpenPage, page)
            : throw new ArgumentOutOfRangeException(nameof(page), page, "Not a Products page.");

    /// <summary>Products ▸ Products, scoped to one shelf.</summary>
    public static ProductsIntent InCategory(Guid categoryUid) =>
        new(ProductsIntentKind.FilterList, NavigationDestination.ProductsProducts,
            categoryUid: categoryUid);

    /// <summary>Products ▸ Products, scoped to one make.</summary>
    public static ProductsIntent OfBrand(Guid brandUid) =>
        new(ProductsIntentKind.FilterList, NavigationDestination.ProductsProducts,
            brandUid: brandUid);

    /// <summary>The Products ▸ Products worklist's own no-shelf row, with the no-category chip.</summary>
    public static ProductsIntent WithoutCategory() =>
        new(ProductsIntentKind.FilterList, NavigationDestination.ProductsProducts,
            chip: ProductListChip.NoCategory, uncategorised: true);

    /// <summary>The shared import register's «Added by import» chip — scoped to the batch just completed. A
    /// DOWNSTREAM link from the import page: the import register stays a queue,
    /// never a category of Readiness.</summary>
    public static ProductsIntent AddedByImport(Guid recordUid) =>
        new(ProductsIntentKind.FilterList, NavigationDestination.ProductsProducts,
            importRecordUid: recordUid);

    /// <summary>A register worklist — its chips. Readiness's
    /// "Review items", Dashboard's "Review model" and the incomplete
    /// filter all need to say WHICH worklist — the chip a label
    /// names ("Incomplete products" means THAT chip), not a hard-coded
    /// default.</summary>
    public static ProductsIntent Worklist(ProductListChip chip) =>
        new(ProductsIntentKind.FilterList, NavigationDestination.ProductsProducts,
            chip: chip);

    /// <summary>Open that product's own page carrying the History section. The route is the item's, never the general History page's — so it
    /// carries no movement UID to resolve.</summary>
    public static ProductsIntent ProductHistory(Guid productUid) =>
        new(ProductsIntentKind.ShowProduct, NavigationDestination.ProductsProducts,
            productUid, showsHistory: true);

    /// <summary>Products workspace → adder, with product-number focus. The adder has no UID yet — it is being made.</summary>
    public static ProductsIntent NewProduct() =>
        new(ProductsIntentKind.NewProduct, NavigationDestination.ProductsProducts);

    /// <summary><paramref name="groupUid"/> → group workspace, where that one
    /// item's group is at issue. Product context is
    /// kept; <paramref name="productUid"/> is optional — the empty all-
    /// versions workspace carries none. A display intent
    /// — opens the group's own screen, never a maintenance screen opened
    /// over a non-Products page.</summary>
    public static ProductsIntent GroupPrices(Guid groupUid, Guid? productUid = null) =>
        new(ProductsIntentKind.ShowGroupPrices, NavigationDestination.ProductsPriceLists,
            productUid: productUid, groupUid: groupUid);

    /// <summary>Navigate to that product's own page for distribution. The destination is «Products»'s; the intent also *opens* the
    /// distribution, because two things are named and both are wanted.</summary>
    public static ProductsIntent DistributeStock(Guid productUid) =>
        new(ProductsIntentKind.ShowProduct, NavigationDestination.ProductsProducts,
            productUid, opensDistribution: true);

    /// <summary>Products ▸ Products, showing that one item's detail.</summary>
    public static ProductsIntent Product(Guid productUid) =>
        new(ProductsIntentKind.ShowProduct, NavigationDestination.ProductsProducts,
            productUid);
}

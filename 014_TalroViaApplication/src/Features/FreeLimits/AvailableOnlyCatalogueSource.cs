using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Features.FreeLimits;

/// <summary>
/// Hides withheld products from the scanner and the quick search. It decorates an
/// <see cref="ISearchCatalogueSource"/>, so a search, its ranking and its stock warnings all see
/// only the available products.
/// </summary>
[EditionFeature(Feature.ProductLimit)]
public sealed class AvailableOnlyCatalogueSource : ISearchCatalogueSource
{
    private readonly ISearchCatalogueSource inner;
    private readonly IProductAvailability availability;

    /// <summary>
    /// Each wrapper takes the same availability the caller passes in; sharing one instance keeps
    /// the counts and the query to one per command.
    /// </summary>
    public AvailableOnlyCatalogueSource(ISearchCatalogueSource inner, IProductAvailability availability)
    {
        this.inner = inner;
        this.availability = availability;
    }

    /// <summary>
    /// Rows are filtered after the inner read, so the number of rows returned can be smaller than
    /// the inner source gave, down to none.
    /// </summary>
    public IReadOnlyList<SearchTermRow> ReadNameTerms() =>
        [.. inner.ReadNameTerms().Where(row => availability.IsAvailable(row.ProductUid))];

    public IReadOnlyList<ProductSearchState> ReadProductStates() =>
        [.. inner.ReadProductStates().Where(state => availability.IsAvailable(state.ProductUid))];

    // The popularity map is keyed by uid; a withheld product is dropped from it.
    public IReadOnlyDictionary<Guid, int> ReadPopularity(int days) =>
        inner.ReadPopularity(days).Where(pair => availability.IsAvailable(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value);

    /// <summary>
    /// Pack terms need the same filter as name terms; otherwise a pack barcode would still lead the
    /// scanner to a withheld product.
    /// </summary>
    public IReadOnlyList<SearchTermRow> ReadPackTerms() =>
        [.. inner.ReadPackTerms().Where(row => availability.IsAvailable(row.ProductUid))];
}

/// <summary>
/// The quick find's tables with the same rule applied, so the picker never lists a withheld product.
/// </summary>
[EditionFeature(Feature.ProductLimit)]
public sealed class AvailableOnlyFindFilterRows : IFindFilterRowSource
{
    private readonly IFindFilterRowSource inner;
    private readonly IProductAvailability availability;

    public AvailableOnlyFindFilterRows(IFindFilterRowSource inner, IProductAvailability availability)
    {
        this.inner = inner;
        this.availability = availability;
    }

    public IReadOnlyList<FindProductRow> ReadProducts() =>
        [.. inner.ReadProducts().Where(row => availability.IsAvailable(row.Uid))];

    /// <summary>
    /// Options are dropped by their product's uid, so the picker never offers an option whose
    /// product is missing from the product list.
    /// </summary>
    public IReadOnlyList<FindOptionRow> ReadOptions() =>
        [.. inner.ReadOptions().Where(row => availability.IsAvailable(row.ProductUid))];
}

/// <summary>
/// The Catalogue page's read with the same rule, so a reduction empties the list rather than only the tiles.
/// </summary>
[EditionFeature(Feature.ProductLimit)]
public sealed class AvailableOnlyProductListSource : IProductListSource
{
    private readonly IProductListSource inner;
    private readonly IProductAvailability availability;

    public AvailableOnlyProductListSource(IProductListSource inner, IProductAvailability availability)
    {
        this.inner = inner;
        this.availability = availability;
    }

    public ProductListSnapshot Read(DateOnly soldSince)
    {
        var snapshot = inner.Read(soldSince);
        // The copy keeps every field of the snapshot except the product list and the three uid
        // sets, which are filtered by the same rule so none of them names a withheld product.
        return snapshot with
        {
            Products = [.. snapshot.Products.Where(product => availability.IsAvailable(product.Uid))],
            WithBarcode = new HashSet<Guid>(snapshot.WithBarcode.Where(availability.IsAvailable)),
            SoldSince = new HashSet<Guid>(snapshot.SoldSince.Where(availability.IsAvailable)),
            NeverStocked = new HashSet<Guid>(snapshot.NeverStocked.Where(availability.IsAvailable)),
        };
    }
}

/// <summary>Same again for Stock.</summary>
[EditionFeature(Feature.ProductLimit)]
public sealed class AvailableOnlyStockListSource : IStockListSource
{
    private readonly IStockListSource inner;
    private readonly IProductAvailability availability;

    public AvailableOnlyStockListSource(IStockListSource inner, IProductAvailability availability)
    {
        this.inner = inner;
        this.availability = availability;
    }

    public StockListSnapshot Read(StockListScope scope)
    {
        var snapshot = inner.Read(scope);
        // The positions, levels, consignments and barcode matches are all filtered too, so a
        // withheld product's stock never shows on its own without its product row.
        return snapshot with
        {
            Products = [.. snapshot.Products.Where(product => availability.IsAvailable(product.ProductUid))],
            Positions = [.. snapshot.Positions.Where(position => availability.IsAvailable(position.ProductUid))],
            Levels = [.. snapshot.Levels.Where(level => availability.IsAvailable(level.ProductUid))],
            Consignments = [.. snapshot.Consignments.Where(consignment => availability.IsAvailable(consignment.ProductUid))],
            BarcodeMatches = new HashSet<Guid>(snapshot.BarcodeMatches.Where(availability.IsAvailable)),
        };
    }
}

/// <summary>
/// Product-limit enforcement for a tenant on a higher edition whose product count exceeds the window:
/// only the newest products within the window stay available, so the Catalogue and Stock lists, the
/// quick find and the scanner show the same range.
/// </summary>
/// <remarks>Build this once per command: one count and one query, held for its life.</remarks>
[EditionFeature(Feature.ProductLimit)]
public sealed class NewestProductsAvailability : IProductAvailability
{
    private readonly HashSet<Guid> available;

    private NewestProductsAvailability(IEnumerable<Guid> newest)
    {
        // A repeated uid from the reader counts once, so Count can come out below the window.
        var admitted = new HashSet<Guid>();
        foreach (var uid in newest)
        {
            admitted.Add(uid);
        }

        available = admitted;
    }

    /// <summary>How many products stay available.</summary>
    public int Count => available.Count;

    /// <summary>
    /// The filter to install for a tenant that has products to withhold, or null when there is
    /// nothing to withhold — no edition, an edition without the limit, or a product count at or
    /// under the window.
    /// </summary>
    public static IProductAvailability? Open(ProductEdition? highestEdition, INewestProductReader reader, int window)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The pattern is true only for a non-null edition ranked above Standard, so a null edition
        // and Standard itself both fall through to null.
        if (highestEdition is not > ProductEdition.Standard)
        {
            return null;
        }

        // A count equal to the window withholds nothing; with a window of 50, 50 products give
        // null and 51 admit only the newest 50.
        return reader.CountAll() <= window ? null : new NewestProductsAvailability(reader.Newest(window));
    }

    /// <summary>
    /// Every lookup reads one set built when the filter opened, so all the lists checked in a
    /// command agree even if products are added meanwhile.
    /// </summary>
    public bool IsAvailable(Guid productUid) => available.Contains(productUid);
}

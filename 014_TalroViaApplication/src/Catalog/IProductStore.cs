using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>The catalogue's products: read by uid or SKU, listed, and written.</summary>
public interface IProductStore
{
    /// <summary>The product with the uid, archived or not, null when there is none.</summary>
    Product? Find(Guid productUid);

    /// <summary>The products among <paramref name="productUids"/> that exist, each once.</summary>
    IReadOnlyList<Product> FindMany(IReadOnlyCollection<Guid> productUids);

    /// <summary>The product holding the SKU, null when none does.</summary>
    Product? FindBySku(string sku);

    /// <summary>Up to <paramref name="ceiling"/> products, only active ones when <paramref name="activeOnly"/>, and whether more were left.</summary>
    (IReadOnlyList<Product> Items, bool Truncated) List(bool activeOnly, int ceiling);

    /// <summary>Whether the product heads a variant family.</summary>
    bool HasVariants(Guid productUid);

    /// <summary>The variants of one parent, archived ones only when <paramref name="includeArchived"/>.</summary>
    IReadOnlyList<Product> VariantsOf(Guid parentUid, bool includeArchived);

    /// <summary>Every variant of the parents, archived ones included.</summary>
    IReadOnlyList<Product> VariantsOfMany(IReadOnlyCollection<Guid> parentUids);

    /// <summary>The products among <paramref name="productUids"/> that head a variant family.</summary>
    IReadOnlySet<Guid> ParentsAmong(IReadOnlyCollection<Guid> productUids);

    /// <summary>Adds a new product.</summary>
    void Add(Product product);

    /// <summary>Saves an existing product.</summary>
    void Update(Product product);

    /// <summary>Saves several existing products together.</summary>
    void UpdateMany(IReadOnlyList<Product> products);

    /// <summary>Rebuilds every product's search terms, reporting how many are done; returns how many were rebuilt.</summary>
    int ReindexSearchTerms(IProgress<SearchReindexProgress> progress, CancellationToken cancellationToken);
}

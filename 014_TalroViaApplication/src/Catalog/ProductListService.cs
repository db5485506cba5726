using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// How many products each worklist variant would show, for the counts the surface places beside
/// the variant labels.
/// </summary>
public sealed record ProductWorklistCounts(
    int All,
    int Incomplete,
    int NoBarcode,
    int NoCategory,
    int NotSold,
    int Archived,
    int NeverStocked = 0);

// A category the worklist references — the page carries the ones its rows use so the caller
// resolves names and builds the level chain without re-reading the whole tree.
public sealed record ProductListCategory(Guid Uid, Guid? ParentUid, string Name, bool IsArchived);

// A brand the worklist references — the page carries the ones its rows use so the caller
// resolves brand names without re-reading the whole masters document.
public sealed record ProductListBrand(Guid Uid, string Name, bool IsArchived);

/// <summary>
/// A matched page of worklist rows plus the master entries those rows reference.
/// </summary>
public sealed record ProductListPage(
    IReadOnlyList<ProductListRow> Rows,
    int TotalRows,
    int PageIndex,
    int PageSize,
    ProductWorklistCounts Counts,
    int CatalogueSize,
    IReadOnlyList<ProductListCategory> Categories,
    IReadOnlyList<ProductListBrand> Brands,
    // Every match's uid when the query asked for them; otherwise null.
    IReadOnlyList<Guid> MatchingUids = null!,
    // Retained for follow-up reads on the same view.
    ProductListBasis? Basis = null,
    int ProductCount = 0);

/// <summary>
/// The derived worklist facts of one catalogue build — every product's row and its availability
/// figures — so a follow-up read against the same view re-pages without rebuilding them.
/// </summary>
public sealed class ProductListBasis
{
    /// <summary>
    /// Only code in this assembly builds a basis, so a page's Basis always comes from a catalogue
    /// build made here; outside callers can only hand it back for a follow-up read.
    /// </summary>
    internal ProductListBasis(
        ProductListSnapshot facts,
        IReadOnlyList<ProductListRow> rows,
        ProductWorklistCounts counts)
    {
        // The lists are kept by reference, not copied, so changing them after construction also
        // changes what the basis serves.
        Facts = facts;
        Rows = rows;
        Counts = counts;
        // Indexer assignment rather than Add: a uid that appears twice keeps its last row instead
        // of throwing. Pre-sizing to the row count avoids rehashing while the index fills.
        RowByUid = new Dictionary<Guid, ProductListRow>(rows.Count);
        foreach (var row in rows)
            RowByUid[row.ProductUid] = row;

        // Built from the facts' own product list, not from the rows, so a uid can be in one lookup
        // and missing from the other. Readers should check both.
        FactsByUid = new Dictionary<Guid, ProductListFacts>(facts.Products.Count);
        foreach (var product in facts.Products)
            FactsByUid[product.Uid] = product;
    }

    /// <summary>Total rows — everything in the catalogue regardless of worklist variant.</summary>
    public int RowCount => Rows.Count;

    internal ProductListSnapshot Facts { get; }
    internal IReadOnlyList<ProductListRow> Rows { get; }
    internal ProductWorklistCounts Counts { get; }
    internal Dictionary<Guid, ProductListRow> RowByUid { get; }
    internal Dictionary<Guid, ProductListFacts> FactsByUid { get; }
}

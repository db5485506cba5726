using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Where each product on a product-list page matched the searched text, so its row can mark the words that
/// found it.
/// </summary>
public static class ProductListMarks
{
    /// <summary>No marks: the list was not searched.</summary>
    public static IReadOnlyDictionary<Guid, ProductHighlight> None { get; } = new Dictionary<Guid, ProductHighlight>();

    /// <summary>The marks <paramref name="term"/> leaves on each of <paramref name="rows"/>; rows it did not match get none.</summary>
    public static IReadOnlyDictionary<Guid, ProductHighlight> Compute(string term, IReadOnlyList<ProductListRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        if (string.IsNullOrWhiteSpace(term)) return None;
        var query = HighlightQuery.Parse(term);
        var marks = new Dictionary<Guid, ProductHighlight>();
        foreach (var row in rows)
        {
            var found = SearchHighlight.Compute(query, new ProductFields(
                row.Name,
                row.OptionWords,
                row.CategoryName.Length > 0 ? row.CategoryName : null,
                row.BrandName.Length > 0 ? row.BrandName : null,
                row.GenericName.Length > 0 ? row.GenericName : null,
                row.SaltComposition.Length > 0 ? row.SaltComposition : null,
                row.TagWords,
                row.Sku));
            if (!ReferenceEquals(found, ProductHighlight.None)) marks[row.ProductUid] = found;
        }
        return marks;
    }
}

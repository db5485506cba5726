using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>Decides which sheet rows are option children of a family the sheet itself declares.</summary>
[EditionFeature(Feature.BulkCreateFromSheet)]
public static class BulkCreateFamilies
{
    /// <summary>The SKU the family's own rule produces for the exact parts the export lists.</summary>
    /// <remarks>Empty when the head has no SKU.</remarks>
    public static string SuggestedSku(string pattern, string headSku,
        IReadOnlyList<string> codes)
    {
        // Only codes is checked for null here; pattern and headSku reach Render unchecked.
        ArgumentNullException.ThrowIfNull(codes);
        // A blank or whitespace head SKU yields an empty SKU rather than rendering the pattern.
        return string.IsNullOrWhiteSpace(headSku)
            ? string.Empty
            : VariantSkuPattern.Render(pattern, headSku, codes);
    }
}

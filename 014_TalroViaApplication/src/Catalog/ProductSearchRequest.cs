using System;
using System.Collections.Generic;
using TalroVia.Domain.Sales;
using TalroVia.Application.Catalog.Search;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Criteria for a product search. Construct directly; every parameter is also
/// settable by name through its <c>init</c> accessor.
/// </summary>
public readonly record struct ProductSearchRequest(
    /// <summary>Raw text from the search box.</summary>
    string Query,
    /// <summary>Include archived products too.</summary>
    bool IncludeArchived = false,
    /// <summary>Maximum number of hits to return. Defaults to 50.</summary>
    int Limit = 50,
    /// <summary>Which fields the search matches against. Defaults to <see cref="ProductSearchMode.Everything"/>.</summary>
    ProductSearchMode Mode = ProductSearchMode.Everything,
    /// <summary>Include pack containers and pallets in the results.</summary>
    bool ExpandPacks = false,
    /// <summary>The customer's standing group discount.</summary>
    CustomerGroupDiscount Group = default,
    /// <summary>Which of the products the search considers. Defaults to all of them.</summary>
    ProductSearchScope Scope = ProductSearchScope.All,
    /// <summary>
    /// Restrict the search to products whose id is in this set.
    /// <c>null</c> — the default — keeps everything.
    /// </summary>
    IReadOnlySet<Guid>? Only = null,
    /// <summary>Whether the search runs as a suggestion search.</summary>
    bool Suggest = false,
    /// <summary>Whether barcode forms of the query are left out of the ranking.</summary>
    bool NoGtinForms = false,
    /// <summary>Additional product criteria from the facet panel; <c>null</c> applies none.</summary>
    FindFilterQuery? Filters = null,
    /// <summary>Products the answer must hold.</summary>
    IReadOnlyList<Guid>? AlsoProducts = null);

/// <summary>
/// Helpers shared by the surfaces that run product searches: when a typed query
/// is long enough to preview, and which weighted terms a search mode reads.
/// </summary>
public static class ProductSearchModes
{
    /// <summary>
    /// The number of non-space characters a normalised query needs before a live
    /// preview runs.
    /// </summary>
    public const int MinimumPreviewLength = 2;

    /// <summary>
    /// True when the query has reached <see cref="MinimumPreviewLength"/>
    /// non-space characters after normalisation.
    /// </summary>
    /// <param name="searchText">The query as typed.</param>
    public static bool IsPreviewable(string? searchText)
    {
        // A null or empty query returns false before normalising.
        if (string.IsNullOrEmpty(searchText))
        {
            return false;
        }

        int length = 0;
        // The count runs on the normalised text, so characters the normaliser drops or turns into
        // spaces do not count toward the preview length.
        string normalised = TalroVia.Core.Search.SearchNormaliser.Normalise(searchText);
        for (int index = 0; index < normalised.Length; index++)
        {
            // The count only rises on non-space characters, and the loop stops as soon as it
            // reaches the minimum, so the rest of a long query is never scanned. For example, with
            // a minimum of 2, " a b" returns true at the 'b', and " a " returns false.
            if (normalised[index] != ' ' && ++length >= MinimumPreviewLength)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The weighted terms the mode reads: barcode terms for
    /// <see cref="ProductSearchMode.Barcode"/>, title terms for
    /// <see cref="ProductSearchMode.Title"/>, and every term otherwise.
    /// </summary>
    /// <param name="mode">Which fields the search is for.</param>
    /// <returns>The weighted terms the mode reads.</returns>
    public static TalroVia.Core.Search.SearchWeightMask Fields(ProductSearchMode mode)
        => mode switch
        {
            ProductSearchMode.Barcode => TalroVia.Core.Search.SearchWeightMask.Of(
                TalroVia.Core.Search.SearchTermWeight.Barcode),
            ProductSearchMode.Title => TalroVia.Core.Search.SearchWeightMask.Of(
                TalroVia.Core.Search.SearchTermWeight.Title),
            _ => TalroVia.Core.Search.SearchWeightMask.All,
        };

    /// <summary>True when the mode reads the suffix terms or the barcode terms.</summary>
    public static bool ReadsSuffixTerms(ProductSearchMode mode)
    {
        // Goes through Fields, so the answer follows that mode-to-mask mapping. Barcode mode reads
        // the barcode terms and so returns true. Title mode admits only the title terms, so it
        // returns false unless the title mask admits suffix terms. Every other mode takes the full
        // mask.
        TalroVia.Core.Search.SearchWeightMask fields = TalroVia.Application.Catalog.ProductSearchModes.Fields(mode);
        return fields.Admits(TalroVia.Core.Search.SearchTermWeight.Suffix)
            || fields.Admits(TalroVia.Core.Search.SearchTermWeight.Barcode);
    }
}

using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// Filters a library list by whether each library product is already in this shop.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
public enum LibraryInShopFilter
{
    /// <summary>
    /// The zero value, so a request that names no filter lists everything.
    /// </summary>
    All = 0,

    /// <summary>Libraries not yet in this shop.</summary>
    NotInShop = 1,

    /// <summary>Libraries already in this shop.</summary>
    InShop = 2
}

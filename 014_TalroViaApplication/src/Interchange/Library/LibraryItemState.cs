using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// Where a library product stands for this shop. "In shop" is decided by whether the product is in
/// THIS shop at all, per the product data model; it never asks where its stock is.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
public enum LibraryItemState
{
    /// <summary>Not in this shop.</summary>
    InLibrary = 0,

    /// <summary>In this shop.</summary>
    InShop = 1,

    /// <summary>
    /// Was in this shop and was moved back to library storage. It stays in this shop — a shop with
    /// products does not move between editions — and adding it again needs its own approval,
    /// because it carries the shop's own data; the picker says of it exactly what adding it again
    /// will do.
    /// </summary>
    MovedBack = 2
}

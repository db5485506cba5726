/*
 * Records how a medicine workbook was routed: library line numbers, the drafts built from them,
 * and counts for products and stock.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// The outcome of routing a medicine workbook.
/// </summary>
[EditionFeature(Feature.Library)]
public sealed record CatalogueRouting(
    IReadOnlySet<int> LibraryLines,
    IReadOnlyList<LibraryDraft> Drafts,
    int ToProducts,
    int WithStock)
{
    /// <summary>
    /// Empty result with no lines, no drafts and zero counts, returned as one shared instance.
    /// </summary>
    public static CatalogueRouting None { get; } = new(
        new HashSet<int>(), Array.Empty<LibraryDraft>(), 0, 0);

    /// <summary>
    /// Derived from the drafts list, not stored.
    /// </summary>
    public int ToLibrary => Drafts.Count;
}

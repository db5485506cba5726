using TalroVia.Application.Catalog;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

using Feature = TalroVia.Core.Editions.Feature;

/// <summary>
/// One row in a bulk-edit pick list: an id with a title and a detail line.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditPickRow(Guid Uid, string Title, string Detail);

/// <summary>
/// One attribute the Filters panel can offer, with its values.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
internal sealed record BulkEditFilterAttributeEntries(Guid Uid, string Name,
    BulkEditFilterEntry[] Values);

/// <summary>
/// Presentation-side mapping of a loaded <see cref="BulkEditFilterIndex"/> into arrays of
/// filter entries for categories, brands and attributes.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
internal sealed record BulkEditFilterEntries(BulkEditFilterEntry[] Categories,
    BulkEditFilterEntry[] Brands, IReadOnlyList<BulkEditFilterAttributeEntries> Attributes)
{
    internal static BulkEditFilterEntries Empty { get; } = new(
        Array.Empty<BulkEditFilterEntry>(), Array.Empty<BulkEditFilterEntry>(),
        Array.Empty<BulkEditFilterAttributeEntries>());

    /// <summary>
    /// Builds the entries from an already-resolved <paramref name="index"/>: non-archived
    /// categories with their ancestor path (walked via <c>ParentUid</c>, at most eight levels up),
    /// non-archived brands, and attributes that have at least one value. Categories and brands are
    /// sorted case-insensitively.
    /// </summary>
    internal static BulkEditFilterEntries From(BulkEditFilterIndex index)
    {
        // The indexer assignment lets a later duplicate Uid replace an earlier one instead of
        // throwing as Add would.
        var byUid = new Dictionary<Guid, ProductListCategory>();
        foreach (var category in index.Categories)
        {
            byUid[category.Uid] = category;
        }

        // Archived categories are left out as entries, but their names still appear in the paths
        // of live children, because byUid holds every category.
        var categories = index.Categories
            .Where(category => !category.IsArchived)
            .Select(category => (category.Uid, Path: PathOf(category, byUid)))
            .OrderBy(each => each.Path, StringComparer.CurrentCultureIgnoreCase)
            .Select(each => new BulkEditFilterEntry(each.Uid, each.Path))
            .ToArray();

        var brands = index.Brands
            .Where(brand => !brand.IsArchived)
            .OrderBy(brand => brand.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(brand => new BulkEditFilterEntry(brand.Uid, brand.Name))
            .ToArray();

        // Attribute values keep their index order and attributes are not sorted, unlike categories
        // and brands.
        var attributes = index.Attributes
            .Where(attribute => attribute.Values.Count > 0)
            .Select(attribute => new BulkEditFilterAttributeEntries(attribute.Uid, attribute.Name,
                attribute.Values.Select(value => new BulkEditFilterEntry(value.Uid, value.Name))
                    .ToArray()))
            .ToArray();

        return new BulkEditFilterEntries(categories, brands, attributes);
    }

    private static string PathOf(ProductListCategory category,
        Dictionary<Guid, ProductListCategory> byUid)
    {
        var names = new List<string> { category.Name };
        var current = category;
        // The cap of eight ancestors also stops the walk on a parent cycle; a deeper chain keeps
        // only its nearest eight ancestors, dropping the root end.
        for (var depth = 0; depth < 8; depth++)
        {
            if (current.ParentUid is not { } parentUid)
            {
                break;
            }

            // A parent missing from the index ends the path there, so the category shows under its
            // nearest known ancestors.
            if (!byUid.TryGetValue(parentUid, out var parent))
            {
                break;
            }

            names.Insert(0, parent.Name);
            current = parent;
        }

        // A child "Shirts" under "Men" under "Clothing" becomes "Clothing › Men › Shirts"; sorting
        // on this full path keeps children under their parents.
        return string.Join(" › ", names);
    }
}

/// <summary>
/// A named, ordered set of spreadsheet column keys.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditSavedColumnSet(string Name, IReadOnlyList<string> Columns)
{
}

/// <summary>
/// The window's persisted preferences: saved spreadsheet column sets, the last-used set, the
/// row height, the frozen leading-column count, and the title-column width.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditColumnPreferences(string? LastSet, double RowHeight, int FrozenColumns,
    IReadOnlyList<BulkEditSavedColumnSet> Sets, double TitleWidth = 0d)
{
    public const double StandardRowHeight = 36;

    /// <summary>
    /// No saved sets and no last set, with no frozen columns and a title width of zero.
    /// </summary>
    public static BulkEditColumnPreferences Default { get; } = new BulkEditColumnPreferences(
        null, StandardRowHeight, 0, Array.Empty<BulkEditSavedColumnSet>());
}

using Product = TalroVia.Domain.Catalog.Product;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.Products;

[EditionFeature(Feature.ProductsImport)]
public static class ImportPlanner
{
    /// <summary>
    /// Plans the sheet with unknown taxonomy admitted; the rows on
    /// <paramref name="excludedLines"/> stay out of this plan.
    /// </summary>
    public static ImportPlan Plan(
        IReadOnlyList<IReadOnlyList<string>> sheetRows,
        ImportSnapshot snapshot,
        ImportCapabilities capabilities,
        ImportEditionView view,
        IReadOnlySet<int>? excludedLines = null,
        bool requireDeviceType = false)
        => Run(sheetRows, snapshot, capabilities, view, createNewTaxonomy: true, excludedLines, null, requireDeviceType);

    /// <summary>
    /// The plan for a curated review: the sheet's product links are ignored and
    /// <paramref name="continuationOwners"/> decides which product each follow-on
    /// row joins.
    /// </summary>
    internal static ImportPlan PlanWithOwners(
        IReadOnlyList<IReadOnlyList<string>> sheetRows,
        ImportSnapshot snapshot,
        ImportCapabilities capabilities,
        ImportEditionView view,
        IReadOnlyDictionary<int, int> continuationOwners,
        IReadOnlyDictionary<int, StatedOption>? familyOwners = null,
        bool requireDeviceType = false)
    {
        // A null map here would silently fall back to the sheet's product links, so it is rejected
        // outright.
        ArgumentNullException.ThrowIfNull(continuationOwners);
        // Exclusions are dropped and category columns are assumed present, so the resulting plan
        // keeps a category vocabulary.
        return Run(sheetRows, snapshot, capabilities, view, createNewTaxonomy: true, null, continuationOwners, requireDeviceType, sheetCategories: true, familyOwners);
    }

    internal static ImportPlan Run(
        IReadOnlyList<IReadOnlyList<string>> sheetRows,
        ImportSnapshot snapshot,
        ImportCapabilities capabilities,
        ImportEditionView view,
        bool createNewTaxonomy,
        IReadOnlySet<int>? excludedLines = null,
        IReadOnlyDictionary<int, int>? continuationOwners = null,
        bool requireDeviceType = false,
        bool sheetCategories = false,
        IReadOnlyDictionary<int, StatedOption>? familyOwners = null)
    {
        // Capabilities and view are not checked here, so a null among those fails later inside the
        // run.
        ArgumentNullException.ThrowIfNull(sheetRows);
        ArgumentNullException.ThrowIfNull(snapshot);
        // The run owns the state the pass accumulates and the name lookups
        // built over it.
        return new PlanRun(sheetRows, snapshot, capabilities, view,
            createNewTaxonomy, excludedLines, continuationOwners,
            requireDeviceType, sheetCategories, familyOwners).Execute();
    }

}

[EditionFeature(Feature.ProductsImport)]
internal sealed class PackState
{
    // Every factor the incoming group already has — codes that may not
    // repeat within a product — and every unit-factor pair it already
    // carries. Seeded for names that resolve to a stored product and grown
    // by accepted variants. A packaging variant may share its unit with
    // its own product's stored factor-one line (the dominant packaging
    // shape), so that factor is excluded per variant at check time.
    internal HashSet<int> Factors { get; } = [];
    /// <summary>
    /// Unit keys compare ordinally, so codes differing only in case count as different units.
    /// </summary>
    internal HashSet<string> Units { get; } = new(StringComparer.Ordinal);

    // The group's default sell / buy unit ids planned so far, and whether
    // the group is locked (update the catalogue, or its name resolves to a
    // stored product). A locked group books no declaration: the existing
    // values stand and only factors extend. A fresh group's first declaration
    // is the catalogue default, the second a conflict.
    internal int DefaultSells { get; set; }
    internal int DefaultBuys { get; set; }
}

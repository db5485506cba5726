using TalroVia.Application.Network;
using TalroVia.Application.Settings;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Procurement;

namespace TalroVia.Presentation.ViewModels;

/// <summary>What the product page loads to show a product: how this computer is placed on the
/// network, the kind of business, the default location, and the units, categories, brands, locations
/// and suppliers it can pick from.</summary>
internal sealed record ProductsReferences(
    CoordinatorStanding Standing,
    BusinessType BusinessType,
    Guid? DefaultLocation,
    IReadOnlyList<UnitDefinition> Units,
    IReadOnlyList<Category> Categories,
    IReadOnlyList<TalroVia.Domain.Catalog.Brand> Brands,
    IReadOnlyList<Location> Locations,
    IReadOnlyList<Supplier> Suppliers)
{
    /// <summary>Empty — nothing loaded yet.</summary>
    internal static ProductsReferences Empty { get; } = new(
        CoordinatorStanding.Solo, default, null, [], [], [], [], []);
}

/// <summary>What an import brings over: the record it comes from, by its id and number, and the
/// products of that record that were chosen.</summary>
public sealed record ProductImportFilter(
    Guid RecordUid,
    string Number,
    IReadOnlySet<Guid> ProductUids);

/// <summary>What <c>Tidy up records</c> will do — how many records move, how many are archived, how
/// many are left alone, whether this is not the main computer, and the decision for each record.</summary>
public sealed record ProductTidyPreview(
    int Moving,
    int Archiving,
    int LeftAlone,
    bool NotMainComputer,
    IReadOnlyList<ProductTidyDecision>? Decisions = null)
{
    /// <summary>The decision for each record; empty when none were given.</summary>
    public IReadOnlyList<ProductTidyDecision> Decisions { get; init; } = Decisions ?? [];
}

/// <summary>One record <c>Tidy up records</c> looked at — which product, what is done with it, why,
/// and where it is used.</summary>
public sealed record ProductTidyDecision(
    Guid ProductUid,
    ProductTidyAction Action,
    ProductTidyWhy Why,
    ProductTidyUse Uses = ProductTidyUse.None);

/// <summary>What <c>Tidy up records</c> finished — how many moved, how many archived, how many were left
/// alone, how many were refused, whether this is not the main computer, and whether it ran.</summary>
public sealed record ProductTidyResult(
    int Moved,
    int Archived,
    int LeftAlone,
    int Refused,
    bool NotMainComputer,
    bool Done = true);

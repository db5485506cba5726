using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>Everything the product importer would need names for, gathered from
/// a sheet without resolving a single one — so an operator can set them before
/// committing.</summary>
[EditionFeature(Feature.ProductImport)]
public sealed record ImportFileSummary
{
    /// <summary>A summary of a sheet that could not be read at all: no rows, no
    /// names, and <see cref="IsUsable"/> false.</summary>
    public static ImportFileSummary Unusable { get; } = new();

    /// <summary>True if the sheet can be imported.
    /// False means the page must not offer to commit.</summary>
    public bool IsUsable { get; init; }

    /// <summary>Columns the current format requires but the header lacks.</summary>
    public IReadOnlyList<string> MissingColumns { get; init; } = [];

    /// <summary>The product families found in the sheet.</summary>
    public IReadOnlyList<ImportFamily> Families { get; init; } = [];

    /// <summary>Non-blank categories on the chosen items, grouped by name.</summary>
    public IReadOnlyList<ImportCategoryGroup> CategoryGroups { get; init; } = [];

    /// <summary>Non-blank brands on the chosen items, grouped by spelling.</summary>
    public IReadOnlyList<ImportBrandGroup> BrandGroups { get; init; } = [];

    /// <summary>Units the file names which the shop does not have yet.</summary>
    public IReadOnlyList<ImportNameToMatch> UnknownUnits { get; init; } = [];

    /// <summary>Categories the file names which the shop does not have yet.</summary>
    public IReadOnlyList<ImportNameToMatch> NewCategories { get; init; } = [];

    /// <summary>Category names whose resolution the operator has to decide.</summary>
    public IReadOnlyList<ImportAmbiguousCategory> AmbiguousCategories { get; init; } = [];

    /// <summary>Brands the file names which the shop does not have yet.</summary>
    public IReadOnlyList<ImportNameToMatch> NewBrands { get; init; } = [];

    /// <summary>Attribute <b>values</b> the file names which the declared family does
    /// not have yet.</summary>
    public IReadOnlyList<ImportValueToMatch> NewAttributeValues { get; init; } = [];

    /// <summary>Attributes the declared family does not have yet,
    /// with their values for the page to show.</summary>
    public IReadOnlyList<ImportAttributeToCreate> NewAttributes { get; init; } = [];

    /// <summary>Tax groups the file names which the shop does not have yet.</summary>
    public IReadOnlyList<ImportNameToMatch> UnknownTaxGroups { get; init; } = [];

    /// <summary>The shop's own units, offered as mapping targets.</summary>
    public IReadOnlyList<ImportShopUnit> ShopUnits { get; init; } = [];

    /// <summary>The shop's category paths, for the page's category picker.</summary>
    public IReadOnlyList<string> ShopCategoryPaths { get; init; } = [];

    /// <summary>The shop's brand names — the same picker idea as
    /// <see cref="ShopCategoryPaths"/>, for the brand field.</summary>
    public IReadOnlyList<string> ShopBrands { get; init; } = [];

    /// <summary>The shop's values per attribute name, for the attribute-value
    /// pickers.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> ShopAttributeValues { get; init; } = new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>Tax groups the shop has.</summary>
    public IReadOnlyList<ImportShopTaxGroup> ShopTaxGroups { get; init; } = [];

    /// <summary>The number of products the import would create,
    /// after the chosen-line selection.</summary>
    public int Products { get; init; }

    /// <summary>The number of SKUs the import would create, after the chosen-line
    /// selection.</summary>
    public int Variants { get; init; }

    /// <summary>The number of chosen products.</summary>
    public int ChosenProducts { get; init; }

    /// <summary>The number of chosen variants.</summary>
    public int ChosenVariants { get; init; }
}

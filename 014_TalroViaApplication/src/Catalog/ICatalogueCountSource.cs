namespace TalroVia.Application.Catalog;

/// <summary>Counts how the catalogue's products spread over categories, brands and units.</summary>
public interface ICatalogueCountSource
{
    /// <summary>How many products each category holds, and how many no category holds.</summary>
    CategoryProductCounts ProductsPerCategory();

    /// <summary>How many products carry each brand and over how many categories.</summary>
    IReadOnlyDictionary<Guid, BrandSpread> BrandSpreads();

    /// <summary>How many products are counted in each unit, by unit code.</summary>
    IReadOnlyDictionary<string, int> ProductsPerUnit();
}

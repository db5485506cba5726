namespace TalroVia.Application.Catalog;

/// <summary>Reads the products dashboard's figures.</summary>
public interface IProductsDashboardStore
{
    /// <summary>The dashboard's figures for the search.</summary>
    ProductsDashboardRead Read(ProductsDashboardSearch search);
}

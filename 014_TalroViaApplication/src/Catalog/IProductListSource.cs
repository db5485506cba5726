namespace TalroVia.Application.Catalog;

/// <summary>Reads the product list's catalogue snapshot.</summary>
public interface IProductListSource
{
    /// <summary>The catalogue as the product list shows it, with sales counted from <paramref name="soldSince"/>.</summary>
    ProductListSnapshot Read(DateOnly soldSince);
}

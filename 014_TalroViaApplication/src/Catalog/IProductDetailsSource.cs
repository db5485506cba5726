namespace TalroVia.Application.Catalog;

/// <summary>Reads one product's details page.</summary>
public interface IProductDetailsSource
{
    /// <summary>The details the request asks for, under the business's country rules.</summary>
    ProductDetails Read(ProductDetailsRequest request, string country);
}

namespace TalroVia.Presentation.ViewModels;

/// <summary>What a row in the product picker is.</summary>
public enum ProductPickRowKind
{
    /// <summary>
    /// Product is zero, so a default row is an ordinary product.
    /// </summary>
    Product = 0,
    LibraryHeader = 1,
    Library = 2,
    LibraryMore = 3,
    CreateProduct = 4
}

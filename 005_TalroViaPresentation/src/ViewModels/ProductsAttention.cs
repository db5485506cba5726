namespace TalroVia.Presentation.ViewModels;

/// <summary>Which kind of product needs looking at.</summary>
public enum ProductsAttention
{
    /// <summary>
    /// Incomplete is zero and is the default attention filter.
    /// </summary>
    Incomplete = 0,
    NoBarcode = 1,
    NoCategory = 2
}

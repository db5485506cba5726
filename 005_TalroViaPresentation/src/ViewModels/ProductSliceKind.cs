namespace TalroVia.Presentation.ViewModels;

/// <summary>How a product's stock is split into slices.</summary>
public enum ProductSliceKind
{
    /// <summary>
    /// None is zero, so by default stock is not split.
    /// </summary>
    None = 0,
    Expiry = 1,
    Batch = 2,
    Serial = 3
}

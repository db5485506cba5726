namespace TalroVia.Domain.Catalog;

/// <summary>What a product is still missing.</summary>
[Flags]
public enum ProductGaps
{
    /// <summary>
    /// These are powers of two so gaps combine; Category plus Price is 5.
    /// </summary>
    None = 0,
    Category = 1,
    SalesTax = 2,
    Price = 4,
}

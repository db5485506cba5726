namespace TalroVia.Application.Catalog;

public enum ProductPriceField
{
    /// <summary>
    /// Codes start at one, so zero is never a field.
    /// </summary>
    Price = 1,
    Cost = 2,
    Minimum = 3,
    Mrp = 4,

    /// <summary>The edit as a whole, carrying no amounts: who last edited the product, and when.</summary>
    All = 5,
}

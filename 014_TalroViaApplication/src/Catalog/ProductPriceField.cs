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
}

namespace TalroVia.Domain.Catalog;

/// <summary>How a product is kept.</summary>
public enum ProductType
{
    /// <summary>
    /// Starts at 1, so a zero default is no product type.
    /// </summary>
    Stocked = 1,
    NonStocked,
    Service,
}

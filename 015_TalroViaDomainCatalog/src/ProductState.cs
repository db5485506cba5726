namespace TalroVia.Domain.Catalog;

/// <summary>Whether a product is in use.</summary>
public enum ProductState
{
    /// <summary>
    /// Starts at 1, so a zero value is neither active nor archived.
    /// </summary>
    Active = 1,
    Archived,
}

namespace TalroVia.Application.Catalog;

/// <summary>Which products the current edition lets the shop sell, find and list.</summary>
public interface IProductAvailability
{
    /// <summary>Whether the product is available.</summary>
    bool IsAvailable(Guid productUid);
}

namespace TalroVia.Application.Catalog;

/// <summary>Whether a product's stock has ever moved, which freezes the settings its movements were recorded under.</summary>
public interface IProductMovementHistory
{
    /// <summary>Whether the stock ledger holds any movement of the product.</summary>
    bool HasMoved(Guid productUid);
}

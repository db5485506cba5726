using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>Writes a new product and its first barcode in one transaction, so neither exists without the other.</summary>
public interface IProductWithBarcodeWriter
{
    /// <summary>Adds the product together with its first barcode.</summary>
    void AddWithBarcode(Product product, BarcodeAssignment barcode);
}

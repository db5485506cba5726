using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Result of a product create/edit: the verdict, the id of the product (and, on stock
/// refusal, the in-window balance), the already-used barcode and whose it was, and the
/// barcode the shop was handed — when it gave none.
/// </summary>
public readonly record struct CatalogEditOutcome(
    CatalogEditVerdict Verdict,
    Guid ProductUid,
    Guid ConflictingProductUid = default,
    string ConflictingProductName = "",
    Quantity StockQuantity = default,
    Money StockValue = default,
    string GeneratedBarcode = "");

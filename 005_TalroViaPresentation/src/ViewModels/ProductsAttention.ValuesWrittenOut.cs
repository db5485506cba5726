/*
 * Kinds of product needing attention: incomplete, no barcode, no category.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ProductsAttention
{
    Incomplete = 0,
    NoBarcode = 1,
    NoCategory = 2,
}

/*
 * Product search modes numbered one to three; default zero names none.
 */
namespace TalroVia.Application.Catalog;

public enum ProductSearchMode
{
    Everything = 1,
    Barcode = 2,
    Title = 3,
}

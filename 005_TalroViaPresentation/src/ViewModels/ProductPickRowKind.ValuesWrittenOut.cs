/*
 * Product picker row kinds: product, library header, library row, more, create.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ProductPickRowKind
{
    Product = 0,
    LibraryHeader = 1,
    Library = 2,
    LibraryMore = 3,
    CreateProduct = 4,
}

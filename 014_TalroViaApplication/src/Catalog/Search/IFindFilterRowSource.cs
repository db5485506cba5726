/*
 * Reads the product rows and option rows a find filter works over.
 */
namespace TalroVia.Application.Catalog.Search;

public interface IFindFilterRowSource
{
    IReadOnlyList<FindProductRow> ReadProducts();

    IReadOnlyList<FindOptionRow> ReadOptions();
}

/*
 * Results of resolving a product's price, numbered one to three; zero names none.
 */
namespace TalroVia.Application.Catalog;

public enum PriceResolutionVerdict
{
    Resolved = 1,
    UnknownProduct = 2,
    NoPriceSet = 3,
}

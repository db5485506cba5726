/*
 * Outcomes of moving products between categories, numbered from one, so zero names none.
 */
namespace TalroVia.Application.Catalog;

public enum MoveProductsVerdict
{
    Applied = 1,
    NoChange = 2,
    NothingSelected = 3,
    UnknownCategory = 4,
    CategoryArchived = 5,
    ProductsRefused = 6,
}

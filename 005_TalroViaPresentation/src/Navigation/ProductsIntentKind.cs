/*
 * Products intent kinds numbered explicitly from 1 to 5, so zero names none.
 */
namespace TalroVia.Presentation.Navigation;

public enum ProductsIntentKind
{
    OpenPage = 1,

    FilterList = 2,

    ShowProduct = 3,

    NewProduct = 4,

    ShowGroupPrices = 5
}

/*
 * Search row kinds: product, family, option, divider, show all.
 */
namespace TalroVia.Presentation.ViewModels;

public enum SearchRowKind
{
    Product = 0,
    Family = 1,
    Option = 2,
    Divider = 3,
    ShowAll = 4,
}

/*
 * Product list chips numbered 0 to 6; All is 0 and so the default.
 */
namespace TalroVia.Presentation.Navigation;

public enum ProductListChip
{
    All = 0,

    Incomplete = 1,

    NoBarcode = 2,

    NoCategory = 3,

    NotSold = 4,

    Archived = 5,

    NeverStocked = 6
}

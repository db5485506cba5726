/*
 * Outcomes of finding or creating a sales tax group.
 */
namespace TalroVia.Presentation.ViewModels;

public enum SalesTaxGroupVerdict
{
    Found = 1,
    Created = 2,
    NotPermitted = 3,
    Invalid = 4,
    Unavailable = 5,
}

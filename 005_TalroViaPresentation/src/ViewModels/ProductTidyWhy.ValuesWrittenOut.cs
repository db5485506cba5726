/*
 * Reasons given for a tidy decision, from nothing used it to not found.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ProductTidyWhy
{
    NothingUsedIt = 1,
    HasHistory = 2,
    MainProduct = 3,
    Option = 4,
    AlreadyArchived = 5,
    NotFound = 6,
}

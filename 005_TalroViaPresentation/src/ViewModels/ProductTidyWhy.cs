namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// A reason rather than the checker's words, because one screen has to phrase all of them the same way
/// and the staff who ask have not read the checker.
/// </remarks>
public enum ProductTidyWhy
{
    /// <summary>
    /// Starts at one, so an unset zero carries no reason.
    /// </summary>
    NothingUsedIt = 1,
    HasHistory = 2,
    MainProduct = 3,
    Option = 4,
    AlreadyArchived = 5,
    NotFound = 6
}

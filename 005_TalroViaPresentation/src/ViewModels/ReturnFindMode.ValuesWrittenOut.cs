/*
 * What a return search matches: everything, code or title.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ReturnFindMode
{
    Everything = 1,
    Code = 2,
    Title = 3,
}

/*
 * Sort orders are BestMatch 0, the default, then Price 1 and Name 2.
 */
namespace TalroVia.Presentation.ViewModels;

public enum FindSort
{
    BestMatch = 0,

    Price,

    Name
}

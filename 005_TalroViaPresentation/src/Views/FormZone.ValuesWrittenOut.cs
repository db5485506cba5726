/*
 * Form zones: head, left and right.
 */
namespace TalroVia.Presentation.Views;

public enum FormZone
{
    Head = 0,
    Left = 1,
    Right = 2,
}

/*
 * Popover alignment: start or end.
 */
namespace TalroVia.Presentation.Views;

public enum PopoverAlignment
{
    Start = 0,
    End = 1,
}

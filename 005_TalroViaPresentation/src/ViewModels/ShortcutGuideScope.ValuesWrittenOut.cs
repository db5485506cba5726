/*
 * Shortcut guide scope: the counter or a page.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ShortcutGuideScope
{
    Counter = 1,
    Page = 2,
}

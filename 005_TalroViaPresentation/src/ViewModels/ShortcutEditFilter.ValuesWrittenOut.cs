/*
 * Shortcut list filters: all, changed, or turned off.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ShortcutEditFilter
{
    All = 0,
    Changed = 1,
    Off = 2,
}

/*
 * Kinds of shortcut being edited: command, method, fixed.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ShortcutEditKind
{
    Command = 1,
    Method = 2,
    Fixed = 3,
}

// ShortcutEditList code-behind.

using Avalonia.Controls;
using Avalonia.Controls.Templates;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Keyboard;

public sealed partial class ShortcutEditList : UserControl
{
    private IDataTemplate CreateShortcutRowTemplate()
    {
        // The template applies only to ShortcutEditRowViewModel items, and the lambda ignores both
        // its arguments, the row and the name scope.
        return new FuncDataTemplate<ShortcutEditRowViewModel>((row, _) => BuildShortcutRow());
    }
}

using Avalonia.Controls;

namespace TalroVia.Presentation.Keyboard;

/// The teach mode rail: one item between two separators.
public sealed partial class ShortcutGuideView : UserControl
{
}

using Avalonia.Controls;

namespace TalroVia.Presentation.Setup;

/// <summary>Asks to confirm starting over behind a password, then shows the restart steps.</summary>
public sealed partial class StartOverDialog : UserControl
{
    /// <summary>
    /// Markup binds to a data context, so one must be set before use.
    /// </summary>
    public StartOverDialog()
    {
        // Loads the XAML; named parts like Question exist only after this.
        InitializeComponent();
    }
}

/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace TalroVia.Presentation.Views;

public partial class BackupView : UserControl
{
    public BackupView()
    {
        // Named child controls from the markup exist only after this call.
        InitializeComponent();
    }
}

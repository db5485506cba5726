/*
 * Avalonia user control whose constructor just loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace TalroVia.Presentation.Purchases;

public sealed partial class LibraryPackSizesView : UserControl
{
    public LibraryPackSizesView()
    {
        // Builds the control tree declared in the paired XAML.
        InitializeComponent();
    }
}

using Avalonia.Controls;

namespace TalroVia.Presentation.Purchases;

public sealed partial class LibraryPackSizesView : UserControl
{
    /// <summary>
    /// Code-behind holds no logic; the panel binds to a LibraryPackSizesEditor set as DataContext.
    /// </summary>
    public LibraryPackSizesView()
    {
        InitializeComponent();
    }
}

using Avalonia.Controls;

namespace TalroVia.Presentation.Purchases;

public sealed partial class LibraryPackSizesView : UserControl
{
    /// <summary>
    /// Code-behind holds no logic; the panel binds to the line's <see cref="LibraryPackSizes"/> set as DataContext.
    /// </summary>
    public LibraryPackSizesView()
    {
        InitializeComponent();
    }

    private void OnReset(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => (DataContext as LibraryPackSizes)?.Reset();
}

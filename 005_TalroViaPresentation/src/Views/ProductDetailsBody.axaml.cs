using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Body that shows the options of a product in a grid.
/// </summary>
public sealed partial class ProductDetailsBody : UserControl
{
    public ProductDetailsBody()
    {
        // Loads the compiled XAML markup; child controls exist only after this call.
        InitializeComponent();
    }
}

/*
 * Builds the unavailable-screen control and binds it to the given view model before its markup
 * loads; a null view model throws.
 */
using Avalonia.Controls;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class UnavailableScreenView : UserControl
{
    public UnavailableScreenView(UnavailableScreenViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        InitializeComponent();
    }
}

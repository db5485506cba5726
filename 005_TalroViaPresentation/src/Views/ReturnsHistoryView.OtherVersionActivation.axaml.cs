/*
 * Shows the returns history page and refreshes its view model whenever the page is activated.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class ReturnsHistoryView : UserControl, IPageViewLifecycle
{
    public ReturnsHistoryView()
    {
        InitializeComponent();
    }

    public void OnActivated(object? context)
    {
        // The context argument is unused, and activation does nothing unless DataContext is a
        // ReturnsHistoryViewModel.
        if (DataContext is ReturnsHistoryViewModel viewModel)
            viewModel.Refresh();
    }
}

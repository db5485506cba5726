/*
 * Shows a launch notice bound to a required view model, and closes when acknowledged.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation;

public sealed partial class LaunchNoticeWindow : Window
{
    public LaunchNoticeWindow(LaunchNoticeViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        // Assigned before loading the markup, so bindings resolve against this view model from the
        // start.
        DataContext = viewModel;
        InitializeComponent();
    }

    private void OnAcknowledge(object? sender, RoutedEventArgs e) => Close();
}

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// The "Start over" screen. The current store is removed, optionally together
/// with its backups, then setup begins fresh.
/// </summary>
public sealed partial class StartOverPanel : UserControl
{
    public StartOverPanel()
    {
        InitializeComponent();
    }

    private void OnStart(object? sender, RoutedEventArgs e)
    {
        // Before a view model is bound, the click does nothing.
        if (DataContext is StartOverPanelViewModel viewModel)
        {
            viewModel.Begin();
        }
    }

    /// <summary>
    /// async void is required for a Click handler; ConfigureAwait(true) resumes on the UI thread so
    /// bound properties change there. An exception from the re-check escapes to the dispatcher.
    /// </summary>
    private async void OnCheckAgain(object? sender, RoutedEventArgs e)
    {
        if (DataContext is StartOverPanelViewModel viewModel)
        {
            await viewModel.CheckAgainAsync().ConfigureAwait(true);
        }
    }
}

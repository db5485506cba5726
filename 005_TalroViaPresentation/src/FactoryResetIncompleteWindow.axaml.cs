using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;
using System.Diagnostics.CodeAnalysis;

namespace TalroVia.Presentation;

/// <summary>
/// Modal shown when a factory reset did not complete. It shows the title,
/// body and cleanup checklist from its view model and offers retry and close.
/// </summary>
public sealed partial class FactoryResetIncompleteWindow : Window
{
    public FactoryResetIncompleteWindow(FactoryResetIncompleteViewModel viewModel)
    {
        // Fails fast here, since the Model accessor casts DataContext and would otherwise fail
        // later inside a click handler.
        ArgumentNullException.ThrowIfNull(viewModel);
        // Set before InitializeComponent so compiled bindings resolve against the view model on
        // first load.
        DataContext = viewModel;
        InitializeComponent();
    }

    private FactoryResetIncompleteViewModel Model => (FactoryResetIncompleteViewModel)DataContext!;

    /// <summary>
    /// Retry leaves the window open.
    /// </summary>
    private void OnRetry(object? sender, RoutedEventArgs e)
    {
        Model.Retry();
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}

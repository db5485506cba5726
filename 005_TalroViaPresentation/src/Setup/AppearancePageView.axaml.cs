using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// The Appearance tab of Settings, Setup home: theme and startup.
/// </summary>
/// <remarks>The toggles wear the brand accent through dynamic resources, with BrarivanOnBrand
/// drawn on top of it. The page uses tokens and no hexadecimal values.</remarks>
public sealed partial class AppearancePageView : UserControl
{
    /// <summary>
    /// The view takes its page model at construction and never replaces it.
    /// </summary>
    public AppearancePageView(AppearancePageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // DataContext is set before InitializeComponent so the bindings find the page model as
        // soon as the controls are built.
        DataContext = viewModel;
        InitializeComponent();
    }

    // The dialog belongs to the page model.
    private void OnDismissQuestion(object? sender, RoutedEventArgs e)
    {
        (DataContext as AppearancePageViewModel)?.Dialog?.Cancel();
    }
}

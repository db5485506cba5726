// Funds-stage guidance modal surface. Pure UI: builds itself from the
// view-model's choices. No service or Core calls. The choice list is a native
// .choices ListBox, so keyboard selection and the focus ring come from the theme.
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Funds-stage guidance surface: pick an option, then continue or go back.
/// </summary>
public sealed partial class FundsGuidanceView : UserControl
{
    /// <summary>
    /// Loads the XAML layout, which wires Click to OnBack and OnContinue; both do nothing unless
    /// DataContext is a FundsGuidanceViewModel, so the caller must set it.
    /// </summary>
    public FundsGuidanceView() => InitializeComponent();

    /// <summary>Go back: close the modal surface with nothing changed.</summary>
    private void OnBack(object? sender, RoutedEventArgs e)
        => (DataContext as FundsGuidanceViewModel)?.Back();

    /// <summary>Continue with the chosen option.</summary>
    private void OnContinue(object? sender, RoutedEventArgs e)
        => (DataContext as FundsGuidanceViewModel)?.Continue();
}

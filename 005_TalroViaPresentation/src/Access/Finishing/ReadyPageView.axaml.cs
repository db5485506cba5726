using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Access.Finishing;

public sealed partial class ReadyPageView : Avalonia.Controls.UserControl
{
    public ReadyPageView(ReadyPageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        InitializeComponent();
        // Tunnel routing lets the page see Enter before the list does.
        Steps.AddHandler(KeyDownEvent, OnStepsPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    private ReadyPageViewModel Model => (ReadyPageViewModel)DataContext!;

    private void OnStartSelling(object? sender, RoutedEventArgs e) => Model.StartSelling();

    private void OnStepsPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Only a bare Enter opens a step, so modified Enter keeps its other meaning; marking it
        // handled stops the list from also processing the key.
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
        e.Handled = true;
        Model.OpenSelected();
    }

    private void OnStepsTapped(object? sender, TappedEventArgs e)
    {
        // Only taps landing inside a step's row open the step, so taps on list padding or gaps do
        // nothing.
        if (e.Source is Avalonia.Visual visual &&
            visual.FindAncestorOfType<Avalonia.Controls.ListBoxItem>(true) is not null)
            Model.OpenSelected();
    }
}

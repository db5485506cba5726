using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// The design-wizard page header: Back-to-designs, the step title, a two-step
/// indicator, and the Back / Cancel / Next buttons.
/// </summary>
[EditionFeature(Feature.DesignStudio)]
public sealed partial class DesignWizardHeader : UserControl
{
    public DesignWizardHeader()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null while the DataContext is anything but a DesignsPageViewModel, and every click handler
    /// then does nothing.
    /// </summary>
    private DesignsPageViewModel? Model =>
        DataContext as DesignsPageViewModel;

    private void OnBackToDesigns(object? sender, RoutedEventArgs e) =>
        Model?.RequestLeave();

    private void OnBack(object? sender, RoutedEventArgs e) =>
        Model?.Back();

    /// <summary>
    /// Cancel goes through RequestLeave, like the back link, so both exits follow one leave path.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) =>
        Model?.RequestLeave();

    private void OnNext(object? sender, RoutedEventArgs e) =>
        Model?.NextAsync();
}

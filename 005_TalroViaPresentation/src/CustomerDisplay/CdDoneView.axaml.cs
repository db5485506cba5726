using Avalonia.Controls;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// The POS-only SALE SUMMARY layout (<c>CdDoneView.axaml</c>) — every visual
/// decision lives in the XAML, all bound to <see cref="CustomerDisplayViewModel"/>.
/// </summary>
[Core.Editions.EditionFeature(Core.Editions.Feature.DualMonitorShopFacingFlowAndAdsCarousel)]
public sealed partial class CdDoneView : UserControl
{
    /// <summary>
    /// Loads the compiled XAML; with compiled bindings, the DataContext must be a
    /// CustomerDisplayViewModel.
    /// </summary>
    public CdDoneView() => InitializeComponent();
}

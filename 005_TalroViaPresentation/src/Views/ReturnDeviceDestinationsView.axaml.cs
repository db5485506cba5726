/*
 * Avalonia user control marked with the AdvancedAnalytics edition feature; its constructor builds
 * its markup.
 */
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

[EditionFeature(Core.Editions.Feature.AdvancedAnalytics)]
public sealed partial class ReturnDeviceDestinationsView : UserControl
{
    public ReturnDeviceDestinationsView()
    {
        // Loads the paired markup; without it the view's child controls never exist.
        InitializeComponent();
    }
}

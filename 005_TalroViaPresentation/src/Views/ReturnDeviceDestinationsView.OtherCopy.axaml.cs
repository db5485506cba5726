/*
 * Avalonia user control tagged with the StockSerialTracking edition feature; its constructor just
 * loads the control's XAML layout.
 */
namespace TalroVia.Presentation.Views;

using Avalonia.Controls;
using TalroVia.Core.Editions;

[EditionFeature(Feature.StockSerialTracking)]
public sealed partial class ReturnDeviceDestinationsView : UserControl
{
    public ReturnDeviceDestinationsView()
    {
        InitializeComponent();
    }
}

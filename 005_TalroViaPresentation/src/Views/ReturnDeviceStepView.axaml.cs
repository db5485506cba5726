using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The return card's device block: the device-code frame with its matched /
/// refused verdict, the danger notice on a refusal and the conditional line.
/// </summary>
[EditionFeature(Feature.ReturnsModule)]
public sealed partial class ReturnDeviceStepView : UserControl
{
    public ReturnDeviceStepView()
    {
        // Loads the markup and registers DeviceCodeBox in the name scope; without it the control
        // stays empty.
        InitializeComponent();
    }
}

/*
 * Code-behind for a receipt design view, tagged with the ReceiptDesigner edition feature.
 */
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.ReceiptSettings;

[EditionFeature(Feature.ReceiptDesigner)]
public sealed partial class ReceiptDesignPageView : UserControl {
    /// <summary>
    /// Loads the control's AXAML-defined layout when the view is created.
    /// </summary>
    public ReceiptDesignPageView() => InitializeComponent();
}

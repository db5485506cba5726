/*
 * Code-behind for a customer display control, tagged with the CustomerDisplay edition feature.
 */
using Avalonia.Controls;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.CustomerDisplay;

[EditionFeature(Feature.CustomerDisplay)]
public sealed partial class CdTilesLayout : UserControl
{
    /// <summary>
    /// Loads the control's XAML-defined layout when it is constructed.
    /// </summary>
    public CdTilesLayout() => InitializeComponent();
}

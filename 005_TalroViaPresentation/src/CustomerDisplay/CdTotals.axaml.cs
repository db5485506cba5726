/*
 * User control whose constructor only loads its paired AXAML layout, marked with the dual-screen
 * customer display edition feature.
 */
using Avalonia.Controls;
using TalroVia.Core.Editions;
using AvaloniaUserControl = Avalonia.Controls.UserControl;

namespace TalroVia.Presentation.CustomerDisplay;

[EditionFeature(Feature.DualScreenCustomerDisplay)]
public sealed partial class CdTotals : AvaloniaUserControl
{
    public CdTotals()
    {
        // Builds the control tree declared in the matching AXAML file.
        InitializeComponent();
    }
}

using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The alert centre — a one-screen summary of what needs an act.
/// </summary>
[EditionFeature(Feature.BranchControl)]
public sealed partial class AlertCentrePageView : UserControl
{
    public AlertCentrePageView()
    {
        // Builds the controls from the AXAML; named controls stay null until then.
        InitializeComponent();
    }
}

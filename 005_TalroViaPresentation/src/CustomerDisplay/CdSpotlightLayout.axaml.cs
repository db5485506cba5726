using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// The Premium screen's <b>Spotlight</b> studio layout.
/// One item takes the stage on a hero card: its tile, its name in large type,
/// its parts and savings, and its amount. A trade-in card stands in its place
/// when the sale has one. The customer's recent cart sits in a side panel with
/// the totals beneath it, and the tender blocks show over the stage while paying.
/// </summary>
[EditionFeature(TalroVia.Core.Editions.Feature.CustomerPremiumDisplay)]
public sealed partial class CdSpotlightLayout : UserControl
{
    /// <summary>
    /// Built from the paired .axaml markup, whose compiled bindings take CustomerDisplayFact as
    /// their data type, so the screen must set a fact as DataContext.
    /// </summary>
    public CdSpotlightLayout()
    {
        InitializeComponent();
    }
}

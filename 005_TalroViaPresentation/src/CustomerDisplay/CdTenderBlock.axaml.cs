using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// The customer's own <b>tender</b> block: a tender band (title, headline, optional detail and hint),
/// a hero card with the amount due, and the bound list of further tender figures underneath.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed partial class CdTenderBlock : UserControl
{
    /// <summary>
    /// Loads the compiled markup, whose bindings expect a CustomerDisplayState data context; the
    /// hint text is shown in both the band and the hero card.
    /// </summary>
    public CdTenderBlock() => InitializeComponent();
}

using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// The customer display's trade-in block: a quiet, read-only band that shows the item being
/// traded in. It has a header with a swap icon on a brand pill and the section title, the item's
/// product tile, its name and description, and a row of small chips. Every text, size and
/// visibility is bound to the display's data context, so the band stays hidden until a trade-in
/// is present. The chip row shows only when at least one of its chips is visible.
/// </summary>
[EditionFeature(Feature.Trade)]
public sealed partial class CdTradeInBlock : UserControl
{
    /// <summary>
    /// Holds no logic of its own: every value and visibility comes from the
    /// CustomerDisplayPresenter data context that the compiled bindings in the markup expect.
    /// </summary>
    public CdTradeInBlock()
    {
        // Must run before the control is shown, since it loads the markup that builds the band and
        // its bindings.
        InitializeComponent();
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// Trade-in "done" band: an icon badge with a heading, followed by the traded item lines
/// and a closing note. Drawn in <c>CdTradeInDone.axaml</c>.
/// </summary>
[EditionFeature(Feature.TradeIn)]
public sealed partial class CdTradeInDone : UserControl
{
    /// <summary>
    /// InitializeComponent loads the paired axaml layout; without it the control renders empty and
    /// its bindings to CustomerDisplayViewModel never attach.
    /// </summary>
    public CdTradeInDone() => InitializeComponent();
}

/*
 * Avalonia customer-display control marked with the trade-in edition feature; all its content
 * comes from its AXAML.
 */
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

[EditionFeature(Feature.TradeIn)]
public sealed partial class CdTradeInTender : UserControl
{
    /// <summary>
    /// InitializeComponent builds the controls declared in the paired AXAML markup.
    /// </summary>
    public CdTradeInTender() => InitializeComponent();
}

using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.SalespersonCommission;

/// <summary>
/// The sales commission settings card. It holds a switch that turns the commission on,
/// then rows for the commission basis, the percentage rate, the flat amount and the hold
/// choice, and two deduction switches. The rows after the switch show or hide according
/// to the bound settings.
///
/// <para>
/// The card is gated by <see cref="EditionFeatureAttribute"/>, so it only appears on
/// editions that carry the commission feature.
/// </para>
/// </summary>
[EditionFeature(Feature.SaleCommission)]
public sealed partial class SalesCommissionSettingsCard : UserControl
{
    /// <summary>Constructs the card and initializes the component.</summary>
    public SalesCommissionSettingsCard() => InitializeComponent();

}

using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Presentation-only picker for the payout method of a refund. Provider supplies available methods and generic text fields.
/// </summary>
[EditionFeature(Feature.RefundCommand)]
public sealed partial class PayoutPanel : Border
{
    public PayoutPanel()
    {
        // Builds the bound layout from the XAML markup.
        InitializeComponent();
    }

    /// <summary>
    /// Styles and the control theme are looked up by this key, so the panel picks up Border's
    /// styling instead of none.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Border);
}

using System;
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
    /// Gives the keyboard to the payout choice (the chosen method, else the list); false when the panel or its list
    /// is not shown yet and cannot take focus.
    /// </summary>
    public bool FocusChoice()
    {
        if (!IsEffectivelyVisible || !PayoutChoiceList.IsEffectivelyVisible)
            return false;
        if (PayoutChoiceList.SelectedItem is { } chosen && PayoutChoiceList.ContainerFromItem(chosen) is { } row)
            return row.Focus();
        return PayoutChoiceList.Focus();
    }

    /// <summary>Hands a typed payout reference, named by its box's tag, to the payment screen.</summary>
    private void OnReferenceChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is TextBox { Tag: string code } box && DataContext is ViewModels.PaymentViewModel payment)
            payment.CapturePayoutReference(code, box.Text ?? string.Empty);
    }

    /// <summary>
    /// Styles and the control theme are looked up by this key, so the panel picks up Border's
    /// styling instead of none.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Border);
}

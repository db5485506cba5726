/*
 * Avalonia user control marked with the StaffPay edition feature; its constructor loads its
 * markup.
 */
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

[EditionFeature(Feature.StaffPay)]
public sealed partial class PayDialogView : UserControl
{
    public PayDialogView()
    {
        // Builds the control tree from the paired AXAML; named controls are unset until this runs.
        InitializeComponent();
    }
}

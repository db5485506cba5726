using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>An optional settle-receipt voucher code: a captioned text box of the voucher-code
/// input kind with a wrapping hint line beneath it. Its visibility binds to the checkout
/// presentation.</summary>
[EditionFeature(Feature.VoucherWire)]
public sealed partial class VoucherEntry : StackPanel
{
    /// <summary>
    /// Loads the XAML; visibility follows ShowVoucherEntry.
    /// </summary>
    public VoucherEntry() => InitializeComponent();

    /// <summary>Puts the keyboard in the voucher code box.</summary>
    public void FocusBox() => VoucherBox.Focus();
}

/// <summary>The settle pane's voucher state line: a wrapping caption that binds the checkout
/// presentation's voucher status. The bound <c>problem</c> class switches it to the
/// degraded-status brush in semibold.</summary>
[EditionFeature(Feature.VoucherWire)]
public sealed partial class VoucherStatusLine : TextBlock
{
    /// <summary>
    /// Loads the XAML, which binds the status text, its visibility and the problem class.
    /// </summary>
    public VoucherStatusLine() => InitializeComponent();

    /// <summary>
    /// Avalonia matches styles by exact type, so without this override the subclass would miss the
    /// theme's TextBlock styles and render unstyled.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBlock);
}

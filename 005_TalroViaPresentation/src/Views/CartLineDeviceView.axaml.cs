using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Per-cart-line serial capture for the counter's expanded line.
/// The view itself is a passive projection of its view model and holds
/// no logic of its own.
///
/// Edition gate: the Feature.Serials gate, so editions without serial
/// tracking expose no per-unit IMEI capture.
/// </summary>
[EditionFeature(Feature.Serials)]
public sealed partial class CartLineDeviceView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the compiled XAML; its bindings are checked against
    /// CartLineDeviceViewModel, so that type must supply the DataContext.
    /// </summary>
    public CartLineDeviceView() => InitializeComponent();
}

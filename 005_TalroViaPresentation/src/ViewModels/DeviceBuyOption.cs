using TalroVia.Core.Editions;
using TalroVia.Presentation.DeviceCapture;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One way to pay for a bought device, shown by its name.
/// </summary>
[EditionFeature(Feature.PurchasesAndTradeIn)]
public sealed record DeviceBuyOption(DeviceBuyingMethod Method, DeviceBuyingAccount Account, string Name)
{
    /// <summary>
    /// Lists and combo boxes that fall back to ToString display the option by its name.
    /// </summary>
    public override string ToString() => Name;
}

using TalroVia.Core.Devices;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One device type the shop sells, as the kind picker lists it: the type, and its name.
/// </summary>
/// <param name="Type">The device type.</param>
/// <param name="Name">The label.</param>
[EditionFeature(Feature.TradeIn)]
public sealed record TradeInKindChoice(DeviceType Type, string Name);

using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.DeviceConflict;

/// <summary>
/// Pairs a device code verdict with the callback that receives the
/// cashier's choice for it.
/// </summary>
[EditionFeature(Feature.CloudSync)]
public sealed record DeviceConflictHost(DeviceCodeVerdict Verdict, Func<DeviceConflictResult, Task>? Chosen);

using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.DeviceCapture;

/// <summary>
/// One serial already known to the system — captured so the user doesn't re-type a serial the
/// system already has. <paramref name="Kind"/> picks the flow to route to; <paramref
/// name="ProductUid"/> pre-selects that flow's Model; <paramref name="Entry"/> is the matched
/// device unit binding.
/// </summary>
public sealed record KnownDevice(KnownDeviceKind Kind, Guid ProductUid, DeviceUnitEntry Entry);

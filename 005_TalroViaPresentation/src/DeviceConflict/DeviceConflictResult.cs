using TalroVia.Core.Editions;

namespace TalroVia.Presentation.DeviceConflict;

/// <summary>
/// What the cashier chose for a device conflict, together with the kind of
/// conflict, the device id and the code that go with that choice.
/// </summary>
[EditionFeature(Feature.CloudSync)]
public sealed record DeviceConflictResult(
    DeviceConflictChoice Choice,
    DeviceConflictKind Kind,
    Guid Device,
    string? Code);

using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.DeviceCapture;

/// <summary>What was read out of a batch: the device entries, and how many scans were skipped.</summary>
[EditionFeature(Feature.DeviceRetail)]
public sealed record DeviceCaptureResult(
    IReadOnlyList<DeviceUnitEntry> Devices,
    int Skipped,
    // The per-device cost, aligned with Devices.
    IReadOnlyList<Money?>? Costs = null);

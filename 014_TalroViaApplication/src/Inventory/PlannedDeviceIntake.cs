namespace TalroVia.Application.Inventory;

using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

/// <summary>
/// Carries one device-intake plan.
/// </summary>
[EditionFeature(Feature.DeviceTracking)]
public sealed record PlannedDeviceIntake(
    IReadOnlyList<SerialLineResult> Results,
    IReadOnlyList<Serial> Units,
    IReadOnlyDictionary<Guid, IReadOnlyList<DeviceCode>> Readmissions,
    IReadOnlyList<Serial> Before)
{
    /// <summary>
    /// Whether every line of <see cref="Results"/> has an Ok verdict.
    /// </summary>
    public bool IsGood => Results.All(static each => each.Verdict is SerialLineVerdict.Ok);
}

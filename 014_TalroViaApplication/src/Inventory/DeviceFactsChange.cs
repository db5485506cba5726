using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Corrects what a device shows — its condition, its shelf price, its minimum
/// price, its battery, and the note on it.
/// </summary>
[EditionFeature(Feature.SerialWarranty)]
public sealed record DeviceFactsChange(
    Guid SerialUid,
    DeviceCondition? Condition,
    Money? SellingPrice,
    Money? MinPrice,
    int? BatteryHealthPercent,
    int? BatteryCycleCount,
    string? ConditionNote,
    DeviceFacts Facts);

/// <summary>
/// Outcome of a device facts correction.
/// </summary>
[EditionFeature(Feature.SerialWarranty)]
public readonly record struct DeviceFactsOutcome(
    DeviceFactsVerdict Verdict,
    DeviceFactsProblem Problem = DeviceFactsProblem.None,
    WarrantyCover? Cover = null,
    DateOnly? LatestEnd = null,
    string? CoverName = null);

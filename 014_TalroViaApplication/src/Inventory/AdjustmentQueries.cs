using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>A request to void a posted adjustment document at a location.</summary>
public sealed record AdjustmentVoidRequest(
    Guid DocumentUid, Guid LocationUid, MovementReason Reason, string Note, Guid? ApprovedBy);

/// <summary>Serialised units to take into stock at a location, with any units being readmitted.</summary>
public sealed record SerialIntakePlan(
    Guid ClientKey,
    Guid LocationUid,
    MovementReason Reason,
    Money? ReceivedCost,
    Guid? SupplierUid,
    string Note,
    IReadOnlyList<Serial> Units,
    IReadOnlyDictionary<Guid, IReadOnlyList<DeviceCode>>? Readmissions = null)
{
    /// <summary>
    /// Optional hook that takes a string and returns audit events. When it is null, the plan
    /// carries no such events.
    /// </summary>
    public Func<string, IReadOnlyList<AuditEvent>>? AuditWithin { get; init; }

    /// <summary>
    /// A unit counts as readmitted only if it is a key in Readmissions. With no map, every unit is
    /// treated as new intake.
    /// </summary>
    public bool IsReadmission(Guid unitUid) => Readmissions?.ContainsKey(unitUid) ?? false;
}

/// <summary>
/// Conflicted is reported beside the outcome, so a caller must check both values.
/// </summary>
public sealed record SerialIntakeWrite(AdjustmentOutcome Outcome, IReadOnlyList<Guid> UnitUids, bool Conflicted);

public readonly record struct AdjustmentLineQuery(Guid ProductUid, Guid LocationUid);

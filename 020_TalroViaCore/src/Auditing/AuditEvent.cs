namespace TalroVia.Core.Auditing;

/// <summary>
/// One security-relevant event applied by the local authority.
/// </summary>
/// <remarks>
/// <para>
/// The fields are the persisted shape of an audit row; changing one is a
/// schema change, not a cleanup. <see cref="RegisterUid"/> is nullable and
/// <see cref="OnlineState"/> is stored rather than inferred from the
/// connection, because a log reopened later cannot otherwise say whether it
/// was online. The identifiers stay raw GUIDs.
/// </para>
/// <para>
/// Every text field may carry customer data — a reason, a licensing token, a
/// corrupted value — and none of it reaches the diagnostic log.
/// </para>
/// </remarks>
public sealed record AuditEvent
{
    /// <summary>The committed event this row claims.</summary>
    public required AuditAction Action { get; init; }

    /// <summary>The kind of record the event is about; also fixes how <see cref="EntityUid"/> is to be resolved.</summary>
    public required AuditEntityType EntityType { get; init; }

    /// <summary>
    /// The UUIDv7 of the record acted on; <c>null</c> only for an event with no
    /// single target — an authentication attempt that matched nobody, a device
    /// boot — and never a nil GUID standing in for "none".
    /// </summary>
    public Guid? EntityUid { get; init; }

    /// <summary>The UUIDv7 of the person the editing session belongs to.</summary>
    public required Guid ActorUid { get; init; }

    /// <summary>The second person on a step-up approval; <c>null</c> wherever one was not required.</summary>
    public Guid? ApproverUid { get; init; }

    /// <summary>
    /// The state the entity held before the event, one value per field
    /// <b>changed</b>. <see cref="AuditValue.Absent"/> for an event that
    /// created or destroyed the entity, or that had no value to record.
    /// </summary>
    public AuditValue BeforeValue { get; init; } = AuditValue.Absent;

    /// <summary>
    /// The state the entity holds now, on the same terms as
    /// <see cref="BeforeValue"/>: one value for one change. A price change is
    /// one event whose two sides are two <see cref="AuditValue.FromMoney"/>
    /// values of the same currency — not one event per price, and not both
    /// prices packed into a sentence.
    /// </summary>
    public AuditValue AfterValue { get; init; } = AuditValue.Absent;

    /// <summary>
    /// Why, free text. Never a fixed vocabulary: an owner who has to pick an
    /// exculpatory category will pick one, and that disappears the evidence
    /// rather than recording it.
    /// </summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>The branch the event happened under — the tenancy boundary.</summary>
    public required Guid BranchUid { get; init; }

    /// <summary>The register the device was running, when one was provisioned; <c>null</c> otherwise.</summary>
    public Guid? RegisterUid { get; init; }

    /// <summary>Whether the central authority was reachable at the moment of the event. Stored: liveness is not a fact future code can re-observe.</summary>
    public AuditOnlineState OnlineState { get; init; } = AuditOnlineState.Unknown;
}

namespace TalroVia.Core.Auditing;

/// <summary>
/// The append-only trail records that something happened. This record records that an event could
/// not be appended at all, so the two are never confused: the trail states because reconstructing
/// it cannot be trusted, never because there is nothing to find.
///
/// It is held apart from the trail's own entity type for two reasons. It belongs to no real record
/// and its subject is the dropped event itself, and reusing a real entity type would ask a later
/// reader to tell a genuine entity from a placeholder, and a placeholder answers those questions
/// wrongly.
/// </summary>
public sealed record AuditWriteFailure
{
    /// <summary>
    /// Identifies this failure record itself, apart from the event that was dropped.
    /// </summary>
    public required Guid Uid { get; init; }

    /// <summary>The action that would have been recorded, and its area.</summary>
    public required AuditAction Action { get; init; }

    /// <summary>
    /// The entity type the dropped event was about, kept so the failure names its subject.
    /// </summary>
    public required AuditEntityType EntityType { get; init; }

    /// <summary>
    /// Null when the dropped event had no single entity to point at.
    /// </summary>
    public Guid? EntityUid { get; init; }

    /// <summary>Who attempted the dropped event. Redundant with the session stamp but required here, so
    /// the failure row stands alone when the event row it describes is missing.</summary>
    public required Guid ActorUid { get; init; }

    /// <summary>How the write failed, as coarsely as the substrate can say.</summary>
    public required AuditWriteFailureKind Kind { get; init; }

    /// <summary>What the store said, with no PIN or credential in it, if it said anything at all.</summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>Write attempts that were made before recording this, at least one.</summary>
    public required int Attempts { get; init; }

    /// <summary>
    /// Derived from the action rather than stored, so a failure can never carry a category that
    /// disagrees with its action.
    /// </summary>
    public AuditCategory Category => AuditActions.CategoryOf(Action);
}

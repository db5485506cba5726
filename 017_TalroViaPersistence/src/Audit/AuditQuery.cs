using TalroVia.Core.Auditing;

namespace TalroVia.Persistence.Audit;

/// <summary>
/// Filters for an audit log query. Every filter is optional and they combine (AND).
/// <see cref="Limit"/> caps the number of rows and defaults to 200.
/// </summary>
public sealed record AuditQuery
{
    /// <summary>
    /// The width of one category's band of action codes: an action's category is its code divided
    /// by this, as <see cref="AuditActions.CategoryOf"/> computes it.
    /// </summary>
    public const int ActionsPerCategory = 100;

    /// <summary>Who the action was done by.</summary>
    public Guid? ActorUid { get; init; }

    /// <summary>An exact action.</summary>
    public AuditAction? Action { get; init; }

    /// <summary>The action's category.</summary>
    public AuditCategory? Category { get; init; }

    /// <summary>The kind of thing affected.</summary>
    public AuditEntityType? EntityType { get; init; }

    /// <summary>A specific affected document.</summary>
    public Guid? EntityUid { get; init; }

    /// <summary>Branch.</summary>
    public Guid? BranchUid { get; init; }

    /// <summary>Register / till.</summary>
    public Guid? RegisterUid { get; init; }

    /// <summary>The device ordinal stamped on the row.</summary>
    public int? DeviceOrdinal { get; init; }

    /// <summary>Inclusive lower bound on the wall-clock instant.</summary>
    public DateTimeOffset? From { get; init; }

    /// <summary>EXCLUSIVE upper bound on the wall-clock instant — "the whole day X" is
    ///  From = start-of-X, Before = start-of-X+1.</summary>
    public DateTimeOffset? Before { get; init; }

    /// <summary>
    /// Prefix search over the reason. Null/empty ⇒ no reason filter.
    /// </summary>
    public string? ReasonPrefix { get; init; }

    /// <summary>Maximum rows. Default 200.</summary>
    public int Limit { get; init; } = 200;
}

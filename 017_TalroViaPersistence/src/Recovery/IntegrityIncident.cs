using TalroVia.Core.Idempotency;

namespace TalroVia.Persistence.Recovery;

/// <summary>
/// One integrity incident, addressed by its operation key.
/// </summary>
public sealed record IntegrityIncident(
    IntegrityIncidentKind Kind,
    OperationKey Key,
    DateTimeOffset OccurredAtEffectiveUtc);

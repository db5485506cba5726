using TalroVia.Core.Idempotency;
using TalroVia.Core.Sync;

namespace TalroVia.Persistence.Recovery;

/// <summary>
/// One operation the datastore never finished recording before shutting down.
/// </summary>
public sealed record InterruptedSale(
    OperationKey Key,
    DateTimeOffset OccurredAtEffectiveUtc,
    OplogEntityKind Kind);

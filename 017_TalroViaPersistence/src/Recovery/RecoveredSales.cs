using TalroVia.Core.Idempotency;

namespace TalroVia.Persistence.Recovery;

/// <summary>
/// OccurredAtEffectiveUtc is UTC; the key and document uid identify the committed sale being
/// reported.
/// </summary>
public sealed record RecoveredSale(OperationKey Key, Guid DocumentUid, string BusinessNumber,
    DateTimeOffset OccurredAtEffectiveUtc);

// Persistence's mirror of Tenant.TenantActor: RecoveryPass writes the same attribution columns on
// rows it owns as the producer does, as a low-level layer with no dependency on the domain layers.
// The two MUST be constructed from the same underlying identity values so the schema's coexistence
// rules — which compare these columns byte-for-byte across every row a commit touches — cannot
// reject a recovery write.
public sealed record RecoveryActor(byte[] ActorUid, byte[] BranchUid, int DeviceOrdinal, string? AppVersion);

using System;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// A stored outbox item read back out.
/// </summary>
public sealed record OutboxItem(
    Guid Uid,
    long Seq,
    OutboxKind Kind,
    byte[] Payload,
    int Attempts,
    OutboxState State,
    int DeviceOrdinal,
    long OccurredAtUtc);

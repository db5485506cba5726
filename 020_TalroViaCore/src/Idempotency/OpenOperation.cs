namespace TalroVia.Core.Idempotency;

using TalroVia.Core.Sync;

/// <summary>
/// An operation registered but not yet resolved. <b>Open means a call is still doing its work, and a
/// call still doing its work must not be started a second time.</b>
/// </summary>
public sealed record OpenOperation : OperationRecord
{
    /// <summary>
    /// Internal, so outside the assembly an open record comes only from Restore.
    /// </summary>
    internal OpenOperation(OperationKey key, int deviceOrdinal, DateTimeOffset openedAtEffectiveUtc, OplogEntityKind? kind)
        : base(key, deviceOrdinal, openedAtEffectiveUtc) =>
        Kind = kind;

    /// <inheritdoc />
    public override OperationState State => OperationState.Open;

    /// <summary>
    /// The entity kind this operation's outbox entry carries. Nullable because an operation may be
    /// stored without one.
    /// </summary>
    public OplogEntityKind? Kind { get; }

    /// <summary>
    /// Resolves this operation into its successful outcome, naming the document the call produced.
    /// </summary>
    public CompletedOperation Complete(Guid resultUid, DateTimeOffset completedAtEffectiveUtc) =>
        new(Key, DeviceOrdinal, OpenedAtEffectiveUtc, resultUid, completedAtEffectiveUtc);

    /// <summary>
    /// Resolves this operation into an administrative closure. An administrative closure produces no
    /// document.
    /// </summary>
    internal AbandonedOperation Abandon(DateTimeOffset abandonedAtEffectiveUtc) =>
        new(Key, DeviceOrdinal, OpenedAtEffectiveUtc, abandonedAtEffectiveUtc);
}

using TalroVia.Core.Sync;

namespace TalroVia.Core.Idempotency;

/// <summary>
/// One recorded finalisation operation, in the only states it will ever be read back in: still open,
/// completed, or abandoned.
/// </summary>
public abstract record OperationRecord
{
    private protected OperationRecord(OperationKey key, int deviceOrdinal, DateTimeOffset openedAtEffectiveUtc)
    {
        // An unspecified key names no attempt, so no record of any state can be built around None.
        if (!key.IsSpecified)
        {
            throw new ArgumentException("An operation record must carry a specified key.", nameof(key));
        }

        Key = key;
        DeviceOrdinal = deviceOrdinal;
        // Normalised to UTC so two records opened at the same instant compare equal whatever
        // offset they were given.
        OpenedAtEffectiveUtc = openedAtEffectiveUtc.ToUniversalTime();
    }

    /// <summary>The caller's key, which names the attempt and survives its reply being lost.</summary>
    public OperationKey Key { get; }

    /// <summary>
    /// The ordinal of the device that drove the attempt.
    /// </summary>
    public int DeviceOrdinal { get; }

    /// <summary>
    /// When the attempt was opened, in UTC.
    /// </summary>
    public DateTimeOffset OpenedAtEffectiveUtc { get; }

    /// <summary>Which state this record is in.</summary>
    public abstract OperationState State { get; }

    /// <summary>
    /// Classifies a record read back from the persistence: a missing record means the key was never
    /// seen, an open one means a call is *still doing its work* and the disposition is
    /// <see cref="OperationDisposition.DidNotComplete"/>, and a resolved one is
    /// <see cref="OperationDisposition.Completed"/> or <see cref="OperationDisposition.Abandoned"/>.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="record"/> is a type this classifier does not recognise. Returning
    /// <see cref="OperationDisposition.NeverStarted"/> for it would mean "re-drive this finalisation
    /// from scratch", which is exactly the doubling the seam exists to prevent — so a record of an
    /// unanticipated type is refused rather than guessed at.
    /// </exception>
    public static OperationDisposition Classify(OperationRecord? record) =>
        record switch
        {
            null => OperationDisposition.NeverStarted,
            OpenOperation => OperationDisposition.DidNotComplete,
            CompletedOperation => OperationDisposition.Completed,
            AbandonedOperation => OperationDisposition.Abandoned,
            _ => throw new ArgumentException("An operation record of an unrecognised type cannot be classified.", nameof(record)),
        };

    /// <summary>
    /// Rehydrates a record from the durable state the persistence read back. Only the point that persists
    /// operations is to use this.
    /// </summary>
    /// <remarks>
    /// The shape is checked against the state it claims: an open record must carry neither a result nor
    /// a resolution time, a completed one must carry both, and an abandoned one must carry a resolution
    /// time but no result. A stored row which contradicts its own state is refused rather than
    /// classified — misreading one is how a finished attempt gets started again.
    /// </remarks>
    public static OperationRecord Restore(
        OperationKey key,
        int deviceOrdinal,
        DateTimeOffset openedAtEffectiveUtc,
        OperationState state,
        Guid? resultUid,
        DateTimeOffset? resolvedAtEffectiveUtc,
        OplogEntityKind? kind = null)
    {
        // Each state's shape is checked before construction; a contradictory row throws rather
        // than being read as a different state.
        switch (state)
        {
            case OperationState.Open:
                // An open row with either field set is treated as corrupt, not as half-completed.
                if (resultUid is not null || resolvedAtEffectiveUtc is not null)
                {
                    throw new ArgumentException(
                        "A stored operation that is open must carry neither a result identifier nor a resolution time.",
                        nameof(state));
                }
                // Kind is carried only into an open record; the resolved states drop it.
                return new OpenOperation(key, deviceOrdinal, openedAtEffectiveUtc, kind);

            case OperationState.Completed:
                // Both fields are required; a completed row missing either is refused rather than
                // classified as open.
                if (resultUid is null || resolvedAtEffectiveUtc is null)
                {
                    throw new ArgumentException(
                        "A stored operation that is completed must carry a result identifier and a resolution time.",
                        nameof(state));
                }
                return new CompletedOperation(key, deviceOrdinal, openedAtEffectiveUtc, resultUid.Value, resolvedAtEffectiveUtc.Value);

            case OperationState.Abandoned:
                // A result on an abandoned row would contradict "produced no document", so it is
                // refused before the time is checked.
                if (resultUid is not null)
                {
                    throw new ArgumentException(
                        "A stored operation that is abandoned must not name a document.",
                        nameof(state));
                }
                if (resolvedAtEffectiveUtc is null)
                {
                    throw new ArgumentException(
                        "A stored operation that is abandoned must carry a resolution time.",
                        nameof(state));
                }
                return new AbandonedOperation(key, deviceOrdinal, openedAtEffectiveUtc, resolvedAtEffectiveUtc.Value);

            default:
                throw new ArgumentOutOfRangeException(
                    nameof(state), state, "The stored operation state is not a known state.");
        }
    }
}

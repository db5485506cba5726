using TalroVia.Core.Capabilities;
using TalroVia.Core.Sync;

namespace TalroVia.Core.Idempotency;

/// <summary>
/// Declares a local write operation open before any of its effects commit, and records how it ended.
/// </summary>
public sealed class OperationJournal
{
    private readonly IIdGenerator _idGenerator;
    private readonly IOperationStore _store;

    /// <summary>
    /// Supplies the two collaborators every opened operation needs.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="store"/> or <paramref name="idGenerator"/> is <see langword="null"/>.</exception>
    public OperationJournal(IOperationStore store, IIdGenerator idGenerator)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(idGenerator);
        _store = store;
        _idGenerator = idGenerator;
    }

    /// <summary>
    /// Declares an operation open, committing its own record first.
    /// </summary>
    /// <param name="deviceOrdinal">The ordinal of the device that opens the operation.</param>
    /// <param name="kind">The kind of record the operation is <i>about</i>.</param>
    /// <param name="openedAtEffectiveUtc">The device's effective UTC instant at open.</param>
    /// <returns>The persisted open operation.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="kind"/> is not a defined value.</exception>
    public OpenOperation Open(int deviceOrdinal, OplogEntityKind kind, DateTimeOffset openedAtEffectiveUtc)
    {
        // Rejects casts of undefined integers to OplogEntityKind before any key is minted or
        // anything is recorded.
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "An operation must be about a kind this build defines.");
        }

        // The key is minted here, inside Open, so every operation gets a fresh identifier from the
        // injected generator; callers never supply one.
        OpenOperation operation = new(
            OperationKey.Mint(_idGenerator),
            deviceOrdinal,
            openedAtEffectiveUtc,
            kind);

        // The open record is committed before Open returns, so any later effect has a record to
        // point back to. If RecordOpen throws, no operation is returned.
        _store.RecordOpen(operation);
        return operation;
    }

    /// <summary>Resolves an open operation as abandoned and records that decision.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="operation"/> is <see langword="null"/>.</exception>
    public AbandonedOperation Abandon(OpenOperation operation, DateTimeOffset abandonedAtEffectiveUtc)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // The state change comes from the operation itself; this method only records the result.
        // If recording fails, the abandoned value is not returned.
        AbandonedOperation abandoned = operation.Abandon(abandonedAtEffectiveUtc);
        _store.RecordResolution(abandoned);
        return abandoned;
    }

    /// <summary>Reads what the store holds under <paramref name="key"/>, or <see langword="null"/> if nothing does.</summary>
    public OperationRecord? Read(OperationKey key) => _store.Read(key);
}

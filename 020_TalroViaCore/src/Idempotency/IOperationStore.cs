namespace TalroVia.Core.Idempotency;

/// <summary>
/// The durable record of finalisation operations: an operation is recorded open before any of its
/// effects commit, read back by its key, and resolved once.
/// </summary>
public interface IOperationStore
{
    /// <summary>Records <paramref name="operation"/> as open; a key already recorded is refused, never overwritten.</summary>
    void RecordOpen(OpenOperation operation);

    /// <summary>The record held under <paramref name="key"/>, or <see langword="null"/> when the key was never recorded.</summary>
    OperationRecord? Read(OperationKey key);

    /// <summary>Moves an open operation to the state <paramref name="resolution"/> names; an operation no longer open is refused.</summary>
    void RecordResolution(ResolvedOperation resolution);
}

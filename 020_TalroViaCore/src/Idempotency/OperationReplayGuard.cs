namespace TalroVia.Core.Idempotency;

/// <summary>
/// Turns a read off the operations store into an admission decision.
/// <para>
/// It reads the record itself and decides from that read. A caller which could decide from a read
/// of its own choosing could admit the operation the store already holds — which is the double the
/// seam exists to refuse.
/// </para>
/// </summary>
public sealed class OperationReplayGuard
{
    private readonly IOperationStore _store;

    /// <summary>Builds the guard over the store it reads from.</summary>
    public OperationReplayGuard(IOperationStore store)
    {
        ArgumentNullException.ThrowIfNull(store);

        _store = store;
    }

    /// <summary>
    /// Reads the key from the store and decides whether the operation may proceed.
    /// </summary>
    public FinalisationAdmission Admit(OperationKey key) => FinalisationAdmission.Decide(key, _store.Read(key));
}

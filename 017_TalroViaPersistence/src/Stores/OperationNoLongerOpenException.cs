using TalroVia.Core.Idempotency;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// A journal transition found no open row for the key: it is absent or already terminal.
/// </summary>
public sealed class OperationNoLongerOpenException : InvalidOperationException
{
    /// <summary>
    /// The message cannot tell absent from terminal; both mean the transition was refused and
    /// nothing was written.
    /// </summary>
    public OperationNoLongerOpenException(OperationKey key, OperationState attempted)
        : base(FormattableString.Invariant(
            $"Operation key {key.Value} could not be moved to {attempted}: its stored row is absent or already terminal. A financial effect landing on an abandoned key, or a second completion landing on a completed one, is what this refusal prevents (X-DUP-01)."))
    {
        Key = key;
        Attempted = attempted;
    }

    public OperationKey Key { get; }

    public OperationState Attempted { get; }
}

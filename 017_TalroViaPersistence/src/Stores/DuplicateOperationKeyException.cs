using TalroVia.Core.Idempotency;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// A key that already has a journal row was opened again; the existing row is left as it is.
/// </summary>
public sealed class DuplicateOperationKeyException : InvalidOperationException
{
    /// <summary>
    /// The key is kept on the exception so a caller can identify the refused operation without
    /// parsing the message.
    /// </summary>
    public DuplicateOperationKeyException(OperationKey key, Exception? innerException = null)
        : base(FormattableString.Invariant(
            $"Operation key {key.Value} already has a row. A key can only be minted through OperationJournal.Open, so a collision means the mint path was bypassed; the existing row is never overwritten, because it may be the only record that a Sale exists (X-DUP-01, SYN-REC-005)."),
            innerException)
    {
        Key = key;
    }

    public OperationKey Key { get; }
}

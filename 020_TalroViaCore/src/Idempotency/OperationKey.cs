namespace TalroVia.Core.Idempotency;

using TalroVia.Core.Capabilities;

/// <summary>
/// The caller's own key for a write: the identifier of a finalisation attempt, known before the
/// document it would create exists.
/// <para>
/// One key names one finalisation *attempt*. Re-driving the same attempt under the same key is what
/// makes a slow link, a retry loop and a double-clicked Save safe.
/// </para>
/// </summary>
public readonly record struct OperationKey : IEquatable<OperationKey>
{
    /// <summary>
    /// Guid.Empty is the unspecified state, so the default struct value and None are the same key.
    /// </summary>
    private readonly Guid _value;

    private OperationKey(Guid value)
    {
        _value = value;
    }

    /// <summary>
    /// The raw identifier, for the point that persists it.
    /// </summary>
    public Guid Value => _value;

    /// <summary>Whether the key names an attempt at all. An unspecified key has no <see cref="Value"/>.</summary>
    public bool IsSpecified => Value != Guid.Empty;

    /// <summary>The key that names no attempt. A write carrying it is not a finalisation.</summary>
    public static OperationKey None => default;

    /// <summary>
    /// Rehydrates a key from storage. Only the point that *is* the persistence is to use this — it
    /// re-wraps a <c>Guid</c> already read from durable storage. It is never to be used to mint a key:
    /// a finalisation's key is the caller's, and a fresh key per attempt is exactly what defeats
    /// idempotency.
    /// <para>
    /// Refuses <see cref="Guid.Empty"/>: admitting it would make <see cref="IsSpecified"/> silently
    /// return <c>false</c> for a key that was read back as stored.
    /// </para>
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="value"/> is <see cref="Guid.Empty"/>.</exception>
    public static OperationKey FromStoredValue(Guid value)
    {
        // Checked here rather than in the constructor so that None, built from default, stays
        // reachable.
        if (value == Guid.Empty)
        {
            throw new ArgumentException("An operation key read from storage must not be empty.", nameof(value));
        }

        return new OperationKey(value);
    }

    /// <summary>
    /// Mints a fresh key from an identifier source. Mint one per finalisation *intent* and carry it;
    /// never mint one per retry, or the idempotency the rest of the engine relies on collapses.
    /// </summary>
    internal static OperationKey Mint(IIdGenerator idGenerator)
    {
        // The generator's id is wrapped as given; nothing here rejects an empty id, so such a key
        // would report IsSpecified as false.
        ArgumentNullException.ThrowIfNull(idGenerator);
        return new OperationKey(idGenerator.NewId());
    }
}

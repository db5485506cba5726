using System;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// A state change was asked for an outbox item that does not exist — the
/// state must not be altered as if successful.
/// </summary>
public sealed class OutboxItemMissingException : InvalidOperationException
{
    /// <summary>
    /// The uid is kept as a property so callers can tell which item was missing without parsing the
    /// message.
    /// </summary>
    public OutboxItemMissingException(Guid uid)
        : base(
            FormattableString.Invariant(
                $"Outbox item {uid} does not exist, so its state was not changed. A drain must not report work as landed when the item is absent (SYN-REC-005)."))
    {
        Uid = uid;
    }

    public Guid Uid { get; }
}

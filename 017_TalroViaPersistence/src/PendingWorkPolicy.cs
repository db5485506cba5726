using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Sync;

namespace TalroVia.Persistence;

/// <summary>The outbound visibility of a durable work item, by kind.</summary>
public static class PendingWorkPolicy
{
    /// <summary>Every kind is visible: sync, LAN, FBR, backup, message and rollup.</summary>
    public static OutboundVisibility For(OutboxKind kind) => kind switch
    {
        OutboxKind.Rollup => OutboundVisibility.Visible,
        OutboxKind.Sync => OutboundVisibility.Visible,
        OutboxKind.Fbr => OutboundVisibility.Visible,
        OutboxKind.Backup => OutboundVisibility.Visible,
        OutboxKind.Message => OutboundVisibility.Visible,
        OutboxKind.LanUpstream => OutboundVisibility.Visible,
        _ => OutboundVisibility.Visible,
    };

    /// <summary>Whether <paramref name="kind"/> is <see cref="OutboundVisibility.Visible"/>.</summary>
    public static bool IsVisible(OutboxKind kind) => For(kind) == OutboundVisibility.Visible;
}

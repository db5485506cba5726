using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroVia.Application.Sync;

/// <summary>One kind of outstanding work.</summary>
public sealed record PendingWorkLine(
    string LabelKey,
    int Count,
    long OldestOccurredAtUtc,
    int Attempts,
    PendingWorkReason Reason);

/// <summary>
/// What is still outstanding on this device, by kind.
/// </summary>
public sealed record PendingWorkSummary(IReadOnlyList<PendingWorkLine> Lines)
{
    /// <summary>Whether there is nothing outstanding.</summary>
    public bool IsEmpty => Lines.Count == 0;

    /// <summary>The whole, in one number.</summary>
    public int TotalCount => Lines.Sum(static line => line.Count);

    /// <summary>
    /// Where the oldest outstanding thing is, so a caller can say how long this has been.
    /// </summary>
    /// <remarks>
    /// <b>Occurred</b>, not due.
    /// </remarks>
    public long? OldestOccurredAtUtc =>
        Lines.Count == 0 ? null : Lines.Min(static line => line.OldestOccurredAtUtc);

    /// <summary>Whether the oldest outstanding item is older than <paramref name="threshold"/>.</summary>
    public bool IsStalledAt(DateTimeOffset now, TimeSpan threshold) =>
        OldestOccurredAtUtc is { } epoch &&
        now - DateTimeOffset.FromUnixTimeMilliseconds(epoch / 1000) >= threshold;

    /// <summary>Nothing outstanding.</summary>
    public static PendingWorkSummary Empty { get; } = new([]);
}

/// <summary>The label keys a <see cref="PendingWorkLine"/> can carry.</summary>
/// <remarks>
/// One prefix, one catalogue, so the set below is enumerable rather than assembled at a call
/// site.
/// </remarks>
public static class PendingWorkKinds
{
    /// <summary>The prefix every label this set names begins with.</summary>
    public const string LabelKeyPrefix = "settings.pending.kind.";

    /// <summary>
    /// These keys are built by concatenating constants, which keeps them compile-time constants
    /// usable in switch cases and attributes. Each one is the prefix plus a suffix, for example
    /// "settings.pending.kind.sync".
    /// </summary>
    public const string Rollup = LabelKeyPrefix + "rollup";
    public const string Sync = LabelKeyPrefix + "sync";
    public const string Fbr = LabelKeyPrefix + "fbr";
    public const string Backup = LabelKeyPrefix + "backup";
    /// <summary>
    /// The suffixes must stay distinct, since a repeated key would give two kinds the same label.
    /// </summary>
    public const string Message = LabelKeyPrefix + "message";
    /// <summary>
    /// Any key added here must also be added to AllLabelKeys, or that list is no longer complete.
    /// </summary>
    public const string LanUpstream = LabelKeyPrefix + "lan_upstream";

    /// <summary>
    /// The one for a kind this build has no name for.
    /// </summary>
    public const string Unknown = LabelKeyPrefix + "unknown";

    /// <summary>Every key, for a completeness test and for a desktop binding to consume.</summary>
    public static IReadOnlyList<string> AllLabelKeys { get; } =
    [
        Rollup, Sync, Fbr, Backup, Message, LanUpstream, Unknown,
    ];
}

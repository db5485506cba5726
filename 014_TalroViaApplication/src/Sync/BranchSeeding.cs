using TalroVia.Application.Network;
using TalroVia.Core.Capabilities;

namespace TalroVia.Application.Sync;

/// <summary>
/// What you must learn about a branch the process hasn't opened yet, without opening
/// its database or handshaking with its peer.
/// </summary>
public readonly record struct BranchSeeding(SeedingState State, int StreamsSeeding, int TillsUpgraded, int TillsKnown)
{
    /// <summary>
    /// Declared explicitly so the positional value can carry its own init accessor; a default
    /// instance holds the zero value of SeedingState, which IsSeeding judges like any other state.
    /// </summary>
    public SeedingState State { get; init; } = State;

    /// <summary>
    /// How many op-log streams are still pulled below their head.
    /// </summary>
    public int StreamsSeeding { get; init; } = StreamsSeeding;

    /// <summary>
    /// How many of this branch's non-retired tills have been upgraded.
    /// </summary>
    public int TillsUpgraded { get; init; } = TillsUpgraded;

    /// <summary>How many non-retired tills this branch even KNOWS.</summary>
    public int TillsKnown { get; init; } = TillsKnown;

    /// <summary>Complete, for every seam that has no question of seeding to answer.</summary>
    public static BranchSeeding Complete => new(SeedingState.Complete, StreamsSeeding: 0, 0, 0);

    /// <summary>The single bit a caller's "why are my reads still answering" resolves to.</summary>
    public bool IsSeeding => State is SeedingState.Pending
        or SeedingState.InProgress
        or SeedingState.Deferred;

    /// <summary>
    /// Whether reads may be shown with their "as of" time, i.e. the branch is not seeding.
    /// </summary>
    public bool MayShowAsOfTime => !IsSeeding;
}

namespace TalroVia.Application.Network;

/// <summary>What this terminal's write permission means, and who the coordinator is when it is known.</summary>
public sealed record CoordinatorStanding(
    bool ThisTerminalOriginates,
    string CoordinatorName,
    long? CoordinatorLastSeenUtc)
{
    /// <summary>The answer when this terminal owns its own pins, which is the whole of a solo branch.</summary>
    public static CoordinatorStanding Solo { get; } = new(true, "", null);

    /// <summary>Whether there is somebody to name. False in a solo branch and on a freshly paired terminal.</summary>
    public bool CoordinatorKnown { get; init; }
}

namespace TalroVia.Persistence.Backup.FactoryReset;

/// <summary>
/// What the factory reset shows on this shop's computer before the shop
/// opens.
/// </summary>
public sealed record FactoryResetOutcome(
    FactoryResetOutcomeKind Kind, string Detail, FactoryResetRequest? Request,
    FactoryResetOrigin? Origin)
{
    /// <summary>
    /// The interface language chosen in the survey -- the wording matches the
    /// screen that asked. The code is what the marker carries.
    /// </summary>
    public string LanguageCode => Request?.LanguageCode ?? string.Empty;

    /// <summary>An unclean site: the launch stops before the shop opens.</summary>
    public bool RefusesTheLaunch => Kind == FactoryResetOutcomeKind.Incomplete;

    /// <summary>
    /// An outcome built here never carries an origin; only the primary constructor can set one.
    /// </summary>
    internal static FactoryResetOutcome Of(
        FactoryResetOutcomeKind kind, string detail = "", FactoryResetRequest? request = null) =>
        new(kind, detail, request, Origin: null);
}

/// <summary>
/// The waits between attempts; tests replace the sleep.
/// </summary>
public sealed record FactoryResetRetry(
    Action<TimeSpan> Wait, IReadOnlyList<TimeSpan> Delays)
{
    /// <summary>
    /// Eight waits, about fifteen seconds in all: a guard or a handle
    /// that lets go a second or two after the launch still gets its turn.
    /// </summary>
    public static FactoryResetRetry Default { get; } = new(
        Wait: delay => Thread.Sleep(delay),
        Delays: [
            TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(250),
            TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(1_000),
            TimeSpan.FromMilliseconds(2_000), TimeSpan.FromMilliseconds(3_000),
            TimeSpan.FromMilliseconds(4_000), TimeSpan.FromMilliseconds(4_000)]);

    /// <summary>One attempt and no waiting, for tests that are not about waiting.</summary>
    public static FactoryResetRetry None { get; } = new(
        Wait: _ => { }, Delays: Array.Empty<TimeSpan>());
}

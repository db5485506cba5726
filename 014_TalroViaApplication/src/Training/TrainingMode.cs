namespace TalroVia.Application.Training;

/// <summary>
/// The result of entering or leaving training mode. An enum could not name the reason,
/// and the reason is what the cashier must be shown.
/// </summary>
public readonly record struct TrainingEntryResult(TrainingEntryOutcome Outcome, string Failure)
{
    /// <summary>Whether the mode is now in the requested state.</summary>
    public bool Applied => Outcome == TrainingEntryOutcome.Applied;

    /// <summary>The result for a change that did not reach the store.</summary>
    public static TrainingEntryResult Refused(TrainingEntryOutcome outcome) =>
        new(outcome, string.Empty);

    /// <summary>Entered.</summary>
    public static TrainingEntryResult Entered { get; } = new(TrainingEntryOutcome.Applied, string.Empty);
}

/// <summary>
/// A request that training mode be switched on or off.
/// </summary>
public readonly record struct TrainingModeRequest(bool Wanted, TrainingEntryMode Mode)
{
    /// <summary>Training on, discarding any practice bills.</summary>
    public static TrainingModeRequest Fresh { get; } = new(Wanted: true, TrainingEntryMode.Refresh);

    /// <summary>Training on, keeping them.</summary>
    public static TrainingModeRequest Resume { get; } = new(Wanted: true, TrainingEntryMode.Resume);

    /// <summary>Training off, returning to live trading.</summary>
    public static TrainingModeRequest Leaving { get; } = new(Wanted: false, TrainingEntryMode.Refresh);
}

/// <summary>
/// What <see cref="TrainingModeUseCase"/> changed. A shell must be able to tell
/// "nothing required doing" from a failure, and to know whether the mode change will
/// take full effect on the next launch.
/// </summary>
public readonly record struct TrainingModeOutcome(
    bool Wanted, bool Applied, bool RestartRequired, TrainingEntryOutcome Entry, string? Failure);

namespace TalroVia.Application.Training;

/// <summary>
/// Requests removal of the existing practice data. The confirmation step
/// lives in the shell; the request itself carries nothing.
/// </summary>
public readonly record struct ClearTrainingDataRequest;

/// <summary>
/// What the removal found. <see cref="RefusedInTraining" /> is the operation's own guard: the caller
/// asked to remove the practice data while a training session is open.
/// </summary>
/// <param name="Cleared">Whether the practice data was removed.</param>
/// <param name="RefusedInTraining">True when the clear was refused because a training session is open.</param>
public readonly record struct ClearTrainingDataOutcome(bool Cleared, bool RefusedInTraining);

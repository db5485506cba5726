using System.Collections.Immutable;

namespace TalroVia.Application.Numbering;

/// <summary>
/// The result of a numbering change: the verdict, the IDENTITY of what changed (so a caller can say WHOSE
/// series moved without preflighting twice), and what the change leaves to warn about.
/// </summary>
/// <param name="Verdict">Whether the change was applied.</param>
/// <param name="SeriesUid">The series the change concerned.</param>
/// <param name="Fault">Why the change was refused, if it was.</param>
/// <param name="Warnings">The warnings produced from the saved definition.</param>
/// <param name="RegimeRequirements">The regime's current cash-requirement tokens.</param>
/// <param name="ConflictingSeriesUid">
/// The series that owns an asked-for prefix — present only when <paramref name="Fault"/> is a prefix
/// conflict, and empty otherwise.
/// </param>
public sealed record NumberingChangeOutcome(
    NumberingChangeVerdict Verdict,
    Guid SeriesUid,
    NumberingSeriesFault Fault = NumberingSeriesFault.None,
    IReadOnlyList<NumberingWarning>? Warnings = null,
    IReadOnlyList<string>? RegimeRequirements = null,
    Guid ConflictingSeriesUid = default)
{
    /// <summary>The warnings produced from the saved definition; never <c>null</c>.</summary>
    public IReadOnlyList<NumberingWarning> Warnings { get; init; } = Warnings ?? [];

    /// <summary>The regime's current cash-requirement tokens; never <c>null</c>.</summary>
    public IReadOnlyList<string> RegimeRequirements { get; init; } = RegimeRequirements ?? [];

}

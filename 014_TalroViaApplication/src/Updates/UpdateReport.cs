namespace TalroVia.Application.Updates;

/// <summary>
/// One thing checked about an update, and where it stands.
/// </summary>
public sealed record UpdateReportLine(UpdateReportCheck Check, UpdateCheckStatus Status);

/// <summary>
/// The report of an update run.
///
/// A check that has not been made yet is <c>not checked</c>, which is different from <c>went wrong</c>,
/// and the report keeps them apart.
/// </summary>
public sealed record UpdateReport(
    UpdateReportOutcome Outcome,
    ReleaseVersion FromVersion,
    ReleaseVersion ToVersion,
    ReleaseVersion RunningVersion,
    string? BackupPath,
    UpdateHandOverOutcome? HandOver,
    DateTimeOffset WrittenUtc,
    IReadOnlyList<UpdateReportLine> Lines,
    string? Summary = null)
{
    /// <summary>
    /// An empty list of lines counts as complete.
    /// </summary>
    public bool IsComplete => Lines.All(line => line.Status is not UpdateCheckStatus.Checking);

    public bool HasProblem => Lines.Any(line => line.Status is UpdateCheckStatus.Problem);

    public bool HasUnchecked => Lines.Any(line => line.Status is UpdateCheckStatus.NotChecked);

    /// <summary>The run did not install, or one of its checks went wrong.</summary>
    public bool IsProblem => Outcome is UpdateReportOutcome.NotInstalled || HasProblem;

    /// <summary>
    /// A report with unchecked lines needs attention even when nothing went wrong.
    /// </summary>
    public bool NeedsAttention => IsProblem || HasUnchecked;

    /// <summary>
    /// A check with no line reads as NotChecked, never as Problem. If a check has two lines, the
    /// first one wins.
    /// </summary>
    public UpdateCheckStatus StatusOf(UpdateReportCheck check) =>
        Lines.FirstOrDefault(line => line.Check == check)?.Status ?? UpdateCheckStatus.NotChecked;

    /// <summary>Someone who may install sees every report; anyone else only one that needs no attention.</summary>
    public bool IsVisibleTo(bool mayInstall) => mayInstall || !NeedsAttention;
}

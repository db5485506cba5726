namespace TalroVia.Persistence.Recovery;

/// <summary>
/// What the background phases found, and nothing else. They change no state, so when
/// one of them fails the process carries on: the result therefore has to distinguish
/// "nothing is wrong" from "nobody checked", which is the entire reason findings is an
/// open list rather than a boolean.
/// </summary>
public sealed record BackgroundRecoveryResult(
    IReadOnlyList<RecoveryPhaseOutcome> Phases,
    IReadOnlyList<IntegrityFinding> Findings)
{
    /// <summary>
    /// True when no phase failed to complete.
    /// </summary>
    public bool Verified => !Findings.Any(finding => finding.Kind == IntegrityFindingKind.PhaseFailed);

    /// <summary>True when the phases ran to completion and found nothing wrong.</summary>
    public bool Healthy => Findings.Count == 0;
}

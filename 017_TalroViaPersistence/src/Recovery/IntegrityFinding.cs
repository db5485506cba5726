namespace TalroVia.Persistence.Recovery;

/// <summary>
/// One database-verification issue found during recovery.
/// </summary>
/// <param name="Phase">Where the check that produced this ran.</param>
/// <param name="Kind">The verification class.</param>
/// <param name="Detail">Operational detail, never committed data.</param>
public sealed record IntegrityFinding(
    RecoveryPhase Phase,
    IntegrityFindingKind Kind,
    string Detail);

namespace TalroVia.Application.Updates;

/// <summary>
/// What the artefact is, or why there is none.
/// </summary>
public sealed record UpdateBackupResult(
    string ArtifactPath,
    UpdateBackupFailure? Failure,
    string Detail,
    int Deleted,
    IReadOnlyList<string> NotDeleted)
{
    /// <summary>
    /// A result with no failure but a blank artefact path still counts as not succeeded.
    /// </summary>
    public bool Succeeded => Failure is null && !string.IsNullOrWhiteSpace(ArtifactPath);
}

public sealed record UpdateInstallerPruneResult(IReadOnlyList<string> Deleted, IReadOnlyList<string> NotDeleted);

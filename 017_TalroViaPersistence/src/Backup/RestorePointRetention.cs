namespace TalroVia.Persistence.Backup;

/// <summary>What the prune pass removed, and what it wanted to remove but could not - the files it could not reach, named.</summary>
/// <param name="Deleted">The artifacts removed, oldest first - the order they were taken.</param>
/// <param name="Left">Every artifact it wanted to remove that it could not, each with the reason; none fatal.</param>
public readonly record struct BackupPruneResult(
    IReadOnlyList<string> Deleted,
    IReadOnlyList<BackupPruneFailure> Left);

/// <summary>which restore point could not be removed, and why - the detail the owner reads, not a crash.</summary>
public readonly record struct BackupPruneFailure(string Path, string Reason);

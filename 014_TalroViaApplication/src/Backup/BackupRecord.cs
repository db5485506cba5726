namespace TalroVia.Application.Backup;

/// <summary>One recorded attempt at one backup.
///
///   <para><see cref="FinishedAtUtc"/>, <see cref="ControlTotals"/> and
///   <see cref="RequestedByUid"/> may be <c>null</c>.</para></summary>
public sealed record BackupRecord(
    Guid Uid,
    long StartedAtUtc,
    long? FinishedAtUtc,
    BackupTrigger Trigger,
    string ArtifactPath,
    long ArtifactBytes,
    BackupOutcome Outcome,
    string Detail,
    string? ControlTotals,
    long SchemaVersion,
    Guid? RequestedByUid)
{
    /// <summary>Whether this attempt produced a copy a restore may use.</summary>
    public bool IsUsable => Outcome == BackupOutcome.Verified;
}

/// <summary>Where backup attempts are recorded.</summary>
public interface IBackupHistoryStore
{
    /// <summary>Writes one attempt.</summary>
    void Save(BackupRecord record);

    /// <summary>The newest attempts first, up to <paramref name="limit"/>.</summary>
    IReadOnlyList<BackupRecord> Recent(int limit);

    /// <summary>The newest attempt whose outcome is <see cref="BackupOutcome.Verified"/>, or
    ///   <see langword="null"/> when none exists.</summary>
    BackupRecord? LastVerified();

    /// <summary>A history that records nothing and is always empty.</summary>
    static IBackupHistoryStore None { get; } = new NoBackupHistory();
}

/// <summary>A history that records nothing and answers as always empty; the
///   <see cref="IBackupHistoryStore.None"/> property returns it.</summary>
internal sealed class NoBackupHistory : IBackupHistoryStore
{
    /// <summary>
    /// The record is dropped, so the history stays empty.
    /// </summary>
    public void Save(BackupRecord record) { }

    public IReadOnlyList<BackupRecord> Recent(int limit) => [];

    public BackupRecord? LastVerified() => null;
}

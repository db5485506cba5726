namespace TalroVia.Application.Backup;

/// <summary>Counts what would go, and carries it out (requirements: Data purging).</summary>
public interface IHistoryPurgeStore
{
    /// <summary>Whether any machine other than this one is using the company file.</summary>
    bool OtherComputersRegistered();

    /// <summary>Whether a till session is still running.</summary>
    bool TillIsOpen();

    /// <summary>What <see cref="PurgeAsync"/> would remove, counted the same way it deletes.</summary>
    Task<IReadOnlyDictionary<string, long>> PreviewAsync(
        int dayNumber,
        CancellationToken cancellationToken);

    /// <summary>
    /// Deletes the history before <paramref name="dayNumber"/>.
    /// <para>Takes no permission check of its own: the permission, the password and the
    /// confirmation a customer typed have already been checked by the operation that calls this.</para>
    /// </summary>
    Task<HistoryPurgeStoreResult> PurgeAsync(
        int dayNumber,
        Guid actorUserUid,
        CancellationToken cancellationToken);
}

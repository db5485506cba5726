using TalroVia.Application.Backup;
using TalroVia.Application.Network;
using TalroVia.Core.Capabilities;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Keyring;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Training;
using static System.FormattableString;

namespace TalroVia.Persistence.Backup.FactoryReset;

/// <summary>
/// Keeps the reset's ordinary counting reads and its marker write about the
/// shop's own folder; the erase itself runs before the shop opens.
/// </summary>
public sealed class FactoryResetStore : IFactoryResetStore
{
    private readonly DataLocation location;
    private readonly DatastoreWriter writer;
    private readonly IScheduler scheduler;
    private readonly DeviceKeyPairStore keyPair;
    private readonly IBranchRole branchRole;
    private readonly Func<CancellationToken, Task<bool>> serverReachable;
    private readonly Func<DateTimeOffset> nowUtc;
    private readonly Func<string> languageCode;
    private readonly string? perUserFolder;
    private readonly Func<bool> anotherInstanceRunning;

    private readonly record struct Counts(
        long Sales,
        long Products,
        long Customers,
        long Staff,
        long OpenTillSessions,
        long UnsentDocuments);

    public FactoryResetStore(
        DataLocation location,
        DatastoreWriter writer,
        IScheduler scheduler,
        DeviceKeyPairStore keyPair,
        IBranchRole branchRole,
        Func<CancellationToken, Task<bool>> serverReachable,
        Func<DateTimeOffset> nowUtc,
        Func<string> languageCode,
        string? perUserFolder,
        Func<bool>? anotherInstanceRunning = null)
    {
        ArgumentNullException.ThrowIfNull(location);
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(scheduler);
        ArgumentNullException.ThrowIfNull(keyPair);
        ArgumentNullException.ThrowIfNull(branchRole);
        ArgumentNullException.ThrowIfNull(serverReachable);
        ArgumentNullException.ThrowIfNull(nowUtc);
        ArgumentNullException.ThrowIfNull(languageCode);
        this.location = location;
        this.writer = writer;
        this.scheduler = scheduler;
        this.keyPair = keyPair;
        this.branchRole = branchRole;
        this.serverReachable = serverReachable;
        this.nowUtc = nowUtc;
        this.languageCode = languageCode;
        this.perUserFolder = perUserFolder;
        this.anotherInstanceRunning = anotherInstanceRunning ?? FactoryResetPreflight.AnotherInstanceRunning;
    }

    public async Task<FactoryResetSurvey> SurveyAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked before any read, so a cancelled survey never touches the
        // database or the folders.
        cancellationToken.ThrowIfCancellationRequested();
        // The survey runs the same tests as staging without backup deletion, so the block shown on
        // screen is the one staging would give when backups are kept.
        var block = await FirstBlockAsync(false, cancellationToken).ConfigureAwait(false);
        var counts = await Off(ReadCounts, cancellationToken).ConfigureAwait(false);
        return new FactoryResetSurvey(
            counts.Sales, counts.Products, counts.Customers, counts.Staff,
            counts.OpenTillSessions, counts.UnsentDocuments, OwnBackupCount(),
            block);
    }

    public async Task<bool> ServerReachableAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Any failure of the probe, including cancellation, counts as unreachable; the caller
            // gets a plain answer and never an exception.
            return await serverReachable(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<FactoryResetStaged> StageAsync(
        FactoryResetStageRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (TrainingMode.IsTrainingFolder(location.Folder))
            return Failed("a training session cannot start over the shop");
        // The same tests the survey showed, re-read here:
        // refusing now, not from a stale answer.
        var block = await FirstBlockAsync(request.DeleteBackups, cancellationToken).ConfigureAwait(false);
        // A block carries no detail text: the block value alone says why staging refused.
        if (block != FactoryResetBlock.None) return new FactoryResetStaged(FactoryResetStaging.Blocked, block, string.Empty);

        // Read before the erase: the rooms are about to go.
        var self = await Off(ReadSelfDeviceUid, cancellationToken).ConfigureAwait(false);
        // The device carry and the marker both go into the keyring folder, which the staging
        // creates first if it is missing.
        var keyring = location.KeyringFolder;
        try
        {
            Directory.CreateDirectory(keyring);
            // With no self row the carry is skipped and only the marker is written.
            if (self is { } uid) DeviceCarry.Write(keyring, uid);
            FactoryResetMarker.Write(keyring, new FactoryResetRequest(
                1, nowUtc(), request.ActorUid, request.ActorName,
                request.DeleteBackups, languageCode()));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A half-written request is undone so a refusal leaves no marker behind to act on at
            // the next launch.
            RemoveQuietly(keyring);
            return Failed($"{exception.GetType().Name}: {exception.Message}");
        }
        return new FactoryResetStaged(FactoryResetStaging.Staged, FactoryResetBlock.None, string.Empty);
    }

    /// <summary>
    /// Runs synchronous database work through the scheduler, so the counting reads stay off the
    /// caller's thread.
    /// </summary>
    private Task<T> Off<T>(Func<T> work, CancellationToken cancellationToken) =>
        scheduler.Run(_ => Task.FromResult(work()), cancellationToken);

    private async Task<FactoryResetBlock> FirstBlockAsync(bool deleteBackups, CancellationToken cancellationToken)
    {
        // The role check comes first; a remote client refuses before any local database read.
        if (await branchRole.CurrentAsync(cancellationToken).ConfigureAwait(false) == BranchRole.Client)
            return FactoryResetBlock.ServerElsewhere;
        // A no before the keyring can be touched at all: once the key is
        // gone, cloud messages cannot be opened and the peer's row on this
        // database becomes a tombstone that nobody unpairs.
        if (await Off(ActivePeersExist, cancellationToken).ConfigureAwait(false))
            return FactoryResetBlock.PairedPeers;
        // <see cref="DeviceKeyProbe"/> tells a missing private key (nothing to
        // carry, nothing locked) from an unreadable record.
        if (keyPair.ProbePrivateKey() == DeviceKeyProbe.Unreadable) return FactoryResetBlock.KeyUnreadable;
        // Backup deletion widens what must be deletable, so the same site can pass the survey and
        // still block at staging.
        if (await Off(
                () => FactoryResetPreflight.FindUndeletable(location, perUserFolder, deleteBackups),
                cancellationToken).ConfigureAwait(false) is not null)
            return FactoryResetBlock.UndeletableEntries;
        // The instance check runs last, nearest to the moment the request is recorded.
        return anotherInstanceRunning()
            ? FactoryResetBlock.AnotherInstanceAppeared
            : FactoryResetBlock.None;
    }

    /// <summary>
    /// Whether a peer still holds authority. A reset here refuses --
    /// otherwise its messages could no longer be opened and the only row
    /// that could bar them is the one the reset would erase.
    /// </summary>
    private bool ActivePeersExist() =>
        writer.Read(connection => SqliteCall.ScalarInteger(
            connection.Handle,
            Invariant($"SELECT count(*) FROM device WHERE is_self = 0 AND auth_state = {(int)DeviceAuthState.Authorised};"))) > 0L;

    /// <summary>
    /// The device uid, for <see cref="DeviceCarry"/>. A marker written
    /// without one is recoverable, but then the pairs would have to be done
    /// again by hand.
    /// </summary>
    private Guid? ReadSelfDeviceUid() =>
        writer.Read(connection => new DeviceRegistry(connection).ReadSelf())?.Uid;

    /// <summary>
    /// The own backups, counted through the same folder listing the
    /// enumeration runs over: counting two different sets is a bug.
    /// </summary>
    private int OwnBackupCount()
    {
        try
        {
            // Folders in the backup folder are not counted; only files that pass the own-backup
            // test are.
            return ResetFileSystem.ChildNames(location.BackupFolder, false)
                .Count(FactoryResetInventory.IsOwnBackupArtifact);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable backup folder counts as zero rather than failing the whole survey.
            return 0;
        }
    }

    private Counts ReadCounts() => writer.Read(connection =>
    {
        // A null scalar reads as zero, so an empty result never fails the count.
        long Scalar(string sql) => SqliteCall.ScalarInteger(connection.Handle, sql) ?? 0L;
        return new Counts(
            Scalar("SELECT count(*) FROM sale WHERE status = 0;"),
            Scalar("SELECT count(*) FROM product;"),
            Scalar("SELECT count(*) FROM customer WHERE is_walk_in = 0;"),
            Scalar("SELECT count(*) FROM app_user WHERE status <> 3;"),
            Scalar("SELECT count(*) FROM register_session WHERE closed_at_utc IS NULL;"),
            Scalar(Invariant($"""
                SELECT count(*) FROM outbox WHERE state <> {(int)OutboxState.Done} AND (
                  kind = {(int)OutboxKind.Sync}
                  OR (kind = {(int)OutboxKind.LanUpstream}
                      AND EXISTS (SELECT 1 FROM device WHERE is_self = 0 AND auth_state = {(int)DeviceAuthState.Authorised})));
                """)));
    });

    /// <summary>
    /// Undoing a refused request so the shop still opens. A marker that
    /// cannot be removed here leaves the app refusing to start --
    /// which is said at that launch.
    /// </summary>
    private static void RemoveQuietly(string keyring)
    {
        // Each removal is tried on its own, so a marker that cannot be deleted still lets the
        // carry be removed.
        try
        { FactoryResetMarker.Delete(keyring); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        try
        { DeviceCarry.Delete(keyring); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static FactoryResetStaged Failed(string detail) =>
        new(FactoryResetStaging.Failed, FactoryResetBlock.None, detail);
}

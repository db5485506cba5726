using TalroVia.Core.Capabilities;
using SQLitePCL;

namespace TalroVia.Persistence.Engine;

/// <summary>
/// Keeps the datastore's write-ahead log from growing without bound: checkpoints
/// scheduled through the register's clock that truncate once the log exceeds its
/// ceiling, and a TRUNCATE that can be called before a backup.
/// </summary>
/// <remarks>
/// <para>
/// A checkpoint returns <c>SQLITE_BUSY</c> (5) when some reader could not be brought
/// up to the log's end. That is reported as-is, not thrown.
/// </para>
/// <para>
/// Size is read from the <c>-wal</c> file on disk.
/// </para>
/// </remarks>
public sealed class WalCeiling
{
    // 64 MiB.
    public const long DefaultCeilingBytes = 67_108_864;

    /// <summary>Default tick cadence.</summary>
    public static readonly TimeSpan DefaultPassiveInterval = TimeSpan.FromSeconds(60);

    private readonly DatastoreWriter writer;
    private readonly string walPath;
    private readonly long ceilingBytes;

    public WalCeiling(DatastoreWriter writer, string datastorePath, long? ceilingBytes = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentException.ThrowIfNullOrWhiteSpace(datastorePath);

        // A null ceiling takes the 64 MiB default; zero or negative is refused so the comparison
        // in CheckpointAsync stays meaningful.
        var ceiling = ceilingBytes ?? DefaultCeilingBytes;
        if (ceiling <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ceilingBytes), ceiling, "The WAL ceiling must be positive.");
        }

        this.writer = writer;
        // SQLite keeps the log beside the datastore under the same name plus "-wal", so the size
        // is read from that path.
        this.walPath = datastorePath + "-wal";
        this.ceilingBytes = ceiling;
    }

    /// <summary>The ceiling, in bytes.</summary>
    public long CeilingBytes => this.ceilingBytes;

    /// <summary>
    /// The log's current size on disk, in bytes, or 0 when there is no log file.
    /// </summary>
    public long CurrentWalBytes
    {
        get
        {
            var log = new FileInfo(this.walPath);
            // Without a log file the size is 0, so the next checkpoint stays PASSIVE.
            return log.Exists ? log.Length : 0;
        }
    }

    /// <summary>
    /// Checkpoints as much of the log as readers allow: PASSIVE while the log is within
    /// its ceiling, TRUNCATE once it exceeds it.
    /// </summary>
    public Task<WalCheckpointResult> CheckpointAsync(CancellationToken cancellationToken = default) =>
        this.writer.Submit(connection => Checkpoint(connection, truncate: this.CurrentWalBytes > this.ceilingBytes), cancellationToken);

    /// <summary>
    /// Moves every frame into the datastore file and shortens the log to zero bytes.
    /// </summary>
    public Task<WalCheckpointResult> TruncateAsync(CancellationToken cancellationToken = default) =>
        this.writer.Submit(connection => Checkpoint(connection, truncate: true), cancellationToken);

    /// <summary>
    /// Ticks on the register's clock and runs <see cref="CheckpointAsync"/> on each tick,
    /// handing every result to <paramref name="onCheckpoint"/>.
    /// </summary>
    public IAsyncDisposable Start(
        IScheduler scheduler,
        Action<WalCheckpointResult> onCheckpoint,
        TimeSpan? interval = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        ArgumentNullException.ThrowIfNull(onCheckpoint);

        // Each tick awaits the checkpoint before calling onCheckpoint, so a blocked result reaches
        // the callback as data rather than an exception.
        return scheduler.SchedulePeriodic(
            interval ?? DefaultPassiveInterval,
            async token => onCheckpoint(await this.CheckpointAsync(token).ConfigureAwait(false)),
            cancellationToken);
    }

    private static WalCheckpointResult Checkpoint(DatastoreConnection connection, bool truncate)
    {
        // PASSIVE moves what no reader can still see; TRUNCATE additionally resets the
        // log to zero bytes once it has.
        var mode = truncate ? raw.SQLITE_CHECKPOINT_TRUNCATE : raw.SQLITE_CHECKPOINT_PASSIVE;

        // Passing null as the schema name checkpoints every attached database.
        var rc = raw.sqlite3_wal_checkpoint_v2(connection.Handle, null, mode, out var logFrames, out var checkpointedFrames);
        // BUSY is checked before SqliteCall.Ok, which would otherwise turn it into an exception;
        // the frame counts are still returned.
        if (rc == raw.SQLITE_BUSY)
        {
            // A reader somewhere could not be checkpointed past.
            return new WalCheckpointResult(mode, Blocked: true, logFrames, checkpointedFrames);
        }

        SqliteCall.Ok(rc, connection.Handle, "wal_checkpoint_v2");
        return new WalCheckpointResult(mode, Blocked: false, logFrames, checkpointedFrames);
    }
}

/// <summary>
/// What one checkpoint did. The frame counts are the engine's report, not computed here.
/// </summary>
/// <param name="Mode">The <c>SQLITE_CHECKPOINT_*</c> mode requested.</param>
/// <param name="Blocked">Whether a reader could not be brought up to the log's end (engine busy).</param>
/// <param name="LogFrames">Frames in the write-ahead log at the time of the call.</param>
/// <param name="CheckpointedFrames">Frames moved into the datastore file.</param>
public sealed record WalCheckpointResult(int Mode, bool Blocked, int LogFrames, int CheckpointedFrames);

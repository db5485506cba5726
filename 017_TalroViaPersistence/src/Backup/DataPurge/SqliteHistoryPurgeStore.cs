/*
 * Answers history-purge requests against a SQLite datastore. A preview counts what would be
 * removed. A purge runs HistoryPurger inside the maintenance guard scope, under an actor built
 * from the caller plus this device's branch, ordinal and version, and then releases freed pages.
 * All database work is passed to DatastoreWriter.Submit as callbacks rather than run on a
 * connection held here. Each preview or purge reads the clock once, so the purger sees one fixed
 * "now". Two blocking checks report other registered devices and open register sessions.
 */
using System.Globalization;
using TalroVia.Application.Backup;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Backup.DataPurge;

/// <summary>Runs the one-transaction purge through the maintenance seam, then shrinks the file.</summary>
[EditionFeature(TalroVia.Core.Editions.Feature.MaintenanceTools)]
public sealed class SqliteHistoryPurgeStore(
    DatastoreWriter writer,
    MaintenanceGuardScope scope,
    IClock clock,
    IIdGenerator ids,
    int deviceOrdinal,
    Guid branchUid,
    string appVersion,
    Currency baseCurrency) : IHistoryPurgeStore
{
    /// <summary>
    /// Pages released per incremental_vacuum call; the slice limit bounds the shrink loop even if
    /// the freelist keeps falling slowly.
    /// </summary>
    private const int VacuumSlicePages = 1000;
    private const int VacuumSliceLimit = 20000;
    private readonly DatastoreWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));
    private readonly MaintenanceGuardScope scope = scope ?? throw new ArgumentNullException(nameof(scope));
    private readonly IClock clock = clock ?? throw new ArgumentNullException(nameof(clock));
    private readonly IIdGenerator ids = ids ?? throw new ArgumentNullException(nameof(ids));
    private readonly int deviceOrdinal = deviceOrdinal;
    private readonly Guid branchUid = branchUid;
    /// <summary>
    /// Null, empty or whitespace versions are rejected at construction with an ArgumentException
    /// naming appVersion.
    /// </summary>
    private readonly string appVersion = RequireVersion(appVersion);
    private readonly Currency baseCurrency = baseCurrency;

    public async Task<IReadOnlyDictionary<string, long>> PreviewAsync(int keepFromDay, CancellationToken cancellationToken)
    {
        var now = this.NowMicros();
        return await writer.Submit(
            connection => HistoryPurger.Preview(connection, keepFromDay, now, this.baseCurrency).Counts,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<HistoryPurgeStoreResult> PurgeAsync(int keepFromDay, Guid actorUid, CancellationToken cancellationToken)
    {
        var now = this.NowMicros();
        // The run id and every actor id are stored in their 16-byte UUIDv7 layout through
        // ToStorage.
        var runUid = ToStorage(this.ids.NewId());
        // Set only inside the scope callback; if it is still null after a normal return, the
        // result carries empty counts.
        HistoryPurgeSummary? summary = null;
        var actor = new MaintenanceActor(ToStorage(actorUid), ToStorage(this.branchUid), this.deviceOrdinal, this.appVersion);
        try
        {
            await this.scope.RunAsync(
                "history purge before business day " + keepFromDay.ToString(CultureInfo.InvariantCulture),
                actor,
                connection => summary = HistoryPurger.Purge(connection, keepFromDay, runUid, now, this.baseCurrency),
                cancellationToken).ConfigureAwait(false);
        }
        catch (PurgeFailedException failure)
        {
            return new HistoryPurgeStoreResult(false, failure.Message, new Dictionary<string, long>());
        }

        // Shrinking happens only after the scope call returns normally.
        await this.ShrinkAsync(cancellationToken).ConfigureAwait(false);
        return new HistoryPurgeStoreResult(true, string.Empty, summary?.Counts ?? new Dictionary<string, long>());
    }

    public bool OtherComputersRegistered()
        => this.ScalarCount(FormattableString.Invariant($"SELECT count(*) FROM device WHERE ordinal <> {this.deviceOrdinal};")) > 0;

    public bool TillIsOpen()
        => this.ScalarCount("SELECT count(*) FROM register_session WHERE closed_at_utc IS NULL;") > 0;

    private static string RequireVersion(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, nameof(appVersion));
        return value;
    }

    private long ScalarCount(string sql)
        => this.writer.Submit(connection => SqliteCall.ScalarInteger(connection.Handle, sql) ?? 0).GetAwaiter().GetResult();

    /// <summary>Releases the freed pages in bounded slices; stops once a slice frees nothing.</summary>
    private async Task ShrinkAsync(CancellationToken cancellationToken)
    {
        // A truncating checkpoint moves WAL content into the main file before vacuuming; the
        // matching call at the end truncates the WAL written by the slices.
        await this.writer.Submit(
            connection => SqliteCall.Execute(connection.Handle, "PRAGMA wal_checkpoint(TRUNCATE);"),
            cancellationToken).ConfigureAwait(false);

        // Starting at long.MaxValue means the first slice can stop only when the freelist is
        // already empty.
        var previous = long.MaxValue;
        for (var slice = 0; slice < VacuumSliceLimit; slice++)
        {
            var free = await this.writer.Submit(
                connection =>
                {
                    SqliteCall.Execute(
                        connection.Handle,
                        FormattableString.Invariant($"PRAGMA incremental_vacuum({VacuumSlicePages});"));
                    return SqliteCall.ScalarInteger(connection.Handle, "PRAGMA freelist_count;") ?? 0;
                },
                cancellationToken).ConfigureAwait(false);
            // Stops when no pages are free or a slice failed to reduce the freelist. For example,
            // counts of 5000, 4000, 4000 end the loop on the third slice, because 4000 >= 4000.
            if (free == 0 || free >= previous)
            {
                break;
            }

            previous = free;
        }

        await this.writer.Submit(
            connection => SqliteCall.Execute(connection.Handle, "PRAGMA wal_checkpoint(TRUNCATE);"),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Milliseconds are scaled to microseconds, so the last three digits are always zero; for
    /// example, 1,234 ms becomes 1,234,000.
    /// </summary>
    private long NowMicros() => (this.clock.Effective.ToUnixTimeMilliseconds() * 1000L);

    private static byte[] ToStorage(Guid id)
    {
        var value = new byte[16];
        Uuid7Storage.WriteBytes(id, value);
        return value;
    }
}

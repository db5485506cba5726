using System.Globalization;
using System.IO;
using System.Text;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Core.Capabilities;

namespace TalroVia.Composition;

/// <summary>
/// Writes the sync incidents not yet acknowledged to a timestamped <c>sync-log-…txt</c> in the log folder, one line per
/// incident, for the network page's "export sync log".
/// </summary>
[EditionFeature(Feature.Replication)]
internal sealed class HostSyncLogExport : ISyncLogExport
{
    private readonly ISyncIncidentReview incidents;
    private readonly string logFolder;
    private readonly IClock clock;

    public HostSyncLogExport(ISyncIncidentReview incidents, string logFolder, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(incidents);
        ArgumentException.ThrowIfNullOrWhiteSpace(logFolder);
        ArgumentNullException.ThrowIfNull(clock);
        this.incidents = incidents;
        this.logFolder = logFolder;
        this.clock = clock;
    }

    /// <summary>Nothing is written when no incident is recorded; a file that cannot be written is reported, not thrown.</summary>
    public SyncLogExportResult Export()
    {
        IReadOnlyList<SyncIncidentRow> rows = incidents.Unacknowledged(int.MaxValue);
        if (rows.Count == 0)
            return new SyncLogExportResult(SyncLogExportVerdict.NothingRecorded, string.Empty, 0);

        var text = new StringBuilder();
        foreach (SyncIncidentRow row in rows)
        {
            // Detected stamps are microseconds since the epoch.
            DateTimeOffset detected = DateTimeOffset.FromUnixTimeMilliseconds(row.DetectedAtUtc / 1000);
            text.Append(CultureInfo.InvariantCulture,
                $"{detected:yyyy-MM-dd HH:mm:ss}Z\t{row.Kind}\t{row.Reason}\tpeer {row.PeerDeviceOrdinal}\t{row.EntityUid}\t{row.Uid}\n");
        }

        string path = Path.Combine(logFolder,
            "sync-log-" + clock.SystemUtc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
        try
        {
            Directory.CreateDirectory(logFolder);
            File.WriteAllText(path, text.ToString(), Encoding.UTF8);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            return new SyncLogExportResult(SyncLogExportVerdict.CouldNotWrite, path, 0);
        }

        return new SyncLogExportResult(SyncLogExportVerdict.Written, path, rows.Count);
    }
}

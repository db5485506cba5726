using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Backup;
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Help;

namespace TalroVia.Composition;

/// <summary>
/// The About tab's facts, gathered where each already lives.
///
/// The version is handed in; the device identifier is derived here, through the keyring's
/// <see cref="IDeviceKeyring.Mac"/> seam over a fixed context and a fixed message, so the
/// keyring never reveals key bytes.
/// </summary>
/// <remarks>
/// Only the first eight bytes of the MAC are shown: enough to be told apart, far too few
/// to recover anything from.
/// </remarks>
public sealed class CompositionAboutFactsSource : IAboutFactsSource
{
    /// <summary>The MAC context of the displayed device identifier.</summary>
    public const string DeviceIdentifierPurpose = "talrovia/v1/about-device-identifier";

    private const int DeviceIdentifierBytes = 8;
    private const char BuildSeparator = '+';

    private readonly string informationalVersion;
    private readonly string datastorePath;
    private readonly IDeviceKeyring keyring;
    private readonly IBackupHistoryStore backups;
    private readonly IRecordCounts counts;
    private readonly IScheduler scheduler;

    public CompositionAboutFactsSource(
        string informationalVersion,
        string datastorePath,
        IDeviceKeyring keyring,
        IBackupHistoryStore backups,
        IRecordCounts counts,
        IScheduler scheduler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(informationalVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(datastorePath);
        ArgumentNullException.ThrowIfNull(keyring);
        ArgumentNullException.ThrowIfNull(backups);
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(scheduler);

        this.informationalVersion = informationalVersion;
        this.datastorePath = datastorePath;
        this.keyring = keyring;
        this.backups = backups;
        this.counts = counts;
        this.scheduler = scheduler;
    }

    /// <summary>
    /// Everything already known, before a single page has been read: the version
    /// string, the data location and the device identifier.
    /// </summary>
    public AboutFacts Immediate()
    {
        // Splits at the first plus only, so "2.1.0+abc+def" gives application "2.1.0" and build
        // "abc+def"; with no plus the build is null.
        var plus = informationalVersion.IndexOf(BuildSeparator);
        var application = plus < 0 ? informationalVersion : informationalVersion[..plus];
        // A trailing plus gives an empty build string, not null.
        var build = plus < 0 ? null : informationalVersion[(plus + 1)..];

        return new AboutFacts(
            application,
            build,
            DataLocation(),
            DeviceIdentifier(),
            null);
    }

    public Task<AboutMeasurements> MeasureAsync(CancellationToken cancellationToken)
    {
        // Counted and measured through the scheduler, and handed back as one value.
        return scheduler.Run(_ =>
        {
            var counted = Counts();
            return Task.FromResult(new AboutMeasurements(
                DatabaseSizeBytes(),
                counted.Products,
                counted.Customers,
                counted.Sales,
                LastVerifiedBackup()));
        }, cancellationToken);
    }

    private string DataLocation()
    {
        // The datastore file's directory is "where the data lives" for the reader; the
        // file name is an implementation fact nobody asked about, so the directory ‚Äî
        // the location ‚Äî is what the tab shows.
        var directory = Path.GetDirectoryName(datastorePath);
        // A bare file name or a root path has no directory, so the path itself is shown instead.
        return string.IsNullOrEmpty(directory) ? datastorePath : directory;
    }

    private string? DeviceIdentifier()
    {
        try
        {
            // Never materialise the key: MAC-ing a fixed message under a fixed context
            // is the way to show anything about the secret.
            if (keyring.Protection is DeviceKeyProtection.None)
            {
                // An unsealed keyring carries no identifier at all, which the tab draws
                // as "not available".
                return null;
            }

            // The buffer has room for 32 bytes and only the first eight are shown, which is 16 hex
            // characters.
            Span<byte> mac = stackalloc byte[32];
            keyring.Mac(DeviceIdentifierPurpose, DeviceIdentifierMessage, mac);
            return Convert.ToHexString(mac[..DeviceIdentifierBytes]);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The identifier is furniture, so it has no right to take the tab with it.
            return null;
        }
    }

    private BackupStanding LastVerifiedBackup()
    {
        try
        {
            var latest = backups.LastVerified();
            if (latest is null)
            {
                return new BackupStanding(null);
            }

            // The finish time is preferred; the start time stands in when a verified record has
            // none. Both are Unix seconds.
            var instant = latest.FinishedAtUtc ?? latest.StartedAtUtc;
            return new BackupStanding(DateTimeOffset.FromUnixTimeSeconds(instant));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new BackupStanding(null);
        }
    }

    private long? DatabaseSizeBytes()
    {
        try
        {
            var file = new FileInfo(datastorePath);
            return file.Exists ? file.Length : null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return null;
        }
    }

    private RecordCounts Counts()
    {
        try
        {
            return counts.Count();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return RecordCounts.None;
        }
    }

    /// <summary>
    /// Changing this message or the purpose string changes every terminal's displayed identifier.
    /// </summary>
    private static readonly byte[] DeviceIdentifierMessage =
        System.Text.Encoding.UTF8.GetBytes("terminal");
}

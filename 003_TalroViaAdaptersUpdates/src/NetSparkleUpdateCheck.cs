using System.ComponentModel;
using System.Diagnostics;
using NetSparkleUpdater;
using NetSparkleUpdater.AppCastHandlers;
using NetSparkleUpdater.Downloaders;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using TalroVia.Application.Updates;
using TalroVia.Core.Diagnostics;

namespace TalroVia.Adapters.Updates;

/// <summary>
/// The working update client behind the update ports — NetSparkle's appcast reader and
/// downloader.
/// </summary>
/// <remarks>
/// <para>
/// NetSparkle provides the mechanics and supplies none of the policy, which this type builds
/// itself. The appcast is fetched through <see cref="WebRequestAppCastDataDownloader"/> — never
/// NetSparkle's updater loop, which injects its own UI and installs on its own schedule. The
/// download goes through <see cref="WebFileDownloader"/> under a launcher-owned staging
/// directory. Every authenticity check routes through <see cref="TrustedKeySetVerifier"/>, which
/// evaluates against the shipped key set.
/// </para>
/// <para>
/// Every network call honours the host's cancellation, and every failure folds into a named
/// outcome — a check that cannot prove anything never admits an update.
/// </para>
/// <para>
/// Installer arguments: <c>/SILENT</c>, <c>/SUPPRESSMSGBOXES</c>, <c>/NORESTART</c>,
/// <c>/NORESTARTAPPLICATIONS</c>, <c>/SP-</c>, <c>/SELLYUPDATE=1</c> for the relaunch, and a
/// per-user log at <c>/LOG=</c>.
/// </para>
/// </remarks>
public sealed class NetSparkleUpdateCheck : IUpdateCheck
{
    /// <summary>The detached-signature extension, which is also the second fetched document's address suffix.</summary>
    public const string SignatureFileExtension = ".signature";

    /// <summary>The suffix a download wears until it is verified, which is what keeps an unverified file from ever wearing an <c>.exe</c> name.</summary>
    public const string PartialSuffix = ".partial";

    /// <summary>The spare the launcher keeps beyond the installer's own size.</summary>
    public const long DiskHeadroomBytes = 1024L * 1024 * 1024;

    /// <summary>The size assumed for an offer whose appcast entry declares none, so even that download carries the same headroom.</summary>
    public const long AssumedInstallerBytes = 256L * 1024 * 1024;

    /// <summary>The Inno arguments ahead of the per-user log path.</summary>
    public const string InstallerArgumentsBeforeLog =
        "/SILENT /SUPPRESSMSGBOXES /NORESTART /NORESTARTAPPLICATIONS /SP- /SELLYUPDATE=1 /LOG=";

    /// <summary>The Win32 error raised when the user declines the elevation prompt.</summary>
    private const int ElevationDeclined = 1223;

    private const string LogArea = "release.update";

    private readonly UpdateSigningKeys keys;
    private readonly string installedVersion;
    private readonly string appcastUrl;
    private readonly UpdateChannel channel;
    private readonly string downloadFolder;
    private readonly ILog? diagnostics;
    private readonly Func<string, string> resolveDownloadAddress;
    private readonly Func<string, long> freeBytesOf;
    private readonly Func<ProcessStartInfo, IDisposable?> startProcess;

    /// <summary>The exact release the most recent check vouched for; the download and the installer handoff read it.</summary>
    private AppCastItem? vouchedFor;

    /// <summary>Creates a check for one host.</summary>
    /// <param name="keys">The shipped public-key family.</param>
    /// <param name="installedVersion">The running version, as a parseable release string.</param>
    /// <param name="downloadFolder">The launcher-owned staging directory for verified installers.</param>
    /// <param name="channel">The release train and its single origin.</param>
    /// <param name="diagnostics">The logger, or null; the package's own messages are relayed through it as well.</param>
    /// <param name="appcastUrl">The appcast address, on the channel's origin; defaults to <see cref="UpdateChannel.AppcastUrl"/>. The signed companion is this address plus <see cref="SignatureFileExtension"/>.</param>
    /// <param name="hooks">Test seams; when nothing is injected the real defaults apply.</param>
    public NetSparkleUpdateCheck(
        UpdateSigningKeys keys,
        string installedVersion,
        string downloadFolder,
        UpdateChannel channel,
        ILog? diagnostics = null,
        string? appcastUrl = null,
        UpdateClientHooks? hooks = null)
    {
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentException.ThrowIfNullOrWhiteSpace(installedVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(downloadFolder);
        ArgumentNullException.ThrowIfNull(channel);
        this.keys = keys;
        this.installedVersion = installedVersion;
        this.downloadFolder = downloadFolder;
        this.channel = channel;
        this.diagnostics = diagnostics;
        this.appcastUrl = appcastUrl ?? channel.AppcastUrl;
        resolveDownloadAddress = hooks?.ResolveDownloadAddress ?? (static address => address);
        freeBytesOf = hooks?.FreeBytesOf ?? FreeBytesFromPlatform;
        startProcess = hooks?.StartProcess
            ?? (static info => Process.Start(info));
    }

    /// <summary>The signed companion's address: the appcast address with the detached-signature extension appended.</summary>
    public string SignatureUrl => appcastUrl + SignatureFileExtension;

    /// <inheritdoc />
    public async Task<UpdateCheckReport> CheckAsync(CancellationToken cancellationToken = default)
    {
        // Cleared first so that a check which fails or offers nothing leaves no earlier release
        // that DownloadAsync or StartInstaller could still act on.
        vouchedFor = null;
        // An installed build that does not parse as a release version never offers an update, and
        // no network call is made for it.
        if (!ReleaseVersion.TryParse(installedVersion, out var installed) || !installed.IsRelease)
        {
            return UpdateAvailability.Evaluate(
                installedVersion, UpdateFetchOutcome.Verified, null);
        }

        string payload;
        try
        {
            var downloader = new WebRequestAppCastDataDownloader();
            payload = await downloader.DownloadAndGetAppCastDataAsync(appcastUrl)
                .WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Report(LogLevel.Info, "check_unreachable", LogField.Text("detail", exception.GetType().Name));
            return UpdateAvailability.Evaluate(
                installedVersion, UpdateFetchOutcome.Unreachable, null);
        }

        // A blank body is treated as unreachable rather than malformed, so it is never passed to
        // the signature check or the parser.
        if (string.IsNullOrWhiteSpace(payload))
        {
            Report(LogLevel.Info, "check_unreachable", LogField.Text("detail", "empty_response"));
            return UpdateAvailability.Evaluate(
                installedVersion, UpdateFetchOutcome.Unreachable, null);
        }

        // The signature is the second fetched document, judged against the shipped keys.
        string? signature;
        try
        {
            var downloader = new WebRequestAppCastDataDownloader();
            signature = await downloader.DownloadAndGetAppCastDataAsync(SignatureUrl)
                .WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Report(LogLevel.Warning, "appcast_unsigned", LogField.Text("detail", exception.GetType().Name));
            // A missing or failed signature fetch is not an error by itself; the null value falls
            // into the rejection below, so the feed is never parsed unsigned.
            signature = null;
        }

        var authenticator = new TrustedKeySetVerifier(keys, diagnostics);
        // The signature is checked against the raw payload text before any XML parsing, so an
        // unsigned or altered feed is never deserialized.
        if (string.IsNullOrWhiteSpace(signature)
            || !authenticator.HasValidKeyInformation()
            || authenticator.VerifySignatureOfString(signature, payload) != ValidationResult.Valid)
        {
            Report(LogLevel.Warning, "appcast_signature_rejected");
            return UpdateAvailability.Evaluate(
                installedVersion, UpdateFetchOutcome.SignatureRejected, null);
        }

        AppCast appcast;
        try
        {
            var generator = new XMLAppCastGenerator(new BrarivanUpdateLog(diagnostics));
            appcast = generator.DeserializeAppCast(payload);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Report(LogLevel.Warning, "appcast_malformed", LogField.Text("detail", exception.GetType().Name));
            return UpdateAvailability.Evaluate(
                installedVersion, UpdateFetchOutcome.Malformed, null);
        }

        // A feed with no items still yields a report, with nothing to offer.
        var items = appcast.Items ?? [];
        var report = UpdateAvailability.Evaluate(
            installedVersion,
            UpdateFetchOutcome.Verified,
            items.Select(item => new UpdateCandidate(
                item.Version, item.DownloadLink, item.UpdateSize, item.IsCriticalUpdate, item.Description)).ToArray(),
            channel);
        if (report.HasOffer)
        {
            // The release is found again by exact download link, so the later steps act on the
            // signed item itself rather than on the offer object a caller passes back.
            vouchedFor = items.FirstOrDefault(item =>
                string.Equals(item.DownloadLink, report.Offer!.DownloadUrl, StringComparison.Ordinal));
        }

        Report(LogLevel.Info, "check_finished", LogField.Text("verdict", report.Verdict.ToString()));
        return report;
    }

    /// <inheritdoc />
    public async Task<UpdateDownload> DownloadAsync(
        UpdateOffer offer,
        IProgress<int>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(offer);

        // The address and version are re-matched against the exact vouched release — and that
        // release is NOT cleared on the way out, because StartInstaller checks the same vouched
        // installer and still needs it. A fresh check clears it.
        var item = vouchedFor;
        // Every condition must hold for the download to go ahead: the vouched item, the same link,
        // an origin the channel admits, a download signature, and a matching parsed version.
        if (item is null
            || !string.Equals(item.DownloadLink, offer.DownloadUrl, StringComparison.Ordinal)
            || !channel.Admits(offer.DownloadUrl)
            || string.IsNullOrWhiteSpace(item.DownloadSignature)
            || !SameRelease(item.Version, offer.Version, out var release))
        {
            Report(LogLevel.Warning, "download_not_offered");
            return new UpdateDownload(UpdateDownloadVerdict.NotOffered, null, null, 0);
        }

        // The file name is built from the parsed version and not from the caller's string, so the
        // target path stays inside the download folder.
        var version = release.ToString();
        var target = InstallerPath(version);
        var partial = target + PartialSuffix;

        try
        {
            Directory.CreateDirectory(downloadFolder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Report(LogLevel.Warning, "download_failed", LogField.Text("detail", exception.GetType().Name));
            return new UpdateDownload(UpdateDownloadVerdict.DownloadFailed, version, null, 0);
        }

        // Disk-space before any download, by the launcher's own arithmetic — the declared length
        // plus the headroom, when the platform reports the free space at all.
        var required = RequiredFreeBytes(item.UpdateSize);
        // A negative value means the free space is unknown, and in that case the space check is
        // skipped instead of blocking the download.
        var freeBytes = freeBytesOf(downloadFolder);
        if (freeBytes >= 0 && freeBytes < required)
        {
            Report(LogLevel.Warning, "download_no_space", LogField.Text("version", version));
            return new UpdateDownload(UpdateDownloadVerdict.NotEnoughDiskSpace, version, null, required);
        }

        // Removes a partial file left by an earlier attempt, so leftover bytes cannot be mixed
        // into this download or mistaken for it.
        Discard(partial);

        var reportedFailure = false;
        try
        {
            using var downloader = new NetSparkleUpdater.Downloaders.WebFileDownloader(new BrarivanUpdateLog(diagnostics));
            if (progress is not null)
            {
                downloader.DownloadProgressChanged += (_, args) => progress.Report(args.ProgressPercentage);
            }
            // The downloader may report an error or cancellation through this event without
            // throwing, so the flag is checked again after the await.
            downloader.DownloadFileCompleted += (_, args) =>
            {
                if (args.Error is not null || args.Cancelled)
                {
                    reportedFailure = true;
                }
            };

            try
            {
                await downloader.DownloadFile(new Uri(resolveDownloadAddress(offer.DownloadUrl)), partial)
                    .WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // WaitAsync only stops the wait; the transfer underneath is cancelled explicitly
                // so it does not go on writing to the partial file.
                downloader.CancelDownload();
                throw;
            }
        }
        catch (OperationCanceledException)
        {
            Discard(partial);
            throw;
        }
        catch (Exception exception)
        {
            Report(LogLevel.Warning, "download_failed", LogField.Text("detail", exception.GetType().Name));
            Discard(partial);
            return new UpdateDownload(UpdateDownloadVerdict.DownloadFailed, version, null, 0);
        }

        // An empty or missing file is treated as a failure even when no error was reported,
        // because a zero-length file would otherwise reach signature verification.
        if (reportedFailure || !File.Exists(partial) || new FileInfo(partial).Length == 0)
        {
            Report(LogLevel.Warning, "download_failed", LogField.Text("detail", "incomplete"));
            Discard(partial);
            return new UpdateDownload(UpdateDownloadVerdict.DownloadFailed, version, null, 0);
        }

        // Signature-before-execution across downloads: the bytes on disk must verify against the
        // SHIPPED keys before they are ever offered as a runnable installer.
        var authenticator = new TrustedKeySetVerifier(keys, diagnostics);
        if (authenticator.VerifySignatureOfFile(item.DownloadSignature!, partial) != ValidationResult.Valid)
        {
            Report(LogLevel.Warning, "download_signature_rejected");
            Discard(partial);
            return new UpdateDownload(UpdateDownloadVerdict.SignatureRejected, version, null, 0);
        }

        try
        {
            // The file is given its runnable name only after its signature verifies, so an
            // unverified file never carries an .exe name.
            File.Move(partial, target, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Report(LogLevel.Warning, "download_failed", LogField.Text("detail", exception.GetType().Name));
            Discard(partial);
            return new UpdateDownload(UpdateDownloadVerdict.DownloadFailed, version, null, 0);
        }

        Report(LogLevel.Info, "download_finished", LogField.Text("version", version));
        return new UpdateDownload(UpdateDownloadVerdict.Downloaded, version, target, 0);
    }

    /// <inheritdoc />
    public UpdateHandoff StartInstaller(UpdateDownload download, string logPath)
    {
        ArgumentNullException.ThrowIfNull(download);
        ArgumentException.ThrowIfNullOrWhiteSpace(logPath);

        // The Inno log switch is built from the log path, so a path that could close the quoted
        // argument would turn it into a different command line. Refuse rather than quote-escape.
        if (logPath.Contains('"'))
        {
            throw new ArgumentException("The log path may not contain a quotation mark.", nameof(logPath));
        }

        // Nothing is launched unless this instance vouched for this release in its last check and
        // the staged file sits at the exact launcher-owned path for that release.
        var vouched = vouchedFor;
        // The path is compared with the launcher's own path for the vouched version, so a ready
        // download that points somewhere else is refused.
        if (vouched is null
            || !download.IsReady
            || !ReleaseVersion.TryParse(vouched.Version, out var offered)
            || !string.Equals(download.Version, offered.ToString(), StringComparison.Ordinal)
            || !IsSameFile(download.Path, InstallerPath(offered.ToString()))
            || !channel.Admits(vouched.DownloadLink)
            || string.IsNullOrWhiteSpace(vouched.DownloadSignature))
        {
            Report(LogLevel.Warning, "install_not_offered");
            return new UpdateHandoff(UpdateHandoffVerdict.NotOffered, download.Version);
        }

        // The download is never executed merely because it is already on disk: it is read fully
        // into memory and re-judged against the shipped key set, and the read-only handle stays
        // open until the child has been started, so the file can be neither replaced nor deleted
        // in between.
        FileStream? holder = null;
        try
        {
            try
            {
                // Bounded: the whole file is read into a single array.
                holder = new FileStream(
                    download.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // A byte array cannot hold more than int.MaxValue bytes, so a larger file is
                // refused before the allocation.
                if (holder.Length > int.MaxValue)
                {
                    Report(LogLevel.Warning, "installer_not_readable", LogField.Text("detail", "too_large"));
                    return new UpdateHandoff(UpdateHandoffVerdict.DownloadFailed, offered.ToString());
                }

                var installer = new byte[(int)holder.Length];
                holder.ReadExactly(installer);

                var authenticator = new TrustedKeySetVerifier(keys, diagnostics);
                if (authenticator.VerifySignature(vouched.DownloadSignature!, installer) != ValidationResult.Valid)
                {
                    Report(LogLevel.Warning, "installer_signature_rejected");
                    // The handle is closed before deleting, because with FileShare.Read set and no
                    // Delete share, an open handle would block the deletion.
                    holder.Dispose();
                    holder = null;
                    Discard(download.Path);
                    return new UpdateHandoff(UpdateHandoffVerdict.SignatureRejected, offered.ToString());
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Report(LogLevel.Warning, "installer_not_readable", LogField.Text("detail", exception.GetType().Name));
                return new UpdateHandoff(UpdateHandoffVerdict.DownloadFailed, offered.ToString());
            }

            // UseShellExecute is true so that the installer's elevation prompt can appear; if the
            // user declines, Win32 error 1223 is raised and caught below.
            var info = new ProcessStartInfo(download.Path)
            {
                UseShellExecute = true,
                Arguments = InstallerArgumentsBeforeLog + "\"" + logPath + "\"",
            };

            // The folder Inno's own log switch needs; best-effort.
            try
            {
                // A failure to create the log folder is logged and the start goes ahead; the
                // installer is then left to handle the log path itself.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logPath))!);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Report(LogLevel.Info, "install_log_folder_failed", LogField.Text("detail", exception.GetType().Name));
            }

            try
            {
                // The returned handle is disposed immediately; the installer is not waited on, and
                // the started process keeps running.
                using var process = startProcess(info);
                if (process is null)
                {
                    Report(LogLevel.Warning, "installer_did_not_start");
                    return new UpdateHandoff(UpdateHandoffVerdict.StartFailed, offered.ToString());
                }
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode == ElevationDeclined)
            {
                Report(LogLevel.Info, "installer_declined");
                return new UpdateHandoff(UpdateHandoffVerdict.Declined, offered.ToString());
            }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
            {
                Report(LogLevel.Warning, "installer_failed_to_start", LogField.Text("detail", exception.GetType().Name));
                return new UpdateHandoff(UpdateHandoffVerdict.StartFailed, offered.ToString());
            }

            // Never reports that an upgrade completed: Inno may still prompt to close the running app.
            Report(LogLevel.Info, "installer_started", LogField.Text("version", offered.ToString()));
            return new UpdateHandoff(UpdateHandoffVerdict.Started, offered.ToString());
        }
        finally
        {
            // The file handle is released only after the process has started or the attempt has
            // failed, so the verified bytes cannot be swapped out before the launch.
            holder?.Dispose();
        }
    }

    private static bool SameRelease(string appcastVersion, string offeredVersion, out ReleaseVersion release)
    {
        release = default;
        // Both strings must parse, and the two parsed values must be equal. Comparing parsed
        // versions rather than the raw strings means two spellings of the same version still
        // match.
        return ReleaseVersion.TryParse(appcastVersion, out var vouched)
            && ReleaseVersion.TryParse(offeredVersion, out release)
            && vouched == release;
    }

    private static bool IsSameFile(string claimed, string expected)
    {
        try
        {
            // The comparison is ordinal and case-sensitive, so a path that differs only in letter
            // case is refused even where the file system would treat it as the same file.
            return string.Equals(Path.GetFullPath(claimed), Path.GetFullPath(expected), StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private string InstallerPath(string version) =>
        Path.Combine(downloadFolder, $"TalroVia-{version}-setup.exe");

    /// <summary>The declared length plus the headroom; an unreported length falls back to the assumed size, and an absurd one saturates.</summary>
    private static long RequiredFreeBytes(long declaredLength)
    {
        var installer = declaredLength > 0 ? declaredLength : AssumedInstallerBytes;
        // Saturates instead of overflowing. For example, a declared 300 MiB needs 300 MiB plus 1
        // GiB, while an undeclared size needs 256 MiB plus 1 GiB.
        return installer <= long.MaxValue - DiskHeadroomBytes ? installer + DiskHeadroomBytes : long.MaxValue;
    }

    private static long FreeBytesFromPlatform(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            // A path with no root reports -1 (unknown), which skips the space check.
            return string.IsNullOrEmpty(root) ? -1 : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Skip the pre-check rather than fail the download: Win32 and the download's own error
            // path are the dispositive answer.
            return -1;
        }
    }

    private static void Discard(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Cleanup only.
        }
    }

    private void Report(LogLevel level, string name, params LogField[] fields) =>
        diagnostics?.Write(level, LogArea, name, fields);
}

using TalroVia.Application.Updates;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Formatting;
using TalroVia.Core.Support;
using TalroVia.Persistence.Backup;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Migrations;
using TalroVia.Persistence.Startup;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace TalroVia.Composition;

/// <summary>
/// Composes the screen shown when a data location carries a schema newer than the highest migration
/// this binary ships, and offers to stage the backup taken before the update.
/// </summary>
public static class NewerDataRefusal
{
    /// <summary>The refusal view-model, or <see langword="null"/> for any other refusal.</summary>
    public static NewerDataRefusalViewModel? TryCompose(ILocaliser localiser, LaunchResult launch, Action restart, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(launch);
        ArgumentNullException.ThrowIfNull(restart);
        ArgumentNullException.ThrowIfNull(clock);

        // Only a refusal for a newer data schema gets this screen, and it needs a located data
        // folder to read the pending record and backup from; every other refusal falls through to
        // the caller.
        if (launch.Refusal?.Refusal != TalroVia.Persistence.Startup.LaunchRefusal.DatastoreFromNewerVersion || launch.Location is null)
        {
            return null;
        }

        // Computed once and shared by the facts, the describe callback and the stage callback, so
        // all three judge backups against the same schema.
        var expected = ExpectedSchemaVersion();
        var folder = launch.Location.Folder;
        var running = RunningVersion(SystemIdentity.AppVersion);
        var facts = ReadFacts(folder, running, expected);
        // The main window is looked up each time a link is opened rather than captured now, since
        // it may not exist yet or may change.
        var launcher = new AvaloniaExternalLauncher(static () => MainWindow());

        return new NewerDataRefusalViewModel(
            localiser,
            ValueFormatter.ShippedDefaults,
            facts,
            path => Describe(path, expected),
            path => Stage(folder, path, expected, running, clock.SystemUtc),
            launcher.LaunchAsync,
            restart);
    }

    /// <summary>
    /// The screen's whole state: the running build read as itself, and the record the update engine left
    /// beside the data before the failed start. The backup is dropped when its name is not one this binary
    /// writes or when it does not verify.
    /// </summary>
    public static NewerDataFacts ReadFacts(string dataFolder, string runningVersion, long expectedSchemaVersion)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(runningVersion);

        var pending = new FileUpdateNoteStore(dataFolder).Read();
        NewerDataBackup? backup = null;
        // Only a file name this binary writes is trusted from the pending record, so the record
        // cannot point the screen at an arbitrary file.
        if (pending is not null
            && BeforeUpdateBackup.IsOwnArtifact(Path.GetFileName(pending.BackupPath)))
        {
            backup = Describe(pending.BackupPath, expectedSchemaVersion);
            // A backup that exists but does not verify is not offered; the screen then shows no
            // restore choice instead of one that would be rejected.
            if (backup is not { IsChecked: true })
            {
                backup = null;
            }
        }

        return new NewerDataFacts(
            runningVersion,
            pending?.ToVersion.ToString(),
            pending?.WrittenUtc,
            backup,
            TelmeZoLinks.Download,
            TelmeZoSupport.Grouped("+15550100100"));
    }

    /// <summary>
    /// What a backup beside a data location says about itself. <see langword="null"/> when there is
    /// nothing there or the file cannot be read.
    /// </summary>
    public static NewerDataBackup? Describe(string path, long expectedSchemaVersion)
    {
        ArgumentNullException.ThrowIfNull(path);

        try
        {
            var file = new FileInfo(path);
            // A missing file is an expected case here, not an error, so it yields null without
            // touching verification.
            if (!file.Exists)
            {
                return null;
            }

            var verdict = SnapshotVerification.Verify(path, expectedSchemaVersion);
            return new NewerDataBackup(
                path,
                file.Name,
                file.Length,
                BeforeUpdateBackup.TryReadTakenUtc(file.Name, out var taken) ? taken : null,
                verdict.Verified,
                IsNewer: !verdict.Verified && verdict.SchemaVersion > expectedSchemaVersion);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Stages the chosen backup to be copied over the datastore when the process is next down, and
    /// spends the pending record only when the backup was staged.
    /// </summary>
    public static NewerDataRestoreOutcome Stage(
        string dataFolder,
        string artifactPath,
        long expectedSchemaVersion,
        string runningVersion,
        DateTimeOffset nowUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(runningVersion);

        const string what = "newer_data_screen";
        var artifact = Path.GetFileName(artifactPath);
        var pending = new FileUpdateNoteStore(dataFolder).Read();
        var origin = new RestoreOrigin(
            what,
            artifact,
            runningVersion,
            pending?.ToVersion.ToString() ?? string.Empty,
            nowUtc);

        var verdict = DatastoreRestore.Stage(dataFolder, artifactPath, expectedSchemaVersion, origin);
        // The pending record is consumed only after a successful stage, so a rejected or failed
        // attempt leaves it for another try.
        if (verdict == RestoreVerdict.Staged)
        {
            new FileUpdateNoteStore(dataFolder).Consume();
        }

        return verdict switch
        {
            RestoreVerdict.Staged => NewerDataRestoreOutcome.Staged,
            RestoreVerdict.RefusedNewerVersion => NewerDataRestoreOutcome.NewerVersion,
            RestoreVerdict.RefusedUnreadable or RestoreVerdict.RefusedNotVerified => NewerDataRestoreOutcome.NotChecked,
            _ => NewerDataRestoreOutcome.Failed,
        };
    }

    /// <summary>
    /// The schema this binary stamps: the highest migration it ships.
    /// </summary>
    public static long ExpectedSchemaVersion() => P0Migrations.All().Max(static migration => migration.Version);

    /// <summary>
    /// The running build in the form the update engine writes its targets in, so the two names are
    /// compared as versions rather than as the text an assembly attribute happens to carry.
    /// </summary>
    public static string RunningVersion(string informationalVersion) =>
        ReleaseVersion.TryParse(informationalVersion, out var parsed)
            ? parsed.ToString()
            : informationalVersion;

    private static Window? MainWindow() =>
        Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime
        {
            // Null before a desktop lifetime exists or before its main window is set.
            MainWindow: { } window,
        }
            ? window
            : null;
}

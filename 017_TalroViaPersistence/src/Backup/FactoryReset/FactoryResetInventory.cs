using System.Text.RegularExpressions;
using TalroVia.Persistence.Backup;
using TalroVia.Persistence.Location;

namespace TalroVia.Persistence.Backup.FactoryReset;

/// <summary>
/// One resettable thing: a file in a folder, or every file in it that matches <see cref="Match"/>.
/// </summary>
internal sealed record ResetTarget(
    string Folder,
    string? Name,
    Func<string, bool>? Match,
    bool IncludeFolders,
    bool OnlyWhenEmpty);

/// <summary>
/// One step of the reset, with the targets it deletes, in order.
/// </summary>
internal sealed record ResetStep(string Name, IReadOnlyList<ResetTarget> Targets);

/// <summary>
/// What the factory reset removes, and what it must never touch.
/// </summary>
public static partial class FactoryResetInventory
{
    internal const string KeyringFolderName = "TalroVia-Keyring";
    private const string ReceiptFolderName = "receipts";

    /// <summary>
    /// The keyring files a reset keeps.
    /// </summary>
    public static IReadOnlyList<string> KeyringKeepList { get; } = ["device.ecdsa", "device.entropy", "device.key", "device.epoch", "cloud.recovery", "cloud.recovery.pending", "factory-reset.pending", DeviceCarry.FileName, "licence.memory"];

    /// <summary>
    /// The per-user settings files a reset removes, each with its temporary.
    /// </summary>
    public static IReadOnlyList<string> PerUserFiles { get; } = ["ui-theme.txt", "ui-zoom.txt", "bulk-edit-columns.json", "bulk-create-columns.json", "bulk-edit-draft.json", "products-list-show.txt"];

    /// <summary>
    /// Preserved corrupt databases, with their <c>-wal</c>/<c>-shm</c> companions.
    /// </summary>
    [GeneratedRegex(@"^talrovia\.corrupt-\d{8}T\d{6}Z\.db(-wal|-shm)?$", RegexOptions.CultureInvariant)]
    private static partial Regex PreservedCorruptDatastore();

    /// <summary>Timestamped sync-log exports — not <c>sync-log.txt</c>.</summary>
    [GeneratedRegex(@"^sync-log-[0-9-]+\.txt$", RegexOptions.CultureInvariant)]
    private static partial Regex SyncLogExport();

    /// <summary>Scheduled and manual archives: "talrovia-" + <c>yyyyMMdd-HHmmss</c> + 32 hex.</summary>
    [GeneratedRegex(@"^talrovia-\d{8}-\d{6}-[0-9a-f]{32}\.sellybak(\.partial)?$", RegexOptions.CultureInvariant)]
    private static partial Regex ScheduledOrManualBackup();

    /// <summary>
    /// True when the keyring entry is named by <see cref="KeyringKeepList"/>; anything else in the keyring folder is
    /// removed by a reset.
    /// </summary>
    public static bool IsKeptKeyringEntry(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        foreach (var keep in KeyringKeepList)
        {
            // Case-insensitive, so a differently cased keep name on a case-insensitive file system
            // is still kept.
            if (string.Equals(keep, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True for a backup archive this product wrote: a scheduled or manual archive, a before-update backup, or a
    /// pre-migration backup.
    /// </summary>
    public static bool IsOwnBackupArtifact(string fileName)
    {
        ArgumentNullException.ThrowIfNull(fileName);

        return ScheduledOrManualBackup().IsMatch(fileName)
            || BeforeUpdateBackup.IsOwnArtifact(fileName)
            || IsPreMigrationArtifact(fileName);
    }

    private static bool IsPreMigrationArtifact(string name)
    {
        // Ordinal prefix and suffix only; anything between them counts, unlike the stricter
        // scheduled-archive pattern.
        return name.StartsWith("before-migration-", StringComparison.Ordinal)
            && (name.EndsWith(".sellybak", StringComparison.Ordinal) || name.EndsWith(".sellybak.partial", StringComparison.Ordinal));
    }

    private static ResetTarget Sweep(string folder, Func<string, bool>? match, bool includeFolders) => new(folder, null, match, includeFolders, false);

    private static readonly string[] Companions = ["-wal", "-shm"];

    /// <summary>The restore commit markers.</summary>
    private static readonly string[] RestoreFiles =
    [
        "restore.staged", "restore.staged.partial", "restore.pending", "restore.displaced", "restore.origin",
    ];

    /// <summary>
    /// Every file the engine can hold open: the datastore and pictures databases with their companions.
    /// </summary>
    internal static IReadOnlyList<string> HeldOpenDataFiles { get; } =
    ["talrovia.db", "talrovia.db-wal", "talrovia.db-shm", "pictures.db", "pictures.db-wal", "pictures.db-shm"];

    private static List<ResetTarget> WithCompanions(string folder, string file)
    {
        List<ResetTarget> targets = [File(folder, file)];
        foreach (var suffix in Companions)
        {
            targets.Add(File(folder, file + suffix));
        }

        return targets;
    }

    /// <summary>
    /// Steps run in list order: databases first, then data folder, optional backups, keyring,
    /// per-user settings, logs. The per-user step is left out when no per-user folder is given.
    /// </summary>
    internal static IReadOnlyList<ResetStep> Plan(DataLocation location, string perUserFolder, bool deleteBackups)
    {
        ArgumentNullException.ThrowIfNull(location);

        var folder = location.Folder;
        var backups = location.BackupFolder;

        // Each database is taken together with its -wal and -shm companions, matching
        // HeldOpenDataFiles.
        List<ResetStep> plan =
        [
            new ResetStep("datastore", [.. WithCompanions(folder, "talrovia.db")]),
            new ResetStep("pictures", [.. WithCompanions(folder, "pictures.db")]),
        ];

        List<ResetTarget> dataBeforeBackups =
        [
            Folder(folder, "partitions"),
            Folder(folder, "attachments"),
            Folder(folder, "training"),
            Folder(folder, ReceiptFolderName),
            Folder(folder, "updates"),
            File(folder, "training.active"),
            File(folder, "update-preferences.txt"),
            File(folder, "device.pepper"),
        ];
        // Each restore marker is paired with its ".tmp" atomic-write leftover, so an interrupted
        // write leaves nothing behind.
        foreach (var name in RestoreFiles)
        {
            dataBeforeBackups.Add(File(folder, name));
            dataBeforeBackups.Add(File(folder, name + ".tmp"));
        }

        dataBeforeBackups.Add(Sweep(folder, name => PreservedCorruptDatastore().IsMatch(name), false));
        var folderBackups = Path.Combine(folder, "backups");
        // Pre-migration archives under the data folder's own "backups" folder go even when backups
        // are kept; the configured backup folder is swept only in the later optional step.
        dataBeforeBackups.Add(Sweep(folderBackups, IsPreMigrationArtifact, false));
        // Removed only once empty, so anything not matched by the sweep above keeps the folder in
        // place.
        dataBeforeBackups.Add(new ResetTarget(folder, "backups", null, IncludeFolders: true, OnlyWhenEmpty: true));

        plan.Add(new ResetStep("data-folder", dataBeforeBackups));

        if (deleteBackups)
        {
            // The sweep matches only archives this product named, so unrelated files in a shared
            // backup folder are left in place.
            plan.Add(new ResetStep("backups", [Sweep(backups, IsOwnBackupArtifact, false), File(folder, "backup-folder.txt")]));
        }

        // An inverted keep list: every entry not named is removed, folders included.
        plan.Add(new ResetStep("keyring", [Sweep(location.KeyringFolder, name => !IsKeptKeyringEntry(name), true)]));

        if (!string.IsNullOrWhiteSpace(perUserFolder))
        {
            List<ResetTarget> perUser = [];
            foreach (var file in PerUserFiles)
            {
                perUser.Add(File(perUserFolder, file));
                perUser.Add(File(perUserFolder, file + ".tmp"));
            }

            plan.Add(new ResetStep("per-user", perUser));
        }

        plan.Add(new ResetStep(
            "logs",
            [
                File(location.LogFolder, "talrovia.1.log"),
                Sweep(location.LogFolder, name => SyncLogExport().IsMatch(name), false),
            ]));

        return plan;
    }

    private static ResetTarget File(string folder, string name) => new(folder, name, null, false, false);

    private static ResetTarget Folder(string folder, string name) => new(folder, name, null, true, false);
}

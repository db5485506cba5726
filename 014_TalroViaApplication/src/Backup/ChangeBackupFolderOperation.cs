using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Auditing;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Backup;

/// <summary>
/// What the administrator chose at the folder dialog — one absolute path.
/// </summary>
[EditionFeature(Feature.Backup)]
public readonly record struct ChangeBackupFolderRequest(string Folder);

/// <summary>
/// The operation's verdict and the folder in force afterwards: a folder the store refused is
/// never reported saved, and a folder inside the data folder is refused.
/// </summary>
[EditionFeature(Feature.Backup)]
public readonly record struct ChangeBackupFolderOutcome(
    ChangeBackupFolderVerdict Verdict,
    string Folder);

/// <summary>
/// Changes where the backups are written.
///
/// Checks, in order: the folder is non-blank and fully qualified; it can be normalised; it
/// lies outside the data folder; it differs from the current one; and it is writable, proven
/// by a test file written and removed. Only then is the change applied, and, if that
/// succeeds, an audit row written.
/// </summary>
[EditionFeature(Feature.Backup)]
public sealed class ChangeBackupFolderOperation
    : GuardedOperation<ChangeBackupFolderRequest, ChangeBackupFolderOutcome>
{
    /// <summary>
    /// The audit row's anchor entity.
    /// </summary>
    private static readonly Guid BackupFolderEntity = new("b4c3f0a2-6d11-4e57-9a0e-0f1b8e2d7c41");

    private readonly Func<string> current;
    private readonly Func<string> dataFolder;
    private readonly Action<string> apply;

    /// <summary>
    /// <paramref name="current"/> reads the current backup folder;
    /// <paramref name="dataFolder"/> is the data folder the backup must stay out of;
    /// <paramref name="apply"/> stores the chosen folder.
    /// </summary>
    public ChangeBackupFolderOperation(
        Func<string> current,
        Func<string> dataFolder,
        Action<string> apply,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid, branchRole: null)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(dataFolder);
        ArgumentNullException.ThrowIfNull(apply);
        this.current = current;
        this.dataFolder = dataFolder;
        this.apply = apply;
    }

    protected override PermissionKey RequiredPermission => Permissions.BackupManage;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Backup;

    protected override async Task<ChangeBackupFolderOutcome> ExecuteAsync(
        UserActor actor,
        ChangeBackupFolderRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Read once up front; every refusal answers with this folder as the one still in force.
        var previous = current();

        // Rooted and non-blank: the folder must not depend on the working directory.
        if (string.IsNullOrWhiteSpace(request.Folder) || !Path.IsPathFullyQualified(request.Folder.Trim()))
        {
            return new ChangeBackupFolderOutcome(ChangeBackupFolderVerdict.NotUsable, previous);
        }

        string chosen;
        try
        {
            chosen = Normalise(request.Folder.Trim());
        }
        catch (Exception cause) when (cause
            is ArgumentException or NotSupportedException or PathTooLongException)
        {
            Faults.Report(cause, "ChangeBackupFolderOperation.Normalise");
            return new ChangeBackupFolderOutcome(ChangeBackupFolderVerdict.NotUsable, previous);
        }

        // Outside the data folder: a copy of the data kept inside the data does not survive
        // the loss of that disk.
        if (IsInside(chosen, dataFolder()))
        {
            return new ChangeBackupFolderOutcome(ChangeBackupFolderVerdict.InsideData, previous);
        }

        // Compared after normalising both, so a trailing separator or relative segments do not
        // make the same folder look different.
        if (string.Equals(chosen, Normalise(previous), Comparison))
        {
            return new ChangeBackupFolderOutcome(ChangeBackupFolderVerdict.Same, previous);
        }

        // Runs last among the checks because it creates the folder and writes a file on disk.
        if (!CanWriteTo(chosen))
        {
            return new ChangeBackupFolderOutcome(ChangeBackupFolderVerdict.NotWritable, previous);
        }

        // The store first: no audit row claims a change the store refused.
        try
        {
            // Only IO and access failures become NotSaved; anything else thrown by the store
            // propagates.
            apply(chosen);
        }
        catch (Exception cause) when (cause
            is IOException or UnauthorizedAccessException)
        {
            Faults.Report(cause, "ChangeBackupFolderOperation.Apply");
            return new ChangeBackupFolderOutcome(ChangeBackupFolderVerdict.NotSaved, previous);
        }

        await AuditAsync(
            actor,
            AuditAction.BackupFolderChanged,
            AuditEntityType.Backup,
            BackupFolderEntity,
            AuditValue.FromText(previous),
            AuditValue.FromText(chosen),
            cancellationToken).ConfigureAwait(false);
        // Reports the normalised folder, which may differ in form from what was typed.
        return new ChangeBackupFolderOutcome(ChangeBackupFolderVerdict.Changed, chosen);
    }

    // Path comparison by platform: case-insensitive on Windows, exact elsewhere.
    private static StringComparison Comparison => OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    /// <summary>
    /// Trailing separators are trimmed; a root such as "/" trims to empty, so the untrimmed full
    /// path is kept.
    /// </summary>
    private static string Normalise(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
        is { Length: > 0 } normalised
            ? normalised
            : Path.GetFullPath(path);

    /// <summary>
    /// A separator is appended to both sides so a sibling like "data2" is not taken as inside
    /// "data"; the data folder itself counts as inside.
    /// </summary>
    private static bool IsInside(string folder, string data) =>
        (folder + Path.DirectorySeparatorChar).StartsWith(
            Normalise(data) + Path.DirectorySeparatorChar,
            Comparison);

    // Created if absent, and proven writable with a test file removed immediately.
    private static bool CanWriteTo(string folder)
    {
        try
        {
            // Creates the folder when absent; it stays created even if the write test then fails.
            Directory.CreateDirectory(folder);
            var marker = Path.Combine(folder, ".talrovia-write-test");
            File.WriteAllText(marker, string.Empty);
            File.Delete(marker);
            return true;
        }
        catch (Exception cause) when (cause
            is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Faults.Report(cause, "ChangeBackupFolderOperation.CanWriteTo");
            return false;
        }
    }
}

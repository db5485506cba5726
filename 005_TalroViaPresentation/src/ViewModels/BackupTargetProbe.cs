using TalroVia.Application.Backup;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What the shell has been able to say about a backup target since it was last typed in.
/// Two probes are equal only when their contents are.
/// </summary>
/// <param name="FolderExists">
/// Whether <em>this</em> folder is there. A target that does not exist is the one refusal the
/// shell cannot prevent, because it depends on the disk rather than on the text in the box.
/// </param>
/// <param name="FreeBytes">
/// Null when the drive cannot be asked — a share, or one removed between the two calls.
/// </param>
/// <param name="OnSystemDrive">
/// Whether the folder sits on the drive Windows itself runs from.
/// </param>
[EditionFeature(Feature.SelfServiceBackup)]
public readonly record struct BackupTargetProbe(
    bool FolderExists,
    long? FreeBytes,
    bool OnSystemDrive = false);

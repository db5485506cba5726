/*
 * Backup headlines run from Safe at 0 to Failed at 6, so default(BackupHeadline) equals the Safe
 * member.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.EncryptedBackup)]
public enum BackupHeadline
{
    Safe = 0,

    None,

    Unchecked,

    Running,

    TargetMissing,

    DiskFull,

    Failed
}

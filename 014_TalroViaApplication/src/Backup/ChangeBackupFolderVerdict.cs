using TalroVia.Core.Editions;

namespace TalroVia.Application.Backup;

/// <summary>
/// How a request to change the backup folder ended.
/// </summary>
[EditionFeature(Feature.Backup)]
public enum ChangeBackupFolderVerdict
{
    /// <summary>The folder was checked, stored and audited.</summary>
    Changed = 0,

    /// <summary>Blank, not fully qualified, or not a path this system can use.</summary>
    NotUsable = 1,

    /// <summary>The folder lies inside the data folder.</summary>
    InsideData = 2,

    /// <summary>The folder is the one already in force.</summary>
    Same = 3,

    /// <summary>The folder could not be created or written to.</summary>
    NotWritable = 4,

    /// <summary>The store refused to save the folder.</summary>
    NotSaved = 5,
}

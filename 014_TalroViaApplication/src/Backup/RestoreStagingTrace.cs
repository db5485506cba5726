using TalroVia.Core.Editions;

namespace TalroVia.Application.Backup;

/// <summary>
/// Who staged a restore, and the safety copy taken before it.
/// </summary>
[EditionFeature(Feature.BackupRestore)]
public sealed record RestoreStagingTrace(Guid ActorUid, BackupRecord SafetyBackup);

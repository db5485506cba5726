using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Backup.DataPurge;

/// <summary>A relationship the purge must not change even while it deletes rows: a SET of columns that must be
/// identical before the deletion and after it, and that the retained rows are the complete account of.</summary>
[EditionFeature(Feature.JournalArchive)]
internal sealed record ConservationCheck(string Name, string Query);

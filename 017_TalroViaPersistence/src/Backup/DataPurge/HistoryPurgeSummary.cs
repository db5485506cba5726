using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Backup.DataPurge;

/// <summary>What a purge did, or would do: its counts by name, and the last business day it reaches.</summary>
[EditionFeature(Feature.JournalArchive)]
public sealed record HistoryPurgeSummary(IReadOnlyDictionary<string, long> Counts, int CutoffDay);

namespace TalroVia.Persistence.Durability;

/// <summary>What one probe of a folder observed about the machine's write-cache ordering.</summary>
/// <param name="Verdict">Whether ordering held, broke, or could not be observed.</param>
/// <param name="Detail">What was observed, for the log; never row content.</param>
public sealed record WriteCacheFlushFinding(WriteCacheFlushVerdict Verdict, string Detail);

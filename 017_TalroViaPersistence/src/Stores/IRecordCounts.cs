namespace TalroVia.Persistence.Stores;

/// <summary>
/// Measures the rows a maintenance decision turns on, one exact count per table with its own
/// bounded time: pruning's keep rule reads the resident backup rows by their own password
/// relationship, and export's history figure reads the audit chain's retained-tail length.
/// Distinct from the reconciliation's background counts by what it owns — those ride its
/// worker lane for the posture figures, this is the request-time measure the keep rule and
/// the export's notice have to be honest about, and it states its own bound rather than
/// borrowing the query-deadline wrapper's ceiling (which would let a keep rule that needs a
/// verdict by a certain hour wait well past it before any verdict formed).
/// </summary>
public interface IRecordCounts
{
    /// <summary>
    /// A null duration leaves the bound to the implementation; pass one to get a verdict by a
    /// deadline.
    /// </summary>
    RecordCounts Count(TimeSpan? maximumDuration = null);
}

public enum OutboxKind
{
    /// <summary>
    /// Kinds of queued outbound work, each with its own consumer.
    /// </summary>
    Rollup = 1,
    Sync = 2,
    Fbr = 3,
    Backup = 4,
    Message = 5,
    LanUpstream = 6,
}

public enum OutboxState
{
    /// <summary>
    /// Pending is the only state still awaiting work.
    /// </summary>
    Pending = 1,
    Done = 2,
    Failed = 3,
}

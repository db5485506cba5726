namespace TalroVia.Persistence.Audit;

/// <summary>
/// The result of walking one device's audit chain from its first row: whether every row's hash
/// recomputes from its predecessor, how many rows held before the first that did not, and that
/// row's <c>seq</c>.
/// </summary>
/// <param name="IsIntact">Every row links to the one before it and its stored hash recomputes.</param>
/// <param name="RowsVerified">The rows that verified before the walk stopped (all of them when intact).</param>
/// <param name="FirstBrokenSeq">The <c>seq</c> of the first row that failed, or <c>null</c> when intact.</param>
/// <param name="Detail">What failed at that row, for the integrity finding; empty when intact.</param>
public sealed record AuditChainVerdict(bool IsIntact, long RowsVerified, long? FirstBrokenSeq, string Detail);

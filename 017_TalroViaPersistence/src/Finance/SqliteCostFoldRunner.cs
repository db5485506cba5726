/*
 * Folds pending days into cost postings, one datastore write per day. FoldPendingAsync resolves
 * the branch context once and reads up to limit pending day numbers through the writer. For each
 * day it then opens a journal operation and submits a post stamped with that operation. Outcomes
 * are collected in day order, and the pass ends early on cancellation or at the first day that is
 * not posted.
 */
using TalroVia.Application.Sync;

using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Finance;
/// <summary>
/// Branch-level values resolved once per pass and copied into every day's stamp.
/// </summary>
public readonly record struct CostFoldBranchContext(Guid BranchUid, int DeviceOrdinal,
    long InstallEpoch, Currency Currency, Guid SystemActorUid, string AppVersion, TimeConfidence Confidence);
public sealed class SqliteCostFoldRunner : ICostFoldRunner
{
    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    private readonly IIdGenerator ids;
    private readonly OperationJournal journal;
    private readonly OplogWriter oplog;
    /// <summary>
    /// Called at the start of every FoldPendingAsync call, so branch values can differ between
    /// passes but stay fixed within one.
    /// </summary>
    private readonly Func<CancellationToken, Task<CostFoldBranchContext>> context;
    public SqliteCostFoldRunner(DatastoreWriter writer, IClock clock, IIdGenerator ids,
        OperationJournal journal, OplogWriter oplog,
        Func<CancellationToken, Task<CostFoldBranchContext>> context)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(oplog);
        ArgumentNullException.ThrowIfNull(context);
        this.writer = writer;
        this.clock = clock;
        this.ids = ids;
        this.journal = journal;
        this.oplog = oplog;
        this.context = context;
    }
    public async Task<IReadOnlyList<CostFoldDayOutcome>> FoldPendingAsync(
        int limit, CancellationToken cancellationToken = default)
    {
        CostFoldBranchContext branch = await context(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<int> days = await writer.Submit(connection => Pending(connection, limit),
            cancellationToken).ConfigureAwait(false);
        List<CostFoldDayOutcome> folded = new(days.Count);
        foreach (int day in days)
        {
            // Checked only between days; on cancellation the outcomes gathered so far are returned
            // rather than an exception from this check.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            // One journal operation per fold pass: an intent that never
            // commits leaves no oplog row, so a journal-less replay would
            // re-stamp the lost uuid and break exactly-once.
            OpenOperation operation = journal.Open(branch.DeviceOrdinal, OplogEntityKind.CostFold,
                clock.Effective);
            CostFoldOutcome outcome = await writer.Submit(connection =>
                SqliteCostFoldPoster.Post(connection, day, branch.Currency, Stamp(branch, operation),
                    RoundingMode.HalfUp), cancellationToken).ConfigureAwait(false);
            folded.Add(new CostFoldDayOutcome(day, outcome.Posted, outcome.PostedDelta.ScaledUnits,
                outcome.UncostedCount, outcome.AwaitingTerminals));
            // A day that does not post ends the pass: with pending days 3, 4 and 5 and day 4
            // unposted, outcomes for 3 and 4 are returned and day 5 waits for a later pass.
            if (!outcome.Posted)
            {
                break;
            }
        }
        return folded;
    }
    /// <summary>
    /// Called inside the submit lambda, so each day gets a new id and clock readings taken when the
    /// writer runs that day's post, not when the pass started.
    /// </summary>
    private CostFoldStamp Stamp(CostFoldBranchContext branch, OpenOperation operation)
        => new(ids.NewId(), branch.BranchUid, branch.DeviceOrdinal, branch.InstallEpoch,
            new DocumentTimestamps(clock.Effective, clock.SystemUtc, clock.Monotonic,
                branch.Confidence),
            ids, branch.SystemActorUid, branch.AppVersion, operation, oplog);
    private static IReadOnlyList<int> Pending(DatastoreConnection connection, int limit)
        => CatalogRead.Many(connection, CostFoldPending.PendingDaysSql,
            statement =>
            {
                // Binds two fixed values ahead of the limit in the third parameter; each returned
                // row yields one day number from its first column.
                raw.sqlite3_bind_int(statement, 1, 5100);
                raw.sqlite3_bind_int(statement, 2, 2);
                raw.sqlite3_bind_int(statement, 3, limit);
            },
            statement => raw.sqlite3_column_int(statement, 0));
}

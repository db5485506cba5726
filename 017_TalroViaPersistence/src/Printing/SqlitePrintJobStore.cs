/*
 * Keeps receipt print jobs in print_job. Enqueue writes a job with its payload, Record updates its
 * state, failure and attempt count, and Pending and Find read jobs back through ReadRow. Writes go
 * through the writer's Submit and block until they finish; reads go through its Read. Pending
 * orders jobs by enqueue_seq, which each insert sets to one more than the highest value already
 * stored.
 */
using TalroVia.Application.Printing;
using TalroVia.Core.Capabilities;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Printing;

/// <summary>
/// The durable receipt queue, in <c>print_job</c>: a job is written with its whole payload before
/// the sale reports success, and stays pending (queued, printing or failed) until it prints or is
/// abandoned. Jobs come back in the order they were enqueued.
/// </summary>
public sealed class SqlitePrintJobStore : IPrintJobStore
{
    /// <summary>
    /// Pending and Find both select these columns, and ReadRow reads them by position, so
    /// reordering or inserting a name here shifts every field it reads.
    /// </summary>
    private const string Columns =
        "uid, document_uid, business_number, target, target_name, payload, state, attempts, failure_reason, failure_detail";

    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    private readonly int deviceOrdinal;

    public SqlitePrintJobStore(DatastoreWriter writer, IClock clock, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        this.writer = writer;
        this.clock = clock;
        this.deviceOrdinal = deviceOrdinal;
    }

    /// <inheritdoc />
    public void Enqueue(PrintJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        // The time is taken before submitting, so the row records when Enqueue was called rather
        // than when the writer reached the insert.
        var occurred = SecurityRowStamp.ToMicroseconds(clock.Effective);
        var payload = job.Payload.ToArray();
        writer.Submit(connection =>
        {
            // enqueue_seq is computed inside the insert. On an empty table it is 0 + 1 = 1, and
            // with jobs numbered up to 3 the next one gets 4.
            SecurityRowStamp.Execute(connection, """
                INSERT INTO print_job (uid, document_uid, business_number, target, target_name, payload, state, attempts,
                  failure_reason, failure_detail, occurred_at_utc, device_ordinal, enqueue_seq)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12,
                  (SELECT coalesce(max(enqueue_seq), 0) + 1 FROM print_job));
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, job.Uid);
                    SecurityRowStamp.BindUid(statement, 2, job.DocumentUid);
                    sqlite3_bind_text(statement, 3, job.BusinessNumber);
                    sqlite3_bind_int(statement, 4, (int)job.Target);
                    sqlite3_bind_text(statement, 5, job.TargetName);
                    sqlite3_bind_blob(statement, 6, payload);
                    sqlite3_bind_int(statement, 7, (int)job.State);
                    sqlite3_bind_int(statement, 8, job.Attempts);
                    sqlite3_bind_int(statement, 9, (int)job.FailureReason);
                    // A null failure detail is stored as empty text, and ReadRow likewise turns a
                    // null column back into empty.
                    sqlite3_bind_text(statement, 10, job.FailureDetail ?? string.Empty);
                    sqlite3_bind_int64(statement, 11, occurred);
                    sqlite3_bind_int(statement, 12, deviceOrdinal);
                });
            // The lambda returns 0 only to give Submit a value. GetResult makes Enqueue wait until
            // the insert has run and rethrows its failure.
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public IReadOnlyList<PrintJob> Pending() => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM print_job WHERE uid IS NOT NULL AND state IN (?1, ?2, ?3) ORDER BY enqueue_seq;"),
        statement =>
        {
            // Only these three states count as pending; a job in any other state leaves the list.
            sqlite3_bind_int(statement, 1, (int)PrintJobState.Queued);
            sqlite3_bind_int(statement, 2, (int)PrintJobState.Printing);
            sqlite3_bind_int(statement, 3, (int)PrintJobState.Failed);
        },
        ReadRow));

    /// <inheritdoc />
    public PrintJob? Find(Guid uid) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM print_job WHERE uid = ?1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, uid),
        ReadRow));

    /// <summary>
    /// Records the outcome of an attempt. Starting to print counts as an attempt; the reason and
    /// detail of the last failure are kept with the job.
    /// </summary>
    public void Record(Guid uid, PrintJobState state, PrintFailureReason reason, string detail) =>
        writer.Submit(connection =>
        {
            // Attempts rise by one only when the new state is Printing. A job moving from Queued
            // to Printing goes from 0 to 1 attempt, Printing to Failed stays at 1, and a retry to
            // Printing makes 2. Reason and detail are overwritten on every call.
            SecurityRowStamp.Execute(connection, """
                UPDATE print_job SET state = ?2, failure_reason = ?3, failure_detail = ?4,
                  attempts = attempts + CASE WHEN ?2 = ?5 THEN 1 ELSE 0 END
                WHERE uid = ?1;
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, uid);
                    sqlite3_bind_int(statement, 2, (int)state);
                    sqlite3_bind_int(statement, 3, (int)reason);
                    sqlite3_bind_text(statement, 4, detail ?? string.Empty);
                    sqlite3_bind_int(statement, 5, (int)PrintJobState.Printing);
                });
            return 0;
        }).GetAwaiter().GetResult();

    /// <summary>
    /// Null uid columns come back as Guid.Empty, and the integer columns are cast straight to their
    /// enums without checking the value.
    /// </summary>
    private static PrintJob ReadRow(SQLitePCL.sqlite3_stmt statement) =>
        new(CatalogRead.NullableUid(statement, 0) ?? Guid.Empty,
            CatalogRead.NullableUid(statement, 1) ?? Guid.Empty,
            sqlite3_column_text(statement, 2).utf8_to_string() ?? string.Empty,
            (PrintTargetKind)sqlite3_column_int(statement, 3),
            sqlite3_column_text(statement, 4).utf8_to_string() ?? string.Empty,
            sqlite3_column_blob(statement, 5).ToArray())
        {
            State = (PrintJobState)sqlite3_column_int(statement, 6),
            Attempts = sqlite3_column_int(statement, 7),
            FailureReason = (PrintFailureReason)sqlite3_column_int(statement, 8),
            FailureDetail = sqlite3_column_text(statement, 9).utf8_to_string() ?? string.Empty,
        };
}

/*
 * Reads credit invoices with the effective due date worked out in SQL, and records term changes by
 * adding revision rows without rewriting the invoice row. Reads run through the writer's Read
 * callback, while each revision is queued with Submit and the caller waits for it to finish. The
 * stamp object supplies the device and time values shared by every revision row. Because
 * effective_due comes from the newest revision, a later Find or ForCustomer picks up a revision
 * without extra work.
 */
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Application.Customers;
using TalroVia.Domain.Customers;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The credit-term source of truth. <see cref="Find"/> and
/// <see cref="ForCustomer"/> read the *effective* due:
/// the newest revision, by <c>(occurred_at_utc, uid)</c>, else the invoice's due date
/// — so the roster and the customer book see the revised term without joining a
/// second table.
/// </summary>
public sealed class SqliteCreditInvoiceStore : ICreditInvoiceStore
{
    // Column order: sale_uid, customer_uid, effective_due, derived, origin, is_revised.
    private const string SelectShape =
        "SELECT\n" +
        "  i.sale_uid,\n" +
        "  i.customer_uid,\n" +
        "  COALESCE(\n" +
        "    (SELECT r.revised_due\n" +
        "       FROM credit_term_revision r\n" +
        "      WHERE r.sale_uid = i.sale_uid\n" +
        "      ORDER BY r.occurred_at_utc DESC, r.uid DESC\n" +
        "      LIMIT 1),\n" +
        "    i.due_date) AS effective_due,\n" +
        "  i.derived_from_period_days,\n" +
        "  i.origin,\n" +
        "  EXISTS (SELECT 1 FROM credit_term_revision r2 WHERE r2.sale_uid = i.sale_uid) AS is_revised\n" +
        "FROM credit_invoice i";

    /// <summary>
    /// Example: due_date is day 100, one revision at time 1 sets day 120, and another at time 2
    /// sets day 110. effective_due is then 110, because the most recently recorded revision wins,
    /// not the latest date. is_revised is 1.
    /// </summary>
    private const string SelectBySale = SelectShape + " WHERE i.sale_uid = ?1;";

    // Customer roster: earliest effective due first, ties broken by sale.
    private const string SelectByCustomer = SelectShape +
        " WHERE i.customer_uid = ?1 ORDER BY effective_due ASC, i.sale_uid ASC;";

    /// <summary>
    /// Dates are stored as DateOnly day numbers. Parameters 8–13 take the device and time stamp,
    /// and the credit_invoice row itself is left unchanged.
    /// </summary>
    private const string InsertRevision =
        "INSERT INTO credit_term_revision (\n" +
        "  uid, sale_uid, previous_due, revised_due, reason, user_uid, branch_uid,\n" +
        "  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)\n" +
        "VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13);";

    private readonly DatastoreWriter writer;
    private readonly IIdGenerator ids;
    private readonly Guid branchUid;
    /// <summary>
    /// Built once from the clock, the confidence callback and the device ordinal, then reused for
    /// every revision.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    public SqliteCreditInvoiceStore(
        DatastoreWriter writer,
        IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal,
        IIdGenerator ids,
        Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(ids);
        this.writer = writer;
        this.ids = ids;
        this.branchUid = branchUid;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public CreditInvoice? Find(Guid saleUid) => writer.Read<CreditInvoice?>(connection =>
    {
        // The finally block finalizes the statement even when Step or Read throws, so the prepared
        // handle is released.
        var statement = SqliteCall.PrepareForRead(connection.Handle, SelectBySale);
        try
        {
            SecurityRowStamp.BindUid(statement, 1, saleUid);
            // Only one step is taken, so only the first matching row is read. When no row matches,
            // Find returns null.
            return SqliteCall.Step(statement, connection.Handle) ? Read(statement) : null;
        }
        finally { raw.sqlite3_finalize(statement); }
    });

    public IReadOnlyList<CreditInvoice> ForCustomer(Guid customerUid) => writer.Read<IReadOnlyList<CreditInvoice>>(connection =>
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, SelectByCustomer);
        try
        {
            SecurityRowStamp.BindUid(statement, 1, customerUid);
            var rows = new List<CreditInvoice>();
            // Rows come back in the SQL order, so the list keeps the sort by effective due and
            // then by sale.
            while (SqliteCall.Step(statement, connection.Handle))
            {
                rows.Add(Read(statement));
            }

            return rows;
        }
        finally { raw.sqlite3_finalize(statement); }
    });

    /// <summary>
    /// previousDue is taken from the caller as given and is not checked against the stored
    /// effective due.
    /// </summary>
    public void Revise(Guid saleUid, DateOnly revisedDue, DateOnly previousDue, string reason, Guid userUid)
    {
        ArgumentNullException.ThrowIfNull(reason);

        // Stamped before the write is queued.
        var timestamps = stamp.Take();

        // GetAwaiter().GetResult() blocks until the queued write has run and rethrows its original
        // exception rather than an AggregateException.
        writer.Submit(connection =>
        {
            SecurityRowStamp.Execute(connection, InsertRevision, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, ids.NewId());
                SecurityRowStamp.BindUid(statement, 2, saleUid);
                raw.sqlite3_bind_int(statement, 3, previousDue.DayNumber);
                raw.sqlite3_bind_int(statement, 4, revisedDue.DayNumber);
                raw.sqlite3_bind_text(statement, 5, reason);
                SecurityRowStamp.BindUid(statement, 6, userUid);
                SecurityRowStamp.BindUid(statement, 7, branchUid);
                // Binds from parameter 8 onward, filling device_ordinal through time_confidence
                // from the timestamps taken before queueing.
                stamp.BindDeviceAndTime(statement, 8, timestamps);
            });
        }, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>Reads one row: sale, customer, effective due, derived flag, origin, revised flag.</summary>
    private static CreditInvoice Read(sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
        DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 2)),
        raw.sqlite3_column_int(statement, 3),
        (CreditDueOrigin)raw.sqlite3_column_int(statement, 4),
        raw.sqlite3_column_int(statement, 5) != 0);
}

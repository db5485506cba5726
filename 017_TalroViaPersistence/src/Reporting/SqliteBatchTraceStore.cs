/*
 * Answers batch recall questions from SQLite: it finds batches by their printed number, then
 * builds a full trace for one batch from its catalog row, the receipt that brought it in, its
 * stock-ledger movements, its nonzero positions and the override entries in the audit trail. The
 * SQL reads for one trace run together inside a single writer.Read callback on one connection. The
 * override list is filled in afterwards through the audit query store, outside that callback.
 * Business days are stored as integer day numbers and turned back into dates with
 * DateOnly.FromDayNumber.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Reporting;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Reporting;

/// <summary>
/// SQLite implementation of batch recall and consignment chain of custody. It
/// transcribes truth already written by approved purchase and sales posting:
/// purchasing names the source document, stock ledger names movements, and
/// approval audit names manual overrides.
/// </summary>
[EditionFeature(Feature.RetailManagementFoundation)]
public sealed class SqliteBatchTraceStore : IBatchTraceStore
{
    private readonly DatastoreWriter writer;
    private readonly AuditQueryStore audit;
    /// <summary>
    /// A factory rather than a value, so each call to Read uses the calendar as it stands at that
    /// moment.
    /// </summary>
    private readonly Func<BusinessDayCalendar> calendar;

    /// <summary>Creates the batch-trace store over SQLite and the audit trail; <paramref name="calendar"/> gives the shop's business days.</summary>
    public SqliteBatchTraceStore(DatastoreWriter writer, AuditQueryStore audit, Func<BusinessDayCalendar> calendar)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(calendar);
        this.writer = writer;
        this.audit = audit;
        this.calendar = calendar;
    }

    /// <inheritdoc />
    public IReadOnlyList<BatchTraceCandidate> FindByNumber(string batchNo)
    {
        // Blank or whitespace-only input returns an empty list without opening a read.
        if (string.IsNullOrWhiteSpace(batchNo))
        {
            return [];
        }

        // Trimming lets " B12 " match a stored "B12". The query then does plain equality, not a
        // prefix or pattern match.
        var wanted = batchNo.Trim();
        // One batch number can exist under several products, so this returns a list. The ORDER BY
        // on product name, expiry and uid keeps the output order stable between calls.
        return writer.Read(connection => CatalogRead.Many(
            connection,
            "SELECT b.uid, b.product_uid, p.name, b.batch_no, b.expires_on\nFROM batch b\nJOIN product p ON p.uid = b.product_uid\nWHERE b.batch_no = ?1\nORDER BY p.name, b.expires_on, b.uid;",
            statement => raw.sqlite3_bind_text(statement, 1, wanted),
            statement => new BatchTraceCandidate(
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
                raw.sqlite3_column_text(statement, 2).utf8_to_string() ?? string.Empty,
                raw.sqlite3_column_text(statement, 3).utf8_to_string() ?? string.Empty,
                Day(statement, 4))));
    }

    /// <inheritdoc />
    public BatchTrace? Read(Guid batchUid)
    {
        // The calendar is read before the connection is taken, because reading it reads the store.
        var days = calendar();
        // The callback returns null when no batch row has this uid, and the whole trace is then
        // null.
        var trace = writer.Read(connection =>
        {
            var consignment = Consignment(connection, batchUid);
            if (consignment is null)
            {
                return null;
            }

            // Overrides starts empty here because it comes from the audit store, not from this
            // connection.
            return new BatchTrace(
                consignment.Value,
                Origin(connection, batchUid, days),
                Movements(connection, batchUid),
                Remaining(connection, batchUid),
                Array.Empty<BatchOverrideEntry>());
        });

        // The with-expression copies the trace record, replacing only Overrides.
        return trace is null ? null : trace with { Overrides = Overrides(trace.Consignment.BatchUid) };
    }

    private static BatchTraceCandidate? Consignment(DatastoreConnection connection, Guid batchUid)
    {
        var values = CatalogRead.Many(
            connection,
            "SELECT b.uid, b.product_uid, p.name, b.batch_no, b.expires_on\nFROM batch b\nJOIN product p ON p.uid = b.product_uid\nWHERE b.uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, batchUid),
            statement => new BatchTraceCandidate(
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
                raw.sqlite3_column_text(statement, 2).utf8_to_string() ?? string.Empty,
                raw.sqlite3_column_text(statement, 3).utf8_to_string() ?? string.Empty,
                Day(statement, 4)));
        // Takes the first row of the uid lookup, or null when the batch does not exist.
        return values.Count > 0 ? values[0] : null;
    }

    private static BatchOrigin Origin(DatastoreConnection connection, Guid batchUid, BusinessDayCalendar days)
    {
        // The LEFT JOINs keep the batch row even with no supplier or receipt. receipt_uid is tried
        // against both goods_receipt and purchase_bill, and coalesce prefers the goods-receipt
        // number. It yields an empty string when neither table matches. created_at_utc is read as
        // Unix seconds and mapped to a business day through the calendar.
        var rows = CatalogRead.Many(
            connection,
            "SELECT coalesce(s.name, ''), coalesce(gr.document_number, pb.document_number, ''), b.created_at_utc\nFROM batch b\nLEFT JOIN supplier s ON s.uid = b.supplier_uid\nLEFT JOIN purchase_bill pb ON pb.uid = b.receipt_uid\nLEFT JOIN goods_receipt gr ON gr.uid = b.receipt_uid\nWHERE b.uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, batchUid),
            statement => new BatchOrigin(
                raw.sqlite3_column_text(statement, 0).utf8_to_string() ?? string.Empty,
                raw.sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty,
                days.DayOf(DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(statement, 2)))));
        // With no row, the origin has empty names and a null day.
        return rows.Count > 0 ? rows[0] : new BatchOrigin(string.Empty, string.Empty, null);
    }

    /// <summary>
    /// Lists the batch's ledger rows in the order they occurred, with uid as the tie-breaker. The
    /// stored scaled quantity goes unchanged to Quantity.FromScaledUnits, using the product's unit
    /// code. Sale number and customer come from joining source_uid to sale, so movements that are
    /// not sales get empty strings for both.
    /// </summary>
    private static IReadOnlyList<BatchMovement> Movements(DatastoreConnection connection, Guid batchUid) => CatalogRead.Many(
        connection,
        "SELECT l.business_day, l.reason, coalesce(loc.name, ''),\n       l.qty_delta_e6, p.unit_code,\n       coalesce(s.business_number, ''), coalesce(c.name, '')\nFROM stock_ledger l\nJOIN product p ON p.uid = l.product_uid\nLEFT JOIN location loc ON loc.uid = l.location_uid\nLEFT JOIN sale s ON s.uid = l.source_uid\nLEFT JOIN customer c ON c.uid = s.customer_uid\nWHERE l.batch_uid = ?1\nORDER BY l.occurred_at_utc, l.uid;",
        statement => SecurityRowStamp.BindUid(statement, 1, batchUid),
        statement => new BatchMovement(
            DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 0)),
            (MovementReason)raw.sqlite3_column_int(statement, 1),
            raw.sqlite3_column_text(statement, 2).utf8_to_string() ?? string.Empty,
            Quantity.FromScaledUnits(raw.sqlite3_column_int64(statement, 3), Unit.CreateBase(raw.sqlite3_column_text(statement, 4).utf8_to_string() ?? string.Empty, 0)),
            raw.sqlite3_column_text(statement, 5).utf8_to_string() ?? string.Empty,
            raw.sqlite3_column_text(statement, 6).utf8_to_string() ?? string.Empty));

    /// <summary>
    /// Only positions with a nonzero quantity are listed. Sorting is on the raw location name, so a
    /// position with no location sorts first, because SQLite orders NULL before text.
    /// </summary>
    private static IReadOnlyList<BatchRemaining> Remaining(DatastoreConnection connection, Guid batchUid) => CatalogRead.Many(
        connection,
        "SELECT coalesce(loc.name, ''), bp.qty_e6, p.unit_code\nFROM batch_position bp\nJOIN batch b ON b.uid = bp.batch_uid\nJOIN product p ON p.uid = b.product_uid\nLEFT JOIN location loc ON loc.uid = bp.location_uid\nWHERE bp.batch_uid = ?1 AND bp.qty_e6 <> 0\nORDER BY loc.name;",
        statement => SecurityRowStamp.BindUid(statement, 1, batchUid),
        statement => new BatchRemaining(
            raw.sqlite3_column_text(statement, 0).utf8_to_string() ?? string.Empty,
            Quantity.FromScaledUnits(raw.sqlite3_column_int64(statement, 1), Unit.CreateBase(raw.sqlite3_column_text(statement, 2).utf8_to_string() ?? string.Empty, 0))));

    /// <summary>
    /// Entries keep the order in which audit.Query returns them. Rows with no after value are
    /// skipped, as are rows whose after value BatchOverrideAudit.Parse cannot read. The kind and
    /// details come from the parsed value, and the time, actor, approver and reason come from the
    /// audit row itself.
    /// </summary>
    private List<BatchOverrideEntry> Overrides(Guid batchUid)
    {
        var rows = new List<BatchOverrideEntry>();
        foreach (var row in audit.Query(new AuditQuery { EntityType = AuditEntityType.Batch, EntityUid = batchUid }))
        {
            if (row.AfterValue is null)
            {
                continue;
            }

            var facts = BatchOverrideAudit.Parse(row.AfterValue);
            if (facts is null)
            {
                continue;
            }

            rows.Add(new BatchOverrideEntry(
                facts.Value.Kind,
                row.Timestamps.OccurredAtUtc,
                row.ActorUid,
                row.ApproverUid,
                row.Reason,
                facts.Value));
        }

        return rows;
    }

    /// <summary>
    /// A NULL column becomes a null date rather than day 0, because sqlite3_column_int returns 0
    /// for NULL.
    /// </summary>
    private static DateOnly? Day(sqlite3_stmt statement, int column) =>
        raw.sqlite3_column_type(statement, column) == raw.SQLITE_NULL ? null : DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, column));
}

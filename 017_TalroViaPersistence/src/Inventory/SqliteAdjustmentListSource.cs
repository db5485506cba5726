using TalroVia.Application.Inventory;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>Reads adjustment documents through the Datastore writer. One page query plus one count, both over
/// `adjustment_document`. Open / Approved / Voided is derived from the reversal links, never a stored column;
/// the money column is the document's cost effect summed from `stock_ledger`.</summary>
public sealed class SqliteAdjustmentListSource(DatastoreWriter writer, Currency currency) : IAdjustmentListSource
{
    private readonly DatastoreWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));

    /// <summary>The ledger source type of adjustment documents.</summary>
    private const int ThisDocument = 7;

    public AdjustmentListPage Page(AdjustmentListRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var filters = new List<string>();
        // binders must stay in the same order as filters, because Bind gives the filter at
        // position i the parameter ?i+1.
        var binders = new List<Action<sqlite3_stmt, int>>();

        if (request.DocumentUid is { } document)
        {
            filters.Add("d.uid = ");
            binders.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, document));
        }
        if (request.LocationUid is { } location)
        {
            filters.Add("d.location_uid = ");
            binders.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, location));
        }
        if (request.From is { } from)
        {
            filters.Add("d.business_day >= ");
            binders.Add((statement, index) => raw.sqlite3_bind_int(statement, index, from.DayNumber));
        }
        if (request.To is { } to)
        {
            filters.Add("d.business_day <= ");
            binders.Add((statement, index) => raw.sqlite3_bind_int(statement, index, to.DayNumber));
        }
        if (request.Reason is { } reason)
        {
            filters.Add("d.reason = ");
            binders.Add((statement, index) => raw.sqlite3_bind_int(statement, index, (int)reason));
        }

        // The status clause is shared by the count and the page query. "Open" is neither a reversing document
        // nor reversed by another one.
        var statusClause = request.Status switch
        {
            null => string.Empty,
            AdjustmentStatus.Posted => " AND d.reverses_uid IS NULL AND NOT EXISTS (SELECT 1 FROM adjustment_document v WHERE v.reverses_uid = d.uid)",
            AdjustmentStatus.Voided => " AND EXISTS (SELECT 1 FROM adjustment_document v WHERE v.reverses_uid = d.uid)",
            AdjustmentStatus.Void => " AND d.reverses_uid IS NOT NULL",
            _ => throw new ArgumentOutOfRangeException(nameof(request), request.Status, "Not a declared adjustment status."),
        };

        var where = InventoryRead.Compose(string.Empty, filters, string.Empty).Trim();
        // The status clause begins with " AND", so with no other filters it needs a WHERE to
        // attach to.
        if (where.Length == 0 && statusClause.Length > 0) where = "WHERE 1 = 1";

        // LIMIT and OFFSET take the two parameters after the filters; with two filters, the
        // filters use ?1 and ?2, LIMIT uses ?3 and OFFSET uses ?4.
        int limitParameter = binders.Count + 1;
        var users = SqliteStockNameDirectory.UserDisplay("u");
        var approvers = SqliteStockNameDirectory.UserDisplay("a");
        // The count uses the same WHERE and status clause as the page, so the total matches the
        // rows being paged.
        var countSql = $"SELECT count(*) FROM adjustment_document d {where}{statusClause};";
        var direction = request.OldestFirst ? "ASC" : "DESC";
        // Ordering ends on d.uid so that documents sharing an occurred_at_utc keep a fixed order
        // and do not move between pages. COALESCE turns a document with no ledger rows into a cost
        // effect of 0.
        var pageSql = $"""
            SELECT d.uid, d.document_number, d.occurred_at_utc, d.business_day, d.location_uid,
                   d.reason, d.note,
                   (SELECT count(*) FROM adjustment_line l WHERE l.document_uid = d.uid),
                   d.user_uid, {users},
                   d.approver_uid, {approvers},
                   d.reverses_uid,
                   (SELECT v.uid FROM adjustment_document v WHERE v.reverses_uid = d.uid),
                   (SELECT COALESCE(sum(s.cost_effect_e4), 0) FROM stock_ledger s
                     WHERE s.source_type = {ThisDocument} AND s.source_uid = d.uid)
            FROM adjustment_document d
            LEFT JOIN app_user u ON u.uid = d.user_uid
            LEFT JOIN app_user a ON a.uid = d.approver_uid
            {where}{statusClause}
            ORDER BY d.occurred_at_utc {direction}, d.uid {direction}
            LIMIT ?{limitParameter} OFFSET ?{limitParameter + 1};
            """;

        // The count and the page run inside one Read call and share the same Bind, so both see
        // identical filter values.
        var (count, rows) = writer.Read(connection =>
        {
            var total = CatalogRead.Count(connection, countSql, Bind);
            var page = CatalogRead.Many(connection, pageSql, statement =>
            {
                Bind(statement);
                raw.sqlite3_bind_int(statement, limitParameter, request.PageSize);
                // The offset is in rows: page index 2 with a page size of 50 skips 100 rows.
                raw.sqlite3_bind_int(statement, limitParameter + 1, request.PageIndex * request.PageSize);
            }, Read);
            return (total, page);

            void Bind(sqlite3_stmt statement)
            {
                for (var index = 0; index < binders.Count; index++) binders[index](statement, index + 1);
            }
        });
        return new AdjustmentListPage(rows, count, request.PageIndex, request.PageSize, true);

        AdjustmentListRow Read(sqlite3_stmt statement)
        {
            // Column 12 is reverses_uid and column 13 is the uid of the document that reverses
            // this one; both are null when the document is Posted and not undone.
            var reversal = InventoryRead.OptionalUid(statement, 12);
            var approverUid = InventoryRead.OptionalUid(statement, 13);
            // The cost effect column holds scaled units (the _e4 suffix), which are passed to
            // FromScaledUnits as read. The occurred time is in Unix microseconds and business_day is a
            // DateOnly day number.
            return new AdjustmentListRow(
                InventoryRead.Uid(statement, 0),
                SqliteStockNameDirectory.Text(statement, 1),
                SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 2)),
                DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 3)),
                InventoryRead.Uid(statement, 4),
                (MovementReason)raw.sqlite3_column_int(statement, 5),
                SqliteStockNameDirectory.Text(statement, 6),
                raw.sqlite3_column_int(statement, 7),
                InventoryRead.Uid(statement, 8),
                SqliteStockNameDirectory.Text(statement, 9),
                InventoryRead.OptionalUid(statement, 10),
                SqliteStockNameDirectory.Text(statement, 11),
                reversal is not null ? AdjustmentStatus.Void : approverUid is not null ? AdjustmentStatus.Voided : AdjustmentStatus.Posted,
                reversal,
                approverUid,
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 14), currency));
        }
    }
}

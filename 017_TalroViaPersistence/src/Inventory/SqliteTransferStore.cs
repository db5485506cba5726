/*
 * Reads transfer documents and their lines back into StockTransfer objects. Find and List both
 * load headers through ReadHeaders with an empty line list, then attach each transfer's lines from
 * ReadLines through a record copy. List filters by status in SQL and sorts newest first. It
 * applies its limit, and for open transfers the received-in-full check, in code after the lines
 * are loaded. The helpers at the end turn SQL NULL into null, or into an empty string for required
 * text.
 */
using TalroVia.Application.Inventory;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The transfer register as <see cref="StockTransferService"/> writes it: a
/// <c>transfer_document</c> header (instants in Unix seconds) and its <c>transfer_line</c>
/// rows, quantities in the line's own unit as scaled millionths.
/// </summary>
public sealed class SqliteTransferStore(DatastoreWriter writer, Currency currency) : ITransferStore
{
    /// <summary>
    /// A shared SELECT with no WHERE or ORDER BY, so callers append their own clauses. ReadHeaders
    /// reads these columns by index, so it depends on this order.
    /// </summary>
    private const string HeaderColumns = """
        SELECT uid, document_number, source_location_uid, destination_location_uid, in_transit_location_uid, status,
               reference, note, dispatched_at_utc, received_at_utc, requested_by_uid, requested_at_utc, approver_uid,
               approved_at_utc, approval_rule_uid, dispatched_by_uid, received_by_uid, cancelled_by_uid, cancelled_at_utc,
               cancellation_reason
        FROM transfer_document
        """;

    private readonly DatastoreWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));

    /// <inheritdoc />
    public StockTransfer Find(Guid uid) => writer.Read(connection =>
    {
        var headers = ReadHeaders(connection, HeaderColumns + " WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, uid));
        // Returns null when no header matches the uid, even though the return type is
        // non-nullable.
        return headers.Count == 0 ? null! : headers[0] with { Lines = ReadLines(connection, uid) };
    });

    /// <inheritdoc />
    public IReadOnlyList<StockTransfer> List(TransferListScope scope, int limit)
    {
        // A negative limit is treated as zero, which gives an empty list.
        var take = Math.Max(limit, 0);
        // Status numbers are written into the SQL with invariant formatting. Open keeps in-transit
        // and partially received documents, Pending keeps draft, requested and approved ones, and
        // any other scope applies no filter.
        var filter = scope switch
        {
            TransferListScope.Open => FormattableString.Invariant(
                $" WHERE status IN ({(int)TransferStatus.InTransit}, {(int)TransferStatus.PartiallyReceived})"),
            TransferListScope.Pending => FormattableString.Invariant(
                $" WHERE status IN ({(int)TransferStatus.Draft}, {(int)TransferStatus.Requested}, {(int)TransferStatus.Approved})"),
            _ => string.Empty,
        };
        return writer.Read<IReadOnlyList<StockTransfer>>(connection =>
        {
            var found = new List<StockTransfer>();
            // Sorts newest first by dispatch time, falling back to request time. Documents with
            // neither time sort as 0 and come last, and descending uid breaks ties. No SQL LIMIT
            // is used because the Open scope can drop headers after their lines load. For example,
            // with limit 2 and three in-transit documents where the first is fully received, the
            // first is skipped and the next two are returned.
            var headers = ReadHeaders(connection,
                HeaderColumns + filter + " ORDER BY coalesce(dispatched_at_utc, requested_at_utc, 0) DESC, uid DESC;",
                _ => { });
            foreach (var header in headers)
            {
                // Checked before any lines are loaded, so no further lines are read once the limit
                // is reached.
                if (found.Count >= take)
                {
                    break;
                }

                var transfer = header with { Lines = ReadLines(connection, header.Uid) };
                // An open transfer is one still owed stock: every line received in full closes it.
                if (scope != TransferListScope.Open || transfer.IsOpen)
                {
                    found.Add(transfer);
                }
            }

            return found;
        });
    }

    /// <summary>
    /// Builds each header with an empty line list. Columns 10 to 19 fill the approval, dispatch,
    /// receipt and cancellation properties, and all column numbers must match HeaderColumns.
    /// </summary>
    private static IReadOnlyList<StockTransfer> ReadHeaders(DatastoreConnection connection, string sql, Action<sqlite3_stmt> bind) =>
        CatalogRead.Many(connection, sql, bind, statement => new StockTransfer(
            Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
            Text(statement, 1),
            Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 2)),
            Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 3)),
            CatalogRead.NullableUid(statement, 4),
            (TransferStatus)raw.sqlite3_column_int(statement, 5),
            OptionalText(statement, 6),
            OptionalText(statement, 7),
            Instant(statement, 8),
            Instant(statement, 9),
            [])
        {
            RequestedByUid = CatalogRead.NullableUid(statement, 10),
            RequestedAt = Instant(statement, 11),
            ApproverUid = CatalogRead.NullableUid(statement, 12),
            ApprovedAt = Instant(statement, 13),
            ApprovalRuleUid = CatalogRead.NullableUid(statement, 14),
            DispatchedByUid = CatalogRead.NullableUid(statement, 15),
            ReceivedByUid = CatalogRead.NullableUid(statement, 16),
            CancelledByUid = CatalogRead.NullableUid(statement, 17),
            CancelledAt = Instant(statement, 18),
            CancellationReason = OptionalText(statement, 19),
        });

    /// <summary>
    /// Returns one document's lines in line number order, then uid order. Each row builds its own
    /// base unit from the stored name and precision, and all three quantities use that unit. The
    /// constructor receives the requested quantity (column 6) after unit cost, and a NULL
    /// discrepancy reason becomes an empty string.
    /// </summary>
    private IReadOnlyList<TransferLine> ReadLines(DatastoreConnection connection, Guid transferUid) =>
        CatalogRead.Many(connection,
            """
            SELECT uid, line_no, product_uid, product_name, unit_name, unit_precision, requested_qty_e6,
                   dispatched_qty_e6, received_qty_e6, discrepancy_reason, unit_cost_e4, batch_uid, serial_uid
            FROM transfer_line
            WHERE document_uid = ?1
            ORDER BY line_no, uid;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, transferUid),
            statement =>
            {
                var unit = Unit.CreateBase(Text(statement, 4), raw.sqlite3_column_int(statement, 5));
                return new TransferLine(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    raw.sqlite3_column_int(statement, 1),
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 2)),
                    Text(statement, 3),
                    OptionalQuantity(statement, 7, unit),
                    OptionalQuantity(statement, 8, unit),
                    Text(statement, 9),
                    CatalogRead.NullableMoney(statement, 10, currency),
                    OptionalQuantity(statement, 6, unit),
                    CatalogRead.NullableUid(statement, 11),
                    CatalogRead.NullableUid(statement, 12));
            });

    /// <summary>
    /// NULL stays null. Otherwise the stored integer is taken as scaled units of the line's unit.
    /// </summary>
    private static Quantity? OptionalQuantity(sqlite3_stmt statement, int index, Unit unit) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? null
            : Quantity.FromScaledUnits(raw.sqlite3_column_int64(statement, index), unit);

    /// <summary>
    /// Stored as whole Unix seconds, so there is no sub-second part on read.
    /// </summary>
    private static DateTimeOffset? Instant(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? null
            : DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(statement, index));

    /// <summary>
    /// NULL, or text that decodes to null, becomes an empty string and never null.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? string.Empty
            : raw.sqlite3_column_text(statement, index).utf8_to_string() ?? string.Empty;

    /// <summary>
    /// Keeps NULL distinct from an empty stored string, which Text alone would treat as the same.
    /// </summary>
    private static string? OptionalText(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? null : Text(statement, index);
}

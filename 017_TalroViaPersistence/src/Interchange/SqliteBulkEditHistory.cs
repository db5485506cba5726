/*
 * Serves the read side of the bulk edit log from SQLite. `Recent` lists edits newest first, with
 * author and undoer names joined from `app_user`, then adds each edit's adjustment numbers.
 * `ReadChanges` returns one edit's change rows in page order and turns their stored before and
 * after texts back into typed values through `BulkEditValueCodec`. `SavedAtOf` finds an edit by
 * its client key. Every query runs inside `writer.Read` on the connection it supplies, and each
 * prepared statement is finalized in a `finally` block, even when a step throws.
 */
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Interchange;

/// <summary>SQLite <see cref="IBulkEditHistory"/> — the read side, over the append-only log.</summary>
[EditionFeature(Feature.BulkEdit)]
public sealed class SqliteBulkEditHistory : IBulkEditHistory
{
    // The name a person is shown by: the friendly name first, the login only as the
    // fallback.
    private const string PersonName =
        "coalesce(nullif(u.display_name, ''), nullif(u.full_name, ''), u.username, '')";

    /// <summary>
    /// Every read is handed to this object's `Read` callback, which supplies the connection.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// The stored money text holds only minor units, so this currency is what gives every decoded
    /// `Money` value its currency.
    /// </summary>
    private readonly Currency currency;

    public SqliteBulkEditHistory(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    public IReadOnlyList<BulkEditSummary> Recent(int limit)
    {
        // A limit of zero or less throws before any query runs.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

        return writer.Read(connection =>
        {
            var summaries = new List<BulkEditSummary>();

            // The LEFT JOIN keeps an edit whose author row is missing, and `PersonName` then gives
            // ''. The subquery names whoever made the undoing edit. Sorting on uid second keeps
            // the order stable when two edits share a timestamp.
            var select = SqliteCall.PrepareForRead(connection.Handle,
                $@"SELECT b.uid, b.occurred_at_utc, {PersonName}, b.change_count, b.product_count, b.source_summary, b.undo_until_utc,
       b.undone_at_utc,
       (SELECT coalesce(nullif(w.display_name, ''), nullif(w.full_name, ''), w.username, '')
          FROM bulk_edit undo JOIN app_user w ON w.uid = undo.made_by_uid
         WHERE undo.uid = b.undone_by_uid),
       b.undoes_uid
FROM bulk_edit b
LEFT JOIN app_user u ON u.uid = b.made_by_uid
ORDER BY b.occurred_at_utc DESC, b.uid DESC
LIMIT ?1;");
            try
            {
                raw.sqlite3_bind_int(select, 1, limit);
                while (SqliteCall.Step(select, connection.Handle))
                {
                    var uid = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(select, 0));
                    var occurredAt = SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(select, 1));
                    var madeBy = raw.sqlite3_column_text(select, 2).utf8_to_string();
                    var productCount = raw.sqlite3_column_int(select, 4);
                    // Column labels are not read here, so every summary from this method carries
                    // an empty array.
                    var columnLabels = Array.Empty<string>();
                    var undoUntil = SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(select, 6));
                    // Nullable columns have their type checked first. Reading a NULL as an integer
                    // returns 0, which would become a real timestamp instead of `null`.
                    var undoneAt = raw.sqlite3_column_type(select, 7) == raw.SQLITE_NULL ? null : (DateTimeOffset?)SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(select, 7));
                    var undoneBy = raw.sqlite3_column_type(select, 8) == raw.SQLITE_NULL ? null : raw.sqlite3_column_text(select, 8).utf8_to_string();
                    var revertsUid = raw.sqlite3_column_type(select, 9) == raw.SQLITE_NULL ? null : (Guid?)Uuid7Storage.FromBytes(raw.sqlite3_column_blob(select, 9));
                    // Columns 3 and 5 (change count and source summary) are read directly inside
                    // the constructor call.
                    summaries.Add(new BulkEditSummary(uid, occurredAt, madeBy, raw.sqlite3_column_int(select, 3), productCount, raw.sqlite3_column_text(select, 5).utf8_to_string(), columnLabels, undoUntil, undoneAt, undoneBy, revertsUid));
                }
            }
            finally
            {
                raw.sqlite3_finalize(select);
            }

            var withAdjustments = new List<BulkEditSummary>();
            // Adjustment numbers are looked up once per summary. This happens after the select is
            // finalized, but still on the same connection within the same `Read` call.
            withAdjustments.AddRange(summaries.Select(summary => summary with { AdjustmentNumbers = SqliteBulkEditWriter.AdjustmentNumbersOf(connection, summary.Uid) }));
            return withAdjustments;
        });
    }

    /// <summary>
    /// Offset 0 with a limit of -1 returns every change, because SQLite treats a negative LIMIT as
    /// no limit.
    /// </summary>
    public IReadOnlyList<BulkEditChangeRecord> ChangesOf(Guid bulkEditUid) => ReadChanges(bulkEditUid, 0, -1);

    /// <summary>
    /// A limit of zero or less returns an empty list without touching the database, and a negative
    /// offset is raised to 0. For example, offset -5 with limit 20 returns the first 20 changes.
    /// </summary>
    public IReadOnlyList<BulkEditChangeRecord> ChangesOf(Guid bulkEditUid, int offset, int limit)
        => limit > 0 ? ReadChanges(bulkEditUid, Math.Max(0, offset), limit) : [];

    private IReadOnlyList<BulkEditChangeRecord> ReadChanges(Guid bulkEditUid, int offset, int limit) => writer.Read(connection =>
    {
        var changes = new List<BulkEditChangeRecord>();

        // Each change is recomposed in one join: the quantity unit is the product's base
        // unit, and money uses the store's currency.
        var select = SqliteCall.PrepareForRead(connection.Handle,
            @"SELECT c.product_uid, c.product_name, c.column_id, c.qualifier, c.value_kind, c.before_value, c.after_value,
       b.code, b.decimal_places
FROM bulk_edit_change c
LEFT JOIN product p ON p.uid = c.product_uid
LEFT JOIN unit own ON own.code = p.unit_code
LEFT JOIN unit b ON b.code = own.base_code
WHERE c.bulk_edit_uid = ?1
ORDER BY c.ordinal
LIMIT ?2 OFFSET ?3;");
        try
        {
            // Bind order must match the placeholders: ?1 is the edit uid, ?2 the LIMIT and ?3 the
            // OFFSET.
            SecurityRowStamp.BindUid(select, 1, bulkEditUid);
            raw.sqlite3_bind_int(select, 2, limit);
            raw.sqlite3_bind_int(select, 3, offset);
            while (SqliteCall.Step(select, connection.Handle))
            {
                var kind = (BulkEditValueKind)raw.sqlite3_column_int(select, 4);
                // If the product or its units are missing, the LEFT JOINs give NULL. The unit then
                // falls back to "pc" with 0 decimal places, so a quantity still has a unit to
                // decode against.
                var unitCode = raw.sqlite3_column_type(select, 7) == raw.SQLITE_NULL ? "pc" : raw.sqlite3_column_text(select, 7).utf8_to_string();
                var decimals = raw.sqlite3_column_type(select, 8) == raw.SQLITE_NULL ? 0 : raw.sqlite3_column_int(select, 8);
                // A unit is built for every row whatever its kind, but the codec only uses it for
                // quantities.
                var quantityUnit = TalroVia.Core.Quantities.Unit.CreateBase(unitCode, decimals);
                // Before and after values are decoded with the same kind, currency and unit. A
                // NULL text decodes to the kind's empty value.
                changes.Add(new BulkEditChangeRecord(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(select, 0)),
                    raw.sqlite3_column_text(select, 1).utf8_to_string(),
                    new BulkEditColumnKey(
                        (BulkEditColumn)raw.sqlite3_column_int(select, 2),
                        raw.sqlite3_column_type(select, 3) == raw.SQLITE_NULL
                            ? null
                            : Uuid7Storage.FromBytes(raw.sqlite3_column_blob(select, 3))),
                    BulkEditValueCodec.Decode(kind, Text(select, 5), currency, quantityUnit),
                    BulkEditValueCodec.Decode(kind, Text(select, 6), currency, quantityUnit)));
            }
        }
        finally
        {
            raw.sqlite3_finalize(select);
        }

        return changes;
    });

    /// <summary>
    /// The local save time of the edit with this client key, or <c>null</c> when none is
    /// stored here.
    /// </summary>
    public DateTimeOffset? SavedAtOf(Guid clientKey) => writer.Read(connection =>
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT occurred_at_utc FROM bulk_edit WHERE client_key = ?1;");
        try
        {
            // Only the first matching row is read; if no row matches, the result is `null`.
            SecurityRowStamp.BindUid(statement, 1, clientKey);
            return SqliteCall.Step(statement, connection.Handle)
                ? SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 0))
                : (DateTimeOffset?)null;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    });

    /// <summary>
    /// SQL NULL becomes a C# `null`, so the codec returns an empty value instead of trying to parse
    /// the text.
    /// </summary>
    private static string? Text(sqlite3_stmt statement, int index)
        => raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? null
            : raw.sqlite3_column_text(statement, index).utf8_to_string();
}

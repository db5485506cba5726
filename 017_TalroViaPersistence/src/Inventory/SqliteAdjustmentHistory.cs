/*
 * Reads adjustment documents and their lines for the inventory application layer, and runs every
 * query through the datastore writer's Read. Each public method prepares one statement, binds its
 * parameters, steps it to the end into a list or a single view, and finalises it in a finally
 * block before returning. Recent and Find share the DocumentColumns select and the Document
 * mapper. LinesOf first reads raw rows and only afterwards turns them into quantities with the
 * caller's unit lookup.
 */
using TalroVia.Application.Inventory;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// Looks adjustment documents up on the single writer.
/// </summary>
/// <remarks>
/// Every window the admin opens over them — the products a document lists, the document
/// itself, its line count — reads through here with <c>?</c> parameters bound on the
/// statement and the result realised by the query, so no cursor outlives the call.
/// </remarks>
public sealed class SqliteAdjustmentHistory : IAdjustmentHistory
{
    /// <summary>
    /// The select ends before any WHERE or ORDER BY, so each query appends its own filter. The
    /// first subquery counts the document's lines, and the second finds the document, if any, whose
    /// reverses_uid points back at this one.
    /// </summary>
    private const string DocumentColumns =
        """
        SELECT d.uid, d.document_number, d.location_uid, d.reason, d.note,
               d.occurred_at_utc, d.reverses_uid,
               (SELECT count(*) FROM adjustment_line l WHERE l.document_uid = d.uid),
               (SELECT v.uid FROM adjustment_document v WHERE v.reverses_uid = d.uid)
        FROM adjustment_document d
        """;

    private readonly DatastoreWriter writer;

    /// <summary>
    /// Creates the history over an already-opened datastore.
    /// </summary>
    /// <param name="writer">Both the write path and the single read path.</param>
    public SqliteAdjustmentHistory(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <inheritdoc />
    public IReadOnlyList<AdjustmentDocumentView> Recent(Guid locationUid, int limit)
    {
        // An empty location uid means every location, so the WHERE clause and the ?2 binding are
        // both left out. The limit stays ?1 in both forms, so one bind serves either; for example,
        // an empty uid with limit 20 gives the 20 latest documents across all locations.
        string sql = locationUid == Guid.Empty
            ? $"{DocumentColumns} ORDER BY d.occurred_at_utc DESC LIMIT ?1;"
            : $"{DocumentColumns} WHERE d.location_uid = ?2 ORDER BY d.occurred_at_utc DESC LIMIT ?1;";

        return this.Read(connection =>
        {
            List<AdjustmentDocumentView> documents = [];
            SQLitePCL.sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, sql);
            try
            {
                SQLitePCL.raw.sqlite3_bind_int(statement, 1, limit);
                if (locationUid != Guid.Empty)
                {
                    SecurityRowStamp.BindUid(statement, 2, locationUid);
                }

                while (SqliteCall.Step(statement, connection.Handle))
                {
                    documents.Add(Document(statement));
                }
            }
            finally
            {
                SQLitePCL.raw.sqlite3_finalize(statement);
            }

            return documents;
        });
    }

    /// <inheritdoc />
    public AdjustmentDocumentView? Find(Guid uid)
        => this.Read(connection =>
        {
            SQLitePCL.sqlite3_stmt statement = SqliteCall.PrepareForRead(
                connection.Handle,
                $"{DocumentColumns} WHERE d.uid = ?1;");
            try
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                // Only the first matching row is read; with no match the method returns null
                // rather than throwing.
                return SqliteCall.Step(statement, connection.Handle)
                    ? Document(statement)
                    : null;
            }
            finally
            {
                SQLitePCL.raw.sqlite3_finalize(statement);
            }
        });

    /// <inheritdoc />
    public IReadOnlyList<AdjustmentLineView> LinesOf(Guid uid, Func<Guid, Unit?> baseUnitOf)
    {
        ArgumentNullException.ThrowIfNull(baseUnitOf);

        // Read the lines first and release the cursor before resolving the units.
        IReadOnlyList<(Guid ProductUid, long DeltaE6)> lines = this.Read(connection =>
        {
            List<(Guid ProductUid, long DeltaE6)> rows = [];
            SQLitePCL.sqlite3_stmt statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT product_uid, quantity_delta_e6\n"
                + "FROM adjustment_line\n"
                + "WHERE document_uid = ?1\n"
                + "ORDER BY line_no;");
            try
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    rows.Add((InventoryRead.Uid(statement, 0), SQLitePCL.raw.sqlite3_column_int64(statement, 1)));
                }
            }
            finally
            {
                SQLitePCL.raw.sqlite3_finalize(statement);
            }

            return rows;
        });

        // Lines whose product resolves to no unit are dropped, so this list can be shorter than
        // the line count that Document reports: three stored lines with one unresolved product
        // give two views, while the document still says 3.
        List<AdjustmentLineView> views = [];
        foreach ((Guid productUid, long deltaE6) in lines)
        {
            // A product whose base unit cannot be resolved is skipped.
            Unit? baseUnit = baseUnitOf(productUid);
            if (baseUnit is not null)
            {
                views.Add(new AdjustmentLineView(productUid, Quantity.FromScaledUnits(deltaE6, baseUnit)));
            }
        }

        return views;
    }

    /// <summary>
    /// The constructor arguments do not follow column order: the line count (column 7) comes before
    /// the reversed uid (column 6) and the reversal uid (column 8). Both uid columns can be NULL
    /// and so go through OptionalUid, and any change to DocumentColumns needs these indices updated
    /// too.
    /// </summary>
    private static AdjustmentDocumentView Document(SQLitePCL.sqlite3_stmt statement)
        => new(
            InventoryRead.Uid(statement, 0),
            SQLitePCL.raw.sqlite3_column_text(statement, 1).utf8_to_string(),
            InventoryRead.Uid(statement, 2),
            (MovementReason)SQLitePCL.raw.sqlite3_column_int(statement, 3),
            SQLitePCL.raw.sqlite3_column_text(statement, 4).utf8_to_string(),
            SecurityRowStamp.FromMicroseconds(SQLitePCL.raw.sqlite3_column_int64(statement, 5)),
            SQLitePCL.raw.sqlite3_column_int(statement, 7),
            InventoryRead.OptionalUid(statement, 6),
            InventoryRead.OptionalUid(statement, 8));

    /// <summary>
    /// Every query in the class goes through this one call to the writer's Read, which hands the
    /// work its connection.
    /// </summary>
    private TResult Read<TResult>(Func<DatastoreConnection, TResult> work)
        => this.writer.Read(work);
}

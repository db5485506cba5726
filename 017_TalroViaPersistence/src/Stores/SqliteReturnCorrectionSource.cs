/*
 * Gathers, for one return document, the facts already recorded against it: its session, any linked
 * exchange, any store-credit entry with direction 1, any replacing return and any void record. One
 * query run through the writer's read callback returns them as a single row, mapped into
 * StoredReturnFacts.
 */
using TalroVia.Application.Sales;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Reads return-correction facts against the immutable return row.
/// </summary>
public sealed class SqliteReturnCorrectionSource : IReturnCorrectionSource
{
    private readonly DatastoreWriter writer;

    /// <summary>
    /// Initializes a new instance of the <see cref="SqliteReturnCorrectionSource"/> class.
    /// </summary>
    /// <param name="writer">The writer.</param>
    public SqliteReturnCorrectionSource(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <summary>
    /// Reads stored return facts.
    /// </summary>
    /// <param name="returnUid">The return uid.</param>
    /// <returns>The stored facts.</returns>
    public StoredReturnFacts Read(Guid returnUid)
    {
        // Each fact comes from an EXISTS or scalar subquery keyed on d.uid, so a missing related
        // row yields 0 or NULL instead of losing the return row; NULL uids become Guid.Empty and
        // EXISTS results are compared to 1 to give booleans.
        return this.writer.Read(connection => CatalogRead.One(
            connection,
            """
            SELECT d.session_uid,
                   EXISTS (SELECT 1 FROM exchange_link WHERE exchange_link.return_uid = d.uid),
                   EXISTS (SELECT 1 FROM store_credit_entry
                            WHERE store_credit_entry.document_uid = d.uid AND store_credit_entry.direction = 1),
                   (SELECT replacement_return_uid FROM return_correction WHERE replaces_return_uid = d.uid),
                   (SELECT uid FROM return_void WHERE return_uid = d.uid)
              FROM return_document d
             WHERE d.uid = ?1;
            """,
            statement =>
            {
                // SQLite parameter indexes are one-based, so index 1 fills the ?1 placeholder in
                // the query.
                SecurityRowStamp.BindUid(statement, 1, returnUid);
            },
            statement => new StoredReturnFacts(
                CatalogRead.NullableUid(statement, 0) ?? Guid.Empty,
                raw.sqlite3_column_int(statement, 1) == 1,
                raw.sqlite3_column_int(statement, 2) == 1,
                CatalogRead.NullableUid(statement, 3) ?? Guid.Empty)
            {
                VoidedByUid = CatalogRead.NullableUid(statement, 4) ?? Guid.Empty,
            }));
    }
}

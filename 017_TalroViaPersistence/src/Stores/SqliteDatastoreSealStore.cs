/*
 * Tracks which business this datastore is sealed to, in one datastore_seal row with id 0.
 * RecordPending creates the row with no business, marking when setup began. Seal later binds a
 * business to it and reports one of three verdicts: newly sealed, already sealed to the same
 * business, or sealed to another. Writes go through the shared writer and block until they
 * complete. Seal's check and write run inside the same submitted operation.
 */
using TalroVia.Application.Onboarding.Access;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using System.Globalization;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// First-boot's datastore-to-business relation.
/// </summary>
public sealed class SqliteDatastoreSealStore : IDatastoreSealStore
{
    private readonly DatastoreWriter writer;

    /// <summary>
    /// Creates the store over the one serial datastore writer.
    /// </summary>
    public SqliteDatastoreSealStore(DatastoreWriter writer)
    {
        this.writer = writer ?? throw new ArgumentNullException(nameof(writer));
    }

    /// <inheritdoc />
    public DatastoreSeal? Read() => writer.Read(ReadInternal);

    /// <inheritdoc />
    public void RecordPending(DatastoreSealSource source, DateTimeOffset atUtc)
    {
        // DO NOTHING leaves an existing row untouched, so repeated calls keep the first source and
        // recorded time.
        writer.Submit(connection => Execute(
            connection,
            "INSERT INTO datastore_seal (id, business_id, source, recorded_at_utc, sealed_at_utc) " +
            "VALUES (0, NULL, ?1, ?2, NULL) ON CONFLICT (id) DO NOTHING;",
            statement =>
            {
                raw.sqlite3_bind_text(statement, 1, source.ToString());
                raw.sqlite3_bind_text(statement, 2, Instant(atUtc));
            })).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public DatastoreSealVerdict Seal(Guid businessId, DatastoreSealSource source, DateTimeOffset atUtc)
    {
        return writer.Submit(connection =>
        {
            // Reading inside the submitted operation means the check and the write below see the
            // same row state.
            var current = ReadInternal(connection)?.BusinessId;
            // Once a business is bound, the seal is never rewritten. Sealing B over A returns
            // SealedToAnotherBusiness and writes nothing.
            if (current is not null)
                return current == businessId ? DatastoreSealVerdict.AlreadySealedToThisBusiness : DatastoreSealVerdict.SealedToAnotherBusiness;

            // With no row, ?3 fills both timestamps. Over a pending row, recorded_at_utc keeps its
            // earlier value and only business, source and sealed time change. The WHERE clause
            // leaves an already-bound row alone.
            Execute(
                connection,
                "INSERT INTO datastore_seal (id, business_id, source, recorded_at_utc, sealed_at_utc)\n" +
                "VALUES (0, ?1, ?2, ?3, ?3)\n" +
                "ON CONFLICT (id) DO UPDATE SET\n" +
                "  business_id = excluded.business_id,\n" +
                "  source = excluded.source,\n" +
                "  sealed_at_utc = excluded.sealed_at_utc\n" +
                "WHERE business_id IS NULL;",
                statement =>
                {
                    // The Guid is stored in "D" form, which ReadInternal parses back with
                    // Guid.Parse.
                    raw.sqlite3_bind_text(statement, 1, businessId.ToString("D"));
                    raw.sqlite3_bind_text(statement, 2, source.ToString());
                    raw.sqlite3_bind_text(statement, 3, Instant(atUtc));
                });
            return DatastoreSealVerdict.Sealed;
        }).GetAwaiter().GetResult();
    }

    private static void Execute(DatastoreConnection connection, string sql, Action<sqlite3_stmt> bind)
    {
        // Shared by both writes: binds through the callback, requires SQLITE_DONE and finalizes
        // the statement whatever happens.
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            bind(statement);
            var step = raw.sqlite3_step(statement);
            if (step is not raw.SQLITE_DONE)
                throw SqliteCall.Failure(step, connection.Handle, "datastore_seal write");
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    private static DatastoreSeal? ReadInternal(DatastoreConnection connection)
    {
        var statement = SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT business_id, source, recorded_at_utc, sealed_at_utc FROM datastore_seal WHERE id = 0;");
        try
        {
            if (!SqliteCall.Step(statement, connection.Handle))
                return null;
            // A source name that matches no enum member (compared case-sensitively) falls back to
            // BusinessCreated instead of throwing.
            var source = raw.sqlite3_column_text(statement, 1).utf8_to_string();
            return new DatastoreSeal(
                raw.sqlite3_column_type(statement, 0) != raw.SQLITE_NULL
                    ? Guid.Parse(raw.sqlite3_column_text(statement, 0).utf8_to_string())
                    : null,
                Enum.GetNames<DatastoreSealSource>().Contains(source, StringComparer.Ordinal)
                    ? Enum.Parse<DatastoreSealSource>(source)
                    : DatastoreSealSource.BusinessCreated,
                Parse(raw.sqlite3_column_text(statement, 2).utf8_to_string()),
                raw.sqlite3_column_type(statement, 3) != raw.SQLITE_NULL
                    ? Parse(raw.sqlite3_column_text(statement, 3).utf8_to_string())
                    : null);
        }
        finally { raw.sqlite3_finalize(statement); }
    }

    /// <summary>
    /// RoundtripKind keeps the UTC offset that Instant wrote.
    /// </summary>
    private static DateTimeOffset Parse(string text) =>
        DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    private static string Instant(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
}

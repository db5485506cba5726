/*
 * Keeps one licence-binding row (id 0) holding the accepted business uid, the time management
 * began and the last judged standing. Each Record method sends one statement through Execute,
 * which submits it to the writer and blocks until the statement completes or throws.
 * RecordAccepted and RecordManaged can each create the row. RecordStanding only updates it, so it
 * changes nothing until one of them has run.
 */
using System.Globalization;
using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Engine;

using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Licence binding evidence in the datastore. Each mutation is one single-statement DML.
/// </summary>
[EditionFeature(Feature.MultiDevice)]
public sealed class SqliteLicenceBindingStore : ILicenceBindingStore
{
    private readonly DatastoreWriter writer;

    public SqliteLicenceBindingStore(DatastoreWriter writer) =>
        this.writer = writer ?? throw new ArgumentNullException(nameof(writer));

    public LicenceBinding? Read() =>
        writer.Read(ReadInternal);

    /// <summary>
    /// On conflict only business_uid may change, and only while it is still NULL. The first
    /// accepted business therefore sticks, and managed_since_utc keeps its first value.
    /// </summary>
    public void RecordAccepted(Guid businessUid, DateTimeOffset acceptedAt) => Execute(
        "INSERT INTO licence_binding (id, business_uid, managed_since_utc) VALUES (0, ?1, ?2)\nON CONFLICT(id) DO UPDATE SET business_uid = excluded.business_uid WHERE business_uid IS NULL;",
        statement =>
        {
            raw.sqlite3_bind_text(statement, 1, businessUid.ToString());
            raw.sqlite3_bind_text(statement, 2, Utc(acceptedAt));
        });

    /// <summary>
    /// If the row already exists, DO NOTHING leaves its time and business uid untouched.
    /// </summary>
    public void RecordManaged(DateTimeOffset since) => Execute(
        "INSERT INTO licence_binding (id, business_uid, managed_since_utc) VALUES (0, NULL, ?1) ON CONFLICT(id) DO NOTHING;",
        statement => raw.sqlite3_bind_text(statement, 1, Utc(since)));

    /// <summary>
    /// The enum is stored as its integer value, so renumbering members changes the meaning of
    /// stored rows. With no row, zero rows are updated and the step still returns DONE without
    /// error.
    /// </summary>
    public void RecordStanding(LicenceStandingKind standing, DateTimeOffset judgedAt) => Execute(
        "UPDATE licence_binding SET last_standing = ?1, last_standing_utc = ?2 WHERE id = 0;",
        statement =>
        {
            raw.sqlite3_bind_int(statement, 1, (int)standing);
            raw.sqlite3_bind_text(statement, 2, Utc(judgedAt));
        });

    /// <summary>
    /// The bind callback fills the parameters before the step. Anything other than DONE is turned
    /// into an exception.
    /// </summary>
    private void Execute(string sql, Action<sqlite3_stmt> bind) => writer.Submit(connection =>
    {
        var stmt = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            bind(stmt);
            // Fail loudly if the write does not actually land (e.g. busy): a silently
            // lost witness record is worse than an error.
            if (raw.sqlite3_step(stmt) != raw.SQLITE_DONE)
            {
                throw new InvalidOperationException("licence_binding write failed.");
            }
        }
        finally
        {
            raw.sqlite3_finalize(stmt);
        }
    }).GetAwaiter().GetResult();

    private static LicenceBinding? ReadInternal(DatastoreConnection connection)
    {
        var stmt = SqliteCall.PrepareForRead(connection.Handle, "SELECT business_uid, managed_since_utc, last_standing FROM licence_binding WHERE id = 0;");
        try
        {
            if (!SqliteCall.Step(stmt, connection.Handle))
            {
                return null;
            }
            // Casting an int to an enum does no range check, so an undefined stored number comes
            // back as is.
            var standing = raw.sqlite3_column_type(stmt, 2) == raw.SQLITE_NULL
                ? (LicenceStandingKind?)null
                : (LicenceStandingKind)raw.sqlite3_column_int(stmt, 2);
            // managed_since_utc is parsed without a NULL check because both inserts always supply
            // it. Malformed uid text makes Guid.Parse throw.
            return new LicenceBinding(
                raw.sqlite3_column_type(stmt, 0) == raw.SQLITE_NULL ? null : Guid.Parse(raw.sqlite3_column_text(stmt, 0).utf8_to_string()),
                DateTimeOffset.Parse(raw.sqlite3_column_text(stmt, 1).utf8_to_string(), CultureInfo.InvariantCulture),
                standing);
        }
        finally
        {
            raw.sqlite3_finalize(stmt);
        }
    }

    private static string Utc(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
}

/*
 * Keeps the edition a notice was last recorded for, and when, in two columns of the access_setup
 * row with id 0. Record updates that existing row through the writer and waits for it to finish.
 * Read returns a record only when both values are present and valid.
 */
using System.Globalization;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Access-owned edition-notice timestamp.
/// </summary>
public sealed class SqliteEditionNoticeStore : IEditionNoticeStore
{
    private readonly DatastoreWriter writer;

    /// <summary>
    /// Creates the store over the one serial datastore writer.
    /// </summary>
    public SqliteEditionNoticeStore(DatastoreWriter writer)
    {
        this.writer = writer ?? throw new ArgumentNullException(nameof(writer));
    }

    /// <inheritdoc />
    public EditionNoticeRecord? Read() => writer.Read(ReadInternal);

    /// <inheritdoc />
    public void Record(ProductEdition edition, DateTimeOffset atUtc)
    {
        // This is an UPDATE, not an insert, so if row 0 does not exist no rows change and the call
        // still succeeds.
        writer.Submit(connection =>
        {
            var statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "UPDATE access_setup SET edition_notice_edition = ?1, edition_notice_at_utc = ?2 WHERE id = 0;");
            try
            {
                // The edition is written as its enum name, which ReadInternal later matches
                // exactly.
                raw.sqlite3_bind_text(statement, 1, edition.ToString());
                raw.sqlite3_bind_text(
                    statement,
                    2,
                    atUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
                var step = raw.sqlite3_step(statement);
                if (step is not raw.SQLITE_DONE)
                    throw SqliteCall.Failure(step, connection.Handle, "access_setup edition notice write");
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }
        }).GetAwaiter().GetResult();
    }

    private static EditionNoticeRecord? ReadInternal(DatastoreConnection connection)
    {
        var statement = SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT edition_notice_edition, edition_notice_at_utc FROM access_setup WHERE id = 0;");
        try
        {
            if (!SqliteCall.Step(statement, connection.Handle))
                return null;
            // A half-filled pair counts as no notice, so either column being NULL returns null.
            if (raw.sqlite3_column_type(statement, 0) == raw.SQLITE_NULL || raw.sqlite3_column_type(statement, 1) == raw.SQLITE_NULL)
                return null;
            var edition = raw.sqlite3_column_text(statement, 0).utf8_to_string();
            var at = raw.sqlite3_column_text(statement, 1).utf8_to_string();
            // An unknown edition name or an unparsable timestamp also yields null instead of
            // throwing.
            return Enum.GetNames<ProductEdition>().Contains(edition, StringComparer.Ordinal)
                && DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
                ? new EditionNoticeRecord(Enum.Parse<ProductEdition>(edition), parsed)
                : null;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }
}

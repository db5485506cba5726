using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Licensing;

/// <summary>
/// The copy of the licence memory kept in the datastore: the single <c>licence_memory</c> row
/// (<c>id = 0</c>) holding the body as the licence memory wrote it and when it was written. It
/// travels with a copied or restored datastore, which is what makes it evidence.
/// </summary>
[EditionFeature(Feature.Licensing)]
public sealed class SqliteLicenceMemoryCopy : ILicenceMemoryCopy
{
    private readonly DatastoreWriter writer;
    private readonly Func<DateTimeOffset> now;

    /// <summary>The copy in the datastore behind <paramref name="writer"/>, stamped from <paramref name="now"/>.</summary>
    public SqliteLicenceMemoryCopy(DatastoreWriter writer, Func<DateTimeOffset> now)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(now);
        this.writer = writer;
        this.now = now;
    }

    /// <inheritdoc />
    public string Name => "database";

    /// <inheritdoc />
    public LicenceMemoryCopyAnswer Read()
    {
        try
        {
            var body = writer.Read(connection => CatalogRead.One(
                connection,
                "SELECT body FROM licence_memory WHERE id = 0;",
                bind: null,
                statement => raw.sqlite3_column_blob(statement, 0).ToArray()));
            return body is null
                ? new LicenceMemoryCopyAnswer(LicenceMemoryCopyStatus.Absent, null)
                : new LicenceMemoryCopyAnswer(LicenceMemoryCopyStatus.Readable, body);
        }
        catch (Exception failure) when (failure is SqliteOperationException or ObjectDisposedException)
        {
            return new LicenceMemoryCopyAnswer(LicenceMemoryCopyStatus.Unreadable, null);
        }
    }

    /// <inheritdoc />
    public bool Write(ReadOnlySpan<byte> body)
    {
        var bytes = body.ToArray();
        var writtenAt = SecurityRowStamp.ToMicroseconds(now());
        try
        {
            writer.Submit(connection => SecurityRowStamp.Execute(
                    connection,
                    """
                    INSERT INTO licence_memory (id, body, written_at_utc) VALUES (0, ?1, ?2)
                    ON CONFLICT (id) DO UPDATE SET body = excluded.body, written_at_utc = excluded.written_at_utc;
                    """,
                    statement =>
                    {
                        raw.sqlite3_bind_blob(statement, 1, bytes);
                        raw.sqlite3_bind_int64(statement, 2, writtenAt);
                    }))
                .GetAwaiter()
                .GetResult();
            return true;
        }
        catch (Exception failure) when (failure is SqliteOperationException or ObjectDisposedException)
        {
            return false;
        }
    }
}

using System.Runtime.CompilerServices;
using TalroVia.Application.Catalog;
using TalroVia.Core.Diagnostics;
using TalroVia.Persistence.Engine;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Product pictures live in their own SQLite file, beside but never inside
/// the main database.
///
/// Every picture is content addressed by the SHA-256 of its bytes and kept
/// exactly once. The table's sixteen-byte <c>uid</c> is derived from that
/// hash, so no row is ever minted and two machines holding the same picture
/// already agree on its key; <c>hash</c> is unique as well.
///
/// The file is a local cache: a file SQLite refuses as damaged is moved
/// aside and built again rather than failing every later read.
///
/// The row is strict. The storage class is a floor rather than a ceiling,
/// so without it a writer could store text where a picture belongs, or a
/// picture whose declared length is not its real one; the check constraints
/// move that rule down beside the data and apply it however the file was
/// reached.
/// </summary>
public sealed class ProductPictureFile : IDisposable
{
    /// <summary>
    /// Column order matches the table definition, so a reader that selects this list can read the
    /// columns in the order the schema declares them.
    /// </summary>
    internal const string Columns = "uid, hash, media_type, byte_length, data";

    /// <summary>
    /// IF NOT EXISTS lets this run on every open. A file that already exists keeps its table and
    /// its rows, and the statement only creates the table in a fresh or rebuilt file.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS product_image (
          uid         BLOB    NOT NULL PRIMARY KEY CHECK (length(uid) = 16),
          hash        TEXT    NOT NULL UNIQUE CHECK (length(hash) = 64),
          media_type  TEXT    NOT NULL CHECK (media_type IN ('image/png', 'image/jpeg')),
          byte_length INTEGER NOT NULL CHECK (byte_length BETWEEN 1 AND 60000),
          data        BLOB    NOT NULL CHECK (length(data) = byte_length)
        ) STRICT;
        """;

    private readonly string path;
    private readonly object gate = new();

    private DatastoreConnection? connection;
    private bool openFailureReported;
    private bool disposed;

    public ProductPictureFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        this.path = path;
    }

    /// <summary>The file's location.</summary>
    public string Path => path;

    /// <summary>
    /// The picture its hash names in one statement. <see langword="null"/>
    /// is the answer for a hash that names nothing, a malformed one, and one
    /// the file could not be read for, so a caller can treat every failure
    /// there as "that picture is not here" rather than as an exception.
    /// </summary>
    public StoredProductImage? Find(string hash)
    {
        // A malformed hash is answered before any lock or open, so it never opens the file and
        // never counts as a read failure.
        if (!ProductImageIdentity.IsHash(hash))
        {
            return null;
        }

        IReadOnlyList<(string mediaType, byte[] bytes)> rows = Read(
            connection => CatalogRead.Many(
                connection,
                "SELECT media_type, data FROM product_image WHERE hash = ?1;",
                statement => sqlite3_bind_text(statement, 1, hash),
                statement => (
                    sqlite3_column_text(statement, 0).utf8_to_string(),
                    sqlite3_column_blob(statement, 1).ToArray())),
            Array.Empty<(string, byte[])>());

        // Because hash is UNIQUE, one row is the only real hit. Zero rows, or a read that failed
        // and fell back to the empty array, both come out as null.
        return rows.Count == 1 ? new StoredProductImage(hash, rows[0].mediaType, rows[0].bytes) : null;
    }

    /// <summary>
    /// Hashes are checked before the file is touched. A failed read gives false, the same answer as
    /// a hash the file does not hold.
    /// </summary>
    public bool Contains(string hash) => ProductImageIdentity.IsHash(hash)
        && Read(
            connection => CatalogRead.Count(
                connection,
                "SELECT count(*) FROM product_image WHERE hash = ?1;",
                statement => sqlite3_bind_text(statement, 1, hash)) == 1,
            false);

    /// <summary>Every <c>(uid, hash)</c> the file holds, ordered by uid.</summary>
    public IReadOnlyList<(Guid uid, string hash)> Held() => Read(
        connection => CatalogRead.Many(
            connection,
            "SELECT uid, hash FROM product_image ORDER BY uid;",
            null,
            statement => (
                TalroVia.Core.Identity.Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
                sqlite3_column_text(statement, 1).utf8_to_string())),
        Array.Empty<(Guid, string)>());

    /// <summary>
    /// Keeps one picture unless its hash is already held, and reports
    /// whether this call added it.
    ///
    /// The uid is fixed by the hash rather than minted, so two machines that
    /// took in the same picture produce the very same row. A write this
    /// instance could not make fails loudly here: a caller asked to keep a
    /// picture must learn they could not rather than be told it was already
    /// there.
    ///
    /// A row whose uid is already taken is left exactly as it was.
    /// </summary>
    public bool Put(StoredProductImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // The stated hash must be recomputed from the bytes, so a row can never be stored under a
        // key its content does not produce. The 49152-byte cap sits below the schema's 60000
        // limit, so this refusal applies before the CHECK constraint would.
        if (!ProductImageIdentity.IsHash(image.Hash)
            || !string.Equals(
                ProductImageIdentity.Compute(image.Bytes),
                image.Hash,
                StringComparison.Ordinal)
            || image.Bytes.Length is > 49152 or 0
            || !ProductImageIdentity.IsStorableMediaType(image.MediaType))
        {
            throw new ArgumentException(
                "A stored picture must be within the stored bound and carry its own hash.",
                nameof(image));
        }

        lock (gate)
        {
            // Unlike reads, a write that cannot open the file throws. Returning false would read
            // as "already held".
            DatastoreConnection connection = Open()
                ?? throw new InvalidOperationException(
                    "The product picture file cannot be opened, so the picture cannot be kept.");

            try
            {
                SecurityRowStamp.Execute(
                    connection,
                    """
                    INSERT INTO product_image (uid, hash, media_type, byte_length, data)
                    VALUES (?1, ?2, ?3, ?4, ?5)
                    ON CONFLICT DO NOTHING;
                    """,
                    statement =>
                    {
                        // The uid comes from the hash, so inserting the same picture twice
                        // collides on both uid and hash. ON CONFLICT DO NOTHING then leaves the
                        // row as it was.
                        SecurityRowStamp.BindUid(statement, 1, ProductImageIdentity.UidOf(image.Hash));
                        sqlite3_bind_text(statement, 2, image.Hash);
                        sqlite3_bind_text(statement, 3, image.MediaType);
                        sqlite3_bind_int(statement, 4, image.Bytes.Length);
                        sqlite3_bind_blob(statement, 5, image.Bytes);
                    });

                // sqlite3_changes reports rows from this last statement only. It is 0 when the
                // conflict skipped the insert, and 1 when a new row was added.
                return sqlite3_changes(connection.Handle) > 0;
            }
            catch (SqliteOperationException failure)
            {
                throw new InvalidOperationException(
                    "The product picture file refused the picture.",
                    failure);
            }
        }
    }

    /// <summary>
    /// Keeps a run of pictures under one transaction and reports how many
    /// this call added.
    ///
    /// Each insert is the same idempotent one <see cref="Put"/> makes. Every
    /// picture is hashed and length-checked in full before the transaction
    /// opens, so a forged hash is refused ahead of any write rather than
    /// partway through.
    /// </summary>
    public int PutMany(IReadOnlyList<StoredProductImage> images)
    {
        ArgumentNullException.ThrowIfNull(images);

        // Every image is validated before BEGIN, so an invalid one throws with nothing written and
        // no transaction opened.
        foreach (StoredProductImage image in images)
        {
            ArgumentNullException.ThrowIfNull(image);

            if (!ProductImageIdentity.IsHash(image.Hash)
                || !string.Equals(
                    ProductImageIdentity.Compute(image.Bytes),
                    image.Hash,
                    StringComparison.Ordinal)
                || image.Bytes.Length is > 49152 or 0
                || !ProductImageIdentity.IsStorableMediaType(image.MediaType))
            {
                throw new ArgumentException(
                    "A stored picture must be within the stored bound and carry its own hash.",
                    nameof(images));
            }
        }

        // An empty list returns 0 without opening the file at all.
        if (images.Count == 0)
        {
            return 0;
        }

        lock (gate)
        {
            DatastoreConnection connection = Open()
                ?? throw new InvalidOperationException(
                    "The product picture file cannot be opened, so the pictures cannot be kept.");

            int kept = 0;

            try
            {
                // IMMEDIATE takes the write lock up front, so the batch cannot fail partway over
                // lock contention after some inserts have run.
                SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");

                try
                {
                    foreach (StoredProductImage image in images)
                    {
                        SecurityRowStamp.Execute(
                            connection,
                            """
                            INSERT INTO product_image (uid, hash, media_type, byte_length, data)
                            VALUES (?1, ?2, ?3, ?4, ?5)
                            ON CONFLICT DO NOTHING;
                            """,
                            statement =>
                            {
                                SecurityRowStamp.BindUid(statement, 1, ProductImageIdentity.UidOf(image.Hash));
                                sqlite3_bind_text(statement, 2, image.Hash);
                                sqlite3_bind_text(statement, 3, image.MediaType);
                                sqlite3_bind_int(statement, 4, image.Bytes.Length);
                                sqlite3_bind_blob(statement, 5, image.Bytes);
                            });

                        // Duplicates already in the file, or repeated within this batch, are
                        // skipped by the conflict clause and not counted. For example, three
                        // images of which one is already held give 2.
                        if (sqlite3_changes(connection.Handle) > 0)
                        {
                            kept++;
                        }
                    }

                    SqliteCall.Execute(connection.Handle, "COMMIT;");
                }
                catch
                {
                    // Any failure, SQLite or otherwise, rolls back the whole batch before
                    // rethrowing, so none of its inserts remain.
                    RollBack(connection);
                    throw;
                }
            }
            catch (SqliteOperationException failure)
            {
                throw new InvalidOperationException(
                    "The product picture file refused the pictures.",
                    failure);
            }

            return kept;
        }
    }

    private static void RollBack(DatastoreConnection connection)
    {
        try
        {
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
        }
        catch (SqliteOperationException)
        {
            // The transaction is closed by the failure itself in the common
            // case, and rolling back a closed one is the one step this
            // method exists not to make fatal - the insert already failed.
        }
    }

    /// <summary>
    /// All access goes through gate, which serializes use of the single shared connection. Any
    /// SQLite failure becomes the caller's fallback value and is not raised.
    /// </summary>
    internal TResult Read<TResult>(
        Func<DatastoreConnection, TResult> work,
        TResult fallback)
    {
        lock (gate)
        {
            DatastoreConnection? connection = Open();
            if (connection is null)
            {
                return fallback;
            }

            try
            {
                return work(connection);
            }
            catch (SqliteOperationException failure) when (IsNotADatabase(failure))
            {
                // Damage found on a cached connection: the handle is closed and the file moved
                // aside, so the next open builds it again.
                ReportOpenFailure(failure, "ProductPictureFile.Read.Damaged");
                connection.Dispose();
                this.connection = null;
                QuarantineDamagedFile();
                return fallback;
            }
            catch (SqliteOperationException)
            {
                return fallback;
            }
        }
    }

    /// <summary>
    /// Retires the connection. After it a read still returns its fallback
    /// and a write still says the file could not be opened - neither lazily
    /// reopens it behind the owner's back.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            // Setting disposed stops Open from creating a new connection later.
            disposed = true;
            connection?.Dispose();
            connection = null;
        }
    }

    /// <summary>
    /// Result codes 11 and 26 are SQLite's CORRUPT and NOTADB, the two refusals that mean the file
    /// itself is damaged.
    /// </summary>
    private static bool IsNotADatabase(SqliteOperationException failure) =>
        failure.ResultCode is SQLITE_CORRUPT or SQLITE_NOTADB;

    private DatastoreConnection? Open()
    {
        if (disposed)
        {
            return null;
        }

        // Once opened, the connection is cached and reused until Dispose.
        if (connection is not null)
        {
            return connection;
        }

        try
        {
            connection = OpenAndPrepare();
        }
        catch (SqliteOperationException failure) when (IsNotADatabase(failure))
        {
            // A damaged file: what this cache holds may be reacquired, so the
            // file is moved aside and rebuilt, and the damage is reported.
            ReportOpenFailure(failure, "ProductPictureFile.Open.Damaged");

            // If the damaged file cannot be moved aside, open gives up and returns null.
            // Rebuilding over it is never attempted.
            if (!QuarantineDamagedFile())
            {
                return null;
            }

            // Only one rebuild is tried per open. If it fails as well, that failure is reported
            // and null is returned.
            try
            {
                connection = OpenAndPrepare();
            }
            catch (Exception retryFailure) when (
                retryFailure is SqliteOperationException
                    or DatastorePragmaException
                    or IOException)
            {
                ReportOpenFailure(retryFailure, "ProductPictureFile.Open.Retry");
                connection = null;
            }
        }
        catch (Exception failure) when (
            failure is SqliteOperationException
                or DatastorePragmaException
                or IOException
                or UnauthorizedAccessException)
        {
            // The refusal is reported here, once, where it actually happens.
            ReportOpenFailure(failure, "ProductPictureFile.Open");
            connection = null;
        }

        return connection;
    }

    private void ReportOpenFailure(Exception failure, string source)
    {
        // Only the first open failure is ever reported. A file that keeps failing on every read
        // would otherwise flood the fault log.
        if (openFailureReported)
        {
            return;
        }

        openFailureReported = true;
        Faults.Report(failure, source);
    }

    private DatastoreConnection OpenAndPrepare()
    {
        string? directory = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            // The parent directory is created first, since SQLite will not create missing folders.
            Directory.CreateDirectory(directory);
        }

        DatastoreConnection opened = DatastoreConnection.Open(path, DatastoreRole.Writer);

        try
        {
            SqliteCall.Execute(opened.Handle, Schema);

            return opened;
        }
        catch
        {
            // If the schema step fails, the handle is closed here so a half-prepared connection is
            // never cached or leaked.
            opened.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Moves a file SQLite has refused out of the way rather than deleting
    /// it, so a person can still look at what was there. Its write-ahead
    /// companions are removed with it: they describe the file being
    /// replaced, and opening a fresh file beside the old log lets SQLite
    /// fold the two together.
    ///
    /// A quarantined file is allowed to accumulate a numbered copy each
    /// time.
    /// </summary>
    private bool QuarantineDamagedFile()
    {
        try
        {
            int suffix = 1;
            string destination;

            // The first free suffix is used. For example, with .corrupt-1 already taken, the file
            // moves to .corrupt-2.
            do
            {
                destination = FormattableString.Invariant(
                    $"{path}.corrupt-{suffix++}");
            } while (File.Exists(destination));

            File.Move(path, destination);

            foreach (string companion in new[] { path + "-wal", path + "-shm" })
            {
                if (File.Exists(companion))
                {
                    // A leftover -wal file would be replayed into the new file, so these
                    // companions are deleted, not kept.
                    File.Delete(companion);
                }
            }

            return true;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            Faults.Report(failure, "ProductPictureFile.QuarantineDamagedFile");
            return false;
        }
    }
}

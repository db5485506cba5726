/*
 * Serves product pictures from the picture files and moves legacy pictures out of the SQLite
 * datastore. There are two migration paths. Product rows that still hold an image blob are listed,
 * read, then adopted: the file is written and the blob is replaced by its hash. Rows in
 * product_image are listed, then moved: the file is written, read back, compared and only then
 * deleted. ReclaimFreePages can afterwards shrink the freed space. Writes go through writer.Submit
 * and block until the submitted work returns.
 */
using System;
using System.Collections.Generic;
using TalroVia.Application.Catalog;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The product's picture behind Catalog's IProductImageStore: pictures are kept in the
/// picture files, and legacy pictures still held in the product row or in the product_image
/// table are moved out of the datastore.
/// </summary>
public sealed class SqliteProductImageStore : IProductImageStore
{
    private readonly DatastoreWriter writer;
    private readonly ProductPictureFile pictures;

    public SqliteProductImageStore(DatastoreWriter writer, ProductPictureFile pictures)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(pictures);
        this.writer = writer;
        this.pictures = pictures;
    }

    /// <inheritdoc />
    public StoredProductImage? Find(string hash) => pictures.Find(hash);

    /// <inheritdoc />
    public IReadOnlyList<Guid> LegacyPictureProducts(int limit)
    {
        // A limit below 1 throws. Adopted rows drop out of the filter, so repeated calls walk
        // forward through the remaining legacy rows by uid.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        return writer.Read(connection => CatalogRead.Many(
            connection,
            "SELECT uid FROM product WHERE image IS NOT NULL AND image_hash IS NULL ORDER BY uid LIMIT ?1;",
            statement => raw.sqlite3_bind_int(statement, 1, limit),
            statement => SelectGuid(statement)));
    }

    /// <inheritdoc />
    public byte[]? ReadLegacy(Guid productUid)
    {
        var values = writer.Read(connection => CatalogRead.Many(
            connection,
            "SELECT image FROM product WHERE uid = ?1 AND image IS NOT NULL AND image_hash IS NULL;",
            statement => SecurityRowStamp.BindUid(statement, 1, productUid),
            statement => raw.sqlite3_column_blob(statement, 0).ToArray()));
        // Anything other than exactly one row gives null, for example when the product is already
        // adopted or has no picture.
        return values.Count == 1 ? values[0] : null;
    }

    /// <inheritdoc />
    public bool Adopt(Guid productUid, StoredProductImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Every check runs before any file is written. The hash must be well formed and equal the
        // hash recomputed from the bytes, the bytes may not exceed 49152, and the media type must
        // be storable.
        if (!ProductImageIdentity.IsHash(image.Hash)
            || !string.Equals(ProductImageIdentity.Compute(image.Bytes), image.Hash, StringComparison.Ordinal)
            || image.Bytes.Length > 49152
            || !ProductImageIdentity.IsStorableMediaType(image.MediaType))
        {
            throw new ArgumentException("An adopted picture must be within the stored bound and carry its own hash.", nameof(image));
        }
        // The file is durable BEFORE the row that can point at it commits;
        // an orphaned file is the harmless direction.
        pictures.Put(image);
        // The UPDATE repeats the legacy condition. A second Adopt for the same product therefore
        // changes no row and returns false, although the file Put has still run.
        return writer.Submit(connection =>
        {
            // PRAGMA secure_delete zeroes the freed row's old bytes, so the database itself
            // retains no recoverable copy past this statement.
            WithSecureDelete(
                connection,
                () => SecurityRowStamp.Execute(
                    connection,
                    "UPDATE product SET image_hash = ?2, image = NULL, image_media_type = ?3\nWHERE uid = ?1 AND image_hash IS NULL AND image IS NOT NULL;",
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, productUid);
                        raw.sqlite3_bind_text(statement, 2, image.Hash);
                        raw.sqlite3_bind_text(statement, 3, image.MediaType);
                    }));
            return raw.sqlite3_changes(connection.Handle) > 0;
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public IReadOnlyList<string> PicturesInDatastore(int limit)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        return writer.Read(connection => CatalogRead.Many(
            connection,
            "SELECT hash FROM product_image ORDER BY uid LIMIT ?1;",
            statement => raw.sqlite3_bind_int(statement, 1, limit),
            statement => raw.sqlite3_column_text(statement, 0).utf8_to_string()));
    }

    /// <inheritdoc />
    public bool MoveFromDatastore(string hash)
    {
        // An ill-formed hash returns false without opening a write.
        if (!ProductImageIdentity.IsHash(hash))
        {
            return false;
        }
        return writer.Submit(connection =>
        {
            var held = CatalogRead.Many(
                connection,
                "SELECT media_type, data FROM product_image WHERE hash = ?1;",
                statement => { raw.sqlite3_bind_text(statement, 1, hash); },
                statement => (Text: raw.sqlite3_column_text(statement, 0).utf8_to_string(), Bytes: raw.sqlite3_column_blob(statement, 1).ToArray()));
            // Zero rows, meaning already moved, or more than one row returns false and leaves the
            // datastore untouched.
            if (held.Count != 1)
            {
                return false;
            }
            var image = new StoredProductImage(hash, held[0].Text, held[0].Bytes);
            try
            {
                // Only ArgumentException and InvalidOperationException are reported and turned
                // into false; any other exception propagates out of Submit.
                pictures.Put(image);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
            {
                Faults.Report(exception, nameof(SqliteProductImageStore) + "." + nameof(MoveFromDatastore));
                return false;
            }
            // The row is deleted only if the file reads back with identical bytes; the media type
            // is not compared.
            var fromFile = pictures.Find(hash);
            if (fromFile is null || !fromFile.Bytes.AsSpan().SequenceEqual(image.Bytes))
            {
                return false;
            }
            WithSecureDelete(
                connection,
                () => SecurityRowStamp.Execute(
                    connection,
                    "DELETE FROM product_image WHERE hash = ?1;",
                    statement => raw.sqlite3_bind_text(statement, 1, hash)));
            return true;
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public int ReclaimFreePages(int maximumPages)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumPages, 1);
        return writer.Submit(connection =>
        {
            SqliteCall.Execute(connection.Handle, System.FormattableString.Invariant($"PRAGMA incremental_vacuum({maximumPages});"));
            return (int)(SqliteCall.ScalarInteger(connection.Handle, "PRAGMA freelist_count;") ?? 0L);
        }).GetAwaiter().GetResult();
    }

    private static void WithSecureDelete(DatastoreConnection connection, Action removal)
    {
        // The prior setting is read first so the finally block restores it even if the removal
        // throws. A missing value is treated as 0.
        long prior = SqliteCall.ScalarInteger(connection.Handle, "PRAGMA secure_delete;") ?? 0L;
        SqliteCall.Execute(connection.Handle, "PRAGMA secure_delete = ON;");
        try
        {
            removal();
        }
        finally
        {
            SqliteCall.Execute(connection.Handle, System.FormattableString.Invariant($"PRAGMA secure_delete = {prior};"));
        }
    }

    /// <summary>
    /// Uids are stored as blobs and decoded from column 0.
    /// </summary>
    private static Guid SelectGuid(sqlite3_stmt statement) => Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0));
}

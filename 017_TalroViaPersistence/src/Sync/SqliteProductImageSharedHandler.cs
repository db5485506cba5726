using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Catalog;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// The product picture, carried across the sync seam. A product's picture is referenced by the
/// product row's image_hash, so this side only supplies the picture bytes. The manifest lists only
/// the pictures some product on THIS centre names as its image_hash, never every picture file we
/// happen to hold. One table in the contract: product_image, keyed by its uid.
/// </summary>
[EditionFeature(Feature.ProductImage)]
public sealed class SqliteProductImageSharedHandler : ISharedEntityHandler
{
    /// <summary>
    /// Counts how many distinct image_hash values product rows reference right now, and how many of
    /// those a locally held picture fills. Total is every distinct hash some product row names,
    /// whether or not this centre holds its bytes; held is the part of that set already present.
    /// </summary>
    public static (int total, int held) CountReferenced(TalroVia.Persistence.Engine.DatastoreConnection connection, ProductPictureFile pictures)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(pictures);
        var referenced = CatalogRead.Many(
            connection,
            "SELECT DISTINCT image_hash FROM product WHERE image_hash IS NOT NULL;",
            null,
            statement => SQLitePCL.raw.sqlite3_column_text(statement, 0).utf8_to_string());
        // With no referenced hash the held pictures are never enumerated, so an empty catalogue
        // costs one query.
        if (referenced.Count == 0)
        {
            return (0, 0);
        }
        var held = new HashSet<string>();
        foreach (var hash in pictures.Held().Select(each => each.Item2))
        {
            held.Add(hash);
        }
        // Held counts only pictures whose hash some product row names; a held picture no product
        // references is not counted. With hashes A, B, C referenced and only B held locally, this
        // returns (3, 1).
        return (referenced.Count, referenced.Count(held.Contains));
    }

    private readonly TalroVia.Persistence.Engine.DatastoreConnection connection;
    private readonly ProductPictureFile pictures;

    public SqliteProductImageSharedHandler(TalroVia.Persistence.Engine.DatastoreConnection connection, ProductPictureFile pictures)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(pictures);
        this.connection = connection;
        this.pictures = pictures;
    }

    private static readonly SharedTable Image = new(
        "product_image",
        "uid",
        new[] { "uid", "hash", "media_type", "byte_length", "data" });

    /// <summary>
    /// The one table this handler carries: product_image, named by its own uid and the content
    /// hash it lives under.
    /// </summary>
    public static IReadOnlyList<SharedTable> CarriedTables { get; } = new[] { Image };

    public SharedEntityKind Kind => SharedEntityKind.ProductImage;

    public IReadOnlyList<SharedManifestEntry> Manifest()
    {
        return BuildManifest(connection, pictures);
    }

    public static IReadOnlyList<SharedManifestEntry> BuildManifest(TalroVia.Persistence.Engine.DatastoreConnection connection, ProductPictureFile pictures)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(pictures);
        // The set of hashes some product row on THIS centre currently names as its image_hash --
        // every distinct value, NULL excluded by the WHERE clause.
        var referenced = CatalogRead.Many(
            connection,
            "SELECT DISTINCT image_hash FROM product WHERE image_hash IS NOT NULL;",
            null,
            statement => SQLitePCL.raw.sqlite3_column_text(statement, 0).utf8_to_string());
        // Duplicate hashes collapse here, so each held picture is tested once against the set and
        // listed once in the manifest.
        var wanted = new HashSet<string>(referenced);
        var result = new List<SharedManifestEntry>();
        // A held picture is listed only when some product row names its hash. A referenced hash
        // that no held picture fills produces no entry, so the manifest never names bytes this
        // centre cannot supply.
        result.AddRange(
            pictures.Held()
                .Where(held => wanted.Contains(held.Item2))
                .Select(held => new SharedManifestEntry(SharedEntityKind.ProductImage, SharedEntityKey.ForUid(held.Item1), ProductImageIdentity.ManifestHashOf(held.Item2))));
        return result;
    }

    public IReadOnlyList<SharedRow> Read(IReadOnlyList<SharedEntityKey> keys)
    {
        return ReadRows(pictures, keys);
    }

    public static IReadOnlyList<SharedRow> ReadRows(ProductPictureFile pictures, IReadOnlyList<SharedEntityKey> keys)
    {
        ArgumentNullException.ThrowIfNull(pictures);
        ArgumentNullException.ThrowIfNull(keys);
        var result = new List<SharedRow>();
        foreach (var key in keys)
        {
            // A composite key cannot name a picture, so it is skipped and yields no row rather
            // than failing the whole read.
            if (key.IsComposite)
            {
                continue;
            }
            // Whatever bytes this centre holds for that uid, regardless of whether some product
            // row still names its hash.
            result.AddRange(pictures.Read<IReadOnlyList<SharedRow>>(
                c => CatalogRead.Many(
                    c,
                    "SELECT uid, hash, media_type, byte_length, data FROM product_image WHERE uid = ?1;",
                    statement => SecurityRowStamp.BindUid(statement, 1, key.Uid),
                    statement =>
                    {
                        var writer = new SharedRowCodec.Writer();
                        // The payload carries every column of the table in the declared order, and
                        // Write decodes it by those positions.
                        SharedTableRows.Encode(statement, Image.Columns.Count, writer);
                        // Column 1 is hash, so the row's manifest hash matches the one
                        // BuildManifest gives for the same picture.
                        var hash = SQLitePCL.raw.sqlite3_column_text(statement, 1).utf8_to_string();
                        return new SharedRow(
                            SharedEntityKind.ProductImage,
                            key,
                            ProductImageIdentity.ManifestHashOf(hash),
                            writer.ToArray());
                    }),
                Array.Empty<SharedRow>()));
        }
        return result;
    }

    public SharedRefusal? Write(SharedRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.Kind != Kind)
        {
            throw new InvalidOperationException($"A {row.Kind} row reached the product image handler.");
        }
        if (row.Key.IsComposite)
        {
            throw new InvalidOperationException("A picture is named by its uid, never by a composite key.");
        }
        var cells = SharedTableRows.Decode(new SharedRowCodec.Reader(row.Payload), Image.Columns.Count);
        // Cells are read positionally, in the carried column order.
        var hash = cells[1] as string ?? string.Empty;
        var mediaType = cells[2] as string ?? string.Empty;
        var bytes = cells[4] as byte[] ?? Array.Empty<byte>();
        // A row whose claimed uid disagrees with its content hash, or whose bytes disagree with
        // the length, media type or hash it carries, is refused.
        var consistent =
            ProductImageIdentity.IsHash(hash)
            && ProductImageIdentity.UidOf(hash) == row.Key.Uid
            && cells[0] is byte[] claimedUid
            && claimedUid.Length == 16
            && new Guid(claimedUid, bigEndian: true) == row.Key.Uid
            && bytes.Length > 0
            && bytes.Length <= 49152
            && cells[3] is long carriedLength
            && carriedLength == bytes.Length
            && ProductImageIdentity.IsStorableMediaType(mediaType)
            && string.Equals(ProductImageIdentity.MediaTypeOf(bytes), mediaType, StringComparison.Ordinal)
            && string.Equals(ProductImageIdentity.Compute(bytes), hash, StringComparison.Ordinal);
        if (!consistent)
        {
            // A refusal is returned rather than thrown, so one bad picture does not abort the rest
            // of the sync.
            return new SharedRefusal(
                Kind,
                row.Key.Uid,
                Guid.Empty,
                ProductImageIdentity.ForAudit(hash),
                SharedRefusalReason.ContentMismatch);
        }
        // Only the hash, media type and bytes are passed on; the carried uid and length were used
        // for checking and are not stored separately.
        pictures.Put(new StoredProductImage(hash, mediaType, bytes));
        return null;
    }
}

using TalroVia.Application.Catalog;
using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Interchange;

/// <summary>
/// Attaches a batch of catalog pictures in one serialized write transaction.
/// The batch shares one time stamp, so it reads as one event in the audit log.
/// The attach is conditional: an attach that lost a racing import to the
/// same product reports the skip instead of overwriting the peer's picture.
/// </summary>
[EditionFeature(Feature.PictureImport)]
public sealed class SqliteProductPictureBatchWriter : IProductPictureBatchWriter
{
    private readonly DatastoreWriter writer;
    private readonly ProductPictureFile pictures;
    private readonly SqliteProductStore products;
    private readonly InTransactionAudit audit;
    private readonly SecurityRowStamp stamp;
    private readonly Guid branchUid;
    private readonly int deviceOrdinal;

    /// <param name="deviceOrdinal">
    /// This device's ordinal in the fleet.
    /// </param>
    public SqliteProductPictureBatchWriter(
        DatastoreWriter writer,
        ProductPictureFile pictures,
        SqliteProductStore products,
        InTransactionAudit audit,
        IClock clock,
        Func<TalroVia.Core.Time.TimeConfidence> confidence,
        int deviceOrdinal,
        Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(pictures);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(audit);

        this.writer = writer;
        this.pictures = pictures;
        this.products = products;
        this.audit = audit;
        this.branchUid = branchUid;
        // Clock and confidence are handed straight to the stamp and are not null-checked here.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
        this.deviceOrdinal = deviceOrdinal;
    }

    /// <summary>
    /// The query returns at most one row because of LIMIT 1, so any registered device with an
    /// ordinal other than this one yields true.
    /// </summary>
    public bool OtherComputersRegistered() =>
        writer.Read(connection =>
            CatalogRead.Many(
                connection,
                "SELECT 1 FROM device WHERE ordinal <> ?1 LIMIT 1;",
                statement => raw.sqlite3_bind_int(statement, 1, deviceOrdinal),
                _ => true).Count > 0);

    public IReadOnlyList<PictureAttach> Write(
        Guid actorUid,
        Guid? registerUid,
        IReadOnlyList<PreparedProductPicture> batch)
    {
        ArgumentNullException.ThrowIfNull(batch);

        // An empty batch writes no files, takes no time stamp and opens no transaction.
        if (batch.Count == 0)
        {
            return [];
        }

        // Picture bytes live as files and are written before the transaction.
        pictures.PutMany([.. batch.Select(item => item.Image)]);

        // One stamp is taken for the whole batch, so every audit row in this transaction carries
        // the same time.
        var timestamps = stamp.Take();

        return writer.Submit(connection =>
        {
            // IMMEDIATE takes the write lock at BEGIN, so the re-checks in Attach cannot be
            // invalidated by another writer before COMMIT.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");

            try
            {
                var outcomes = new List<PictureAttach>(batch.Count);

                foreach (var item in batch)
                {
                    outcomes.Add(Attach(connection, actorUid, registerUid, item, timestamps));
                }

                SqliteCall.Execute(connection.Handle, "COMMIT;");
                // Every item gets exactly one outcome, in batch order, so callers can pair results
                // with inputs by index.
                return (IReadOnlyList<PictureAttach>)outcomes;
            }
            catch
            {
                // Any failure undoes every attach and audit row from this batch. The picture files
                // written before the transaction stay in place.
                TryRollback(connection);
                // The original exception is rethrown, so a failed rollback never hides it.
                throw;
            }
        }).GetAwaiter().GetResult();
    }

    private PictureAttach Attach(
        DatastoreConnection connection,
        Guid actorUid,
        Guid? registerUid,
        PreparedProductPicture item,
        TalroVia.Core.Time.DocumentTimestamps timestamps)
    {
        var product = products.FindOn(connection, item.ProductUid);

        if (product is null)
        {
            // Deleted between analysis and write: the picture has no owner.
            return PictureAttach.ProductMissing;
        }

        // A product already carrying a picture keeps it. A concurrent import
        // may have attached since analysis, so this is re-checked inside the
        // writer transaction, and the column change below is conditional too,
        // so a peer's picture is never lost.
        if (product.ImageHash.Length > 0 || (product.Image is not null && product.Image.Length > 0))
        {
            return PictureAttach.KeptOwn;
        }

        SecurityRowStamp.Execute(
            connection,
            """
            UPDATE product SET image_hash = ?2, image = NULL, image_media_type = ?3
            WHERE uid = ?1 AND image_hash IS NULL AND image IS NULL;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, item.ProductUid);
                raw.sqlite3_bind_text(statement, 2, item.Image.Hash);
                raw.sqlite3_bind_text(statement, 3, item.Image.MediaType);
            });

        // sqlite3_changes reports rows touched by the last statement on this handle, so zero means
        // the WHERE guard found a picture already present.
        if (raw.sqlite3_changes(connection.Handle) == 0)
        {
            // Improbable given the re-check above, but the conditional
            // UPDATE is the real protection; never overwrite a peer.
            return PictureAttach.KeptOwn;
        }

        // The audit row is written inside the same transaction as the UPDATE, so an attach is
        // never committed without its audit record.
        audit.Append(
            connection,
            new AuditEvent
            {
                Action = AuditAction.ProductEdited,
                EntityType = AuditEntityType.Product,
                EntityUid = item.ProductUid,
                ActorUid = actorUid,
                BeforeValue = AuditValue.FromText(ProductAuditShape.Render(product)),
                AfterValue = AuditValue.FromText(
                    ProductAuditShape.Render(product with { ImageHash = item.Image.Hash })
                    + ";source=picture_import"),
                BranchUid = branchUid,
                RegisterUid = registerUid,
            },
            timestamps);

        return PictureAttach.Attached;
    }

    private static void TryRollback(DatastoreConnection connection)
    {
        try
        {
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
        }
        catch (SqliteOperationException)
        {
            // A rollback can fail when the BEGIN itself never ran.
        }
    }
}

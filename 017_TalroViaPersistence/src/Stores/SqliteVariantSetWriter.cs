using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Catalog;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Writes generated variants as one set: each variant's product row, its coordinates, its copied
/// pack levels and its barcode land in one transaction, or none does. A family is written the same
/// way with its main product and its audit rows; a set that takes the parent's stock then hands
/// that stock to the variants through the adjustment service's distribution.
/// </summary>
public sealed class SqliteVariantSetWriter
{
    private readonly DatastoreWriter writer;
    private readonly SqliteProductStore products;
    private readonly SqlitePackLevelStore packLevels;
    private readonly IIdGenerator ids;
    private readonly Func<StockAdjustmentService> adjustments;
    private readonly InTransactionAudit audit;

    public SqliteVariantSetWriter(
        DatastoreWriter writer,
        SqliteProductStore products,
        SqlitePackLevelStore packLevels,
        IIdGenerator ids,
        Func<StockAdjustmentService> adjustments,
        InTransactionAudit audit)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(packLevels);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(adjustments);
        ArgumentNullException.ThrowIfNull(audit);
        this.writer = writer;
        this.products = products;
        this.packLevels = packLevels;
        this.ids = ids;
        this.adjustments = adjustments;
        this.audit = audit;
    }

    /// <summary>Writes every generated variant in one transaction.</summary>
    public void WriteAll(IReadOnlyList<GeneratedVariant> variants)
    {
        ArgumentNullException.ThrowIfNull(variants);
        InTransaction(connection =>
        {
            var timestamps = products.Stamp.Take();
            foreach (var variant in variants)
            {
                WriteVariant(connection, variant, timestamps);
            }
        });
        products.TermsCommitted();
    }

    /// <summary>
    /// Writes the variants, then hands the parent's stock at the split's location to them by their
    /// shares as one distribution.
    /// </summary>
    /// <exception cref="VariantStockSplitRefusedException">The distribution was refused; the variants stay written, the stock stays with the parent.</exception>
    public void WriteAllWithStock(VariantStockSplit split, IReadOnlyList<GeneratedVariant> variants)
    {
        ArgumentNullException.ThrowIfNull(split);
        WriteAll(variants);
        if (split.Shares.Count == 0)
        {
            return;
        }

        var distribution = new VariantStockDistribution(
            split.ParentUid,
            ids.NewId(),
            [.. split.Shares.Select(share => new VariantStockMove(split.LocationUid, null, share.VariantUid, share.Quantity))],
            []);
        var written = adjustments().DistributeToVariantsAsync(split.UserUid, split.RegisterUid, distribution)
            .GetAwaiter().GetResult();
        if (written.Verdict != VariantStockDistributionVerdict.Applied)
        {
            throw new VariantStockSplitRefusedException(FormattableString.Invariant(
                $"The parent's stock was not handed to its variants: {written.Verdict}."));
        }
    }

    /// <summary>Writes a family's main product, its variants and the family's audit rows in one transaction.</summary>
    public void WriteFamily(Product main, IReadOnlyList<GeneratedVariant> variants, IReadOnlyList<AuditEvent> events)
    {
        ArgumentNullException.ThrowIfNull(main);
        ArgumentNullException.ThrowIfNull(variants);
        ArgumentNullException.ThrowIfNull(events);
        InTransaction(connection =>
        {
            var timestamps = products.Stamp.Take();
            products.InsertOn(connection, main);
            foreach (var variant in variants)
            {
                WriteVariant(connection, variant, timestamps);
            }

            foreach (var auditEvent in events)
            {
                audit.Append(connection, auditEvent, timestamps);
            }
        });
        products.TermsCommitted();
    }

    private void WriteVariant(DatastoreConnection connection, GeneratedVariant variant, Core.Time.DocumentTimestamps timestamps)
    {
        products.InsertOn(connection, variant.Product);
        SqliteVariantStore.WriteCoordinates(connection, variant.Product.Uid, variant.Coordinates);
        if (variant.Levels.Count > 0)
        {
            packLevels.SaveOn(connection, variant.Levels, timestamps);
        }

        if (variant.Barcode is { } barcode)
        {
            SqliteBarcodeStore.InsertOn(connection, barcode, products.Stamp.DeviceOrdinal, SecurityRowStamp.ToMicroseconds(timestamps.OccurredAtUtc));
        }

        // Found by its name, option words and barcode like any other product.
        products.ReplaceTermsOn(connection, variant.Product.Uid);
    }

    private void InTransaction(Action<DatastoreConnection> work) => writer.Submit(connection =>
    {
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            work(connection);
            SqliteCall.Execute(connection.Handle, "COMMIT;");
        }
        catch
        {
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
            throw;
        }

        return 0;
    }).GetAwaiter().GetResult();
}

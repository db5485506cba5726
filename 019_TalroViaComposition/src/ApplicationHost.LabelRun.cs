using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Printing;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Features.Labels;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    /// <summary>
    /// Every device out of the pack that <paramref name="serialUids"/> names, the names sent in as written, each as
    /// one line at one copy. How the device-owning screens put their own piece onto the label run from Work With Labels.
    /// </summary>
    public IReadOnlyList<LabelRunSourceLine> LabelRunLinesOfDevices(IReadOnlyList<System.Guid> serialUids)
    {
        // A null list throws here; an empty list gives no lines.
        System.ArgumentNullException.ThrowIfNull(serialUids);
        var countryId = this.BusinessCountryOf();
        var lines = new List<LabelRunSourceLine>();
        // A uid named twice still yields one line, so a device never prints twice from one call.
        foreach (var uid in serialUids.Distinct())
        {
            var serial = this.SerialRecords.Find(uid);
            // Records that are gone or carry no serial number are skipped without a line, so the
            // result can be shorter than the list sent in.
            if (serial is not null && serial.SerialNo.Length > 0)
            {
                var fields = TalroVia.Domain.Inventory.UnitFactsCopy.Take(
                    serial.Condition, serial.BatteryHealthPercent, serial.BatteryCycleCount, serial.ConditionNote,
                    serial.Facts, countryId, serial.Codes);
                // Each device line is always one copy, with no batch and no pack, since a label
                // stands for a single unit.
                lines.Add(new LabelRunSourceLine(serial.ProductUid, 1, System.Guid.Empty, default, null,
                    new LabelDevice(
                        serial.Uid, serial.SerialNo, fields, serial.SellingPrice, serial.MinPrice)));
            }
        }
        return lines;
    }

    /// <summary>How far out of the pack each of the given products is packed, with its own codes.</summary>
    private Dictionary<System.Guid, IReadOnlyList<LabelLevel>> LabelLevelsOf(IReadOnlyCollection<System.Guid> productUids)
    {
        var levels = new Dictionary<System.Guid, IReadOnlyList<LabelLevel>>();
        var packLevels = this.PackLevels.ForProducts(productUids);
        // With no pack levels the barcode read is skipped and the map stays empty.
        if (packLevels.Count == 0) return levels;
        var barcodesByProduct = packLevels.Keys.ToDictionary(uid => uid, uid => this.Barcodes.ForProduct(uid));
        foreach (var (uid, productLevels) in packLevels)
        {
            // A product with levels but no barcodes still gets its levels, each built over an
            // empty code list.
            var barcodes = barcodesByProduct.TryGetValue(uid, out var found) ? found : [];
            levels[uid] = [.. productLevels.Select(level => LabelLevel.Of(level, barcodes))];
        }
        return levels;
    }

    /// <summary>A composer for the designed shelf label, over this run's services.</summary>
    public DesignedLabelComposer NewDesignedLabelComposer()
    {
        var logo = this.BusinessProfiles.Read()?.Logo;
        return new DesignedLabelComposer(
            this.InterfaceLanguages,
            this.FormatterNow(),
            new LabelTextMetrics(),
            new TalroVia.Adapters.Hardware.Labels.ZxingLabelQrEncoder(),
            null,
            dots => ReceiptLogo.Render(logo ?? [], dots));
    }

    /// <summary>
    /// Goods receipts, the newest first up to <paramref name="recent"/>, each one a head choice its every line
    /// counts as. Voided receipts are left out.
    /// </summary>
    public IReadOnlyList<LabelRunSourceDocument> LabelRunGoodsReceived(int recent = 5)
    {
        var documents = new List<LabelRunSourceDocument>();
        var purchases = this.GoodsReceiptReads.List(new TalroVia.Application.Procurement.GoodsReceiptQuery
        {
            Limit = System.Math.Clamp(recent * 4, 1, LabelSourceChoices),
        }).Items;
        documents.AddRange(purchases
            .Where(row => !row.IsVoided)
            .Take(recent)
            .Select(row => new LabelRunSourceDocument(
                row.ReceiptUid,
                LabelRunSourceDocumentKind.Receipt,
                row.DocumentNumber,
                row.SupplierName,
                row.ReceivedAtUtc,
                row.LineCount)));
        return [.. documents];
    }

    /// <summary>
    /// The closed stock counts, the newest first up to <paramref name="recent"/>, each one a head choice its
    /// every line counts as.
    /// </summary>
    public IReadOnlyList<LabelRunSourceDocument> LabelRunCounts(int recent = 5)
    {
        var documents = new List<LabelRunSourceDocument>();
        // As with goods receipts, four times the wanted number is read so that open counts can be
        // dropped; the bound here is LabelSourceChoices.
        var counts = this.StockCounts.List(System.Math.Clamp(recent * 4, 1, LabelSourceChoices));
        documents.AddRange(counts
            .Where(count => count.Status == TalroVia.Domain.Inventory.StockCountStatus.Applied)
            .Take(recent)
            .Select(count => new LabelRunSourceDocument(
                count.Uid,
                LabelRunSourceDocumentKind.StockCount,
                count.DocumentNumber,
                count.Name,
                new DateTimeOffset(count.BusinessDay.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero),
                count.Sheet.Count)));
        return [.. documents];
    }

    /// <summary>
    /// A purchase’s own lines; none when the receipt is gone or voided.
    /// </summary>
    public IReadOnlyList<LabelRunSourceLine> LabelRunLinesOfGoodsReceived(System.Guid receiptUid)
    {
        var receipt = this.GoodsReceiptReads.Find(receiptUid);
        if (receipt is null || receipt.Voided is not null)
        {
            return [];
        }

        var lines = new List<LabelRunSourceLine>();
        // Lines whose copies come to zero or less are dropped; a line with no batch carries
        // Guid.Empty.
        lines.AddRange(receipt.Lines
            .Select(line => new LabelRunSourceLine(line.ProductUid, this.LabelCopies(line.ProductUid, line.Quantity.ToDecimal()), line.BatchUid ?? System.Guid.Empty))
            .Where(line => line.Copies > 0));
        return this.LabelWithDeviceUnits(lines, receiptUid);
    }

    /// <summary>
    /// A stock count’s own lines, one per product it counted, the counted quantity read as written;
    /// none when the count is gone.
    /// </summary>
    public IReadOnlyList<LabelRunSourceLine> LabelRunLinesOfCount(System.Guid countUid)
    {
        var count = this.StockCounts.Find(countUid);
        if (count is null)
        {
            return [];
        }

        var lines = new List<LabelRunSourceLine>();
        // Sheet lines with no product are skipped, and an uncounted line reads as zero and so is
        // dropped.
        lines.AddRange(count.Sheet
            .Where(line => line.ProductUid != System.Guid.Empty)
            .Select(line => new LabelRunSourceLine(line.ProductUid, this.LabelCopies(line.ProductUid, line.Counted?.ToDecimal() ?? 0m)))
            .Where(line => line.Copies > 0));
        return this.LabelWithDeviceUnits(lines);
    }

    /// <summary>A counted quantity read as a whole number of labels, rounded upward.</summary>
    private static int Copies(decimal quantity)
    {
        // Zero and negative quantities give no labels; any fraction rounds up, so 2.1 becomes 3
        // and 0.01 becomes 1.
        return quantity <= 0m ? 0 : (int)System.Math.Ceiling(quantity);
    }
}

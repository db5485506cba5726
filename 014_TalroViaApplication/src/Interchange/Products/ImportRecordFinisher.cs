using System.Globalization;
using System.Security.Cryptography;
using System.Text;

using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Completes one recorded import: the record's outcome together with any
/// brought-in opening stock. Stock that could not be booked is reported as
/// failed rows.
/// </summary>
[EditionFeature(Feature.ProductsBasic)]
internal static class ImportRecordFinisher
{
    /// <summary>
    /// Whether the opening stock exceeds what the acting clerk may bring in alone.
    /// An import's value is the products at their unit cost; a selection with no
    /// cost at all values at zero and is never refused.
    /// </summary>
    internal static bool StockExceedsCeiling(UserActor actor, ImportSelection selection)
    {
        var value = 0m;
        foreach (var unit in selection.WriteUnits)
        {
            if (unit.OpeningQuantity > 0 && unit.Product.Cost is { } cost)
            {
                value += unit.OpeningQuantity * cost;
            }
        }

        // A zero or negative total, such as products with no cost or no opening quantity, never
        // needs a limit check.
        if (value <= 0) return false;

        // A seat that carries no limits holds no inventory-adjustment limit.
        var limits = actor.Permissions as IPermissionLimits;
        var limit = limits?.LimitFor(Permissions.InventoryAdjust) ?? PermissionLimit.NotHeld;
        // Scale the value by 10000 and round away from zero so the limit is compared in whole
        // units: a value of 12.34565 becomes 123457.
        return !limit.Permits((long)Math.Round(value * 10000m, MidpointRounding.AwayFromZero));
    }

    internal static async Task<(ImportRecordSummary Record, ProductImportResult Result)> CompleteRecordAsync(
        IImportCommit commit, UserActor actor, Guid? ownRegisterUid, ImportSnapshot snapshot,
        BeganImportRecord began, ProductImportExecution run)
    {
        var result = run.Result;
        var pending = run.PendingStock;

        var written = run.Written ?? new Dictionary<int, Guid>();
        var productUids = written.Values.ToArray();
        // The stock seed is taken from the record id, so completing the same record twice gives
        // the same key.
        var commitment = await commit.CompleteAsync(new CompleteImportRecord(
            began.RecordUid, actor.UserUid, ownRegisterUid, snapshot.DefaultLocationUid,
            productUids, result.Created, result.LeftOut + result.Duplicates, result.Failures.Count,
            [.. pending.Select(each => new OpeningStockLine(each.ProductUid, each.Quantity))],
            Links: [],
            null,
            StockKey: ImportRecordFinisher.StockKeyOf(began.RecordUid),
            Levels: null)).ConfigureAwait(false);

        // With no opening stock the commit's stock verdict is not read, so the result goes back
        // unchanged.
        if (pending.Count == 0) return (commitment.Record, result);

        if (commitment.StockVerdict == AdjustmentVerdict.Applied)
        {
            return (commitment.Record, result with { OpeningStockRows = pending.Count });
        }

        // Any verdict other than Applied books none of the pending stock, so every pending line is
        // added as a failed row after the existing failures.
        var failures = new List<ImportWriteFailure>(result.Failures);
        failures.AddRange(pending.Select(each =>
            new ImportWriteFailure(each.Line, "import.write.opening-failed", true)));
        return (commitment.Record, result with { Failures = failures });
    }

    /// <summary>
    /// A stable seed for an import's opening-stock key, derived from its record.
    /// </summary>
    internal static Guid StockKeyOf(Guid recordUid)
    {
        var hash = SHA256.HashData(
            Encoding.UTF8.GetBytes("import-record-stock:" + recordUid.ToString("N", CultureInfo.InvariantCulture)));
        // Only the first 16 of the 32 hash bytes are used; the same record id always gives the
        // same Guid.
        return new Guid(hash.AsSpan(0, 16));
    }
}

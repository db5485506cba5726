using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Catalog;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>Which product a scan resolved to, and the pack level it named, if any.</summary>
[EditionFeature(Feature.StockCount)]
public readonly record struct CountScanTarget(Guid ProductUid, PackLevel? Pack);

/// <summary>
/// What one submitted code did, for the scan-to-count page to show.
/// </summary>
/// <remarks>
/// Immutable: <c>Choices</c> is a read-only list, so what the page is handed can't be
/// changed under it by another caller.
/// </remarks>
[EditionFeature(Feature.StockCount)]
public readonly record struct CountScanResult(
    CountScanVerdict Verdict,
    Guid ProductUid,
    string ProductName,
    Quantity? Counted)
{
    private readonly IReadOnlyList<CountBatchChoice>? choices;

    /// <summary>The batches of a moved product, when <see cref="Verdict"/> is <see cref="CountScanVerdict.NeedsBatch"/>.</summary>
    public IReadOnlyList<CountBatchChoice> Choices
    {
        // A default struct or one built without Choices never hands out null; callers can
        // enumerate without checking.
        get => choices ?? Array.Empty<CountBatchChoice>();
        init => choices = value;
    }

    /// <summary>The pack level the scan resolved at, when there is one.</summary>
    public PackLevel? Pack { get; init; }

    /// <summary>A refusal that names nothing, because nothing resolved.</summary>
    public static CountScanResult Refused(CountScanVerdict verdict, string productName = "") =>
        new(verdict, Guid.Empty, productName, null);

    /// <summary><c>true</c> only when something was recorded.</summary>
    public bool Recorded => Verdict == CountScanVerdict.Recorded;
}

/// <summary>
/// Routes a scanned barcode into the open stock-count sheet.
/// </summary>
/// <remarks>
/// <para>
/// It resolves the code the way an ordinary lookup does, then by SKU. What it adds is the
/// accumulation rule, which is what a counter at a pallet expects: scanning the same item
/// twice moves one more unit onto the line rather than replacing it, so a box of twelve
/// identical tins is twelve scans, not one.
/// </para>
/// </remarks>
[EditionFeature(Feature.StockCount)]
public sealed class CountEntryRouter
{
    private readonly BarcodeLookupOperation barcodes;
    private readonly IProductStore products;
    private readonly IStockCountStore counts;
    private readonly IStockedProductQuery stocked;
    private readonly Func<UserActor?> actors;
    private readonly GtinFormLookupOperation? gtinForms;

    /// <summary>Initializes the router.</summary>
    /// <param name="gtinForms">
    /// The cross-form reconciler, so a barcode carrying a known product in another retail
    /// GTIN form (a bare UPC-A against a catalogued GTIN-13, or the reverse) is still counted.
    /// Optional: when omitted the lookup is the exact code only.
    /// </param>
    public CountEntryRouter(
        BarcodeLookupOperation barcodes,
        IProductStore products,
        IStockCountStore counts,
        IStockedProductQuery stocked,
        Func<UserActor?> actors,
        GtinFormLookupOperation? gtinForms = null)
    {
        ArgumentNullException.ThrowIfNull(barcodes);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(stocked);
        ArgumentNullException.ThrowIfNull(actors);
        this.barcodes = barcodes;
        this.products = products;
        this.counts = counts;
        this.stocked = stocked;
        this.actors = actors;
        this.gtinForms = gtinForms;
    }

    /// <summary>
    /// Resolves one scanned code and records it on the sheet.
    /// </summary>
    /// <param name="countUid">The sheet the scan is for.</param>
    /// <param name="text">The scanned code.</param>
    /// <param name="accumulate">Add onto an existing line rather than replacing it.</param>
    /// <param name="quantity">
    /// The recorded quantity when the caller has already resolved it, as the scan-to-count page
    /// does for a barcode that is really a weighed-product label, whose label carries the net
    /// weight to capture. Taken over the resolved pack.
    /// </param>
    public CountScanResult Submit(Guid countUid, string text, bool accumulate = true, Quantity? quantity = null, Guid? batchUid = null)
    {
        // Scanners often add trailing whitespace or line ends; trimming lets them match, and a
        // null or blank scan is Ignored before any sheet or actor is read.
        var code = (text ?? string.Empty).Trim();
        if (code.Length == 0)
        {
            return CountScanResult.Refused(CountScanVerdict.Ignored);
        }

        // Checked before the actor so a closed sheet reports NoOpenSheet whoever scans.
        var sheet = counts.Find(countUid);
        if (sheet is null || !sheet.IsOpen)
        {
            return CountScanResult.Refused(CountScanVerdict.NoOpenSheet);
        }

        var actor = actors();
        if (actor is null)
        {
            return CountScanResult.Refused(CountScanVerdict.Unavailable);
        }

        // Every outcome of this call is reported as a plain verdict; an actor the guard turns away
        // gets Unavailable, the same verdict as having no actor at all.
        var (authorized, resolved, productUid, multiplier, pack) = Look(actor, code, collapseRepeatedScan: true);
        if (!authorized)
        {
            return CountScanResult.Refused(CountScanVerdict.Unavailable);
        }

        if (!resolved)
        {
            return CountScanResult.Refused(CountScanVerdict.Unresolved);
        }

        return RecordFor(sheet, actor, productUid, multiplier, pack, accumulate, quantity, batchUid);
    }

    /// <summary>
    /// Records an already-resolved product onto the sheet.
    /// </summary>
    /// <remarks>
    /// For the count page, which scans by name as well as by barcode and so arrives with a
    /// product uid rather than text. Everything <see cref="Submit"/> does afterward is here.
    /// </remarks>
    public CountScanResult SubmitProduct(
        Guid countUid,
        Guid productUid,
        bool accumulate = true,
        Quantity? quantity = null,
        Guid? batchUid = null)
    {
        // An empty uid can name no product, so it is Ignored like an empty code.
        if (productUid == Guid.Empty)
        {
            return CountScanResult.Refused(CountScanVerdict.Ignored);
        }

        var sheet = counts.Find(countUid);
        if (sheet is null || !sheet.IsOpen)
        {
            return CountScanResult.Refused(CountScanVerdict.NoOpenSheet);
        }

        var actor = actors();
        if (actor is null)
        {
            return CountScanResult.Refused(CountScanVerdict.Unavailable);
        }

        // One each: a product arriving by uid is a name tap, which carries no barcode to
        // weigh or to read as a pack.
        return RecordFor(sheet, actor, productUid, 1, null, accumulate, quantity, batchUid);
    }

    /// <summary>
    /// Resolves and records one scanned product against a sheet.
    /// </summary>
    /// <remarks>
    /// The one place that works out which line a product is on and what the counter meant
    /// by it, so the barcode path and the picked-product path cannot drift apart.
    /// <para>
    /// <paramref name="pack"/> is the level the scan resolved at (a case, a box, a pallet) when
    /// there is one: one of it is converted to the product's base unit by
    /// <see cref="PackConversion"/>, so a box of 12 records 12 units rather than 1.
    /// </para>
    /// </remarks>
    private CountScanResult RecordFor(
        StockCount sheet,
        UserActor actor,
        Guid productUid,
        int multiplier,
        PackLevel? pack,
        bool accumulate,
        Quantity? quantity,
        Guid? batchUid)
    {
        var sheetUid = sheet.Uid;
        var lines = sheet.Sheet.Where(each => each.ProductUid == productUid).ToArray();

        // Several lines for one product: the same product on the sheet for different
        // batches of stock. The scan cannot say which is meant, so it does not guess: it
        // names the batches the page can be asked about, and is asked again with the one
        // the counter picks.
        var chosen = lines.Length > 1 && batchUid is not null
            ? lines.FirstOrDefault(each => each.BatchUid == batchUid)
            : null;

        // Reached with two or more lines and either no batch uid or one that matches none of them,
        // so an unknown batch asks again rather than recording on an arbitrary line.
        if (lines.Length > 1 && chosen is null)
        {
            // Refused leaves ProductUid empty, so the with-expression puts the product back for
            // the page to resubmit with the chosen batch.
            var needsBatch = CountScanResult.Refused(
                CountScanVerdict.NeedsBatch,
                products.Find(productUid)?.Name ?? string.Empty) with
            {
                ProductUid = productUid,
                Choices = [.. lines.Select(each => new CountBatchChoice(each.BatchUid, each.BatchLabel))],
            };
            return needsBatch;
        }

        // With exactly one line the batch argument is not consulted, so a stale or unknown batch
        // uid still records onto that one line. With no lines, found stays null and the scan is
        // OutOfScope.
        var found = chosen ?? (lines.Length == 1 ? lines[0] : null);

        if (found is null)
        {
            return CountScanResult.Refused(CountScanVerdict.OutOfScope, products.Find(productUid)?.Name ?? string.Empty);
        }

        var stocks = stocked.Find(productUid);
        // The stocked product's base unit first; the line's own unit is the fallback for a
        // product that is not stocked.
        var unit = stocks?.BaseUnit ?? found.Expected.Unit;

        Quantity recorded = default;
        // A caller-supplied quantity wins over both pack and multiplier, so a weighed label
        // records its net weight even when the code also resolved to a pack.
        if (quantity is not null)
        {
            recorded = quantity.Value;
        }
        else if (pack is not null)
        {
            // One of the named pack is what the scan counts, converted from the product's
            // own unit when it is known.
            if (!PackConversion.TryToBase(1m, pack, stocks?.ProductUnit ?? unit, out recorded))
            {
                return CountScanResult.Refused(CountScanVerdict.Unavailable, found.ProductName);
            }
        }
        else
        {
            // No pack and no quantity: the barcode's multiplier in the base unit, e.g. a
            // multiplier of 6 records 6 units; Look never returns less than 1.
            recorded = Quantity.FromDecimal(multiplier, unit);
        }

        // Record onto the sheet's own line: the resolved product and, when there is one, the
        // line's batch.
        if (!counts.Record(new CountEntry(sheetUid, productUid, recorded, actor.UserUid, accumulate, found.BatchUid)))
        {
            return CountScanResult.Refused(CountScanVerdict.NoOpenSheet, found.ProductName);
        }

        // The sheet is read again so the page sees the line's running total after accumulation,
        // not just this scan's amount. Matching on batch as well keeps it to the line just
        // written.
        var after = counts.Find(sheetUid);
        var totalNow = after?.Sheet.FirstOrDefault(each =>
            each.ProductUid == productUid && each.BatchUid == found.BatchUid)?.Counted;

        return new CountScanResult(
            CountScanVerdict.Recorded,
            productUid,
            found.ProductName,
            totalNow)
        { Pack = pack };
    }

    /// <summary>
    /// Works out which product a code refers to, without recording anything.
    /// </summary>
    /// <remarks>
    /// Resolving here, rather than inside <see cref="Submit"/>, keeps the two from
    /// disagreeing about which product a barcode refers to.
    /// </remarks>
    public Guid? Resolve(UserActor actor, string code)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // No collapse here, unlike Submit and ResolveScan, so a repeated scan that only resolves
        // collapsed returns null.
        var (authorized, resolved, productUid, _, _) = Look(actor, (code ?? string.Empty).Trim());
        return authorized && resolved ? productUid : null;
    }

    /// <summary>
    /// Resolves a scan to its product and pack, without recording anything.
    /// </summary>
    /// <remarks>
    /// For a caller that collects rows and records them later: it needs the pack, so each
    /// row counts the units the scan meant.
    /// </remarks>
    public CountScanTarget? ResolveScan(UserActor actor, string code)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Uses the same collapse as Submit so a row resolved now and recorded later lands on the
        // same product and pack.
        var (authorized, resolved, productUid, _, pack) = Look(actor, (code ?? string.Empty).Trim(), collapseRepeatedScan: true);
        return authorized && resolved ? new CountScanTarget(productUid, pack) : null;
    }

    /// <summary>
    /// Resolves a scanned code once, under the caller's guard.
    /// </summary>
    /// <returns>
    /// Whether the lookup was authorized, whether it resolved, and the product uid, quantity
    /// multiplier and pack level it resolved to.
    /// </returns>
    private (bool Authorized, bool Resolved, Guid ProductUid, int Multiplier, PackLevel? Pack) Look(UserActor actor, string code, bool collapseRepeatedScan = false)
    {
        // Routed through the shared lookup operation, whose guard decides whether the actor
        // may look the code up at all.
        var outcome = barcodes.InvokeAsync(actor, code).GetAwaiter().GetResult();
        // A lookup the guard did not execute stops everything, including the SKU and
        // collapsed-code fallbacks, so a refused actor is never resolved through another route.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return (false, false, Guid.Empty, 1, null);
        }

        if (outcome.Result!.Found)
        {
            return (
                true,
                true,
                outcome.Result.Product!.Value.Uid,
                Math.Max(1, outcome.Result.QuantityMultiplier),
                outcome.Result.Pack);
        }

        // The operation finds by barcode only, so a code that is a product's SKU is tried next.
        var bySku = products.FindBySku(code);
        if (bySku is not null)
        {
            return (true, true, bySku.Uid, 1, null);
        }

        // A code that did not resolve whole may be a repeated scan; its collapsed form is
        // tried as a barcode and then as a SKU.
        if (collapseRepeatedScan && RepeatedScanCode.TryCollapse(code, out var collapsed))
        {
            var retryBarcodes = barcodes.InvokeAsync(actor, collapsed).GetAwaiter().GetResult();
            // A refused retry is treated as not found rather than unauthorized, since the first
            // lookup was already authorized.
            if (retryBarcodes.Verdict == GuardVerdict.Executed && retryBarcodes.Result!.Found)
            {
                return (
                    true,
                    true,
                    retryBarcodes.Result.Product!.Value.Uid,
                    Math.Max(1, retryBarcodes.Result.QuantityMultiplier),
                    retryBarcodes.Result.Pack);
            }

            var retryBySku = products.FindBySku(collapsed);
            if (retryBySku is not null)
            {
                return (true, true, retryBySku.Uid, 1, null);
            }
        }

        // Cross-form reconciliation: a catalogued GTIN in another retail form resolves to its
        // product. Only when no exact code matched.
        if (gtinForms is not null && GtinForms.IsGtin(code))
        {
            var resolution = gtinForms.InvokeAsync(actor, code).GetAwaiter().GetResult();
            if (resolution.Verdict == GuardVerdict.Executed
                && resolution.Result!.Outcome == GtinFormOutcome.One)
            {
                var barcode = resolution.Result.Barcode;
                return (true, true, barcode!.Product!.Value.Uid, Math.Max(1, barcode.QuantityMultiplier), barcode.Pack);
            }
        }

        // Authorized but unresolved, so callers can tell Unresolved apart from Unavailable.
        return (true, false, Guid.Empty, 1, null);
    }
}

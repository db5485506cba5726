using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Application.Catalog;
using TalroVia.Presentation.Features.Labels;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    /// <summary>
    /// The stock the human named a source of. The badge counts come from <see cref="ILabelRunReads.StockOf"/> —
    /// one stock record per product at the location. Loaded on the sellable location and, by a
    /// category or supplier’s name, those products, the per-product copies read with each of its units’ own
    /// factor. <see langword="null"/> without the inventory-view permission or a sellable location.
    /// </summary>
    public BarcodeLabelsStockSource NewLabelStockSource()
    {
        // Returns null despite the non-nullable return type, so callers must check for null.
        if (!this.Permissions.Has(TalroVia.Application.Security.Permissions.InventoryView))
        {
            return null!;
        }
        var location = this.SellableLocationOrNone();
        if (location is null)
        {
            return null!;
        }
        // The location is captured once so that both callbacks read the same location for the life
        // of the source.
        var heldAt = location.Value;
        return new BarcodeLabelsStockSource(
            this.Locations.Find(heldAt)?.Name ?? string.Empty,
            (categoryUid, supplierUid) => this.LabelRunLinesOfStock(heldAt, categoryUid, supplierUid),
            productUids => this.LabelRunCopiesFromStock(heldAt, productUids));
    }

    /// <summary>
    /// What one source held at a location, and each of those products as one line at its own copies. A
    /// supplier’s Products are <i>offered</i>, not served: what they <i>hold</i> is at the location, so the
    /// count and the quantity come from <see cref="ILabelRunReads.StockOf"/>.
    /// </summary>
    private LabelRunStockLines LabelRunLinesOfStock(System.Guid locationUid, System.Guid categoryUid, System.Guid supplierUid)
    {
        IReadOnlyList<LabelStockHeld> held;
        // A supplier takes precedence over a category when both are given.
        if (supplierUid != System.Guid.Empty)
        {
            var offered = this.LabelRunReads.ProductsDeliveredBy(supplierUid);
            // Only products the supplier delivers are asked for, and those with no stock record at
            // this location are dropped on line 211.
            var inStock = this.LabelRunReads.StockOf(locationUid, [.. offered]).ToDictionary(each => each.ProductUid, each => each.QuantityInBase);
            var inStockOffer = new List<LabelStockHeld>();
            inStockOffer.AddRange(offered.Where(inStock.ContainsKey).Select(uid => new LabelStockHeld(uid, inStock[uid])));
            held = inStockOffer;
        }
        else
        {
            // Guid.Empty for the category means no category filter, so all stocked products at the
            // location are read.
            held = this.LabelRunReads.ProductsWithStock(locationUid, categoryUid == System.Guid.Empty ? null : categoryUid);
        }
        var lines = new List<LabelRunSourceLine>();
        lines.AddRange(this.CopiesOfStock(held)
            .Select(each => new LabelRunSourceLine(each.ProductUid, each.Copies))
            .Where(line => line.Copies > 0));
        return new LabelRunStockLines([.. this.LabelWithDeviceUnits(lines)]);
    }

    /// <summary>The copies of each held quantity, reading its unit’s <c>FactorToBase</c> off that product.</summary>
    private Dictionary<System.Guid, int> LabelRunCopiesFromStock(System.Guid locationUid, IReadOnlyList<System.Guid> productUids)
    {
        return this.CopiesOfStock(this.LabelRunReads.StockOf(locationUid, productUids))
            .Where(each => each.Copies > 0)
            .ToDictionary(each => each.ProductUid, each => each.Copies);
    }

    /// <summary>
    /// Each product’s held quantity read as whole copies, its own unit’s <c>FactorToBase</c> off that product;
    /// a unit not on file counts as a factor of one.
    /// </summary>
    private List<(System.Guid ProductUid, int Copies)> CopiesOfStock(IReadOnlyList<LabelStockHeld> held)
    {
        if (held.Count == 0)
        {
            return [];
        }
        // Units are keyed by code; a duplicate code throws here.
        var units = this.Units.List().ToDictionary(each => each.Code);
        var offered = this.Products.FindMany([.. held.Select(each => each.ProductUid)]).ToDictionary(each => each.Uid);
        var copies = new List<(System.Guid ProductUid, int Copies)>();
        foreach (var each in held)
        {
            // Held products missing from the product store are skipped rather than counted.
            if (!offered.TryGetValue(each.ProductUid, out var product))
            {
                continue;
            }
            // A unit not on file, or a factor of one or less, leaves the quantity as it stands;
            // otherwise 24 base units at factor 12 give 2 copies, and 25 give 3 once rounded up.
            var factor = units.GetValueOrDefault(product.UnitCode)?.ToUnit(units.GetValueOrDefault).FactorToBase ?? 1L;
            copies.Add((each.ProductUid, Copies(factor > 1L ? each.QuantityInBase / factor : each.QuantityInBase)));
        }
        return copies;
    }

    /// <summary>A category’s own products, one line each at <paramref name="copies"/>.</summary>
    public IReadOnlyList<LabelRunSourceLine> LabelRunLinesOfCategory(System.Guid categoryUid, int copies = 1)
    {
        var lines = new List<LabelRunSourceLine>();
        lines.AddRange(this.LabelRunReads
            .ProductsInCategory(categoryUid)
            .Select(uid => new LabelRunSourceLine(uid, copies)));
        return this.LabelWithDeviceUnits(lines);
    }

    /// <summary>A supplier’s own products, one line each at <paramref name="copies"/>.</summary>
    public IReadOnlyList<LabelRunSourceLine> LabelRunLinesOfSupplier(System.Guid supplierUid, int copies = 1)
    {
        var lines = new List<LabelRunSourceLine>();
        lines.AddRange(this.LabelRunReads
            .ProductsDeliveredBy(supplierUid)
            .Select(uid => new LabelRunSourceLine(uid, copies)));
        return this.LabelWithDeviceUnits(lines);
    }

    /// <summary>Each of <paramref name="productUids"/>, once, one line each at <paramref name="copies"/>.</summary>
    public static IReadOnlyList<LabelRunSourceLine> LabelRunLinesOfProducts(IReadOnlyList<System.Guid> productUids, int copies = 1)
    {
        System.ArgumentNullException.ThrowIfNull(productUids);
        var lines = new List<LabelRunSourceLine>();
        // Duplicates are dropped and first-seen order is kept; no device units are added, since
        // this method is static.
        lines.AddRange(productUids.Distinct().Select(uid => new LabelRunSourceLine(uid, copies)));
        return [.. lines];
    }

    /// <summary>
    /// The active product that barcode names, as the picker’s candidate; <see langword="null"/> when
    /// nothing active carries it: the code exactly as written, else the same code found in another
    /// GTIN form.
    /// </summary>
    public LabelRunProductMatch? FindLabelRunBarcode(string text)
    {
        // The exact code is tried first; only when it finds nothing is the same code looked for in
        // another GTIN form.
        var assignment = this.Barcodes.Find(text) ?? GtinFormMatch.FindOne(this.Barcodes, text);
        if (assignment is not null)
        {
            var product = this.Products.Find(assignment.ProductUid);
            // A barcode whose product is missing or not active gives null, exactly as an unknown
            // barcode does.
            if (product is not null && product.State == TalroVia.Domain.Catalog.ProductState.Active)
            {
                // The true flag marks a barcode match; a barcode with no pack carries Guid.Empty.
                return new LabelRunProductMatch(product.Uid, product.Name, true, assignment.PackUid ?? System.Guid.Empty);
            }
        }
        return null;
    }
}

using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Which rows to drop, decided once per product row and then re-applied to that
/// row's own continuation lines.
/// </summary>
[EditionFeature(Feature.ProductImport)]
internal sealed class ImportLineChoice
{
    private IReadOnlySet<int> excluded;

    private readonly HashSet<string> excludedSkus;

    private readonly HashSet<string> chosenSkus;

    private readonly HashSet<string> excludedBarcodes;

    private readonly HashSet<string> chosenBarcodes;

    private bool ownerExcluded;

    public ImportLineChoice(IReadOnlySet<int> excluded)
    {
        this.excluded = excluded;
        excludedSkus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        chosenSkus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        excludedBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        chosenBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // No excluded lines means nothing is skipped at all.
        IsActive = this.excluded is { Count: > 0 };
    }

    /// <summary>True when at least one line is excluded.</summary>
    internal bool IsActive { get; }

    /// <summary>True when any row was dropped — lets the caller tell the shop
    /// the import was scoped rather than complete.</summary>
    internal bool SkippedAny { get; private set; }

    /// <summary>True when the row is to be left out of the import.</summary>
    internal bool Skips(ProductImportRow row)
    {
        // With no excluded lines nothing is recorded, so SkippedAny stays false.
        if (!IsActive) return false;
        bool skip = row.IsContinuation ? SkipsContinuation(row) : SkipsProduct(row);
        // Sticky: once any row is skipped this never resets for this instance.
        SkippedAny |= skip;
        return skip;
    }

    /// <summary>Decides a product row and remembers its SKU and barcode, so the
    /// continuation lines that follow can be decided the same way.</summary>
    private bool SkipsProduct(ProductImportRow row)
    {
        bool skip = excluded.Contains(row.Line);
        // Continuation rows read this flag, so rows must be fed in sheet order with each product
        // row before its continuations.
        ownerExcluded = skip;
        // Codes compare case-insensitively, so "ab1" and "AB1" count as the same product code.
        if (row.Sku.Length > 0) (skip ? excludedSkus : chosenSkus).Add(row.Sku);
        if (row.Barcode.Length > 0) (skip ? excludedBarcodes : chosenBarcodes).Add(row.Barcode);
        return skip;
    }

    /// <summary>A continuation skips with its product or on its own line; a code it
    /// carries skips only when it belongs to excluded products alone.</summary>
    private bool SkipsContinuation(ProductImportRow row)
    {
        // A continuation is dropped with its owner even if its code is also on a chosen product;
        // the code checks below only decide continuations whose owner was kept and whose own line
        // is not excluded.
        if (ownerExcluded || excluded.Contains(row.Line)) return true;
        // A SKU, when present, decides alone and the barcode is not consulted; a code seen on both
        // an excluded and a chosen product keeps the row.
        if (row.Sku.Length > 0) return excludedSkus.Contains(row.Sku) && !chosenSkus.Contains(row.Sku);
        return row.Barcode.Length > 0 && excludedBarcodes.Contains(row.Barcode) && !chosenBarcodes.Contains(row.Barcode);
    }
}

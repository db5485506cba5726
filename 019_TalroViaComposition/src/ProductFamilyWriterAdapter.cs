/*
 * Writes one product family through the guarded catalog operation and turns what happens into an
 * import result. WriteAsync builds a ProductFamilyRequest from the family's main item and its
 * options, invokes the operation as the given actor, and maps the outcome. A guard refusal, a
 * catalog rejection and a success each become a ProductFamilyWriteResult. Rejections carry a
 * localisation key, and catalog rejections also name the workbook line to blame. On success the
 * new option identifiers are keyed by each option's workbook line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>
/// <see cref="IProductFamilyWriter"/> over <see cref="CreateProductFamilyOperation"/>: one family written through the guarded
/// operation, its outcome mapped to an import verdict and the workbook line that caused it.
/// </summary>
[EditionFeature(Feature.ProductImport)]
internal sealed class ProductFamilyWriterAdapter : IProductFamilyWriter
{
    private readonly CreateProductFamilyOperation operation;

    internal ProductFamilyWriterAdapter(CreateProductFamilyOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        this.operation = operation;
    }

    public async Task<ProductFamilyWriteResult> WriteAsync(
        UserActor actor,
        ProductFamilyWrite family,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(family);

        // Options are projected in their original order, so index i in the request matches
        // family.Options[i]; both the failure index and OptionUids below depend on that alignment.
        ProductFamilyRequest request = new(
            family.Main,
            [.. family.Options.Select(static option => new ProductFamilyOptionRequest(option.Option, option.Coordinates, option.IssueBarcode))],
            family.AuditNote,
            NextMainSku: family.NextMainSku,
            ReservedSkus: family.ReservedSkus,
            ReservedBarcodes: family.ReservedBarcodes);

        GuardedOutcome<ProductFamilyOutcome> guarded = await operation.InvokeAsync(actor, request, cancellationToken).ConfigureAwait(false);

        // Any verdict other than Executed means the operation did not run. ApprovalRequired gets
        // its own key and every other verdict reads as refused; no line is attached, because the
        // refusal concerns the actor rather than a row.
        if (guarded.Verdict != GuardVerdict.Executed)
        {
            return Failed(
                ProductFamilyWriteVerdict.NotPermitted,
                guarded.Verdict == GuardVerdict.ApprovalRequired
                    ? "import.write.approval-needed"
                    : "import.write.refused");
        }

        ProductFamilyOutcome outcome = guarded.Result;

        if (outcome.Verdict is not CatalogEditVerdict.Applied)
        {
            // A FailedIndex inside the options range names the offending option row, and anything
            // else falls back to the family's head line. For example, FailedIndex 2 with three
            // options gives Options[2].Line, while FailedIndex -1 gives HeadLine.
            int line = outcome.FailedIndex >= 0 && outcome.FailedIndex < family.Options.Count
                ? family.Options[outcome.FailedIndex].Line
                : family.HeadLine;

            // Verdicts without a dedicated key fall through to the generic product-refused key,
            // still tied to the chosen line.
            return outcome.Verdict switch
            {
                CatalogEditVerdict.SkuTaken => Failed(ProductFamilyWriteVerdict.Refused, "import.write.sku-taken", line),
                CatalogEditVerdict.BarcodeTaken => Failed(ProductFamilyWriteVerdict.Refused, "import.write.barcode-taken", line),
                CatalogEditVerdict.MedicineAndSerialExclusive => Failed(ProductFamilyWriteVerdict.Refused, "import.cell.medicine-and-serial", line),
                _ => Failed(ProductFamilyWriteVerdict.Refused, "import.write.product-refused", line),
            };
        }

        Dictionary<int, Guid> optionUids = new(capacity: family.Options.Count);
        // Pairs each option's workbook line with the identifier at the same index in OptionUids;
        // if two options shared a line, the indexer would keep only the later identifier.
        for (int i = 0; i < family.Options.Count; i++)
        {
            optionUids[family.Options[i].Line] = outcome.OptionUids[i];
        }

        return new ProductFamilyWriteResult(ProductFamilyWriteVerdict.Written, outcome.MainUid, optionUids, outcome.BarcodesIssued, null, null);
    }

    /// <summary>
    /// Failures carry Guid.Empty, an empty map and zero barcodes, so callers should read the key
    /// and the optional line rather than any identifiers.
    /// </summary>
    private static ProductFamilyWriteResult Failed(ProductFamilyWriteVerdict verdict, string key, int? line = null)
    {
        return new ProductFamilyWriteResult(verdict, Guid.Empty, new Dictionary<int, Guid>(), 0, key, line);
    }
}

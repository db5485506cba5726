/*
 * A product entry that resolves nothing. Text submissions and searches report Ignored for blank
 * text and Unresolved otherwise. Every other action reports a fixed outcome, and all pending
 * prompts and search results are empty. Each call stores its outcome in last, which LastSubmission
 * reads back.
 */
using TalroVia.Application.Catalog;

namespace TalroVia.Application.Sales;

public sealed class UnavailableProductEntry : IProductEntry
{
    /// <summary>
    /// Holds the enum's default value until the first call.
    /// </summary>
    private ProductEntryOutcome last;

    public ProductEntryFeedback LastSubmission =>
        ProductEntryFeedback.None with { Outcome = last };

    public ProductEntryOutcome Submit(string text)
    {
        // Null or whitespace-only text counts as Ignored. For example, Submit("  ") gives Ignored,
        // while Submit("ABC") gives Unresolved, and LastSubmission then shows Unresolved.
        ProductEntryOutcome outcome = string.IsNullOrWhiteSpace(text)
            ? ProductEntryOutcome.Ignored
            : ProductEntryOutcome.Unresolved;
        last = outcome;
        return outcome;
    }

    public ProductEntryOutcome PreviewSearch(string text)
    {
        ProductEntryOutcome outcome = string.IsNullOrWhiteSpace(text)
            ? ProductEntryOutcome.Ignored
            : ProductEntryOutcome.Unresolved;
        last = outcome;
        return outcome;
    }

    public PendingApprovalLine? PendingApproval => null;

    public ProductEntryOutcome AddWithApproval(Guid approver)
    {
        const ProductEntryOutcome outcome = ProductEntryOutcome.Ignored;
        last = outcome;
        return outcome;
    }

    public IReadOnlyList<ProductHit> SearchResults => [];

    public ProductEntryOutcome AddSearchResult(Guid productUid)
    {
        // Unlike the other Add methods, which report Ignored, a chosen search result reports
        // Unresolved.
        const ProductEntryOutcome outcome = ProductEntryOutcome.Unresolved;
        last = outcome;
        return outcome;
    }

    public PendingBatchChoice? PendingBatch => null;

    public ProductEntryOutcome AddFromBatch(Guid batchUid)
    {
        const ProductEntryOutcome outcome = ProductEntryOutcome.Ignored;
        last = outcome;
        return outcome;
    }

    public ProductEntryOutcome AddFromBatch(Guid batchUid, string? overrideReason)
    {
        const ProductEntryOutcome outcome = ProductEntryOutcome.Ignored;
        last = outcome;
        return outcome;
    }

    public PendingQuantityPrompt? PendingQuantity => null;

    public ProductEntryOutcome AddWithQuantity(decimal quantity)
    {
        const ProductEntryOutcome outcome = ProductEntryOutcome.Ignored;
        last = outcome;
        return outcome;
    }

    public PendingVariantChoice? PendingVariant => null;

    public ProductEntryOutcome AddVariant(Guid productUid)
    {
        const ProductEntryOutcome outcome = ProductEntryOutcome.Ignored;
        last = outcome;
        return outcome;
    }

    public UnresolvedScanPrompt? Unresolved => null;
}

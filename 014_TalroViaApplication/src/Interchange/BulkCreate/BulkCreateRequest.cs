using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// What the screen hands the service to make: the entries as the operator
/// left them, which columns they are, and a per-request idempotency key.
/// </summary>
[EditionFeature(Feature.Interchange)]
public sealed record BulkCreateRequest(
    IReadOnlyList<BulkCreateEntry> Entries,
    IReadOnlyList<string> ColumnIds,
    Guid ClientKey,
    IProgress<ProductImportProgress>? Progress = null)
{
    /// <summary>
    /// What the write does about a purchase, or null for none.
    /// </summary>
    public BulkCreatePurchaseTerms? Purchase { get; init; }
}

using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// One attribute-value pair naming a variant, kept as the row gives it.
/// </summary>
[EditionFeature(Feature.ProductImport)]
public readonly record struct ImportVariantPair(string Attribute, string Value);

/// <summary>One file row and its issues — what Validate keeps.</summary>
[EditionFeature(Feature.ProductImport)]
public sealed record ParsedRow(ProductImportRow Row, IReadOnlyList<CellIssue> Issues);

/// <summary>
/// Runs a product import: validate, resolve, decide, write.
/// </summary>
[EditionFeature(Feature.ProductImport)]
public interface IProductImportExecutor
{
    /// <summary>
    /// The base path implementers must supply; it takes no options, so an import run through it
    /// keeps opening stock inline, writes rows one by one and makes no missing codes.
    /// </summary>
    Task<ProductImportExecution> ExecuteAsync(
        UserActor actor, ImportSelection selection, ImportSnapshot snapshot,
        IProgress<ProductImportProgress>? progress, CancellationToken cancellationToken);

    /// <summary>
    /// Options-aware execution. Defaults so direct callers — every
    /// existing test — compile unchanged; the interface layer always uses this overload.
    /// </summary>
    public Task<ProductImportExecution> ExecuteWithOptionsAsync(
        UserActor actor, ImportSelection selection, ImportSnapshot snapshot,
        IProgress<ProductImportProgress>? progress, ProductImportExecutionOptions options,
        CancellationToken cancellationToken)
        => ExecuteAsync(actor, selection, snapshot, progress, cancellationToken);
}

/// <param name="WriteFamiliesWhole">
/// Within one file, whole families or none — a product and its
/// *existing* variants commit together, judged jointly. Off,
/// every row judges alone, exactly as the row-level contract before it.
/// </param>
[EditionFeature(Feature.ProductImport)]
public sealed record ProductImportExecutionOptions(
    bool DeferOpeningStock,
    Func<IReadOnlyList<Guid>, Task>? OnProductsWritten = null,
    bool MakeMissingCodes = false,
    bool WriteFamiliesWhole = false);

/// <summary>One opening-stock request, held until every product in the batch exists.</summary>
[EditionFeature(Feature.ProductImport)]
public readonly record struct PendingOpeningStock(
    Guid ProductUid, int Line, Core.Quantities.Quantity Quantity);

/// <summary>
/// Cancelled can be true alongside a partial Result, since rows written before cancellation stay
/// written. Written maps a file line to the product it produced and is null when nothing reports
/// it. PendingStock stays empty unless DeferOpeningStock held requests back.
/// </summary>
[EditionFeature(Feature.ProductImport)]
public sealed record ProductImportExecution(
    ProductImportResult Result,
    bool Cancelled,
    IReadOnlyDictionary<int, Guid>? Written = null)
{
    /// <summary>The stock requests a deferred pass holds for the caller.</summary>
    public IReadOnlyList<PendingOpeningStock> PendingStock { get; init; } =
        Array.Empty<PendingOpeningStock>();
}

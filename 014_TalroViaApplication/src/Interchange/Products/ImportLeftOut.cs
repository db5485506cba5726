using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>One file row the import leaves out, and why.</summary>
/// <param name="Line">The row's line in the file.</param>
/// <param name="IsContinuation">Whether the row continues a product above it rather than naming one.</param>
/// <param name="CountsAs">The class the row is left out under; a continuation takes its base row's.</param>
/// <param name="ProblemKeys">The problem keys of the row's own errors, each once.</param>
[EditionFeature(Feature.ProductImport)]
public sealed record ImportLeftOut(
    int Line,
    bool IsContinuation,
    RowClass CountsAs,
    IReadOnlyList<string> ProblemKeys);

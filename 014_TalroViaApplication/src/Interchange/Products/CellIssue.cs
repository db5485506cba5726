namespace TalroVia.Application.Interchange.Products;

/// <summary>One problem found on a spreadsheet cell.</summary>
/// <param name="Column">The column name, or <c>B1</c> for the edition marker — the fill-in matches a note by Column + Row + Key, so it must be this exact string.</param>
/// <param name="Typed">The raw text found. Never escaped: the fill-in renders it as a text node; <c>EscapeForHtml</c> belongs to its HTML consumers alone.</param>
/// <param name="ProblemKey">A code, not a sentence. Codes with no row in the problem catalogue are reported as unknown by the fix builder, never substituted silently.</param>
/// <param name="Fixable">Whether the fill-in can write this cell.</param>
/// <param name="SubstituteText">What the repaired file carries. German, visible text — not a translation key; the product fill-in translates on display.</param>
/// <param name="Severity">Error blocks a file without confirmation; Warning imports with a note.</param>
[TalroVia.Core.Editions.EditionFeature(Core.Editions.Feature.ProductImport)]
public sealed record CellIssue(string Column, string Typed, string ProblemKey, bool Fixable, string SubstituteText, CellIssueSeverity Severity)
{
    /// <summary>Extra detail lines for the expandable per-sheet rows; never aggregated into one line per group.</summary>
    public IReadOnlyList<string> Detail { get; init; } = Array.Empty<string>();
}

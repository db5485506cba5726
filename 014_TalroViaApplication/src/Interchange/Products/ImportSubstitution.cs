using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>One cell a fixing import wrote with a default instead of what was typed.</summary>
/// <param name="Line">The row's line in the file.</param>
/// <param name="Column">The column's name.</param>
/// <param name="Typed">What the file held.</param>
/// <param name="Used">What was written instead; empty when the cell was left empty.</param>
/// <param name="ProblemKey">Why the typed value could not be used.</param>
[EditionFeature(Feature.ProductImport)]
public sealed record ImportSubstitution(int Line, string Column, string Typed, string Used, string ProblemKey);

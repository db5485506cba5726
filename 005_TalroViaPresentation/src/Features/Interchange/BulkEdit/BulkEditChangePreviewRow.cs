using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>One before/after line in the Bulk Edit card's change preview: what a matched product holds now and what it
/// would hold - "Premium Rice → Smart Rice" - plus an optional note.</summary>
/// <param name="Product">The product's current name.</param>
/// <param name="Now">The field's current value, formatted for display.</param>
/// <param name="After">The value the change would write, formatted the same way.</param>
/// <param name="Note">A note shown with the line; empty when there is none.</param>
[EditionFeature(Feature.ProductImport)]
public sealed record BulkEditChangePreviewRow(string Product, string Now, string After, string Note);

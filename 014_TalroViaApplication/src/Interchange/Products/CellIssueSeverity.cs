/*
 * Grades a problem found in one cell as an error or a warning.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

[EditionFeature(Feature.BulkImportWithPreview)]
public enum CellIssueSeverity
{
    Error = 1,
    Warning = 2
}

using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// How the save treats a row that did not pass the preview. AllOrNothing is the safe default:
/// a single stray rupee sign in one cell should not silently cost the shop nine hundred other
/// products. Fix-with-defaults never edits the file the user chose — "fix" writes a DIFFERENT,
/// additional file back through the same exporter, saves that imported, and keeps it in the
/// Imports folder so a test of the import can replay it.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
public enum ProductImportMode
{
    /// <summary>
    /// Saves nothing unless every row is valid.
    /// </summary>
    AllOrNothing = 1,
    /// <summary>
    /// Saves valid rows and skips the others.
    /// </summary>
    ValidRowsOnly = 2,
    /// <summary>
    /// Fills in defaults and saves through a separate file.
    /// </summary>
    FixWithDefaults = 3
}

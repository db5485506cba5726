using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Why the import will not run at all — stored on the snapshot with its wording, exactly like a
/// row problem, so a computer running old words gets the same wording the preview showed instead
/// of its own rewording.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
public enum ImportRefusal
{
    /// <summary>
    /// The zero value: nothing stops the import.
    /// </summary>
    None = 0,

    /// <summary>A column the file must have, and does not (import.batches.missing-expiry-column).</summary>
    MissingRequiredColumn = 1,

    /// <summary>
    /// The shop may not add new products — unit and category rows are being imported alone, which
    /// would otherwise report Imported while creating nothing (import.add-limit-reached).
    /// </summary>
    CannotCreateProducts = 2,

    /// <summary>import.empty-file.</summary>
    NoRows = 3,

    /// <summary>Keep-or-Discard save with no Keep checked — was an exception, now a refusal the user sees.</summary>
    NothingChosen = 4
}

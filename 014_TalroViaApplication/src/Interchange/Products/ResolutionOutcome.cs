using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// What the registry concluded about one reference, after trying every state it needed:
/// a promise already kept, a fresh promise saying there is nothing to refuse (due date,
/// <see cref="Existing"/>), or an order to create one — once per file, however many rows ask
/// (<see cref="New"/>). Ambiguous is a refusal in either mode, never something the import
/// chooses for the shop.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
internal enum ResolutionOutcome
{
    /// <summary>
    /// Nothing has been resolved yet.
    /// </summary>
    None,
    /// <summary>
    /// Matched a record the shop already has.
    /// </summary>
    Existing,
    /// <summary>
    /// Needs a new record, created once for each file.
    /// </summary>
    New,
    /// <summary>
    /// More than one record matches, so the row is refused.
    /// </summary>
    Ambiguous,
    /// <summary>
    /// The only match is archived.
    /// </summary>
    Archived,
    /// <summary>
    /// The name is already taken by a different kind of record.
    /// </summary>
    NameTaken
}

using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// The member rows of a library item as a header and its rows, kept out of
/// <see cref="LibraryItem"/> itself.
/// </summary>
[EditionFeature(Feature.Catalogue)]
public sealed record LibraryItemRows(
    Guid ItemUid,
    IReadOnlyList<string> Header,
    IReadOnlyList<IReadOnlyList<string>> Rows);

/*
 * Immutable record bundling one parsed catalogue file's marker, name, optional picture folder,
 * header row and item drafts.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

[EditionFeature(Feature.CatalogueLibrary)]
public sealed record CatalogueUpsert(
    CatalogueMarker Marker,
    string FileName,
    string? PictureFolder,
    IReadOnlyList<string> Header,
    IReadOnlyList<LibraryDraft> Drafts);

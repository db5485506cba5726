namespace TalroVia.Application.Interchange.Library;

using TalroVia.Core.Editions;

/// <summary>One catalogue already imported into the library — an original or a repack.</summary>
[EditionFeature(Feature.ImportStaging)]
public sealed record LibrarySource(
    Guid Uid,
    bool IsMovedFromShop,
    string CatalogueId,
    string Name,
    string Version,
    string Country,
    string FileName,
    string PictureFolder,
    int ItemCount,
    DateTimeOffset LastImported);

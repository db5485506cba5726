using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>One reviewed barcode link to an imported or existing product.</summary>
[EditionFeature(Feature.BusinessFunctions)]
public readonly record struct LibraryLink(Guid ItemUid, Guid ProductUid);

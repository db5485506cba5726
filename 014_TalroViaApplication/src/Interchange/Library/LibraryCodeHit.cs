namespace TalroVia.Application.Interchange.Library;

using TalroVia.Core.Editions;

/// <summary>A resolved global-library scan hit — the catalogue item plus the pack label the wedge code
/// named; null when the scan named the loose unit (or no pack), which is the authored default.</summary>
[EditionFeature(Feature.LibraryCatalog)]
public sealed record LibraryCodeHit(LibraryItem Item, string? PackUnitCode);

namespace TalroVia.Application.Interchange.Library;

using TalroVia.Core.Editions;

/// <summary>
/// One of the items the shop chose on the master list, with the product it was added to.
/// </summary>
/// <param name="ItemUid">The master-list item.</param>
/// <param name="ProductUid">The product the item belongs to.</param>
/// <param name="PackSizeChanges">The pack-size changes that go with adding the item.</param>
[EditionFeature(Feature.Interchange)]
public sealed record AddedLibraryItem(Guid ItemUid, Guid ProductUid, IReadOnlyList<LibraryPackSizeChange>? PackSizeChanges = null);

/// <summary>The new value a <see cref="AddedLibraryItem" /> sets on one of its product's units.</summary>
/// <param name="UnitCode">The unit being moved.</param>
/// <param name="Catalogue">The number of pieces on the master-list side.</param>
/// <param name="Shop">The number of pieces on the shop's own side.</param>
[EditionFeature(Feature.Interchange)]
public sealed record LibraryPackSizeChange(string UnitCode, long Catalogue, long Shop);

/// <summary>One item the shop cannot add, and why.</summary>
[EditionFeature(Feature.Interchange)]
public sealed record AddLibraryRefusal(Guid ItemUid, AddLibraryReason Reason);

/*
 * Declares two records marked for library import only: one attribute and value pair, and a
 * numbered family holding a list of such pairs.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// Built in BulkCreateLibraryOptions from each pair that a parsed variant key yields.
/// </summary>
[EditionFeature(Feature.LibraryImport)]
public sealed record BulkCreateCoordinate(string Attribute, string Value);

[EditionFeature(Feature.LibraryImport)]
public sealed record BulkCreateEntryFamily(int FamilyKey, bool IsHead, IReadOnlyList<BulkCreateCoordinate> Coordinates, bool GiveBarcodes);

namespace TalroVia.Application.Interchange.Library;

using TalroVia.Core.Editions;

/// <summary>A laid-out import sheet, header first, and the map from each item's first sheet line to the item it came from.</summary>
[EditionFeature(Feature.ImportExport)]
internal sealed record BuiltSheet(
    IReadOnlyList<IReadOnlyList<string>> Rows,
    IReadOnlyDictionary<int, Guid> LineToItem);

using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The count about to be exported: what to print, and whether its snapshot is disclosed.
/// </summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct CountSheetExport(
    IReadOnlyList<CountSheetLine> Lines,
    bool Disclosed)
{
    /// <summary>
    /// Null-safe across the record's compiler default.
    /// </summary>
    public IReadOnlyList<CountSheetLine> Sheet { get => Lines ?? Array.Empty<CountSheetLine>(); }
}

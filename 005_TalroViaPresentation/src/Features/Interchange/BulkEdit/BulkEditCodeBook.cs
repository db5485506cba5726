using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// The process-wide catalogue of Full's codes: code string (trimmed, ordinal,
/// ignore-case) → exactly one RETAINED item. Rebuilt only from the refresh's fresh snapshot
/// (<see cref="BulkEditSheetController.CodeBook"/>), so it can be ahead of the open
/// document by at most one refresh interval — the same staleness bound every figure carries.
/// </summary>
[EditionFeature(Feature.BulkEditAndInterchange)]
internal sealed class BulkEditCodeBook
{
    private readonly Dictionary<string, Guid> found;

    /// <summary>An empty book — no coded item exists; SKU/barcode cells descend to identity.</summary>
    internal static BulkEditCodeBook Empty { get; } =
        new(new Dictionary<string, Guid>());

    internal BulkEditCodeBook(IReadOnlyDictionary<string, Guid> found)
    {
        ArgumentNullException.ThrowIfNull(found);
        // The copy is re-keyed with OrdinalIgnoreCase, whatever comparer the source used. Source
        // keys that differ only in case throw here, since they would collide.
        this.found = new Dictionary<string, Guid>(found, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The retained item carrying <paramref name="code"/> — or <c>null</c>.</summary>
    internal Guid? Find(string code) =>
        found.TryGetValue((code ?? string.Empty).Trim(), out var id) ? id : null;
}

using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// What the operator has typed, and which columns of them should be judged.
/// </summary>
[EditionFeature(Feature.Interchange)]
public sealed record BulkCreateCheckRequest(
    IReadOnlyList<BulkCreateEntry> Entries,
    IReadOnlyList<string> ColumnIds)
{
    /// <summary>
    /// Pick up the options the shop gained while the screen was open before
    /// judging.
    /// </summary>
    public bool RefreshShop { get; init; }
}

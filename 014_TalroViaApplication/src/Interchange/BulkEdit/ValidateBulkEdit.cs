using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>Advisory, Ok or refusal.</summary>
[EditionFeature(Feature.BulkEdit)]
public readonly record struct BulkEditVerdict(BulkEditVerdictKind Kind,
    BulkEditRefusalReason? Reason, Money? Limit)
{
    /// <summary>Nothing to warn you about.</summary>
    public static BulkEditVerdict Ok { get; } = new(BulkEditVerdictKind.Ok, null, null);

    /// <summary>No laneway is written.</summary>
    public static BulkEditVerdict Refused(BulkEditRefusalReason reason, Money? limit = null)
        => new(BulkEditVerdictKind.Refused, reason, limit);

    /// <summary>Saves, but warns you.</summary>
    public static BulkEditVerdict Advisory(BulkEditRefusalReason reason, Money? limit = null)
        => new(BulkEditVerdictKind.Advisory, reason, limit);
}

/// <summary>One change in one column.</summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditChange(
    Guid ProductUid,
    BulkEditColumnKey Key,
    BulkEditValue Before,
    BulkEditValue After);

/// <summary>One stock change for one product.</summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditStockChange(
    Guid ProductUid,
    Guid? BatchUid,
    Quantity LoadedOnHand,
    Quantity Delta,
    MovementReason Reason);

/// <summary>A bulk edit to save: the column changes and the stock changes.</summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record SaveBulkEditRequest(
    Guid ClientKey,
    Guid LocationUid,
    string SourceSummary,
    IReadOnlyList<BulkEditChange> Changes,
    IReadOnlyList<BulkEditStockChange> StockChanges,
    string StockNote,
    Guid? ApprovedBy = null,
    Guid? Undoes = null);

/// <summary>One refused change: the product, the column, the refusal reason and - on a stock row - the movement reason.</summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditRefusal(
    Guid ProductUid,
    BulkEditColumnKey? Key,
    BulkEditRefusalReason Reason,
    BulkEditValue? Current = null,
    BulkEditValue? After = null,
    MovementReason? StockReason = null);

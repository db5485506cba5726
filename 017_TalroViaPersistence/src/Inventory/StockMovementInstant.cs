using TalroVia.Core.Time;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The one instant a stock write is authored at: when the movements happened, the
/// business day they count on, and the full clock reading every row of the write is
/// stamped with.
/// </summary>
public readonly record struct StockMovementInstant(
    DateTimeOffset OccurredAtUtc,
    DateOnly BusinessDay,
    DocumentTimestamps Timestamps);

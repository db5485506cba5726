namespace TalroVia.Persistence.Inventory;

/// <summary>A committed adjustment: its document, number, count of moved lines and the instant of the stock
/// movement.</summary>
internal readonly record struct AdjustmentCommitted(Guid DocumentUid, string DocumentNumber, int MovedLines, StockMovementInstant Instant);

using TalroVia.Application.Numbering;
using TalroVia.Core.Numbering;
using TalroVia.Domain.Inventory;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// An adjustment document validated and laid out but not yet written: its uid, the request it
/// records, the series it will be numbered from, and the movements, lines, serial moves and pinned
/// positions <see cref="StockAdjustmentService.CommitManyAsync"/> writes and re-checks.
/// </summary>
internal sealed record PreparedAdjustment(
    Guid DocumentUid,
    NewAdjustment Request,
    (NumberingSeriesDefinition Definition, NumberingSeries Series) Numbering,
    List<StockMovementRequest> Movements,
    List<StockAdjustmentService.DocumentLine> Lines,
    List<StockAdjustmentService.SerialMove> SerialRows,
    IReadOnlyList<StockAdjustmentService.PinnedPosition>? Pins = null);

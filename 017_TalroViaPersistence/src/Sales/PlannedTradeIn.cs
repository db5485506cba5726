using TalroVia.Application.Payments;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Sales;

/// <summary>
/// One device a sale takes in trade, as planned before the sale's write: the settlement the tender named,
/// the <c>trade_in</c> row's uid and position, the unit it lands on, the bill it enters stock through, and
/// the unit as it read before, when it already existed.
/// </summary>
[EditionFeature(Feature.TradeDevice)]
internal sealed record PlannedTradeIn(
    Guid TradeInUid,
    int Position,
    TradeInSettlement Settlement,
    Guid SerialUid,
    Guid BillUid,
    string? UnitBeforeJson);

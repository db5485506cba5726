using TalroVia.Core.Monetary;

namespace TalroVia.Application.Payments;

/// <summary>
/// Ties one trade-in to its order context at settle time: the selected
/// <see cref="TradeInEntry"/> plus the portion applied to the order balance and
/// the portion paid back out through <see cref="PayoutMethod"/>.
/// </summary>
public sealed record TradeInSettlement(
    TradeInEntry        Entry,
    Money               Applied,
    Money               Payout,
    TradeInPayoutMethod PayoutMethod);

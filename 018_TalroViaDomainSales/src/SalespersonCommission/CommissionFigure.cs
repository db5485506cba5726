using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Sales.SalespersonCommission;

/// <summary>
/// The computed commission figure, in the reference's own representation:
/// `sales-commission.js` rounds to *four* decimal places, not to money, because a
/// redemption is computed again at cash-out from the stored value and a figure
/// rounded to two there drifted from what was reserved. Held as raw four-decimal units
/// for the same reason: rounding to a money value here would make the payout
/// recomputation disagree with what was accrued.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public readonly record struct CommissionFigure(long AmountE4, long RoundingE4);

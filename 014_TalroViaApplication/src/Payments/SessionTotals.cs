using TalroVia.Core.Monetary;

namespace TalroVia.Application.Payments;

/// <summary>
/// Rolled-up figures for one register session — the input to the Z-report.
/// Counts are whole; every amount is <see cref="Money"/> in the store's
/// currency. These are already NET amounts: a refund subtracts from
/// GrossSales but is kept apart in CashRefunded so the drawer
/// reconciliation can add it back.
/// </summary>
/// <param name="OpeningFloat">The drawer float you started the day with.</param>
/// <param name="GrossSales">Net sales before the flat discount.</param>
/// <param name="Discounts">The sales' discount total, negative.</param>
/// <param name="Tax">Reported, never added: gross already contains it.</param>
/// <param name="CashTaken">Cash received into the drawer (receipt-time
/// tender minus change).</param>
/// <param name="NonCashTaken">Card + wallet, net.</param>
/// <param name="CashIn">Cash float added mid-session.</param>
/// <param name="CashOut">Cash paid out mid-session.</param>
/// <param name="SaleCount">Number of (net) sales.</param>
/// <param name="ItemCount">Total units sold.</param>
/// <param name="CashRefunded">Cash returned to customers this session. A
/// refund of a cash sale takes its cash out of the drawer, so left out it
/// makes an untouched drawer read short by exactly that much. Optional so
/// older callers keep their old shape, and zero when absent; existing data
/// simply reads as "none recorded".</param>
public readonly record struct SessionTotals(
	Money OpeningFloat,
	Money GrossSales,
	Money Discounts,
	Money Tax,
	Money CashTaken,
	Money NonCashTaken,
	Money CashIn,
	Money CashOut,
	int   SaleCount,
	int   ItemCount,
	Money? CashRefunded = null)
{
	/// <summary>
	/// What the drawer should hold now: float, plus cash taken, plus cash
	/// put in, minus cash paid out, minus cash handed back to customers.
	/// </summary>
	public Money ExpectedCash =>
		OpeningFloat + CashTaken + CashIn - CashOut - (CashRefunded ?? Money.Zero(OpeningFloat.Currency));

	/// <summary>Net sales after the discount, which is negative.</summary>
	public Money NetSales => GrossSales + Discounts;

	/// <summary>Average net sale; zero when nothing sold.</summary>
	public Money AverageSale =>
		SaleCount == 0
			? Money.Zero(GrossSales.Currency)
			: Money.FromScaledUnits(NetSales.ScaledUnits / SaleCount,
			                        GrossSales.Currency);

	/// <summary>An all-zero totals block in the given currency, for days
	/// with no trading.</summary>
	public static SessionTotals Empty(Money openingFloat)
	{
		// The zero takes the float's currency so every amount in the block shares one currency,
		// the same one ExpectedCash falls back to when no refund is recorded.
		var zero = Money.Zero(openingFloat.Currency);
		// CashRefunded is left out and stays null, which ExpectedCash reads as zero; with a float
		// of 50.00 and nothing else, ExpectedCash is 50.00, NetSales is zero and AverageSale is
		// zero because SaleCount is 0.
		return new SessionTotals(openingFloat, zero, zero, zero, zero,
		                         zero, zero, zero, 0, 0);
	}
}

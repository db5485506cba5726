using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
namespace TalroVia.Domain.Finance.StaffPay;

/// <summary>How a run of commission entries worked out, kept on its line so the record can show the working.</summary>
/// <param name="EarnedCount">How many entries added commission.</param>
/// <param name="Earned">The total they added, from the entries with a positive amount.</param>
/// <param name="ReversedCount">How many entries clawed commission back.</param>
/// <param name="Reversed">The total clawed back, from the entries with a negative amount.</param>
[EditionFeature(Feature.StaffPay)]
public sealed record CommissionWorking(int EarnedCount, Money Earned, int ReversedCount, Money Reversed)
{
    /// <summary>Earned plus reversed: what the line counts over the period, signed.</summary>
    public Money Total => Earned + Reversed;
}

/// <summary>
/// The commission part of a pay figure, turned into a line.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public static class PayCommission
{
    /// <summary>
    /// The commission work behind one pay period, as a line, or nothing when the period had no entries
    /// at all. The line's figure is the entries' own total: positive where sales added commission,
    /// negative where reversals took more back than those sales added. No rate or divisor applies to
    /// commission, so <see cref="PayLine.Rate"/> is zero. Every amount must already be in the given
    /// currency; the calculator cannot convert.
    /// </summary>
    public static PayLine? Line(IReadOnlyList<PayCommissionEntry> entries, DateOnly from, DateOnly to, Currency currency)
    {
        // A present but empty list gives no line, unlike a null list, which throws.
        ArgumentNullException.ThrowIfNull(entries);

        if (entries.Count == 0)
            return null;

        var earned = Money.Zero(currency);
        var reversed = Money.Zero(currency);
        var earnedCount = 0;
        var reversedCount = 0;

        foreach (var entry in entries)
        {
            // Zero entries are refused because they would count as neither earned nor reversed;
            // the currency check keeps the sums from mixing currencies.
            if (entry.Amount.Currency != currency || entry.Amount.IsZero)
                throw new ArgumentException("A commission entry has an amount in the shop's currency and above or below nothing.", nameof(entries));

            // Sign alone decides the side: a reversal is counted with the reversals even when its
            // sale falls outside the period.
            if (entry.Amount.IsNegative)
            {
                reversed += entry.Amount;
                reversedCount++;
            }
            else
            {
                earned += entry.Amount;
                earnedCount++;
            }
        }

        // Reversed is kept negative, so Total is a plain sum; 50 earned and −70 reversed give a
        // line of −20.
        var working = new CommissionWorking(earnedCount, earned, reversedCount, reversed);

        // The rate is zero in the shop's currency because commission has no rate; the figure is
        // the signed total.
        return new PayLine(PayLineKind.Commission, from, to, working.Total, Money.Zero(currency))
        {
            CommissionWorking = working,
        };
    }

    /// <summary>
    /// What a commission line adds to or takes from the figure, or zero in the given currency when
    /// there is no commission line at all. Saves the caller a null check on every figure it sums.
    /// </summary>
    public static Money AmountOf(PayLine? line, Currency currency) => line?.Amount ?? Money.Zero(currency);
}

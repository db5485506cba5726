using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Finance.StaffPay;

/// <summary>
/// The result of calculating one period: its <see cref="PayLine"/> rows, the days whose pay was
/// held, the days nothing was marked for, and the <paramref name="Earned"/> total.
/// <para>
/// <see cref="TickDays"/> is a basic-salary payday's reconciliation offer, and
/// <see cref="IncludedNotMarkedDays"/> says whether the not-marked days are folded into it.
/// </para>
/// </summary>
[EditionFeature(Feature.BasicPayroll)]
public sealed record PayCalculation(
    IReadOnlyList<PayLine> Lines,
    IReadOnlyList<DateOnly> HeldDays,
    IReadOnlyList<DateOnly> UnmarkedDays,
    Money Earned)
{
    /// <summary>Days the cashier may tick as paid on a basic-salary payday; empty otherwise.</summary>
    public IReadOnlyList<DateOnly> TickDays { get; init; } = Array.Empty<DateOnly>();

    /// <summary>True when <see cref="TickDays"/> carries the not-marked days as well.</summary>
    public bool IncludedNotMarkedDays { get; init; } = true;

    /// <summary>True when at least one day's pay was held.</summary>
    public bool HasHeldDays => HeldDays.Count > 0;

    /// <summary>The sum of every stretch's own <see cref="PayLine.Adjustment"/>.</summary>
    public Money TotalAdjustment
    {
        // This is recomputed on every read, so it always matches the current Lines and is never
        // stored apart from them.
        get
        {
            // Starting from zero in Earned's currency keeps the sum in one currency and gives a
            // zero total, not an error, when Lines is empty.
            Money total = Money.Zero(Earned.Currency);
            foreach (PayLine line in Lines)
            {
                // Each stretch carries its own adjustment, so the total is just their sum. For
                // example, lines adjusted by -50 and +20 give -30.
                total += line.Adjustment;
            }
            return total;
        }
    }
}

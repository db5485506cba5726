/*
 * Checks day-based pay: a worker on 1000 a day is paid for present days, and half that for a half
 * day, over a four-day range.
 */
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.Tests.Domain;

public sealed class PayTests
{
    private static Money Rs(decimal amount) => Money.FromDecimal(amount, Currency.Pkr);

    [Fact]
    public void A_day_paid_worker_earns_the_days_worked_and_half_for_a_half_day()
    {
        PersonPayProfile profile = new([new PayBasis(new DateOnly(2025, 1, 1), PayBasisKind.Day, Rs(1000m))], [DayOfWeek.Sunday]);
        DateOnly monday = new(2025, 3, 3);
        DayFact[] days =
        [
            new(monday, DayStatus.Present),
            new(monday.AddDays(1), DayStatus.Present),
            new(monday.AddDays(2), DayStatus.Absent),
            new(monday.AddDays(3), DayStatus.HalfDay),
        ];

        // Two present days give 2000, the absent day gives nothing and the half day gives 500, for
        // 2500 in all.
        PayCalculation pay = PayCalculator.Calculate(profile, PayRules.Shipped(Currency.Pkr), monday, monday.AddDays(3), days);

        Assert.Equal(Rs(2500m), pay.Earned);
    }
}

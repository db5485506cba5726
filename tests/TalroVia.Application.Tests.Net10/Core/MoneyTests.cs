/*
 * Checks Money's four-decimal fixed-point storage, the refusal to mix currencies, line-total and
 * tax rounding, allocation, and tax-inclusive splitting, all in rupees through the Rs helper.
 */
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Tests.Core;

public sealed class MoneyTests
{
    private static readonly Currency Pkr = Currency.Pkr;

    private static Money Rs(decimal amount) => Money.FromDecimal(amount, Pkr);

    [Fact]
    public void Arithmetic_keeps_four_decimals_and_refuses_more()
    {
        // Amounts are held as scaled units of 1/10000, so 10 becomes 100000 and a fifth decimal
        // throws.
        Assert.Equal(100_000L, Rs(10m).ScaledUnits);
        Assert.Equal(Rs(12.75m), Rs(10.5m) + Rs(2.25m));
        Assert.Throws<ArgumentOutOfRangeException>(() => Rs(1.23456m));
    }

    [Fact]
    public void Mixing_currencies_is_refused()
    {
        Money dollars = Money.FromDecimal(1m, Currency.Create("USD", 2));
        Assert.Throws<InvalidOperationException>(() => Rs(1m) + dollars);
    }

    /// <summary>
    /// Half-even takes 2.125 down to 2.12 and 2.135 up to 2.14, each to the even cent; half away
    /// from zero takes -2.125 to -2.13.
    /// </summary>
    [Theory]
    [InlineData(2.125, RoundingMode.HalfAwayFromZero, 2.13)]
    [InlineData(2.125, RoundingMode.HalfEven, 2.12)]
    [InlineData(2.135, RoundingMode.HalfEven, 2.14)]
    [InlineData(-2.125, RoundingMode.HalfAwayFromZero, -2.13)]
    public void Line_totals_round_to_the_currency_minor_unit(double amount, RoundingMode mode, double expected)
    {
        Assert.Equal(Rs((decimal)expected), Rs((decimal)amount).RoundLineTotal(mode));
    }

    [Fact]
    public void Rounding_mode_none_refuses_an_inexact_amount()
    {
        Assert.Null(Rs(2.125m).RoundLineTotal(RoundingMode.None));
        Assert.Equal(Rs(2.12m), Rs(2.12m).RoundLineTotal(RoundingMode.None));
    }

    [Fact]
    public void Allocation_shares_always_add_up_to_the_whole()
    {
        Money[] even = Rs(10m).Allocate(3);
        // Splitting 10 three ways leaves one cent over, and that cent goes to the first share.
        Assert.Equal([Rs(3.34m), Rs(3.33m), Rs(3.33m)], even);

        Money[] weighted = Rs(10.0001m).Allocate([1, 2]);
        Assert.Equal(Rs(10.0001m), weighted[0] + weighted[1]);
    }

    [Fact]
    public void Tax_inclusive_price_splits_into_net_and_tax()
    {
        TaxComponents split = TaxInclusivePrice.Decompose(Rs(10m), TaxRate.FromPercent(24m));
        // 10 / 1.24 = 8.0645, which rounds to 8.06 net, and the tax is the remaining 1.94.
        // Separately, 4.55 × 10% = 0.455, which rounds half away from zero to 0.46.
        Assert.Equal((Rs(8.06m), Rs(1.94m)), (split.Net, split.Tax));
        Assert.Equal(Rs(0.46m), Rs(4.55m).Multiply(0.10m).RoundTaxComponent(RoundingMode.HalfAwayFromZero));
    }
}

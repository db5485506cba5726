using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Updates;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Tests.Application;

public sealed class UpdateAndBulkEditRuleTests
{
    private static ReleaseVersion V(string text)
    {
        Assert.True(ReleaseVersion.TryParse(text, out ReleaseVersion version));
        return version;
    }

    [Fact]
    public void Release_versions_order_pre_releases_first_and_compare_numbers_not_text()
    {
        Assert.True(V("1.2.3-beta.1") < V("1.2.3"));
        Assert.True(V("1.2.3") < V("1.10.0"));
        Assert.Equal(V("1.2.3"), V("01.2.3+build"));
        Assert.False(ReleaseVersion.TryParse("1.2", out _));
    }

    [Theory]
    [InlineData(243, BulkPriceRounding.IndianRetailNine, RoundOffDirection.Nearest, 239)]
    [InlineData(243, BulkPriceRounding.IndianRetailNine, RoundOffDirection.Up, 249)]
    [InlineData(123.40, BulkPriceRounding.NearestFive, RoundOffDirection.Nearest, 125)]
    [InlineData(123.40, BulkPriceRounding.None, RoundOffDirection.Nearest, 123.40)]
    public void Bulk_price_rounding_lands_on_the_chosen_figures(double amount, BulkPriceRounding rounding, RoundOffDirection direction, double expected)
    {
        Money price = Money.FromDecimal((decimal)amount, Currency.Pkr);
        Assert.Equal(Money.FromDecimal((decimal)expected, Currency.Pkr),
            price.RoundForBulkPrice(rounding, direction, RoundingMode.HalfAwayFromZero));
    }
}

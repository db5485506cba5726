/*
 * Checks three rules from the update and bulk-edit side: how release versions parse and order, how
 * a bulk price change rounds onto chosen price endings, and that bulk edit refuses to clear a
 * product's medicine flag. Each test builds its inputs directly and compares them with fixed
 * expected values, and no state is shared between tests.
 */
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Updates;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Tests.Application;

public sealed class UpdateAndBulkEditRuleTests
{
    /// <summary>
    /// Parses under an assertion, so a malformed literal fails the test where it is written instead
    /// of handing back a default version.
    /// </summary>
    private static ReleaseVersion V(string text)
    {
        Assert.True(ReleaseVersion.TryParse(text, out ReleaseVersion version));
        return version;
    }

    [Fact]
    public void Release_versions_order_pre_releases_first_and_compare_numbers_not_text()
    {
        Assert.True(V("1.2.3-beta.1") < V("1.2.3"));
        // Versions compare by number: as text, "1.10.0" would sort before "1.2.3".
        Assert.True(V("1.2.3") < V("1.10.0"));
        // A leading zero and build metadata after '+' leave equality unchanged, while a two-part
        // version is refused outright.
        Assert.Equal(V("1.2.3"), V("01.2.3+build"));
        Assert.False(ReleaseVersion.TryParse("1.2", out _));
    }

    /// <summary>
    /// From 243, the nearest figure ending in 9 below is 239 (4 away) and above is 249 (6 away), so
    /// Nearest picks 239 and Up picks 249. Under NearestFive, 123.40 goes to 125, and under None it
    /// stays put.
    /// </summary>
    [Theory]
    [InlineData(243, BulkPriceRounding.IndianRetailNine, RoundOffDirection.Nearest, 239)]
    [InlineData(243, BulkPriceRounding.IndianRetailNine, RoundOffDirection.Up, 249)]
    [InlineData(123.40, BulkPriceRounding.NearestFive, RoundOffDirection.Nearest, 125)]
    [InlineData(123.40, BulkPriceRounding.None, RoundOffDirection.Nearest, 123.40)]
    public void Bulk_price_rounding_lands_on_the_chosen_figures(double amount, BulkPriceRounding rounding, RoundOffDirection direction, double expected)
    {
        // InlineData cannot carry decimal, so amounts arrive as double and are cast here.
        Money price = Money.FromDecimal((decimal)amount, Currency.Pkr);
        Assert.Equal(Money.FromDecimal((decimal)expected, Currency.Pkr),
            price.RoundForBulkPrice(rounding, direction, RoundingMode.HalfAwayFromZero));
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(null, true)]
    [InlineData(null, false)]
    public void Bulk_edit_refuses_clearing_the_medicine_flag_while_medicine_details_stand(bool? flag, bool detailsShown)
    {
        var medicine = new BulkEditColumnKey(BulkEditColumn.Medicine);
        var cleared = new BulkEditValue { Kind = BulkEditValueKind.Flag, Flag = flag };
        var effective = new Dictionary<BulkEditColumnKey, BulkEditValue> { [medicine] = cleared };
        if (detailsShown)
        {
            effective[new BulkEditColumnKey(BulkEditColumn.GenericName)] = BulkEditValue.OfText("Paracetamol");
        }
        // The third row hides medicine details and adds no generic name, yet it expects the same
        // refusal as the rows where a generic name stands in the edited values.
        var facts = new BulkEditRowFacts("piece", 0, ProductType.Stocked, false, false, false, false, false, false, null,
            MedicineDetailsNotShown: !detailsShown, IsMedicine: true);
        var row = new BulkEditRow(Guid.NewGuid(), null, 0, "Panadol", "", effective, new Dictionary<BulkEditColumnKey, BulkEditLockReason>(), facts);
        var lookups = new BulkEditLookups([], [], [], [], [], [], [], [], [], new Dictionary<string, Guid>(), new Dictionary<Guid, IReadOnlyList<TaxRate>>());

        Assert.Equal(BulkEditVerdict.Refused(BulkEditRefusalReason.MedicineDetailsPresent),
            BulkEditRules.Check(row, effective, medicine, cleared, lookups));
    }
}

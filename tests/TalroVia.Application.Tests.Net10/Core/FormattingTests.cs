/*
 * Checks typed-number parsing under western and lakh-crore grouping, that an editable quantity
 * keeps all of its unit's decimals, and how negative amounts render in parentheses form.
 */
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Tests.Core;

public sealed class FormattingTests
{
    [Fact]
    public void A_typed_amount_with_a_misplaced_group_is_refused()
    {
        // A group of four digits between separators is refused under western grouping, while
        // correctly placed groups parse.
        Assert.False(NumericInput.TryParse("1,2345,678", FormatProfile.Default, out _));
        Assert.True(NumericInput.TryParse("1,234,567.50", FormatProfile.Default, out decimal western));
        Assert.Equal(1_234_567.50m, western);
        FormatProfile lakh = FormatProfile.Default with { Grouping = GroupingStyle.LakhCrore };
        // Lakh-crore grouping puts the digits before the last three into pairs, so 1,25,81,068
        // reads as 12,581,068.
        Assert.True(NumericInput.TryParse("1,25,81,068", lakh, out decimal grouped));
        Assert.Equal(12_581_068m, grouped);
    }

    [Fact]
    public void An_edited_quantity_keeps_its_unit_decimals()
    {
        Quantity grams = Quantity.FromDecimal(1.234567m, Unit.CreateBase("kg", 6));
        Assert.Equal("1.234567", ValueFormat.Editable(grams, FormatProfile.Default));
    }

    [Fact]
    public void A_negative_amount_shown_as_zero_keeps_its_digits()
    {
        FormatProfile brackets = FormatProfile.Default with { Negative = NegativeForm.Parentheses };
        Money tiny = Money.FromDecimal(-0.004m, Currency.Pkr);
        // An amount of -0.004 formats exactly as zero does, so no bracketed negative zero appears.
        Assert.Equal(ValueFormat.Amount(Money.Zero(Currency.Pkr), brackets), ValueFormat.Amount(tiny, brackets));
        Assert.Equal("(Rs. 12.50)", ValueFormat.Amount(Money.FromDecimal(-12.5m, Currency.Pkr), brackets));
    }
}

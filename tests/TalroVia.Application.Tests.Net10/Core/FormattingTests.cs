using TalroVia.Core.Formatting;

namespace TalroVia.Application.Tests.Core;

public sealed class FormattingTests
{
    [Fact]
    public void A_typed_amount_with_a_misplaced_group_is_refused()
    {
        Assert.False(NumericInput.TryParse("1,2345,678", FormatProfile.Default, out _));
        Assert.True(NumericInput.TryParse("1,234,567.50", FormatProfile.Default, out decimal western));
        Assert.Equal(1_234_567.50m, western);
        FormatProfile lakh = FormatProfile.Default with { Grouping = GroupingStyle.LakhCrore };
        Assert.True(NumericInput.TryParse("1,25,81,068", lakh, out decimal grouped));
        Assert.Equal(12_581_068m, grouped);
    }
}

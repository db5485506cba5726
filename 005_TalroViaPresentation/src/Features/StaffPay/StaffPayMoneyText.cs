namespace TalroVia.Presentation.Features.StaffPay;

using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;

/// <summary>
/// Staff pay's money, through the one formatter: with its currency where a sentence names an
/// amount, bare where a column or a money box already says the currency.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public static class StaffPayMoneyText
{
    /// <summary>The amount with its currency decoration.</summary>
    public static string Amount(IValueFormatter formatter, Money amount)
    {
        ArgumentNullException.ThrowIfNull(formatter);
        return formatter.Amount(amount);
    }

    /// <summary>The amount without its currency decoration.</summary>
    public static string Plain(IValueFormatter formatter, Money amount)
    {
        ArgumentNullException.ThrowIfNull(formatter);
        return formatter.AmountPlain(amount);
    }
}

namespace TalroVia.Presentation.ViewModels;

using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;

/// <summary>
/// The operator-facing words for cash-shift money states. No currency symbol is shown; every
/// value goes through <see cref="IValueFormatter.AmountPlain"/>.
/// </summary>
public static class CashText
{
    public static string VarianceWords(ILocaliser localiser, IValueFormatter formatter, Money variance)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        // The short branch negates the variance so the amount is always shown positive; the word,
        // not a minus sign, tells over from short. A variance of -250 scaled units formats as 250.
        return variance.ScaledUnits switch
        {
            > 0 => localiser.Text(CashStringKeys.VarianceOver, Amount(formatter, variance)),
            0 => localiser.Text(CashStringKeys.VarianceNone),
            _ => localiser.Text(CashStringKeys.VarianceShort, Amount(formatter, -variance)),
        };
    }

    /// <summary>
    /// Ordinal keys, so the catalogue placeholder must be spelled exactly "amount".
    /// </summary>
    private static Dictionary<string, string> Amount(IValueFormatter formatter, Money amount) =>
        new(StringComparer.Ordinal) { ["amount"] = formatter.AmountPlain(amount) };
}

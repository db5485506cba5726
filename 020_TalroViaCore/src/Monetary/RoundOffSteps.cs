namespace TalroVia.Core.Monetary;

/// <summary>The sizes of the <see cref="RoundOffStep"/> values, and which currencies can use them.</summary>
public static class RoundOffSteps
{
    /// <summary>
    /// The size of <paramref name="step"/> in major units: 0.05 for <see cref="RoundOffStep.FiveHundredths"/>,
    /// zero for <see cref="RoundOffStep.None"/>.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="step"/> is <see cref="RoundOffStep.Custom"/>, which has no fixed size, or is
    /// not a defined step.
    /// </exception>
    public static decimal Size(RoundOffStep step) => step switch
    {
        RoundOffStep.None => 0m,
        RoundOffStep.FiveThousandths => 0.005m,
        RoundOffStep.Hundredth => 0.01m,
        RoundOffStep.FiveHundredths or RoundOffStep.FivePence => 0.05m,
        RoundOffStep.Tenth => 0.1m,
        RoundOffStep.Half => 0.5m,
        RoundOffStep.One => 1m,
        RoundOffStep.Five => 5m,
        RoundOffStep.Ten => 10m,
        _ => throw new ArgumentOutOfRangeException(nameof(step), step, "The round-off step has no fixed size."),
    };

    /// <summary>
    /// Whether <paramref name="currency"/> can pay out amounts on <paramref name="step"/>: the size
    /// is a whole number of the currency's minor units. 0.005 fits a three-digit currency only, and
    /// 0.50 does not fit a currency without minor units. <see cref="RoundOffStep.None"/> fits every
    /// currency; <see cref="RoundOffStep.Custom"/> fits none.
    /// </summary>
    public static bool FitsCurrency(this RoundOffStep step, Currency currency)
    {
        if (step == RoundOffStep.None)
        {
            return true;
        }

        if (step == RoundOffStep.Custom || !Enum.IsDefined(step))
        {
            return false;
        }

        return Size(step) % currency.SmallestUnit() == 0m;
    }
}

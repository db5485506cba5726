namespace TalroVia.Core.Monetary;

/// <summary>
/// The step a total or a cash change is rounded to: the smallest amount the till hands over or
/// asks for. Each step's size is <see cref="RoundOffSteps.Size"/>.
/// </summary>
public enum RoundOffStep
{
    /// <summary>No rounding: every amount is taken as it is.</summary>
    None = 0,

    /// <summary>0.005, for a currency with three minor digits.</summary>
    FiveThousandths,

    /// <summary>0.01.</summary>
    Hundredth,

    /// <summary>0.05.</summary>
    FiveHundredths,

    /// <summary>0.10.</summary>
    Tenth,

    /// <summary>0.50.</summary>
    Half,

    /// <summary>One whole unit.</summary>
    One,

    /// <summary>Five whole units.</summary>
    Five,

    /// <summary>Ten whole units.</summary>
    Ten,

    /// <summary>
    /// The five-pence coin, 0.05: the same size as <see cref="FiveHundredths"/>, which is the
    /// step the setting menu offers for it.
    /// </summary>
    FivePence,

    /// <summary>A step with no fixed size. It fits no currency and cannot build a policy.</summary>
    Custom,
}

namespace TalroVia.Application.Onboarding;

/// <summary>Static helpers over the ordered onboarding sequence (see <see cref="OnboardingStep"/>).</summary>
public static class OnboardingSteps
{
    /// <summary>The ordered onboarding sequence.</summary>
    public static IReadOnlyList<OnboardingStep> Sequence { get; } =
    [
        OnboardingStep.Language, OnboardingStep.Account, OnboardingStep.BusinessInfo, OnboardingStep.BusinessType,
        OnboardingStep.CurrencyAndFormats, OnboardingStep.Tax, OnboardingStep.Shop,
        OnboardingStep.NumberingSeries, OnboardingStep.PaymentMethods, OnboardingStep.Products, OnboardingStep.Administrator, OnboardingStep.Summary,
    ];

    /// <summary>
    /// This is Language as long as Language heads the sequence. Reordering the list changes where
    /// new onboarding starts.
    /// </summary>
    public static OnboardingStep First => Sequence[0];

    /// <summary>The step after <paramref name="step"/>, or <c>null</c> if it's the last (or the argument is unknown).</summary>
    public static OnboardingStep? Next(OnboardingStep step)
    {
        var i = IndexOf(step);
        // An unknown step gives -1 and the last step gives Count-1. Both return null, so callers
        // cannot tell the end of the sequence from an invalid argument.
        return i < 0 || i + 1 >= Sequence.Count ? null : Sequence[i + 1];
    }

    /// <summary>The step before <paramref name="step"/>, or <c>null</c> if it's the first (or the argument is unknown).</summary>
    public static OnboardingStep? Previous(OnboardingStep step)
    {
        var i = IndexOf(step);
        // Index 0 (the first step) and -1 (unknown) both return null.
        return i <= 0 ? null : Sequence[i - 1];
    }

    /// <summary>
    /// A linear scan is enough for twelve steps. It returns -1 when the step is absent, and Next
    /// and Previous rely on that.
    /// </summary>
    public static int IndexOf(OnboardingStep step)
    {
        for (var i = 0; i < Sequence.Count; i++)
        {
            if (Sequence[i] == step)
            {
                return i;
            }
        }

        return -1;
    }
}

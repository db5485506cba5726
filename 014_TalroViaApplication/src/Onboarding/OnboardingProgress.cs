namespace TalroVia.Application.Onboarding;

/// <summary>
/// A read-model of the onboarding state: where to resume, whether the wizard is complete, and the per-step status map
/// (a missing key reads as <see cref="OnboardingStepStatus.Pending"/>).
/// </summary>
public sealed record OnboardingProgress(
    OnboardingStep ResumeAt,
    bool IsComplete,
    DateTimeOffset? CompletedAtEffectiveUtc,
    IReadOnlyDictionary<OnboardingStep, OnboardingStepStatus> Steps)
{
    /// <summary>
    /// One shared instance. Its empty step map makes every step read as Pending, and it resumes at
    /// the first step of the sequence.
    /// </summary>
    public static OnboardingProgress NotStarted { get; } = new(
        OnboardingSteps.First,
        IsComplete: false,
        CompletedAtEffectiveUtc: null,
        Steps: new Dictionary<OnboardingStep, OnboardingStepStatus>());

    /// <summary>
    /// Steps without an entry count as Pending, so callers never need to seed the map with every
    /// step.
    /// </summary>
    public OnboardingStepStatus StatusOf(OnboardingStep step) => Steps.TryGetValue(step, out var status) ? status : OnboardingStepStatus.Pending;
}

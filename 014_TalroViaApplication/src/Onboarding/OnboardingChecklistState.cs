namespace TalroVia.Application.Onboarding;

/// <summary>
/// Where one guided-setup step stands.
///
/// Three states and no fourth.
/// </summary>
public enum OnboardingChecklistState
{
    /// <summary>The thing is established for this installation.</summary>
    Done = 1,

    /// <summary>
    /// Deliberately left for later, or dismissed as not applicable here.
    /// </summary>
    Skipped = 2,

    /// <summary>
    /// Not finished, and not deliberately left behind either.
    /// </summary>
    Remaining = 3
}

namespace TalroVia.Presentation.Access.Onboarding;

/// <summary>How a welcome status line reads: all well, a caution or a danger.</summary>
public enum WelcomeTone
{
    Ok,
    Caution,
    Danger,
}

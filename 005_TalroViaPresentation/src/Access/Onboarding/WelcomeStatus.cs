using FluentIcons.Common;

namespace TalroVia.Presentation.Access.Onboarding;

/// <summary>One sentence that tells the cashier what the round-trip to Brarivan found out, and how much it matters.</summary>
/// <remarks>
/// Three tones, one per outcome that changes what the cashier should do.
/// </remarks>
public sealed record WelcomeStatus(
    WelcomeTone Tone,
    string Text,
    bool ShowsSupport = false,
    bool WithholdsSetUp = false
)
{
    /// <summary>
    /// Each tone maps to exactly one flag, so a view can bind visibility to these without comparing
    /// the enum itself.
    /// </summary>
    public bool IsOk => Tone is WelcomeTone.Ok;

    public bool IsCaution => Tone is WelcomeTone.Caution;

    /// <summary>
    /// Danger also covers any tone value added later, because the glyph switch below falls through
    /// to the error icon for it.
    /// </summary>
    public bool IsDanger => Tone is WelcomeTone.Danger;

    /// <summary>A sentence without an image is a sentence without a colour.</summary>
    public Symbol Glyph =>
        Tone switch
        {
            WelcomeTone.Ok => Symbol.Checkmark,
            WelcomeTone.Caution => Symbol.Warning,
            _ => Symbol.ErrorCircle,
        };
}

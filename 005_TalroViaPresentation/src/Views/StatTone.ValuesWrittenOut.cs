/*
 * Stat tones: neutral, warn, danger, positive, muted.
 */
namespace TalroVia.Presentation.Views;

public enum StatTone
{
    Neutral = 0,
    Warn = 1,
    Danger = 2,
    Positive = 3,
    Muted = 4,
}

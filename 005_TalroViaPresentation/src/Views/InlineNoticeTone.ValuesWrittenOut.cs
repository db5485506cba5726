/*
 * Inline notice tones, from info to neutral.
 */
namespace TalroVia.Presentation.Views;

public enum InlineNoticeTone
{
    Info = 0,
    Positive = 1,
    Warning = 2,
    Danger = 3,
    Neutral = 4,
}

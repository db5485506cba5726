/*
 * Status tones: neutral, positive, warn, danger, info.
 */
namespace TalroVia.Presentation.Views;

public enum StatusTone
{
    Neutral = 0,
    Positive = 1,
    Warn = 2,
    Danger = 3,
    Info = 4,
}

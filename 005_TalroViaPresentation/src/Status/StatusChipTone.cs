/*
 * Chip tones run from Neutral at 0, the default, to Problem at 4.
 */
namespace TalroVia.Presentation.Status;

public enum StatusChipTone
{
    Neutral = 0,

    Good,

    Working,

    Warning,

    Problem
}

/*
 * Whether a stat change is good, bad or neutral.
 */
namespace TalroVia.Presentation.Views;

public enum StatDeltaTone
{
    Good = 0,
    Bad = 1,
    Neutral = 2,
}

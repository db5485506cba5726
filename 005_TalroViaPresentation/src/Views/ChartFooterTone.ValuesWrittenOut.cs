/*
 * Chart footer tones: up, down, flat.
 */
namespace TalroVia.Presentation.Views;

public enum ChartFooterTone
{
    Up = 0,
    Down = 1,
    Flat = 2,
}

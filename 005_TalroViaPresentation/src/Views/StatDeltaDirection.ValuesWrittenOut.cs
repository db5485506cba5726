/*
 * Direction of a stat change: up, down, flat.
 */
namespace TalroVia.Presentation.Views;

public enum StatDeltaDirection
{
    Up = 0,
    Down = 1,
    Flat = 2,
}

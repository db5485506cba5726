namespace TalroVia.Application.Printing;

/// <summary>
/// What to do when a raster line cannot hold the whole name inside one strip.
/// </summary>
public enum ReceiptNameMode
{
    /// <summary>Wrap where the strip's printable height holds it, cut where it cannot - and say which happened.</summary>
    Auto = 0,

    /// <summary>Wrap onto as many lines as the name needs.</summary>
    Wrap = 1,

    /// <summary>Print what fits on one line and mark the cut.</summary>
    Cut = 2,

    /// <summary>Print the plain name instead of the raster (<see cref="ReceiptStyle.Standard"/>).</summary>
    ShortReceiptName = 3,
}

namespace TalroVia.Presentation.Purchases;

/// <summary>
/// Quantity is 0 and so the default; values run from 0 to 5 in declaration order.
/// </summary>
public enum LineBox
{
    Quantity = 0,

    Lot = 1,

    Expiry = 2,

    Price = 3,

    Mrp = 4,

    /// <summary>No box: nothing is missing that a box could take.</summary>
    Omitted = 5,
}

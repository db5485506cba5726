namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The returns screen's own sequence; find means find everything and lines means choose the quantities.
/// </summary>
/// <remarks>
/// The numbers are the station map's and stay fixed across the ports.
/// </remarks>
public enum ReturnFlowStep
{
    /// <summary>
    /// These numbers are the station map's. Never renumber them.
    /// </summary>
    FindSale = 1,
    SelectLines = 2,

    /// <remarks>Choosing replacements and the screen's blocked reason -- carried over a return made from before this screen could exchange.</remarks>
    Exchange = 3,

    Settle = 4,

    /// <remarks>Return without a receipt: the device and the product, choosing one of each and no quantities -- that step belongs to a sale there is a record of.</remarks>
    NoReceiptItems = 5
}

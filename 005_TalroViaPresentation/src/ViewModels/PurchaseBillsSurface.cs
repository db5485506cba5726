using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Which of the Bills page's four surfaces is the content pane's.</summary>
[EditionFeature(Feature.Procurement)]
public enum PurchaseBillsSurface
{
    /// <summary>
    /// Starts at one, so an unset zero names no surface.
    /// </summary>
    List = 1,

    /// <remarks>A still-unpaid bill being carried on -- the supplier's account, the whole book shelf, handling charges.</remarks>
    Waiting = 2,

    ToPay = 3,

    /// <remarks>
    /// Picked from the supplier's own account, where it is already on screen -- none of the type line it cannot
    /// bring with it, none of the working pane, and reached by no sidebar item or entry point, because one would
    /// be a place to land without the supplier.
    /// </remarks>
    Bill = 4,

    /// <remarks>Entry open out of the paper at hand; entry back in over a saved bill is the Bill surface.</remarks>
    Enter = 5
}

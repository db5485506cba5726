using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Inventory;

/// <summary>One cover on a customer's phone card and how it stands; an ended one the card
/// marks "முன்பே முடிந்தது".</summary>
/// <param name="Name">The name of the cover as the device knows it.</param>
/// <param name="Length">The number of units the cover runs.</param>
/// <param name="Unit">The unit of time the cover runs in.</param>
/// <param name="StartRule">When the cover's clock starts.</param>
/// <param name="State">How the cover currently stands.</param>
/// <param name="Date">The end date, or null when the cover has none yet.</param>
/// <param name="IsOwn">Whether the cover is the device's own (carried warranty) rather than a sale's cover.</param>
public sealed record DeviceCoverLine(string Name, int Length, WarrantyUnit Unit, WarrantyStartRule StartRule,
    DeviceCoverState State, DateOnly? Date, bool IsOwn);

/// <summary>How a cover stands for the customer's phone card.</summary>
public enum DeviceCoverState
{
    /// <summary>Its clock starts with the sale.</summary>
    StartsAtSale = 1,

    /// <summary>Its clock hasn't begun yet.</summary>
    Pending = 2,

    /// <summary>Its end date is still ahead (today inclusive).</summary>
    Running = 3,

    /// <summary>A carried cover whose end date is still ahead (today inclusive).</summary>
    Carried = 4,

    /// <summary>Its end date has passed.</summary>
    Ended = 5
}

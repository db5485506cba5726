using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Where the cover stands now, as AT shows it (mig 017). Decided HERE,
/// once, so the corner, the Warranty tab and the CSV export cannot name it
/// four slightly different ways between them.
/// </summary>
[EditionFeature(Feature.DeviceHistory)]
public enum DeviceCoverState
{
    /// <summary>
    /// Cover that begins on the sale date.
    /// </summary>
    StartsAtSale = 1,
    /// <summary>Recorded under another source — not one this shop started at the sale.</summary>
    NotStarted,
    /// <summary>Running now.</summary>
    Until,
    /// <summary>The cover that started a new one — see CarriedFromWarrantyUid.</summary>
    Carried,
    /// <summary>Ended — a claim was made under it, it was worked out, or it simply ran out.</summary>
    Ended,
}

using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>Whether a check was recorded — by a person or by a direction in a batch.</summary>
[EditionFeature(Feature.DeviceHistory)]
public enum DeviceCheckVerdict
{
    /// <summary>
    /// The check was recorded.
    /// </summary>
    Checked = 1,
    /// <summary>
    /// No unit has that serial.
    /// </summary>
    UnknownSerial,
    /// <summary>The unit is not in stock, so there is nothing to check.</summary>
    NotToCheck,
    /// <summary>A passed check must carry the price, and none was given in the document's currency.</summary>
    PriceRequired,
    /// <summary>Something the write refused about the accompanying facts — the verdict gives the reason.</summary>
    FactsRefused
}

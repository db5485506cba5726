using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// What the form says will happen, decided once and shown in words
/// (a serial that is not in stock says straight that no new
/// device will be created, while the document still saves).
/// </summary>
[EditionFeature(Feature.DeviceHistory)]
public enum DeviceFormStanding
{
    /// <summary>Nothing typed yet — the form is blank.</summary>
    Empty,
    /// <summary>
    /// The serial is new, and a device will be created.
    /// </summary>
    NewDevice,
    /// <summary>
    /// The serial belongs to a unit that is coming back into stock.
    /// </summary>
    ComesBack,
    /// <summary>
    /// The serial is already in stock, so no new device is created.
    /// </summary>
    InStock,
    /// <summary>Two rows giving the same serial — no name saves until one is taken out.</summary>
    TwoDevices,
    /// <summary>An identical device already took one of these serials — this document is the one to take out, not finish.</summary>
    Repeated
}

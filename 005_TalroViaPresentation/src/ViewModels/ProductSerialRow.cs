using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One of the product's serial numbers - its number and where the unit is, so the
/// operator can see which ones are left and which ones have gone.</summary>
/// <remarks>
/// A row in the page's own list, with the state first and the number under it: a serial is
/// one unit, so the thing worth reading at a glance is where that unit is.
/// </remarks>
/// <param name="Key">The serial number as shown.</param>
/// <param name="Received">The date the unit came in - already formatted, like the others.</param>
/// <param name="Sold">The invoice a sold unit went out on, and when, or nothing for one that has not gone.</param>
public sealed record ProductSerialRow(
    string Key,
    string State,
    StatusTone Tone,
    string Received,
    string Sold,
    string WarrantyUntil,
    Guid SerialUid);

using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Where one code stands against the named device — shared by every screen
/// that names a device product, because each of them owes the same answer.
/// </summary>
[EditionFeature(Feature.DeviceHistory)]
public enum DeviceCodeStanding
{
    /// <summary>No code written yet — a code is not what a device is named by,
    /// so a blank one stands for nothing and refuses nothing.</summary>
    New = 1,
    /// <summary>Already this unit's own code.</summary>
    ThisDevice,
    /// <summary>A code the unit does not have, held by no other unit.</summary>
    NewCode,
    /// <summary>
    /// Another live unit of this device already has it. Refused even where the
    /// shop counts units by a batch: that shape says the codes are identical
    /// BETWEEN the boxes, and the codes on a device unit are each one the
    /// unit's own — sharing one tells two people a different phone is the one
    /// by that code.
    /// </summary>
    HeldByAnother,
    /// <summary>Sold or written off already; free to take.</summary>
    OfAnotherDevice,
    /// <summary>
    /// Another row of the same file already writes this same code — two
    /// devices cannot both be the one by it, whatever the stock says today.
    /// </summary>
    RepeatedOnForm
}

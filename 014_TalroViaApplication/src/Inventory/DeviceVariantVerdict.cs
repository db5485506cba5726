namespace TalroVia.Application.Inventory;

/// <summary>
/// Whether a variant change was recorded — AT needs to tell the shopkeeper what failed,
/// not just that something did, without echoing the service's own words on to a screen.
/// </summary>
public enum DeviceVariantVerdict
{
    /// <summary>
    /// The unit was switched to its new variant and a journal entry written —
    /// an identical call replays this verdict rather than saying no.
    /// </summary>
    Changed = 1,
    /// <summary>
    /// No unit has that serial.
    /// </summary>
    UnknownSerial,
    /// <summary>
    /// The unit is no longer held in the shop.
    /// </summary>
    UnitNotHeld,
    /// <summary>
    /// The unit has no bin, so no layer exists to revalue.
    /// </summary>
    UnitHasNoLocation,
    /// <summary>A unit with no known cost cannot be valued under another variant.</summary>
    UnitCostUnknown,
    /// <summary>The unit is already that variant.</summary>
    SameVariant,
    /// <summary>The named product is not a variant of this unit's parent product.</summary>
    NotASibling,
    /// <summary>
    /// The target product is not a device.
    /// </summary>
    TargetNotADevice,
    /// <summary>
    /// The target variant is archived.
    /// </summary>
    TargetArchived,
    /// <summary>The idempotency key was empty.</summary>
    ClientKeyRequired,
    /// <summary>No numbering series of this kind has been configured for the position.</summary>
    NoNumberingSeries,
    /// <summary>The note is too long to record.</summary>
    NoteTooLong
}

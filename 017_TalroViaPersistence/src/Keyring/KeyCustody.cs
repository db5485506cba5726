namespace TalroVia.Persistence.Keyring;
/// <summary>
/// The licence device key file's three observable states, carried in one probe rather than
/// by state + byte-array destructure pairs on each caller.
/// </summary>
public enum DeviceKeyProbe
{
    /// <summary>
    /// Each value stands alone, so callers need no state plus byte-array pair.
    /// </summary>
    Absent = 1,

    Readable = 2,

    Unreadable = 3,
}

/// <summary>
/// The per-device unlock record's three-valued result. Rejected covers both an unreadable file
/// and a garbled payload, which the caller treats identically (start clean) and which only
/// gets the file quarantined rather than removed.
/// </summary>
public enum DeviceLockoutRecordStatus
{
    /// <summary>
    /// The record was read and its carried device identity matches this device.
    /// </summary>
    Present = 1,

    /// <summary>
    /// No record exists, either because none was ever saved or because the device
    /// identity pre-rename and carried no lockout state either way.
    /// </summary>
    Absent = 2,

    /// <summary>
    /// A record existed but its carried device identity did not match, or the file
    /// could not be read at all: quarantined and treated as fresh.
    /// </summary>
    Rejected = 3,
}

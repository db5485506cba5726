namespace TalroVia.Persistence.Engine;

/// <summary>
/// Why a durability ruling could not be read. <c>Busy</c> says another holder owned the
/// store past the own-store wait; the rest say the store itself could not be asked.
/// </summary>
public enum StoreFault
{
    /// <summary>
    /// Zero means the ruling was read; every other value names why it could not be.
    /// </summary>
    None = 0,
    Busy = 1,
    DiskFull = 2,
    Unreadable = 3,
    ReadOnly = 4,
    Corrupt = 5,
}

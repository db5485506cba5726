namespace TalroVia.Presentation.DeviceConflict;

/// <summary>Why a device code is already taken.</summary>
public enum DeviceConflictKind
{
    /// <summary>The device has left the shop: it was sold.</summary>
    Sold,

    /// <summary>The device is still held in stock.</summary>
    Held,
}

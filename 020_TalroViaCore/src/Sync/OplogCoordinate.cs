using System.Diagnostics.CodeAnalysis;

namespace TalroVia.Core.Sync;

/// <summary>
/// The identity of an operation as the API records it: the object's home
/// device, that device's installation, and the position within it.
/// </summary>
public readonly record struct OplogCoordinate(int DeviceOrdinal, long InstallEpoch, long Seq)
{
    /// <summary>
    /// No object record. Every object begins at the first position it could
    /// occupy, so a bookmark of less than 1 means "nothing yet".
    /// </summary>
    public static OplogCoordinate None => new(0, 0, 0);

    /// <summary>True when this names an object rather than nothing.</summary>
    public bool IsSome => Seq >= 1;
}

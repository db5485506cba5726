namespace TalroVia.Sync;

/// <summary>Why a pass against the coordinator is being made</summary>
/// <remarks>The value does not change what the pass does, it records what to log about it.</remarks>
public enum SharedReconcileReason
{
    /// <summary>a device joining</summary>
    Join = 1,

    /// <summary>a migration pass</summary>
    Migration = 2,

    /// <summary>a device rejoining after a long absence</summary>
    LongGapRejoin = 3,

    /// <summary>scheduled verification of settled datasets</summary>
    Nightly = 4,

    /// <summary>discovery that a conflict names what this device does not have</summary>
    DependencyMissing = 5,

    /// <summary>a download of product pictures</summary>
    ProductPictures = 6,
}

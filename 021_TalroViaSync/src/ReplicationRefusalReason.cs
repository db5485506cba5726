namespace TalroVia.Sync;

/// <summary>Why the work with another device was refused</summary>
public enum ReplicationRefusalReason
{
    /// <summary>not refused</summary>
    None = 0,

    /// <summary>The coordinator gave no usable answer.</summary>
    CoordinatorDeclined = 1,

    /// <summary>The rows were taken but none of them were applied.</summary>
    Unapplied = 2,
}

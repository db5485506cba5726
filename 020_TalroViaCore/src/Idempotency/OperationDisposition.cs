namespace TalroVia.Core.Idempotency;

/// <summary>
/// What a stored operation record means for the finalisation behind it
/// (<see cref="OperationRecord.Classify"/>).
/// </summary>
public enum OperationDisposition
{
    /// <summary>No record: the operation was never opened, or its commit rolled back.</summary>
    NeverStarted,

    /// <summary>The record is open: a call is still doing its work, or stopped before it finished.</summary>
    DidNotComplete,

    /// <summary>The finalisation committed; its result is replayed, never produced again.</summary>
    Completed,

    /// <summary>The operation was closed with no document and never runs.</summary>
    Abandoned,
}

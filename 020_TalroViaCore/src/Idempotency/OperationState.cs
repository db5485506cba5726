namespace TalroVia.Core.Idempotency;

/// <summary>
/// The state an operation record is stored in. The values are the stored ones: an operation is
/// written open (1) and resolved from there, once, to completed (2) or abandoned (3).
/// </summary>
public enum OperationState
{
    /// <summary>Registered, and its call has not yet answered.</summary>
    Open = 1,

    /// <summary>The call succeeded and produced its document.</summary>
    Completed = 2,

    /// <summary>Closed administratively, with no document.</summary>
    Abandoned = 3,
}

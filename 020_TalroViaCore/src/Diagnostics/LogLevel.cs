namespace TalroVia.Core.Diagnostics;

/// <summary>
/// How much a logged event matters, least first, so a sink can keep everything at or above a minimum.
/// </summary>
/// <remarks>
/// <see cref="LogRecordFormatter.Name"/> gives each level the wire name a line carries.
/// </remarks>
public enum LogLevel
{
    /// <summary>Detail for following a flow while diagnosing it; off unless asked for.</summary>
    Debug = 0,

    /// <summary>Something that happened as it should: a run finished, a peer was found.</summary>
    Information = 1,

    /// <summary>The short name of <see cref="Information"/>; the same level.</summary>
    Info = Information,

    /// <summary>Something refused or degraded that the program worked around.</summary>
    Warning = 2,

    /// <summary>An operation failed.</summary>
    Error = 3,

    /// <summary>The process or the user interface cannot carry on as it was.</summary>
    Critical = 4,
}

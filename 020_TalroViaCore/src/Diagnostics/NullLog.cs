using TalroVia.Core.Capabilities;

namespace TalroVia.Core.Diagnostics;

/// <summary>
/// Discards everything. Used where no host has supplied one, so that Core degrades to silence rather
/// than to a thrown exception.
/// </summary>
/// <remarks>
/// Deliberately not an in-memory recorder: Core has no process-wide state, and a recorder retained here
/// would be a hidden source of it. A test observes records through its own adapter.
/// </remarks>
public sealed class NullLog : ILog
{
    /// <summary>
    /// Private, so the shared Instance is the only one. It holds no state, so one instance can
    /// serve every caller on every thread.
    /// </summary>
    private NullLog()
    {
    }

    /// <summary>The shared instance.</summary>
    public static readonly NullLog Instance = new();

    /// <summary>Always <see langword="false"/>, so nothing is ever formatted or allocated for it.</summary>
    public bool IsEnabled(LogLevel level) => false;

    /// <summary>
    /// <see cref="CorrelationId.None"/>: this logger holds no correlation state, so every operation
    /// sees the same unset value and none of them is attributed to another.
    /// </summary>
    public CorrelationId Correlation => CorrelationId.None;

    /// <summary>Returns this instance unchanged: there is nothing for an identifier to be attached to.</summary>
    /// <param name="correlation">Ignored.</param>
    public ILog Correlate(CorrelationId correlation) => this;

    /// <summary>Nothing.</summary>
    public void Write(LogLevel level, string area, string name, params ReadOnlySpan<LogField> fields)
    {
    }
}

namespace TalroVia.Core.Diagnostics;

/// <summary>
/// The diagnostic log Core and everything above it write to: one structured event at a time,
/// each a level, an area, an event name and its <see cref="LogField"/>s.
/// </summary>
/// <remarks>
/// Values reach a sink only as <see cref="LogField"/>s, so redaction has already been applied by
/// the time a line is written. <see cref="NullLog"/> is the implementation used where no host
/// supplied one.
/// </remarks>
public interface ILog
{
    /// <summary>
    /// Whether events at <paramref name="level"/> are written, so a caller can skip building fields
    /// that would be thrown away.
    /// </summary>
    bool IsEnabled(LogLevel level);

    /// <summary>The correlation identifier this log stamps on every line, or <see cref="CorrelationId.None"/>.</summary>
    CorrelationId Correlation { get; }

    /// <summary>A log that writes to the same place with every line stamped with <paramref name="correlation"/>.</summary>
    ILog Correlate(CorrelationId correlation);

    /// <summary>Writes one event.</summary>
    /// <param name="level">How much the event matters.</param>
    /// <param name="area">The part of the program the event comes from, e.g. <c>"persistence.launch"</c>.</param>
    /// <param name="name">The event's name within the area, e.g. <c>"run_finished"</c>.</param>
    /// <param name="fields">The event's facts.</param>
    void Write(LogLevel level, string area, string name, params ReadOnlySpan<LogField> fields);
}

using System.Globalization;
using System.Text;

namespace TalroVia.Core.Diagnostics;

/// <summary>
/// One entry of the diagnostic event log.
/// </summary>
/// <remarks>
/// An entry is identified by its place, not by its timestamp: two events
/// can carry the same instant or appear out of order, so a timestamp cannot
/// reconstruct the sequence nor find the event a support ticket names.
/// <see cref="Sequence"/> is the place; <see cref="Session"/> says which run of
/// the clock the place belongs to; both clocks travel with the record so an
/// operator is never left guessing which one a timestamp used.
/// </remarks>
public sealed record LogRecord(
    long Sequence,
    Time.BootSessionId Session,
    DateTimeOffset Effective,
    DateTimeOffset SystemUtc,
    LogLevel Level,
    CorrelationId Correlation,
    int DeviceOrdinal,
    string Area,
    string Name,
    IReadOnlyList<LogField> Fields);

/// <summary>
/// Renders records for the human-readable sink.
/// </summary>
/// <remarks>
/// The rendering lives with the record rather than with any one sink, so every
/// place that writes a line says the same thing about a record.
/// </remarks>
public static class LogRecordFormatter
{
    /// <summary>
    /// The key that leads every rendered line.
    /// </summary>
    /// <remarks>
    /// Every rendered line leads with the sequence: it orders and identifies
    /// the entry. <see cref="CorrelationKey"/> says what is being narrowed;
    /// this says where to look.
    /// </remarks>
    public const string SequenceKey = "seq";

    /// <summary>
    /// The key every rendered line states.
    /// </summary>
    /// <remarks>
    /// Support filters a run by flow, and a second spelling breaks the filter.
    /// </remarks>
    public const string CorrelationKey = "cid";

    /// <summary>
    /// Renders one record as a single line, runtime marks first.
    /// </summary>
    /// <remarks>
    /// The sequence leads — it orders and identifies the entry. The identity
    /// comes next because a run log is taken apart by the same key support
    /// filters a flow by (<see cref="CorrelationKey"/>).
    /// Fields are last so the cheap filters stay visible and a long payload
    /// cannot push the message off the line. Values are quoted and escaped:
    /// amounts carry spaces and reasons may carry anything typed.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="record"/> is null.</exception>
    public static string Format(LogRecord record)
    {
        // A null record would otherwise surface as a null dereference partway through building the
        // line; failing first leaves no half-built output.
        ArgumentNullException.ThrowIfNull(record);
        var line = new StringBuilder(256);
        // Only the sequence is written bare, with no leading space and no quotes: it is always the
        // first token, and a long formatted with the invariant culture has no spaces or quotes to
        // escape.
        line.Append(SequenceKey).Append('=').Append(record.Sequence.ToString(CultureInfo.InvariantCulture));
        Append(line, "sess", record.Session.ToString());
        // The round-trip "O" format keeps the offset and full precision, so the effective and
        // system clocks can be compared exactly when the line is read back.
        Append(line, "eff", record.Effective.ToString("O", CultureInfo.InvariantCulture));
        Append(line, "sys", record.SystemUtc.ToString("O", CultureInfo.InvariantCulture));
        Append(line, "lvl", Name(record.Level));
        Append(line, CorrelationKey, record.Correlation.ToString());
        Append(line, "dev", record.DeviceOrdinal.ToString(CultureInfo.InvariantCulture));
        Append(line, "area", record.Area);
        Append(line, "event", record.Name);
        // Field names are written unescaped, so a name containing a space, quote or equals sign
        // would blur the key=value boundary; only values pass through Escape.
        foreach (var field in record.Fields)
        {
            Append(line, field.Name, field.Value);
        }

        return line.ToString();
    }

    /// <summary>
    /// The wire name of a level; it never moves once a line carries it.
    /// </summary>
    public static string Name(LogLevel level) => level switch
    {
        LogLevel.Debug => "debug",
        LogLevel.Information => "info",
        LogLevel.Warning => "warn",
        LogLevel.Error => "error",
        LogLevel.Critical => "critical",
        _ => ((int)level).ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Every pair is prefixed with a space, so the first pair must be written without this helper
    /// or the line would begin with a blank.
    /// </summary>
    private static void Append(StringBuilder line, string key, string value)
    {
        line.Append(' ').Append(key).Append('=').Append('"');
        Escape(line, value);
        line.Append('"');
    }

    /// <summary>
    /// Keeps one record on one line: escapes quotes, backslashes and line
    /// breaks, and turns any other control character into a space.
    /// </summary>
    private static void Escape(StringBuilder line, string value)
    {
        // Walks UTF-16 code units, so a surrogate pair passes through unchanged; surrogates are
        // not control characters.
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '"':
                    line.Append("\\\"");
                    break;
                case '\n':
                    line.Append("\\n");
                    break;
                case '\r':
                    line.Append("\\r");
                    break;
                case '\t':
                    line.Append("\\t");
                    break;
                // The backslash itself must be doubled, or a value ending in a backslash would
                // escape the closing quote and merge with the next pair.
                case '\\':
                    line.Append("\\\\");
                    break;
                default:
                    // Any other control character, such as NUL or escape, becomes a single space,
                    // so the original cannot be recovered, but the line stays one line.
                    line.Append(char.IsControl(ch) ? ' ' : ch);
                    break;
            }
        }
    }
}

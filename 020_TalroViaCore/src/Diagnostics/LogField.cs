using System.Globalization;

namespace TalroVia.Core.Diagnostics;

/// <summary>
/// One structured fact about a logged event: a closed name and a value held as text.
/// </summary>
/// <remarks>
/// <para>
/// <b>What it is not.</b> Not a login, not an audit row, not tender, and not one of the forbidden
/// authentication authorities — a log is a record of what happened and who it happened to, and cannot
/// say why a request was allowed.
/// </para>
/// <para>
/// <b>Why the value is always text.</b> A renderer that happens to receive a string containing property
/// syntax can format it as the value rather than as text. Holding the value as invariant-culture text
/// and letting each destination apply its own safe escaping is what keeps a value like that inert. The
/// constructors below are the whole surface precisely so that no one is offered a way to smuggle a live
/// object or a culture-sensitive conversion through.
/// </para>
/// <para>
/// <b>Defaults.</b> A blank name becomes <c>"unnamed"</c>; a null value becomes the empty string.
/// </para>
/// </remarks>
public readonly record struct LogField : IEquatable<LogField>
{
    /// <summary>
    /// The marker written in place of a value that must not be written.
    /// It must stay obviously distinct from any real value.
    /// </summary>
    public const string RedactedMarker = "[redacted]";

    /// <summary>The replacement for a missing or blank field name.</summary>
    public const string UnnamedField = "unnamed";

    /// <summary>
    /// Nullable because default(LogField) skips the constructor. The properties below turn those
    /// nulls into the unnamed marker and empty text.
    /// </summary>
    private readonly string? name;
    private readonly string? value;

    /// <summary>
    /// Private, so every value passes through a factory below, and each factory sanitises the name
    /// and redacts or renders the value.
    /// </summary>
    private LogField(string name, string value)
    {
        this.name = name;
        this.value = value;
    }

    /// <summary>The closed field name. Never blank.</summary>
    public string Name => name ?? UnnamedField;

    /// <summary>The value, as text. Empty when there was none; <see cref="RedactedMarker"/> for one ILog refuses to carry.</summary>
    public string Value => value ?? string.Empty;

    /// <summary>A text fact. Subject to <see cref="LogRedaction.Apply"/> like any other value.</summary>
    /// <param name="name">The field name.</param>
    /// <param name="value">The value; <see langword="null"/> and control characters are neutralised.</param>
    public static LogField Text(string name, string? value)
    {
        // Redaction is decided on the sanitised name, not the raw one, so a name is judged in the
        // form it will be written.
        var safeName = Sanitise(name);
        return new LogField(safeName, LogRedaction.Apply(safeName, value));
    }

    /// <summary>
    /// A whole-number fact, rendered invariant.
    /// </summary>
    /// <param name="name">The field name.</param>
    /// <param name="value">The value.</param>
    public static LogField Number(string name, long value)
    {
        var safeName = Sanitise(name);
        // A number under a sensitive name is redacted just as text is. Only Text calls Apply, so
        // the numeric and identifier paths check the name themselves.
        var text = LogRedaction.IsSensitiveName(safeName)
            ? RedactedMarker
            : value.ToString(CultureInfo.InvariantCulture);
        return new LogField(safeName, text);
    }

    /// <summary>
    /// An opaque-identifier fact, rendered as its canonical 32-character lowercase form.
    /// </summary>
    /// <remarks>
    /// <see cref="Guid.ToString()"/> is deliberately not used: its default format varies, which would
    /// make two lines of one operation impossible to correlate by eye or by a test.
    /// </remarks>
    /// <param name="name">The field name.</param>
    /// <param name="value">The value.</param>
    public static LogField Identifier(string name, Guid value)
    {
        // An identifier under a sensitive name is replaced by the marker, as in Number.
        var safeName = Sanitise(name);
        return new LogField(safeName, LogRedaction.IsSensitiveName(safeName)
            ? RedactedMarker
            : value.ToString("N", CultureInfo.InvariantCulture));
    }

    /// <summary>A true/false fact.</summary>
    /// <param name="name">The field name.</param>
    /// <param name="value">The value.</param>
    public static LogField Flag(string name, bool value) =>
        new(Sanitise(name), value ? "true" : "false");

    /// <summary>
    /// A fact that must be recorded but must not be written: a tender number, a card token, a customer
    /// name. The value is the literal <see cref="RedactedMarker"/>, so the event still records that one
    /// was involved without the secret ever leaving Core.
    /// </summary>
    /// <remarks>
    /// This, rather than omitting an unsafe parameter or deriving partial text from it, is what keeps the
    /// redaction test direct: its input value is recoverable from no line, so a failing case compares
    /// nothing derived from a secret.
    /// </remarks>
    /// <param name="name">The field name.</param>
    public static LogField Sensitive(string name) =>
        new(Sanitise(name), RedactedMarker);

    /// <summary>A name never goes through <see cref="LogRedaction.Apply"/>, so it must be safe on its own.</summary>
    private static string Sanitise(string? name) =>
        string.IsNullOrWhiteSpace(name) ? UnnamedField : LogValues.NeutraliseControlCharacters(name);
}

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Names a language a catalogue can be written in.
/// </summary>
/// <remarks>
/// <para>
/// The value is a plain string rather than an enum so that a language the product has not
/// met before is not an unknown to be handled, only a catalogue not yet present. "ur" and
/// "en" are the two that ship.
/// </para>
/// <para>
/// The default of this type names no language; reading its <see cref="Value"/> throws.
/// </para>
/// </remarks>
public readonly struct LanguageTag : IEquatable<LanguageTag>
{
    /// <summary>BCP 47 language subtag for English.</summary>
    public const string EnglishCode = "en";

    /// <summary>BCP 47 language subtag for Urdu.</summary>
    public const string UrduCode = "ur";

    /// <summary>
    /// Null only in the default struct; every constructed tag holds a string that is not blank.
    /// </summary>
    private readonly string? _value;

    /// <summary>
    /// Kept private so each tag comes from English, Urdu or For, and For refuses a blank value.
    /// </summary>
    private LanguageTag(string value)
    {
        _value = value;
    }

    /// <summary>
    /// Each call builds a new tag; equality compares strings, so two calls are equal.
    /// </summary>
    public static LanguageTag English => new(EnglishCode);

    public static LanguageTag Urdu => new(UrduCode);

    /// <remarks>A tag with the language's own string, for one with no case of its own.</remarks>
    public static LanguageTag For(string value)
    {
        // Null, empty and whitespace are refused, but the value keeps its case and any outer
        // spaces, so "EN" and " en" become tags unlike English.
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return new LanguageTag(value);
    }

    /// <summary>The ISO 639-1 code naming the language.</summary>
    public string Value =>
        _value
        ?? throw new InvalidOperationException(
            "A default LanguageTag names no language. Create tags with LanguageTag.For.");

    /// <summary>Whether text in this language is written right-to-left.</summary>
    /// <remarks>Derived from the tag, never a per-screen setting.</remarks>
    public bool IsRightToLeft =>
        string.Equals(_value, UrduCode, StringComparison.Ordinal);

    public bool Equals(LanguageTag other)
    {
        // Two default tags are equal to each other and never equal to a named tag, so this
        // compares without throwing.
        return string.Equals(_value, other._value, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj)
    {
        return obj is LanguageTag other && Equals(other);
    }

    public override int GetHashCode()
    {
        // A default tag hashes to zero; a named tag hashes by ordinal value, in line with Equals.
        return _value is null ? 0 : StringComparer.Ordinal.GetHashCode(_value);
    }

    public override string ToString()
    {
        // Never throws, unlike Value, so a default tag can still be logged.
        return _value ?? "(default)";
    }

    public static bool operator ==(LanguageTag left, LanguageTag right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(LanguageTag left, LanguageTag right)
    {
        return !left.Equals(right);
    }
}

using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace TalroVia.Domain.Security;

/// <summary>
/// The login string a user types.
///
/// <para><b>Case-insensitive uniqueness.</b> The normalised copy is the invariant-culture
/// lower-cased form used for lookups, and the display copy keeps the text as it was typed. The only
/// path from user input to a value is <see cref="TryCreate"/>, so no un-normalised value gets
/// in.</para>
/// </summary>
public readonly record struct Username
{
    public const int MaximumLength = 64;

    private Username(string normalised, string display)
    {
        Normalised = normalised;
        Display = display;
    }

    public string Normalised { get; }

    public string Display { get; }

    public static UsernameVerdict TryCreate(string? proposed, out Username username)
    {
        username = default;

        if (string.IsNullOrWhiteSpace(proposed)) return UsernameVerdict.Empty;

        var trimmed = proposed.Trim();
        // Length is measured after trimming, so surrounding spaces never count toward the 64
        // limit.
        if (trimmed.Length > MaximumLength) return UsernameVerdict.TooLong;

        // Interior whitespace is rejected even though the ends were trimmed, so "a b" fails.
        foreach (var character in trimmed)
            if (char.IsWhiteSpace(character) || char.IsControl(character))
                return UsernameVerdict.ContainsWhitespaceOrControl;

        // Only the normalised copy is lower-cased; Display keeps the trimmed input's casing, so
        // "JDoe" stores "jdoe" and "JDoe".
        username = new Username(trimmed.ToLower(CultureInfo.InvariantCulture), trimmed);
        return UsernameVerdict.Accepted;
    }

    /// <summary>Rebuilds a username from two already-known values, for the restore path that reads
    /// columns rather than a typed string. Not for user input, which is what <see cref="TryCreate"/>
    /// is for.</summary>
    public static Username Restore(string normalised, string display)
    {
        // Normalised is not re-lowered here; the caller must pass a value already in normalised
        // form.
        ArgumentException.ThrowIfNullOrWhiteSpace(normalised);
        // An empty display falls back to the normalised form, so Display is never empty after
        // restore.
        return new Username(normalised, string.IsNullOrEmpty(display) ? normalised : display);
    }
}

public enum UsernameVerdict
{
    Accepted = 1,
    Empty = 2,
    TooLong = 3,
    ContainsWhitespaceOrControl = 4,

    /// <summary>Accepted, by its other name.</summary>
    Valid = Accepted,
}

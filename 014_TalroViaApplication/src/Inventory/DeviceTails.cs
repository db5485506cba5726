using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The shared business proof for a device tail. Lookup and later entry may
/// need different minimum lengths to avoid burning a one-use static QR token
/// on a prefix that can never find a device.
/// </summary>
[EditionFeature(Feature.BrarivanRetail)]
public static class DeviceTails
{
    /// <summary>
    /// Four is the floor for any tail; a bare four-digit tail is accepted, while a tail containing
    /// letters needs at least five characters and at least one digit.
    /// </summary>
    public const int MinimumLength = 4;
    public const int MaximumLength = 40;
    public const int PreviewMinimumLength = 6;

    /// <summary>
    /// Preview rejects any whitespace, even inner spaces that TryRead would strip, and needs at
    /// least six characters after cleaning, so "12 34 56" fails here but passes TryRead.
    /// </summary>
    public static bool TryReadForPreview(string? text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? tail)
    {
        if (text is not null && text.Any(char.IsWhiteSpace))
        {
            tail = string.Empty;
            return false;
        }

        return TryRead(text, out tail)
            && tail.Length >= PreviewMinimumLength;
    }

    /// <param name="text">raw user input, possibly with spaces or dashes between groups</param>
    /// <param name="tail">the cleaned, uppercased tail when this returns true</param>
    public static bool TryRead(string? text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? tail)
    {
        tail = string.Empty;

        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Only spaces and dashes are removed; tabs or other separators survive and then fail the
        // alphanumeric check.
        var cleaned = text.Replace(" ", string.Empty, StringComparison.Ordinal)
                           .Replace("-", string.Empty, StringComparison.Ordinal);

        if (cleaned.Length is < MinimumLength or > MaximumLength)
            return false;

        // Non-ASCII letters and digits are refused, so the uppercase below only ever sees ASCII.
        if (!cleaned.All(char.IsAsciiLetterOrDigit))
            return false;

        // Bare 4 digits have the practical strength of a four-digit PIN. Keep
        // them for exact serial/IMEI3, but never let an attacker binary-walk
        // the first ~200 IMEI1 candidates of any tenant.
        if (!cleaned.All(char.IsAsciiDigit)
            && (cleaned.Length < 5 || !cleaned.Any(char.IsAsciiDigit)))
            return false;

        // Uppercasing comes after validation, so "ab12c" yields "AB12C" and matches stored tails
        // case-insensitively.
        tail = cleaned.ToUpperInvariant();
        return true;
    }
}

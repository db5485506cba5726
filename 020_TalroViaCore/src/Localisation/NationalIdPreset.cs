using System.Linq;
using System.Text.RegularExpressions;
using TalroVia.Core.Input;

namespace TalroVia.Core.Localisation;

/// <summary>
/// The shape of a national identity document number, as a country speaks it.
/// </summary>
public sealed record NationalIdPreset(
    string ShortName,
    string FullName,
    string Pattern,
    string Example,
    bool DigitsOnly,
    string? Layout,
    bool Verified,
    string Source)
{
    /// <summary>
    /// Caps a reading when the preset prints no layout; it matches the upper bound of the generic
    /// pattern, twenty-four characters.
    /// </summary>
    private const int UngroupedMaxLength = 24;

    /// <summary>
    /// Bounds each pattern match, so a pattern that backtracks badly throws
    /// RegexMatchTimeoutException after this time instead of stalling input.
    /// </summary>
    private static readonly TimeSpan MatchBudget = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// The default for every country until one is carried here.
    /// </summary>
    public static NationalIdPreset Generic { get; } = new(
        ShortName: "National ID number",
        FullName: "National identification number",
        Pattern: "^[A-Z0-9]{5,24}$",
        Example: "A1234567",
        DigitsOnly: false,
        Layout: null,
        Verified: false,
        Source: "The generic fallback: any national identity number of five to "
                + "twenty-four letters and digits. Not a country's document.");

    /// <summary>
    /// Pakistan's CNIC: thirteen digits, written five, seven, one.
    /// </summary>
    public static NationalIdPreset Pakistan { get; } = new(
        ShortName: "CNIC",
        FullName: "Computerised National Identity Card",
        Pattern: @"^\d{13}$",
        Example: "35202-1234567-1",
        DigitsOnly: true,
        Layout: "5-7-1",
        Verified: true,
        Source: "CUS-007: thirteen digits, written five, seven, one; the shape "
                + "the product has shipped and the owner's home market.");

    /// <summary>The longest reading a document of this preset takes, separators included.</summary>
    public int MaxTypedLength
    {
        get
        {
            // For the CNIC layout "5-7-1" the groups are 5, 7 and 1, so the bound is 13 digits
            // plus 2 separators, 15.
            List<int> groups = Groups();
            // Without a printed layout the shape decides, so the reading is its bound.
            return groups.Count == 0
                ? UngroupedMaxLength
                : groups.Sum() + groups.Count - 1;
        }
    }

    /// <summary>
    /// The digit count the printed layout sets between its separators, or
    /// <c>null</c> when the preset carries no layout. Lets a form cap a
    /// grouped reading without restating the country's arithmetic.
    /// </summary>
    public int? GroupedLength
        => Groups() is { Count: > 0 } groups ? groups.Sum() : null;

    /// <summary>
    /// The single separator a layout prints between its groups, or
    /// <c>null</c> when the layout has none.
    /// </summary>
    public char? Separator
        => Layout?.FirstOrDefault(c => !char.IsAsciiDigit(c)) is var character and not '\0'
            ? character
            : null;

    /// <summary>
    /// The letters and digits of a typed number: digits folded to "0" through
    /// "9", letters upper-cased, blanks, hyphens, dots and slashes dropped.
    /// </summary>
    public static string Canonical(string? typed)
    {
        if (string.IsNullOrWhiteSpace(typed))
        {
            return string.Empty;
        }

        // Digits are folded before anything is dropped, so a number typed in another script
        // reaches the pattern as "0" to "9".
        string folded = InputText.FoldDigits(typed);
        var builder = new System.Text.StringBuilder(folded.Length);
        foreach (char c in folded)
        {
            // Only these separators are stripped; any other punctuation stays and then fails the
            // shape check.
            if (char.IsWhiteSpace(c) || c is '-' or '.' or '/')
            {
                continue;
            }
            builder.Append(char.ToUpperInvariant(c));
        }
        return builder.ToString();
    }

    /// <summary>
    /// True when the typed text has the shape this preset names. A form or an
    /// import asks this and nothing else; it never decides a document's length.
    /// </summary>
    public bool HasRightShape(string? typed)
    {
        string canonical = Canonical(typed);
        // An empty canonical value never counts as the right shape, even for a pattern that would
        // match empty text.
        return canonical.Length > 0 && Regex.IsMatch(canonical, Pattern, RegexOptions.CultureInvariant, MatchBudget);
    }

    /// <summary>
    /// The stored value: the canonical letters and digits, or empty when the
    /// text has no shape at all. An empty result is a decision, so it is
    /// returned rather than raised.
    /// </summary>
    public string Normalise(string? typed)
    {
        string canonical = Canonical(typed);
        // Canonical is run again inside HasRightShape; on a value that is already canonical it
        // returns the same text.
        return canonical.Length > 0 && HasRightShape(canonical)
            ? canonical
            : string.Empty;
    }

    /// <summary>
    /// Shapes canonical letters and digits the way the country board prints
    /// them — "5-7-1" for a CNIC, nothing for a country that prints none.
    /// Returns the value unchanged when this preset carries no layout or the
    /// text does not hold the digits the layout counts.
    /// </summary>
    public string Format(string? canonical)
    {
        string value = canonical ?? string.Empty;
        List<int> groups = Groups();
        // The input is canonicalised again, so a value that is already grouped is regrouped the
        // same way rather than doubled.
        string digits = Canonical(value);
        if (groups.Count == 0
            || Separator is not { } separator
            || digits.Length != groups.Sum()
            || !HasRightShape(digits))
        {
            return value;
        }

        var formatted = new System.Text.StringBuilder(digits.Length + groups.Count);
        int offset = 0;
        foreach (int group in groups)
        {
            // A separator goes only between groups, never before the first one.
            if (formatted.Length > 0)
            {
                formatted.Append(separator);
            }
            formatted.Append(digits, offset, group);
            offset += group;
        }
        return formatted.ToString();
    }

    private List<int> Groups()
    {
        var groups = new List<int>();
        if (Layout is null)
        {
            return groups;
        }

        int current = 0;
        foreach (char c in Layout)
        {
            if (char.IsAsciiDigit(c))
            {
                // Group sizes may have more than one digit, so "10-3" yields 10 and 3.
                current = current * 10 + (c - '0');
            }
            else
            {
                // Every non-digit ends a group, so two separators in a row add a zero-length
                // group.
                groups.Add(current);
                current = 0;
            }
        }
        // The final group has no separator after it and is added here.
        groups.Add(current);
        return groups;
    }
}

using TalroVia.Core.Localisation;
using TalroVia.Core.Search;

namespace TalroVia.Domain.Customers;

/// <summary>
/// What a customer's identifiers <i>are</i> and what they look like (04 FR.1, 03 track 06 FR.1,
/// 02 FR.8): a phone number, a national identity document and an NTN. These are the
/// <i>definitions</i>; the rules that police them as someone types live beside them
/// (<see cref="CnicRule"/>, <see cref="NtnRule"/>) with the sanitisers in
/// <c>TalroVia.Core.Localisation</c> and <c>TalroVia.Core.Search</c>.
/// </summary>
/// <remarks>
/// <para>The national identifier follows the shop's own recipe (<see cref="ShopNationalId"/>);
/// <see cref="TalroVia.Core.Localisation.NationalIdPreset.Pakistan"/> is the fallback layout for
/// values the shop's recipe does not fit.</para>
/// </remarks>
public static class CustomerIdentifiers
{
    /// <summary>
    /// Pakistan's international dialling code.
    /// </summary>
    public const string PakistanDiallingCode = "+92";

    /// <summary>
    /// Reduces whatever the operator typed — <c>0300-1234567</c>, <c>+92 300 1234567</c>,
    /// <c>03001234567</c>, an empty box — to one canonical value, using the Pakistani phone
    /// sanitiser.
    /// </summary>
    public static string NormalisePhone(string? typed)
    {
        return PakistaniPhone.Normalise(typed);
    }

    /// <summary>
    /// Reduces whatever the operator typed to one canonical value under the shop's own national
    /// identifier recipe (<see cref="ShopNationalId.Current"/>).
    /// </summary>
    public static string NormaliseNationalId(string? typed)
    {
        return ShopNationalId.Current.Normalise(typed);
    }

    /// <summary>The canonical form against a named document's recipe rather than the shop's.</summary>
    /// <remarks>
    /// For historic rows: ignoring a row's own document type would compare one country's identity
    /// number against another's recipe.
    /// </remarks>
    public static string NormaliseNationalId(string? typed, NationalIdPreset document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return document.Normalise(typed);
    }

    /// <summary>
    /// The national identifier in the match form for a <c>search_key</c> or column read: the
    /// shop's active recipe first, and the Pakistan recipe when that yields nothing.
    /// </summary>
    public static string NormaliseNationalIdForSearch(string? typed)
    {
        // The shop's recipe wins whenever it yields anything; the Pakistan recipe is tried only
        // when that result is empty.
        string key = ShopNationalId.Current.Normalise(typed);
        return key.Length > 0 ? key : NationalIdPreset.Pakistan.Normalise(typed);
    }

    /// <summary>
    /// The stored value in display shape: the shop's recipe layout when the value fits it, else
    /// the Pakistan layout when it fits that, else the value exactly as stored.
    /// </summary>
    public static string FormatNationalId(string? canonical)
    {
        string stored = canonical ?? string.Empty;
        NationalIdPreset shop = ShopNationalId.Current;
        // The shop's shape is tested before Pakistan's, so a value that fits both is laid out the
        // shop's way.
        if (shop.HasRightShape(stored))
        {
            return shop.Format(NationalIdPreset.Canonical(stored));
        }

        // A value that fits neither layout is returned exactly as stored, never reshaped or
        // emptied, so nothing typed is lost from display.
        if (!NationalIdPreset.Pakistan.HasRightShape(stored))
        {
            return stored;
        }

        return NationalIdPreset.Pakistan.Format(NationalIdPreset.Canonical(stored));
    }

    /// <summary>
    /// The NTN reduced to its ASCII digits, used unchanged. The system never builds one from
    /// another number.
    /// </summary>
    public static string NormaliseNtn(string? typed)
    {
        // Every non-digit is dropped, so "1234567-8" becomes "12345678"; no check digit is
        // computed or added.
        return DigitsOnly(typed);
    }

    /// <summary>
    /// Whether <paramref name="typed"/> is blank or has the shop recipe's national identifier
    /// shape.
    /// </summary>
    public static bool IsWellFormedNationalId(string? typed)
    {
        // Blank counts as well-formed because an identity number is optional; only a non-blank
        // value is held to the shape.
        return string.IsNullOrWhiteSpace(typed) || ShopNationalId.Current.HasRightShape(typed);
    }

    /// <summary>
    /// Whether <paramref name="typed"/> is blank (no NTN) or the NTN shape — between 7 and 13
    /// ASCII digits once everything else is dropped.
    /// </summary>
    public static bool IsWellFormedNtn(string? typed)
    {
        if (string.IsNullOrWhiteSpace(typed))
        {
            return true;
        }

        // Length is counted after non-digits are dropped, so "123-4567" has seven digits and
        // passes, while six digits fail.
        int length = NormaliseNtn(typed).Length;
        return length is >= 7 and <= 13;
    }

    private static string DigitsOnly(string? typed)
    {
        // Null and whitespace both come back as an empty string, never null, so callers can read
        // Length without a check.
        if (string.IsNullOrWhiteSpace(typed))
        {
            return string.Empty;
        }

        System.Text.StringBuilder digits = new(typed.Length);
        foreach (char ch in typed)
        {
            // IsAsciiDigit accepts only '0' to '9'; other digit scripts (Arabic-Indic, for
            // example) are dropped, not converted.
            if (char.IsAsciiDigit(ch))
            {
                digits.Append(ch);
            }
        }

        return digits.ToString();
    }
}

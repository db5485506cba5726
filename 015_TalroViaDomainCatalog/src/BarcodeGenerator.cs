using System.Diagnostics.CodeAnalysis;

namespace TalroVia.Domain.Catalog;

/// <summary>
/// The arithmetic of barcodes, and nothing else: computing a GS1 check digit, reading one, and
/// building the internal form this system hands a product that has no GTIN.
///
/// GS1's rule: taken right to left from just before the check digit, weight the digits
/// 3, 1, 3, 1 and so on, then take what brings the total to the next multiple of ten. It is the
/// same rule on an 8-digit EAN, a 12-digit UPC-A, a 13-digit EAN and a 14-digit GTIN.
/// </summary>
public static class BarcodeGenerator
{
    /// <summary>The number of characters in an EAN-13, check digit included.</summary>
    public const int Ean13Length = 13;

    /// <summary>The GS1 check digit over the 12-digit body of an EAN-13.</summary>
    public static int Ean13CheckDigit(string body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Only a 12-digit all-digit body is taken, so a full 13-digit code with its check digit
        // already on it is rejected rather than checked again.
        if (body.Length != Ean13Length - 1 || !IsAllDigits(body))
        {
            throw new ArgumentException(
                FormattableString.Invariant($"An EAN-13 check digit is computed over exactly {Ean13Length - 1} digits; '{body}' is {body.Length} character(s)."),
                nameof(body));
        }

        return Gs1CheckDigit(body.AsSpan());
    }

    /// <summary>
    /// The GS1 check digit for a body of any length, counted from the right: the digit nearest
    /// the check position weighs 3, the next 1, and so on. This is the rule itself.
    /// </summary>
    public static int Gs1CheckDigit(ReadOnlySpan<char> body)
    {
        if (body.IsEmpty)
        {
            throw new ArgumentException("A GS1 check digit is computed over at least one digit.", nameof(body));
        }

        var sum = 0;
        // The digit next to the check position always weighs 3, whatever the body's length. That
        // is why the loop runs right to left and one routine serves 8, 12, 13 and 14 digits.
        var weightThree = true;
        for (var i = body.Length - 1; i >= 0; i--)
        {
            var ch = body[i];
            // The ch - '0' arithmetic holds only for ASCII '0' to '9', so other Unicode digits are
            // refused here.
            if (!char.IsAsciiDigit(ch))
            {
                throw new ArgumentException("A GS1 body holds ASCII digits only.", nameof(body));
            }

            var digit = ch - '0';
            sum += weightThree ? digit * 3 : digit;
            weightThree = !weightThree;
        }

        // The outer % 10 turns a total that is already a multiple of ten into 0, not 10. For
        // example, body 400638133393 sums to 89, giving (10 - 9) % 10 = 1.
        return (10 - (sum % 10)) % 10;
    }

    /// <summary>
    /// A valid GTIN: an 8-, 12-, 13- or 14-digit code whose last digit is the GS1 check over the
    /// rest.
    /// </summary>
    public static bool IsValidGtin(string value)
    {
        if (!HasGtinShape(value))
        {
            return false;
        }

        var body = value[..^1].AsSpan();
        // HasGtinShape has already proved every character is a digit, so value[^1] - '0' is the
        // check digit's value.
        return Gs1CheckDigit(body) == value[^1] - '0';
    }

    /// <summary>True when <paramref name="value"/> is a valid 8-digit EAN-8. False for anything else, including null.</summary>
    public static bool IsValidEan8(string? value)
        => value is { Length: 8 } && IsValidGtin(value);

    /// <summary>True when <paramref name="value"/> is a valid 12-digit UPC-A. False for anything else, including null.</summary>
    public static bool IsValidUpcA(string? value)
        => value is { Length: 12 } && IsValidGtin(value);

    /// <summary>
    /// True when <paramref name="value"/> is 8, 12, 13 or 14 ASCII digits, whatever its
    /// trailing check digit says.
    /// </summary>
    public static bool HasGtinShape([NotNullWhen(true)] string? value)
    {
        var length = value?.Length ?? 0;
        // value! is reached only when the length matched, which a null value never does.
        return (length is 8 or 12 or 13 or 14) && IsAllDigits(value!);
    }

    /// <summary>
    /// The next barcode in an internal numbering scheme: the 12-digit body (the prefix
    /// followed by the zero-padded sequence) with its GS1 check digit appended.
    /// </summary>
    /// <param name="prefix">One to eleven digits.</param>
    /// <param name="sequence">A non-negative sequence that must fit in the digits the prefix leaves.</param>
    public static string Ean13(string prefix, long sequence)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        ArgumentOutOfRangeException.ThrowIfNegative(sequence);
        if (!IsAllDigits(prefix) || prefix.Length is >= Ean13Length - 1 or 0)
        {
            throw new ArgumentException(
                FormattableString.Invariant($"An EAN-13 internal-scheme prefix must be 1 to {Ean13Length - 2} digits; '{prefix}' is not."),
                nameof(prefix));
        }

        // For example, prefix "20" leaves 10 digits, so sequence 42 becomes body 200000000042
        // before its check digit.
        var room = Ean13Length - 1 - prefix.Length;
        var digits = sequence.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A sequence too long for the room throws rather than being truncated, so a code once
        // issued is never issued again.
        if (digits.Length > room)
        {
            throw new ArgumentOutOfRangeException(nameof(sequence), sequence,
                FormattableString.Invariant($"The prefix '{prefix}' leaves {room} digit(s) for the sequence, and {sequence} needs {digits.Length}. CFG-NUM's exhaustion rules apply: a scheme that has run out must say so, never wrap."));
        }

        var body = prefix + digits.PadLeft(room, '0');
        return body + (char)('0' + Ean13CheckDigit(body));
    }

    /// <summary>True when <paramref name="value"/> is a 13-digit all-digit code whose last digit is the GS1 check digit over the rest. False for anything else, including null.</summary>
    public static bool IsValidEan13(string? value)
        => value is { Length: Ean13Length } && IsAllDigits(value) && Ean13CheckDigit(value[..(Ean13Length - 1)]) == value[^1] - '0';

    /// <summary>
    /// True when <paramref name="value"/> is a non-empty run of printable ASCII, which is what
    /// Code128 can carry.
    /// </summary>
    public static bool IsEncodableCode128(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        foreach (var ch in value)
        {
            if (ch is < ' ' or > '~')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The symbology a printer should be handed for a barcode value: EAN-13 when the check
    /// digit proves it, otherwise Code128 when the value is printable ASCII, otherwise Other.
    /// </summary>
    public static BarcodeSymbology Classify(string? value)
    {
        // Order matters because a valid EAN-13 is also printable ASCII. Thirteen digits with a bad
        // check digit fall through to Code128.
        if (IsValidEan13(value))
        {
            return BarcodeSymbology.Ean13;
        }

        return IsEncodableCode128(value) ? BarcodeSymbology.Code128 : BarcodeSymbology.Other;
    }

    /// <summary>
    /// Returns true for an empty string, so callers check the length themselves.
    /// </summary>
    private static bool IsAllDigits(string value)
    {
        foreach (var ch in value)
        {
            if (!char.IsAsciiDigit(ch))
            {
                return false;
            }
        }

        return true;
    }
}

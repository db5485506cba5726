using TalroVia.Core;
using TalroVia.Core.Input;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// The rules for the codes a serialised unit carries: IMEIs, serial numbers and MAC addresses.
/// Each code is checked against its kind, kept in one canonical spelling, and a list of codes
/// typed for one device is read with its repeats and malformed entries reported.
/// </summary>
public static class DeviceCodes
{
    /// <summary>Fewest digits an IMEI may carry.</summary>
    public const int ImeiMinDigits = 14;

    /// <summary>Most digits an IMEI may carry.</summary>
    public const int ImeiMaxDigits = 16;

    /// <summary>Longest code a serial number may carry.</summary>
    public const int SerialMaxLength = 64;

    /// <summary>A MAC address's digit count, colons, dashes and dots stripped: 48 bits in hexadecimal.</summary>
    public const int MacHexDigits = 12;

    /// <summary>Most codes a single device keeps.</summary>
    public const int MaxCodesPerDevice = 8;

    /// <summary>
    /// Parse <paramref name="text"/> — comma-separated codes as typed, all of one kind; every kept code is the trimmed canonical spelling of that kind.
    /// </summary>
    /// <param name="kind">The kind every code in the list is of — its shape is checked against it.</param>
    /// <param name="text">The codes as typed, separated by commas.</param>
    /// <returns>
    /// The codes kept in the order typed and the codes left out — blanks are skipped. A
    /// repeated code keeps its first spelling; every code after is a problem, never kept twice.
    /// </returns>
    public static DeviceCodeParse Parse(DeviceCodeKind kind, string text)
    {
        EnsureKind(kind);
        var codes = new List<DeviceCode>();
        var problems = new List<DeviceCodeProblem>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // A null list reads as empty and gives no codes and no problems; a comma inside a code
        // cannot survive this split.
        foreach (var segment in (text ?? string.Empty).Split(','))
        {
            var typed = segment.Trim();
            if (typed.Length == 0)
            {
                continue;
            }

            // A malformed code is reported before the repeat check and never enters the seen set,
            // so two identical bad entries both appear as shape problems.
            if (Check(kind, typed) is { } shape)
            {
                problems.Add(new DeviceCodeProblem(typed, shape));
                continue;
            }

            var canonical = Canonical(kind, typed);
            // Repeats are compared after canonicalisation, so "aa-bb-cc-dd-ee-ff" and
            // "AA:BB:CC:DD:EE:FF" count as the same MAC address and the second is reported.
            if (!seen.Add(canonical))
            {
                problems.Add(new DeviceCodeProblem(typed, DeviceCodeProblemKind.RepeatedInList));
                continue;
            }

            codes.Add(new DeviceCode(canonical, kind));
        }

        return new DeviceCodeParse(codes, problems);
    }

    /// <summary>
    /// What is wrong with <paramref name="code"/> being a code of <paramref name="kind"/>, or
    /// <see langword="null"/> when it could be one. An IMEI is digits (<see cref="InputText.FoldDigits"/>
    /// brings other digit spellings to ASCII first) within the allowed length.
    /// </summary>
    /// <param name="kind">How the code is meant.</param>
    /// <param name="code">The code as typed.</param>
    /// <returns>The specific problem, or <see langword="null"/> when the format is acceptable.</returns>
    public static DeviceCodeProblemKind? Check(DeviceCodeKind kind, string code)
    {
        EnsureKind(kind);
        var typed = code ?? string.Empty;
        switch (kind)
        {
            case DeviceCodeKind.Imei:
                // Folding comes first so digits typed in other scripts count as digits and the
                // length is measured on the folded text.
                var folded = InputText.FoldDigits(typed);
                if (!folded.All(char.IsAsciiDigit))
                {
                    return DeviceCodeProblemKind.ImeiNotDigits;
                }

                var digits = folded.Length;
                return digits < ImeiMinDigits || digits > ImeiMaxDigits
                    ? DeviceCodeProblemKind.ImeiWrongLength
                    : null;
            case DeviceCodeKind.MacAddress:
                return MacDigits(typed) is null ? DeviceCodeProblemKind.MacMalformed : null;
            default:
                if (typed.Length > SerialMaxLength)
                {
                    return DeviceCodeProblemKind.SerialTooLong;
                }

                // The comma test keeps a stored serial from breaking the comma-separated lists
                // this class reads and writes.
                return typed.All(character =>
                    InputText.IsCodeCharacter(character) && character != ',')
                    ? null
                    : DeviceCodeProblemKind.SerialNotPrintable;
        }
    }

    /// <summary>
    /// The one spelling a code is kept as: an IMEI is its digits with every non-ASCII spelling folded
    /// (<see cref="InputText.FoldDigits"/>); a MAC address is twelve upper-case hexadecimal digits
    /// joined by colons, whatever separator was typed; a serial number is kept as typed, trimmed.
    /// A MAC address that is not twelve hexadecimal digits is kept trimmed as typed.
    /// </summary>
    /// <param name="kind">How the code is meant.</param>
    /// <param name="code">The code as typed.</param>
    /// <returns>The canonical spelling of <paramref name="code"/>.</returns>
    public static string Canonical(DeviceCodeKind kind, string code)
    {
        EnsureKind(kind);
        ArgumentNullException.ThrowIfNull(code);
        var typed = code.Trim();
        return kind switch
        {
            DeviceCodeKind.Imei => InputText.FoldDigits(typed),
            DeviceCodeKind.MacAddress when MacDigits(typed) is { } digits =>
                string.Join(':', Enumerable.Range(0, 6)
                    .Select(pair => digits.Substring(pair * 2, 2))),
            _ => typed,
        };
    }

    /// <summary>
    /// The kind one typed code is of: a MAC address carries a separator (colon, dash or dot)
    /// and twelve hexadecimal digits; otherwise a code that passes the IMEI check is an IMEI, and
    /// anything else is a serial number.
    /// </summary>
    /// <param name="code">The code as typed.</param>
    /// <returns>The kind its shape says.</returns>
    public static DeviceCodeKind KindOf(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        var typed = code.Trim();
        // A separator is required so that twelve bare hexadecimal digits, such as a twelve-digit
        // number, are never taken for a MAC address; they fall through to the IMEI or serial check
        // instead.
        if (typed.Any(character => character is '-' or '.' or ':') && MacDigits(typed) is not null)
        {
            return DeviceCodeKind.MacAddress;
        }

        // An IMEI-shaped code wins over a serial number, so a 14 to 16 digit serial is always read
        // as an IMEI here.
        return Check(DeviceCodeKind.Imei, typed) is null
            ? DeviceCodeKind.Imei
            : DeviceCodeKind.SerialNumber;
    }

    /// <summary>
    /// Parse a device's whole comma-separated list of codes as typed: every kept code is the
    /// trimmed canonical spelling of its own kind (<see cref="KindOf"/>), shapes are checked per kind
    /// (<see cref="Check"/>), and blanks are skipped the way <see cref="Parse"/> skips them. A repeated
    /// canonical spelling is a problem (<see cref="DeviceCodeProblemKind.RepeatedInList"/>), except
    /// that with <paramref name="firstMayRepeat"/> one repeat of the first kept code is dropped without
    /// a problem and reported through <see cref="DeviceCodeParse.FirstCodeRepeated"/>.
    /// </summary>
    /// <param name="text">The codes as typed, separated by commas.</param>
    /// <param name="firstMayRepeat">Whether one repeat of the first code is dropped silently.</param>
    /// <returns>The kept codes in order and the problems left out.</returns>
    public static DeviceCodeParse ParseMixed(string text, bool firstMayRepeat = false)
    {
        var codes = new List<DeviceCode>();
        var problems = new List<DeviceCodeProblem>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var repeatedFirst = false;
        foreach (var segment in (text ?? string.Empty).Split(','))
        {
            var typed = segment.Trim();
            if (typed.Length == 0)
            {
                continue;
            }

            // The kind is guessed per entry, so one list may mix IMEIs, serial numbers and MAC
            // addresses, each canonicalised its own way.
            var kind = KindOf(typed);
            if (Check(kind, typed) is { } shape)
            {
                problems.Add(new DeviceCodeProblem(typed, shape));
                continue;
            }

            var canonical = Canonical(kind, typed);
            if (!seen.Add(canonical))
            {
                // Only one repeat of the first kept code is forgiven; a second repeat, or a repeat
                // of any other code, is still reported.
                if (firstMayRepeat && codes.Count > 0 &&
                    string.Equals(codes[0].Code, canonical, StringComparison.Ordinal) &&
                    !repeatedFirst)
                {
                    repeatedFirst = true;
                    continue;
                }

                problems.Add(new DeviceCodeProblem(typed, DeviceCodeProblemKind.RepeatedInList));
                continue;
            }

            codes.Add(new DeviceCode(canonical, kind));
        }

        return new DeviceCodeParse(codes, problems) { FirstCodeRepeated = repeatedFirst };
    }

    /// <summary>
    /// Whether <paramref name="code"/> is a 15-digit number passing the IMEI luhn check (the digits
    /// from the right, every second one doubled — nine taken off doubles greater than nine —, and the
    /// sum ending in zero) — an IMEI with its check digit.
    /// </summary>
    public static bool IsImeiAsSerial(string code)
    {
        var folded = InputText.FoldDigits((code ?? string.Empty).Trim());
        // Only 15 digits qualify, one below the IMEI maximum of 16.
        if (folded.Length != ImeiMaxDigits - 1 || !folded.All(char.IsAsciiDigit))
        {
            return false;
        }

        var sum = 0;
        for (var index = 0; index < folded.Length; index++)
        {
            // Index counts from the rightmost digit, so the check digit is at index zero and is
            // never doubled.
            var digit = folded[folded.Length - 1 - index] - '0';
            if (index % 2 == 1)
            {
                digit *= 2;
                // A doubled digit is at most 18; taking nine off equals the sum of its two digits,
                // for example 7 doubles to 14 and counts as 5.
                if (digit > 9)
                {
                    digit -= 9;
                }
            }

            sum += digit;
        }

        // For example "490154203237518" sums to a multiple of ten and passes.
        return sum % 10 == 0;
    }

    /// <summary>Whether a device is carried under an identity that is really its IMEI — an actual IMEI, or a serial number that is one (<see cref="IsImeiAsSerial"/>).</summary>
    public static bool CarriesImei(IReadOnlyList<DeviceCode> codes)
    {
        ArgumentNullException.ThrowIfNull(codes);
        return codes.Any(each =>
            each.Kind == DeviceCodeKind.Imei ||
            (each.Kind == DeviceCodeKind.SerialNumber && IsImeiAsSerial(each.Code)));
    }

    /// <summary>
    /// A device's codes with every IMEI and serial number pair that names one number kept once, at
    /// the earlier position and as an IMEI. <paramref name="codes"/> itself when there is nothing to unify.
    /// </summary>
    public static IReadOnlyList<DeviceCode> Unify(IReadOnlyList<DeviceCode> codes)
    {
        ArgumentNullException.ThrowIfNull(codes);
        if (codes.Count < 2)
        {
            return codes;
        }

        List<DeviceCode>? kept = null;
        for (var index = 0; index < codes.Count; index++)
        {
            var each = codes[index];
            // Until the first match, nothing is copied and the earlier codes are read from the
            // input; after it, the list being built is the only view, so later codes compare
            // against the unified list.
            var earlier = kept ?? codes.Take(index).ToList();
            // Only an earlier code of the other kind between IMEI and serial number with the same
            // spelling matches; the later code is dropped and the earlier one is relabelled as an
            // IMEI, so "123…" typed as serial then as IMEI leaves one IMEI at the serial's
            // position.
            var match = earlier.FindIndex(previous => AreOneNumber(previous, each));
            if (match < 0)
            {
                kept?.Add(each);
                continue;
            }

            // The first match adopts the prefix copy as the result; from here on every
            // non-matching code is appended to it.
            kept ??= earlier;
            kept[match] = new DeviceCode(kept[match].Code, DeviceCodeKind.Imei);
        }

        // With no match anywhere the caller's own list comes back, not a copy.
        return kept ?? codes;
    }

    private static bool AreOneNumber(DeviceCode first, DeviceCode second) =>
        first.Kind != second.Kind &&
        first.Kind is DeviceCodeKind.Imei or DeviceCodeKind.SerialNumber &&
        second.Kind is DeviceCodeKind.Imei or DeviceCodeKind.SerialNumber &&
        string.Equals(first.Code, second.Code, StringComparison.Ordinal);

    /// <summary>
    /// <paramref name="codes"/> joined for display — every code, in order,
    /// separated by commas.
    /// </summary>
    /// <param name="codes">The device's codes in their stored order.</param>
    public static string Join(IEnumerable<DeviceCode> codes)
    {
        ArgumentNullException.ThrowIfNull(codes);
        return string.Join(", ", codes.Select(static each => each.Code));
    }

    /// <summary>
    /// <paramref name="typed"/>'s hexadecimal digits when it spells a MAC address — twelve
    /// hexadecimal digits with any colons, dashes or dots and in any case — in upper case;
    /// <see langword="null"/> otherwise.
    /// </summary>
    private static string? MacDigits(string typed)
    {
        // Separators may sit anywhere and in any number; only the remaining character count and
        // hex range are checked.
        var digits = new string(typed
            .Where(static character => character is not ('-' or '.' or ':'))
            .ToArray());
        return digits.Length == MacHexDigits && digits.All(char.IsAsciiHexDigit)
            ? digits.ToUpperInvariant()
            : null;
    }

    /// <summary>
    /// Guards against a cast integer that names no member, which the switches would otherwise treat
    /// as a serial number.
    /// </summary>
    private static void EnsureKind(DeviceCodeKind kind)
    {
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "A device code kind must be a declared member.");
        }
    }
}

/// <summary>The answer <see cref="DeviceCodes.Parse"/> gives for one typed list: the codes kept, and the problems left out.</summary>
/// <param name="Codes">Every kept code, blanks skipped, duplicates reduced to their first spelling.</param>
/// <param name="Problems">Every typed code left out — in the order it was typed — with the reason.</param>
public sealed record DeviceCodeParse(
    IReadOnlyList<DeviceCode> Codes,
    IReadOnlyList<DeviceCodeProblem> Problems)
{
    /// <summary>True when the reading met no problems; <see cref="FirstCodeRepeated"/> does not count as one.</summary>
    public bool IsClean => Problems.Count == 0;

    /// <summary>
    /// Whether a later repeat of the first kept code was dropped without being reported as a
    /// problem (<see cref="DeviceCodes.ParseMixed"/>). Always
    /// <see langword="false"/> outside <see cref="DeviceCodes.ParseMixed"/>.
    /// </summary>
    public bool FirstCodeRepeated { get; init; }
}

/// <summary>Why a typed device code is being left out of the list.</summary>
public enum DeviceCodeProblemKind
{
    /// <summary>An IMEI with something that is not a digit in it.</summary>
    ImeiNotDigits = 1,

    /// <summary>An IMEI shorter than <see cref="DeviceCodes.ImeiMinDigits"/> digits or longer than <see cref="DeviceCodes.ImeiMaxDigits"/>.</summary>
    ImeiWrongLength = 2,

    /// <summary>A serial number longer than <see cref="DeviceCodes.SerialMaxLength"/> characters.</summary>
    SerialTooLong = 4,

    /// <summary>A serial number with a character that is not a code character, or a comma, in it.</summary>
    SerialNotPrintable = 3,

    /// <summary>A MAC address that is not twelve hexadecimal digits.</summary>
    MacMalformed = 5,

    /// <summary>A code repeated later in the same list, compared by canonical spelling.</summary>
    RepeatedInList = 6,
}

/// <summary>One typed code left out of a device's code list, and why.</summary>
/// <param name="Typed">The code as typed.</param>
/// <param name="Problem">What is wrong with it.</param>
public sealed record DeviceCodeProblem(string Typed, DeviceCodeProblemKind Problem);

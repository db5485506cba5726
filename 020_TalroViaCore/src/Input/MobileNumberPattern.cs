using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TalroVia.Core.Input;

/// <summary>
    /// A mobile number as a place to type one with no keyboard: where to put
    /// each digit and what the number is called once the last one is pressed.
    /// </summary>
    /// <description>
    /// <para>
    /// Written as a mask in which <c>X</c> and digits are slots for digits: an
    /// <c>X</c> takes any digit, a digit only itself. Anything else in the mask
    /// is shown as it is written.
    /// </para>
    /// <para>
    /// A number may be typed with its <see cref="DiallingCode"/>, with its
    /// trunk prefix, or on its own, and all three reduce to the same digits.
    /// </para>
    /// <para>
    /// A mask with a variable number of digits in it may be used by giving a
    /// smaller <see cref="MinDigitCount"/>. <see cref="NationalShape"/> is
    /// optional, and is matched culture-invariantly.
    /// </para>
    /// </description>
public sealed class MobileNumberPattern
{
    private static readonly TimeSpan ShapeTimeout = TimeSpan.FromMilliseconds(250);

    private readonly Lazy<Regex>? _shape;

    /// <summary>
    /// Pakistan's mobile number plan, <c>+92 3XX XXXXXXX</c>, with
    /// the trunk prefix zero.
    /// </summary>
    public static MobileNumberPattern Pakistan { get; } = new(
        diallingCode: "+92",
        mask: "3XX XXXXXXX",
        trunkPrefix: "0",
        minDigits: null,
        nationalShape: @"3(?:[0-247]\d|3[0-79]|55|64)\d{7}");

    /// <summary>Builds a pattern with a single trunk prefix character.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="diallingCode"/> or <paramref name="mask"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">A parameter is not in the right form.</exception>
    public MobileNumberPattern(string diallingCode, string mask, char trunkPrefix)
        : this(diallingCode, mask, trunkPrefix.ToString(), minDigits: null) { }

    /// <summary>Builds a pattern with a trunk prefix of any length, including none.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="diallingCode"/> or <paramref name="mask"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">A parameter is not in the right form.</exception>
    public MobileNumberPattern(string diallingCode, string mask, string trunkPrefix, int? minDigits)
        : this(diallingCode, mask, trunkPrefix, minDigits, nationalShape: null) { }

    /// <summary>
    /// Builds a pattern, and (optionally) checks a finished number against
    /// its operator prefixes.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="diallingCode"/> or <paramref name="mask"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">A parameter is not in the right form.</exception>
    public MobileNumberPattern(string diallingCode, string mask, string trunkPrefix, int? minDigits, string? nationalShape)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(diallingCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(mask);
        ArgumentNullException.ThrowIfNull(trunkPrefix);

        // The dialling code needs at least one digit after the plus, so "+" alone is refused.
        if (diallingCode.Length < 2 || diallingCode[0] != '+' ||
            diallingCode.AsSpan(1).ContainsAnyExceptInRange('0', '9'))
        {
            throw new ArgumentException("A dialling code is a plus and digits.", nameof(diallingCode));
        }

        if (trunkPrefix.AsSpan().ContainsAnyExceptInRange('0', '9'))
        {
            throw new ArgumentException("A trunk prefix is digits, or nothing.", nameof(trunkPrefix));
        }

        DiallingCode = diallingCode;
        Mask = mask;
        TrunkPrefixDigits = trunkPrefix;
        // Literal digits in the mask count as slots, so "3XX XXXXXXX" has ten slots, and its space
        // is display only.
        DigitCount = mask.Count(IsSlot);

        if (DigitCount == 0)
        {
            throw new ArgumentException("A mask has at least one digit slot.", nameof(mask));
        }

        // A null minimum falls through both comparisons, because lifted comparisons with null are
        // false, and then means the full DigitCount.
        if (minDigits is < 1 || minDigits > DigitCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(minDigits), minDigits,
                "The shortest number cannot be empty or longer than the mask.");
        }
        MinDigitCount = minDigits ?? DigitCount;

        if (!string.IsNullOrWhiteSpace(nationalShape))
        {
            NationalShape = nationalShape;
            // Built once here so that a bad expression fails at construction;
            // the one kept is built when it is first used.
            try
            {
                // This throwaway compile only checks the syntax; the cached regex is built later,
                // on first use.
                _ = new Regex(Anchored(nationalShape), RegexOptions.CultureInvariant, ShapeTimeout);
            }
            catch (ArgumentException ex)
            {
                throw new ArgumentException(
                    "The national shape is not a regular expression.", nameof(nationalShape), ex);
            }
            // The lambda captures the non-null expression, so Value never sees a null shape.
            _shape = new Lazy<Regex>(() => new Regex(Anchored(nationalShape), RegexOptions.CultureInvariant, ShapeTimeout));
        }
    }

    /// <summary>Anchors a shape expression whole, so that it is not a search.</summary>
    private static string Anchored(string expression) => @$"^(?:{expression})$";

    /// <summary>The expression a complete number must match, or <see langword="null"/> if any does.</summary>
    public string? NationalShape { get; }

    /// <summary>The country's dialling code, with its plus.</summary>
    public string DiallingCode { get; }

    /// <summary>The format the <see cref="MobileNumberEntry"/> displays.</summary>
    public string Mask { get; }

    /// <summary>
    /// The first character the entry takes as a trunk prefix, or <c>'\0'</c>
    /// if there is none.
    /// </summary>
    public char TrunkPrefix => TrunkPrefixDigits.Length == 0 ? '\0' : TrunkPrefixDigits[0];

    /// <summary>
    /// The digits the entry takes as a trunk prefix, before it has
    /// continued with the number proper.
    /// </summary>
    public string TrunkPrefixDigits { get; }

    /// <summary>How many digits a complete number is written with.</summary>
    public int DigitCount { get; }

    /// <summary>
    /// How few digits are enough, which is the whole count of digit slots
    /// unless a smaller count was given.
    /// </summary>
    public int MinDigitCount { get; }

    /// <summary>Whether a number may be shorter than <see cref="DigitCount"/>.</summary>
    public bool IsVariableLength => MinDigitCount < DigitCount;

    /// <summary>
    /// The dialling code without its plus.
    /// </summary>
    public string DiallingDigits => DiallingCode[1..];

    /// <summary>Whether the mask has a slot left for another digit, and the slot takes it.</summary>
    public bool Fits(string digits, char digit)
    {
        ArgumentNullException.ThrowIfNull(digits);

        // A digit past the last slot never fits, and this check keeps SlotAt from running out of
        // slots and throwing.
        if (!char.IsAsciiDigit(digit) || digits.Length >= DigitCount)
        {
            return false;
        }

        // A wildcard slot accepts any digit; a literal slot accepts only its
        // own.
        var slot = SlotAt(digits.Length);
        return slot == 'X' || slot == digit;
    }

    /// <summary>Whether the digits could still grow into a complete number.</summary>
    public bool IsPrefix(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);

        for (var i = 0; i < digits.Length; i++)
        {
            // digits[..i] is the prefix before position i, so each digit is checked against the
            // slot it would fill.
            if (!Fits(digits[..i], digits[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Whether the digits typed so far are a number. Less than
    /// <see cref="MinDigitCount"/> is <see langword="false"/>.
    /// </summary>
    public bool IsComplete(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);

        return digits.Length >= MinDigitCount && digits.Length <= DigitCount && IsPrefix(digits);
    }

    /// <summary>Where the digits typed so far sit in the mask, for what is shown behind them.</summary>
    public string Display(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);

        var shown = new StringBuilder(Mask.Length);
        var typed = 0;

        foreach (var character in Mask)
        {
            // Display stops at the last typed digit, so mask punctuation after it is left to
            // Remainder; for "3XX XXXXXXX" with "310", it shows "310" and the remainder is "
            // XXXXXXX".
            if (typed == digits.Length)
            {
                break;
            }

            if (IsSlot(character))
            {
                shown.Append(digits[typed++]);
            }
            else
            {
                shown.Append(character);
            }
        }
        return shown.ToString();
    }

    /// <summary>The part of the mask not yet filled in, left to be hinted until its digits are typed.</summary>
    public string Remainder(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);

        // Display only copies mask characters one for one, so its length is also the index at
        // which the untyped part of the mask begins.
        return Mask[Display(digits).Length..];
    }

    /// <summary>
    /// The digits a <see cref="Display"/> was built from, or
    /// <see langword="null"/> if the text shows anything other than one.
    /// </summary>
    public string? DigitsOf(string shown)
    {
        ArgumentNullException.ThrowIfNull(shown);

        var digits = new StringBuilder(DigitCount);
        foreach (var character in shown)
        {
            if (char.IsAsciiDigit(character))
            {
                digits.Append(character);
                continue;
            }

            // Any non-digit must be mask punctuation; an 'X' is refused, because only a digit can
            // stand in a slot.
            if (IsSlot(character) || !Mask.Contains(character))
            {
                return null;
            }
        }

        var read = digits.ToString();
        return IsPrefix(read) ? read : null;
    }

    /// <summary>
    /// Reads a whole number typed or pasted at once, and returns its digits,
    /// or <see langword="null"/> if the text contains anything but the number.
    /// </summary>
    /// <description>
    /// <para>
    /// Spaces, brackets, plus signs, dashes and full stops are dropped; letters
    /// and other symbols are not. A number with its trunk prefix or its
    /// dialling code, and a number without either, are all accepted and come
    /// back the same.
    /// </para>
    /// <para>
    /// A number must be complete: one left with digits still to be typed is
    /// <see langword="null"/>, the same as one that does not fit the mask at
    /// all.
    /// </para>
    /// </description>
    public string? ReadWhole(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var digits = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            if (char.IsAsciiDigit(character))
            {
                digits.Append(character);
                continue;
            }

            if (character is not (' ' or '(' or ')' or '+' or '-' or '.'))
            {
                return null;
            }
        }

        var ten = digits.ToString();
        // The international call prefix form comes first: "0092310…" loses "0092" before the bare
        // "92" case is tried.
        var dialling = "00" + DiallingDigits;
        if (ten.StartsWith(dialling, StringComparison.Ordinal))
        {
            ten = ten[dialling.Length..];
        }
        else if (ten.Length > DigitCount && ten.StartsWith(DiallingDigits, StringComparison.Ordinal))
        {
            ten = ten[DiallingDigits.Length..];
        }
        else if (TrunkPrefixDigits.Length > 0 &&
            ten.StartsWith(TrunkPrefixDigits, StringComparison.Ordinal) &&
            IsComplete(ten[TrunkPrefixDigits.Length..]))
        {
            ten = ten[TrunkPrefixDigits.Length..];
        }

        return IsComplete(ten) ? ten : null;
    }

    /// <summary>
    /// Whether a complete run of digits matches the national shape, if one
    /// is set.
    /// </summary>
    public bool HasNationalShape(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);

        try
        {
            // A timeout counts as a match, so a slow shape never refuses a number on its own.
            return _shape is null || _shape.Value.IsMatch(digits);
        }
        catch (RegexMatchTimeoutException)
        {
            // A shape that takes too long to match does not refuse the number.
            return true;
        }
    }

    /// <summary>
    /// Reads what was typed as a finished <c>E.164</c> number: the dialling
    /// code followed by the digits, or <see langword="null"/> if the text is
    /// not a complete number.
    /// </summary>
    public string? ToE164(string shown)
    {
        ArgumentNullException.ThrowIfNull(shown);

        // Only the displayed form is read here; pasted variants with a dialling code must go
        // through ReadWhole first.
        var digits = DigitsOf(shown);
        if (digits is null || !IsComplete(digits) || !HasNationalShape(digits))
        {
            return null;
        }

        return DiallingCode + digits;
    }

    private static bool IsSlot(char mask) => mask == 'X' || char.IsAsciiDigit(mask);

    /// <summary>Which slot character the digit at a given position stands for.</summary>
    private char SlotAt(int digitIndex)
    {
        var seen = 0;
        foreach (var character in Mask)
        {
            // The counter goes up only on slots, and the post-increment compares the number of
            // slots before this one with the index.
            if (IsSlot(character) && seen++ == digitIndex)
            {
                return character;
            }
        }

        throw new ArgumentOutOfRangeException(nameof(digitIndex));
    }

}

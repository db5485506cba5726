namespace TalroVia.Core.Input;

/// <summary>
/// Digits -- a code or a phone number -- with an optional exact count.
/// </summary>
public sealed class DigitsRule : IInputRule
{
    /// <param name="asciiOnly">Latin digits only.</param>
    /// <param name="exactLength">A held value must carry this many
    /// digits; null accepts any number up to <see cref="MaxLength"/>.</param>
    public DigitsRule(InputKind kind, int maxLength, bool allowDash = false, bool asciiOnly = false,
        int? exactLength = null, bool tidy = true)
    {
        // A zero or negative cap would refuse every keystroke, so it is rejected up front.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxLength);

        Kind = kind;
        MaxLength = maxLength;
        AllowDash = allowDash;
        AsciiOnly = asciiOnly;
        ExactLength = exactLength;
        TidiesOnBlur = tidy;
    }

    public InputKind Kind { get; }

    public int MaxLength { get; }

    /// <summary>
    /// Whether a hyphen may separate the digits, as in a phone number.
    /// </summary>
    public bool AllowDash { get; }

    public bool AsciiOnly { get; }

    public int? ExactLength { get; }

    /// <summary>
    /// Whether a blurred field is trimmed and its digits of other scripts
    /// folded to ASCII.
    /// </summary>
    public bool TidiesOnBlur { get; }

    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        if (proposed.Length > MaxLength)
            return false;

        foreach (var c in proposed)
        {
            if (!(AsciiOnly ? char.IsAsciiDigit(c) : InputText.IsDigit(c)))
            {
                // With dashes allowed, any number of dashes in any position passes here.
                if (!AllowDash || c != '-')
                    return false;
            }
        }

        return true;
    }

    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);

        // Whitespace and control characters go; a dash is kept only where
        // the field permits one.
        var value = InputText.StripWhitespace(pasted);
        // Whitespace is stripped outright, so a pasted "555 123" becomes "555123".
        if (!AllowDash)
            value = value.Replace("-", string.Empty, StringComparison.Ordinal);

        return AsciiOnly ? value : InputText.FoldDigits(value);
    }

    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // With tidying off, the text is stored exactly as typed, untrimmed.
        return TidiesOnBlur ? InputText.FoldDigits(text.Trim()) : text;
    }

    /// <summary>
    /// Blank passes -- the field decides when a code or a phone number is
    /// required. A code asks for an exact count.
    /// </summary>
    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Empty passes, and with no exact count set anything passes, dashes included.
        if (text.Length == 0 || ExactLength is not { } exact)
            return InputVerdict.Accepted;

        // Only digits count, so dashes do not; "12-34" has four.
        return InputText.CountDigits(text) == exact
            ? InputVerdict.Accepted
            : InputVerdict.Refuse(InputProblem.NotEnoughDigits, length: exact);
    }
}

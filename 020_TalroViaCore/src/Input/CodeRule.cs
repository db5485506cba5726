namespace TalroVia.Core.Input;

/// <summary>
/// A code -- a barcode, a SKU, a serial, a reference -- bounded at a length: printable ASCII with
/// no space, its digits held in ASCII whichever keyboard typed them.
/// </summary>
/// <remarks>
/// The shared code rule: the kinds that differ only in their length use it as it stands, and a rule
/// with more to say about its code (a barcode's check digit) builds on it.
/// </remarks>
public sealed class CodeRule : IInputRule
{
    /// <param name="kind">The kind the rule reports.</param>
    /// <param name="maximumLength">The longest accepted code, in characters.</param>
    public CodeRule(InputKind kind, int maximumLength)
    {
        // A zero or negative length would refuse every keystroke, so it is rejected at
        // construction.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumLength);

        Kind = kind;
        MaxLength = maximumLength;
    }

    public InputKind Kind { get; }

    public int MaxLength { get; }

    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        return proposed.Length <= MaxLength && IsCode(proposed);
    }

    /// <summary>
    /// Whitespace and control characters go, digits of other scripts are folded to ASCII, and any
    /// other character a code cannot carry is dropped.
    /// </summary>
    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);

        var folded = InputText.FoldDigits(InputText.StripWhitespace(pasted));
        return string.Concat(folded.Where(InputText.IsCodeCharacter));
    }

    /// <summary>Trimmed, with every digit in ASCII, so one code is keyed by one spelling.</summary>
    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return InputText.FoldDigits(text.Trim());
    }

    /// <summary>
    /// Blank passes -- the field decides when a code is required. Otherwise the code must fit its
    /// length and hold only characters a code carries.
    /// </summary>
    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var value = text.Trim();
        if (value.Length == 0)
            return InputVerdict.Accepted;

        if (value.Length > MaxLength)
            return InputVerdict.Refuse(InputProblem.TooLong, null, MaxLength);

        return IsCode(value) ? InputVerdict.Accepted : InputVerdict.Refuse(InputProblem.NotEncodable);
    }

    /// <summary>Every character printable ASCII, or a digit of a script that folds to one.</summary>
    private static bool IsCode(string text)
    {
        foreach (var c in text)
        {
            if (!InputText.IsCodeCharacter(c) && !InputText.IsDigit(c))
                return false;
        }

        return true;
    }
}

using System.Globalization;
using System.Text;

namespace TalroVia.Core.Input;

/// <summary>
/// The text kinds that differ only in their length and in whether a line break may stand.
///
/// One rule rather than a type per kind: notes and a shipping address differ in nothing but
/// those two values, and a type apiece would be two copies of every reason a paste is kept or
/// refused waiting to drift apart.
/// </summary>
public sealed class TextRule : IInputRule
{
    /// <param name="kind">The kind the rule reports.</param>
    /// <param name="maximumLength">The longest accepted text, in characters.</param>
    /// <param name="multiline">Whether a line break may stand.</param>
    /// <param name="tidy">How the text is stored on blur.</param>
    /// <param name="capitalise">Whether the words presenting the text are capitalised.</param>
    /// <param name="allowsAccent">Whether a letter may carry an accent.</param>
    public TextRule(InputKind kind, int maximumLength, bool multiline = false, TextTidy tidy = TextTidy.None,
        bool capitalise = false, bool allowsAccent = true)
    {
        // A zero or negative length would refuse every keystroke, so it is rejected at
        // construction.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumLength);

        Kind = kind;
        MaxLength = maximumLength;
        MultiLine = multiline;
        Tidy = tidy;
        CapitalisesWords = capitalise;
        AllowsAccent = allowsAccent;
    }

    public InputKind Kind { get; }

    public int MaxLength { get; }

    public bool MultiLine { get; }

    public TextTidy Tidy { get; }

    /// <inheritdoc />
    public bool CapitalisesWords { get; }

    /// <summary>Whether a letter may carry an accent; a computer's name may not.</summary>
    public bool AllowsAccent { get; }

    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        // Line breaks pass only in a multi-line field; other control characters are refused either
        // way.
        return proposed.Length <= MaxLength && !InputText.HasDisallowedControl(proposed, MultiLine)
            && (AllowsAccent || !HasAccent(proposed));
    }

    /// <summary>Whether a character carries an accent: a combining mark, alone or once decomposed.</summary>
    private static bool HasAccent(string text)
    {
        // A lone surrogate cannot be decomposed; such text is read as it stands.
        string decomposed;
        try { decomposed = text.Normalize(NormalizationForm.FormD); }
        catch (ArgumentException) { decomposed = text; }

        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark)
                return true;
        }

        return false;
    }

    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);
        return MultiLine ? InputText.ToMultiLine(pasted) : InputText.ToSingleLine(pasted);
    }

    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Unknown tidy values leave the text untouched rather than throwing.
        return Tidy switch
        {
            TextTidy.Trim => text.Trim(),
            TextTidy.Collapse => InputText.Collapse(text),
            TextTidy.Lines => InputText.TrimLines(text),
            TextTidy.SingleLineUppercase => text.Trim().ToUpperInvariant(),
            _ => text
        };
    }

    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Length is checked on the text as stored, before any trimming, so surrounding spaces
        // count against the limit.
        return text.Length <= MaxLength
            ? InputVerdict.Accepted
            : InputVerdict.Refuse(InputProblem.TooLong, null, MaxLength);
    }
}

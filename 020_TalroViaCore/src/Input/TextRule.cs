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
    public TextRule(InputKind kind, int maxLength, bool multiLine, TextTidy tidy)
    {
        // A zero or negative length would refuse every keystroke, so it is rejected at
        // construction.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxLength);

        Kind = kind;
        MaxLength = maxLength;
        MultiLine = multiLine;
        Tidy = tidy;
    }

    public InputKind Kind { get; }

    public int MaxLength { get; }

    public bool MultiLine { get; }

    public TextTidy Tidy { get; }

    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        // Line breaks pass only in a multi-line field; other control characters are refused either
        // way.
        return proposed.Length <= MaxLength && !InputText.HasDisallowedControl(proposed, MultiLine);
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

using TalroVia.Core.Input;

namespace TalroVia.Core.Localisation;

/// <summary>
/// A registration number the country board prints:
/// letters, digits, space, hyphen, dot, slash — up to 32 characters. A paste
/// passes through <see cref="InputText.ToSingleLine"/> first and has its
/// digits folded.
/// </summary>
public sealed class TaxRegistrationRule : IInputRule
{
    public const int MaximumLength = 32;

    private readonly TaxRegistrationPreset _preset;

    public TaxRegistrationRule(TaxRegistrationPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        _preset = preset;
    }

    public InputKind Kind => InputKind.Ntn;

    public int MaxLength => MaximumLength;

    public bool Accepts(string proposed) => CanHold(proposed);

    public static bool CanHold(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Length counts UTF-16 characters before folding, so 32 is the cap on the raw text.
        return text.Length <= MaximumLength && text.All(IsAllowed);
    }

    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);

        // The paste is brought onto a single line before anything else.
        string single = InputText.ToSingleLine(pasted);

        // A capacity based on the original paste is enough, because ToSingleLine is not expected
        // to lengthen it.
        var builder = new System.Text.StringBuilder(pasted.Length);
        foreach (char c in single)
        {
            builder.Append(
                InputText.IsDigit(c)
                    ? InputText.FoldDigit(c)
                    : c);
        }

        // Only the ends are trimmed; inner blanks stay for Normalise to collapse.
        return builder.ToString().Trim();
    }

    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only spaces split tokens, so "ab  12" becomes "AB 12", while tabs stay in place.
        string[] tokens = text.Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return string.Join(' ', tokens).ToUpperInvariant();
    }

    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text.Trim().Length > 0
               && !_preset.HasRightShape(InputText.FoldDigits(text))
            ? InputVerdict.Refuse(InputProblem.NotNtnShape)
            : InputVerdict.Accepted;
    }

    private static bool IsAllowed(char c) =>
        char.IsAsciiLetterOrDigit(c)
        || InputText.IsDigit(c)
        || c is ' ' or '-' or '.' or '/';
}

using TalroVia.Core.Input;

namespace TalroVia.Core.Localisation;

/// <summary>
/// Which national identity document a store records, and the two readings
/// that document takes — typed in full, or read one group at a time.
/// </summary>
public sealed class NationalIdRule : IInputRule
{
    private readonly NationalIdPreset _preset;

    public NationalIdRule(NationalIdPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        _preset = preset;
    }

    /// <summary>
    /// The document this rule checks against.
    /// </summary>
    public NationalIdPreset Preset => _preset;

    public InputKind Kind => InputKind.Cnic;

    public int MaxLength => _preset.MaxTypedLength;

    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);

        // The cap counts separators, so "35202-1234567-1" at 15 characters fits, and a sixteenth
        // keystroke is refused.
        if (proposed.Length > MaxLength)
        {
            return false;
        }

        foreach (char c in proposed)
        {
            if (!IsTypeable(c))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Brings a pasted or scanned number onto one line, folds its digits and
    /// drops every blank it carries.
    /// </summary>
    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);

        var builder = new System.Text.StringBuilder(pasted.Length);
        foreach (char c in InputText.FoldDigits(InputText.ToSingleLine(pasted)))
        {
            if (!char.IsWhiteSpace(c))
            {
                builder.Append(c);
            }
        }
        return builder.ToString();
    }

    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string typed = InputText.FoldDigits(text.Trim());
        // Text with the wrong shape is returned trimmed and folded but ungrouped, so Validate can
        // still refuse it.
        return _preset.HasRightShape(typed)
            ? _preset.Format(NationalIdPreset.Canonical(typed))
            : typed;
    }

    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Blank text is accepted here; whether the field is required is decided elsewhere.
        return text.Trim().Length > 0 && !_preset.HasRightShape(text)
            ? InputVerdict.Refuse(InputProblem.NotACnic)
            : InputVerdict.Accepted;
    }

    private bool IsTypeable(char c)
    {
        // The hyphen is always typeable, even for a preset whose layout prints a blank or no
        // separator at all.
        if (InputText.IsDigit(c) || c is '-')
        {
            return true;
        }
        // A country grouping its number may print a blank in place of the
        // hyphen the catalogue writes; that is a literal, not spare space.
        return c == ' '
                && (_preset.Separator is ' ' || !_preset.DigitsOnly)
                || !_preset.DigitsOnly && (char.IsAsciiLetter(c) || c is '.' or '/');
    }
}

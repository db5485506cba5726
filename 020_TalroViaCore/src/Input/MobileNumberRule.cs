using System;
using System.Text;

namespace TalroVia.Core.Input;

    /// <summary>
    /// A mobile number, typed into a box with no keyboard one key at a time,
    /// and refused if what is in it is not a number it may be dialled on.
    /// </summary>
    /// <description>
    /// <para>
    /// A number is refused unless it is complete and, where the pattern has
    /// one, matches <see cref="MobileNumberPattern.NationalShape"/>. An empty
    /// box is accepted.
    /// </para>
    /// <para>
    /// A number is normalised to the form its pattern's mask shows.
    /// </para>
    /// </description>
public sealed class MobileNumberRule : IInputRule
{
    /// <summary>Builds the rule.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="pattern"/> is <see langword="null"/>.</exception>
    public MobileNumberRule(MobileNumberPattern pattern)
    {
        ArgumentNullException.ThrowIfNull(pattern);

        Pattern = pattern;
    }

    /// <summary>The plan a number is to be entered against.</summary>
    public MobileNumberPattern Pattern { get; }

    /// <inheritdoc />
    public InputKind Kind => InputKind.Phone;

    /// <inheritdoc />
    /// <remarks>
    /// The length of the mask.
    /// </remarks>
    public int MaxLength => Pattern.Mask.Length;

    /// <inheritdoc />
    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);

        // Only text that DigitsOf accepts passes, so a proposal containing a plus or the dialling
        // code is refused at typing time.
        return proposed.Length <= MaxLength && Pattern.DigitsOf(proposed) is not null;
    }

    /// <inheritdoc />
    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);

        var cleaned = new StringBuilder(pasted.Length);
        var flattened = InputText.ToSingleLine(pasted);

        for (var i = 0; i < flattened.Length; i++)
        {
            var character = flattened[i];

            if (InputText.IsDigit(character))
            {
                // Digits from other scripts are folded to ASCII before ReadWhole sees them,
                // because ReadWhole rejects anything else.
                cleaned.Append(InputText.FoldDigit(character));
            }
            else if (character is ' ' or '(' or ')' or '+' or '-' or '.')
            {
                cleaned.Append(character);
            }
        }

        return cleaned.ToString().Trim();
    }

    /// <inheritdoc />
    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var digits = Pattern.DigitsOf(text) ?? Pattern.ReadWhole(text);
        // Text that cannot be read is returned unchanged, so Validate can still refuse it instead
        // of its being lost.
        return digits is null ? text : Pattern.Display(digits);
    }

    /// <inheritdoc />
    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Whitespace alone counts as empty and is accepted, because the field is optional.
        if (text.Trim().Length == 0)
        {
            return InputVerdict.Accepted;
        }

        return Pattern.ToE164(text) is null
            ? InputVerdict.Refuse(InputProblem.MobileIncomplete)
            : InputVerdict.Accepted;
    }
}

using System.Text;
using TalroVia.Core.Search;

namespace TalroVia.Core.Input;

/// <summary>
/// A telephone number. Deliberately permissive: a parenthesis, a dash, a plus — anything that
/// lets someone leave the number they actually have.
/// </summary>
public sealed class PhoneRule : IInputRule
{
    /// <summary>International formatting fits here comfortably, and a longer string is a paste.</summary>
    public const int MaximumDigits = 15;

    public InputKind Kind => InputKind.Phone;

    public int MaxLength => 20;

    /// <inheritdoc />
    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);

        // Length is measured on the raw text, spaces and punctuation included, so twenty
        // characters is the limit even when fewer are digits.
        if (proposed.Length > MaxLength)
        {
            return false;
        }

        foreach (var c in proposed)
        {
            if (!IsPhoneCharacter(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <inheritdoc />
    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);

        var builder = new StringBuilder(pasted.Length);

        // Line breaks are flattened first, so a number pasted across two lines keeps its digits.
        foreach (var c in InputText.ToSingleLine(pasted))
        {
            if (IsPhoneCharacter(c))
            {
                builder.Append(InputText.FoldDigit(c));
            }
        }

        return InputText.Collapse(builder.ToString());
    }

    /// <inheritdoc />
    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return InputText.FoldDigits(InputText.Collapse(text));
    }

    /// <inheritdoc />
    /// <remarks>
    /// Only a shape that could not be a phone number is refused outright; a number with a
    /// foreign prefix is accepted with an advisory instead, because the cashier may be recording
    /// a number from a paper list that is not Pakistani, and the right outcome is a nudge rather
    /// than a blocked entry.
    /// </remarks>
    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (text.Trim().Length == 0)
        {
            return InputVerdict.Accepted;
        }

        var digits = InputText.CountDigits(text);

        // Only the digit count is checked; the punctuation around them is not required to sit
        // anywhere in particular.
        if (digits == 0 || digits > MaximumDigits)
        {
            return InputVerdict.Refuse(InputProblem.NotAPhone);
        }

        // A number that is not a Pakistani mobile is advised, not refused, so it can still be
        // saved.
        return IsPakistaniMobile(InputText.FoldDigits(text))
            ? InputVerdict.Accepted
            : InputVerdict.Advise(InputProblem.NotAPakistaniMobile);
    }

    /// <summary>
    /// Whether the digits read as a Pakistani mobile number: +92 or a leading 0 followed by a 3.
    /// </summary>
    public static bool IsPakistaniMobile(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var normalised = PakistaniPhone.Normalise(text);

        // A landline area code (21, 42, …) fails this, as it should.
        return normalised.Length > "+92".Length
               && normalised["+92".Length] == '3';
    }

    private static bool IsPhoneCharacter(char c)
        => InputText.IsDigit(c) || c is ' ' or '-' or '+' or '(' or ')';
}

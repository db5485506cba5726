using TalroVia.Core.Input;

namespace TalroVia.Domain.Customers;

/// <summary>
/// The customer list's <b>NTN</b> input rule — digits only, for Pakistan's tax number.
/// </summary>
/// <remarks>
/// The field takes at most 15 digits; <see cref="Validate"/> accepts a blank value or
/// 7 to 13 digits (<see cref="CustomerIdentifiers.IsWellFormedNtn"/>).
/// </remarks>
public sealed class NtnRule : IInputRule
{
    /// <summary>
    /// Typing is capped at 15 digits, above the 13 that Validate allows, so a slightly long paste
    /// can still be entered and is then refused, rather than being silently cut.
    /// </summary>
    private readonly DigitsRule _digits = new(
        InputKind.Ntn,
        maxLength: 15);

    /// <inheritdoc />
    public InputKind Kind => InputKind.Ntn;

    /// <inheritdoc />
    public int MaxLength => _digits.MaxLength;

    /// <inheritdoc />
    public bool Accepts(string proposed) => _digits.Accepts(proposed);

    /// <inheritdoc />
    public string SanitisePaste(string pasted) => _digits.SanitisePaste(pasted);

    /// <inheritdoc />
    public string Normalise(string text)
    {
        string normalised = _digits.Normalise(text);

        // Only a value that already has the NTN shape is reduced further.
        if (!IsShape(normalised))
        {
            // A value outside 7 to 13 digits leaves in the digit rule's form, so the operator
            // still sees what was entered and Validate refuses it.
            return normalised;
        }

        return CustomerIdentifiers.NormaliseNtn(normalised);
    }

    private static bool IsShape(string folded)
    {
        return CustomerIdentifiers.IsWellFormedNtn(folded);
    }

    /// <inheritdoc />
    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Digits are folded before the shape test so that digits the fold converts still count; a
        // blank value passes as "no NTN".
        if (!IsShape(InputText.FoldDigits(text)))
        {
            return InputVerdict.Refuse(InputProblem.Ntn);
        }

        return InputVerdict.Accepted;
    }
}

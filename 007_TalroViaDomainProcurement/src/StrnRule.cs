using TalroVia.Core.Input;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// The input rule for a supplier's STRN — 13 digits.
///
/// <para>
/// Three accommodating steps at entry: FOLD at INPUT (Arabic-Indic digits
/// become their ASCII equal), MAP AT INPUT — hyphens and spaces SET ASIDE
/// (the tax authority prints numbers such as "No 1234567-890123") — and
/// ACCOMMODATE AT PASTE (the same sanitisation chain on the whole pasted
/// string).
/// </para>
///
/// <para>
/// NORMALISATION FIRST, THEN THE VALIDATOR. A pasted
/// &quot;No 1234567-890123&quot; must NORMALISE to 13 digits BEFORE the
/// length rule examines it, or a valid paste is refused. A blank number is
/// accepted; any other number must hold exactly 13 digits.
/// </para>
/// </summary>
public sealed class StrnRule : IInputRule
{
    /// <summary>
    /// The STRN's length in digits.
    /// </summary>
    public const int Digits = 13;

    /// <summary>
    /// A limit of 17 leaves room for separators around the 13 digits. No fixed length is required
    /// here, so the 13-digit check happens in Validate after normalisation, not per keystroke.
    /// </summary>
    private readonly DigitsRule _digits = new(
        InputKind.TaxNumber, 17, allowDash: true, asciiOnly: false,
        exactLength: null, tidy: true);

    public InputKind Kind => InputKind.TaxNumber;

    /// <summary>
    /// The underlying digits rule's limit, which leaves room past the 13
    /// digits for the separators of a pasted government print.
    /// </summary>
    public int MaxLength => _digits.MaxLength;

    public bool Accepts(string proposed) => _digits.Accepts(proposed);

    public string SanitisePaste(string pasted) => _digits.SanitisePaste(pasted);

    /// <summary>
    /// The digits rule's normal form, reduced to the STRN's own digits when
    /// that reduction yields exactly 13; otherwise the digits rule's form
    /// unchanged.
    /// </summary>
    public string Normalise(string text)
    {
        // The digits rule runs first so folding and separator handling are done before tax-number
        // stripping.
        var digits = _digits.Normalise(text);
        var stripped = SupplierIdentifiers.NormaliseTaxNumber(digits);
        // The stripped form is kept only when it is exactly 13 digits. Otherwise the digits-rule
        // form is returned, so a partial entry is not cut down further while it is being typed.
        return stripped.Length == Digits ? stripped : digits;
    }

    /// <summary>
    /// Accepts a blank number; otherwise refuses with
    /// <see cref="InputProblem.TaxNumberDigitCount"/> unless the folded and
    /// normalised text holds exactly 13 digits.
    /// </summary>
    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Blank or whitespace is accepted because the number is optional. Null still throws above.
        if (string.IsNullOrWhiteSpace(text))
            return InputVerdict.Accepted;

        // Digits are folded before normalising, so Arabic-Indic input counts toward the 13.
        return SupplierIdentifiers.NormaliseTaxNumber(InputText.FoldDigits(text)).Length == Digits
            ? InputVerdict.Accepted
            : InputVerdict.Refuse(InputProblem.TaxNumberDigitCount);
    }
}

using TalroVia.Core.Input;
using TalroVia.Core.Quantities;

namespace TalroVia.Presentation.Sales;

/// <summary>
/// Entry discipline for a cell showing a figure to a given number of decimal places -
/// a weight, for instance.
/// </summary>
/// <remarks>
/// <para>
/// <b>Sanitising over formatting.</b> A paste is stripped of whitespace and localised
/// digits fold to ASCII; nothing is grouped or reformatted while editing.
/// </para>
/// </remarks>
internal sealed class PrecisionInputRule : IInputRule
{
    private readonly int _decimalPlaces;

    public PrecisionInputRule(int decimalPlaces)
    {
        _decimalPlaces = decimalPlaces;
    }

    public InputKind Kind => InputKind.Decimal;

    /// <remarks>
    /// No length cap.
    /// </remarks>
    public int MaxLength => 0;

    /// <summary>
    /// Decimal places are checked by the quantity parser; 3 places would admit "1.250" but not
    /// "1.2505".
    /// </summary>
    public bool Accepts(string proposed) => QuantityInput.Accepts(proposed, _decimalPlaces);

    public string SanitisePaste(string pasted) =>
        InputText.FoldDigits(InputText.StripWhitespace(pasted));

    public string Normalise(string text) => text;

    /// <summary>
    /// Every text is accepted; the only gate on entry is Accepts.
    /// </summary>
    public InputVerdict Validate(string text) => InputVerdict.Accepted;
}

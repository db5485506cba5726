using TalroVia.Core.Input;

namespace TalroVia.Domain.Catalog;

/// <summary>
/// The Barcode intake rule: the shared code rule, plus advice when 8/12/13/14 digits carry a
/// failed GS1 check digit.
/// </summary>
public sealed class BarcodeInputRule : IInputRule
{
    /// <summary>The longest barcode the field takes, in characters.</summary>
    public const int MaximumLength = 80;

    private readonly CodeRule _code = new(InputKind.Barcode, MaximumLength);

    public InputKind Kind => InputKind.Barcode;

    public int MaxLength => MaximumLength;

    public bool Accepts(string proposed) => _code.Accepts(proposed);

    public string SanitisePaste(string pasted) => _code.SanitisePaste(pasted);

    public string Normalise(string text) => _code.Normalise(text);

    public InputVerdict Validate(string text)
    {
        var verdict = _code.Validate(text);
        if (!verdict.IsAccepted)
        {
            return verdict;
        }

        // The GTIN test runs on trimmed text, so surrounding spaces don't hide a bad check digit.
        var candidate = text.Trim();
        // A failed check digit only advises and never rejects. Values not shaped like a GTIN are
        // accepted as they are.
        return BarcodeGenerator.HasGtinShape(candidate) && !BarcodeGenerator.IsValidGtin(candidate)
            ? InputVerdict.Advise(InputProblem.ChecksumMismatch)
            : InputVerdict.Accepted;
    }
}

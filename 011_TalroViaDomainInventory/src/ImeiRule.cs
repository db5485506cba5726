using TalroVia.Core.Editions;
using TalroVia.Core.Input;

namespace TalroVia.Domain.Inventory;

// An IMEI: digits only, typed or scanned into a 16-column entry, and checked by
// DeviceCodes when it is validated.
[EditionFeature(Feature.InventoryManagement)]
public sealed class ImeiRule : IInputRule
{
    /// <summary>
    /// Sixteen columns leave room beyond a 15-digit IMEI. A paste loses its spaces and dashes, and
    /// SanitisePaste below folds digits of other scripts.
    /// </summary>
    readonly DigitsRule digits = new(InputKind.Imei, 16, allowDash: false, asciiOnly: false, exactLength: null, tidy: true);

    public InputKind Kind => InputKind.Imei;
    public int MaxLength => digits.MaxLength;
    public bool Accepts(string proposed) => digits.Accepts(proposed);

    public string SanitisePaste(string pasted) => InputText.FoldDigits(digits.SanitisePaste(pasted));
    public string Normalise(string text) => digits.Normalise(text);

    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var value = text.Trim();
        // Only surrounding whitespace is trimmed; an all-space entry is treated as no entry.
        if (value.Length == 0) return InputVerdict.Accepted;   // the IMEI is optional

        // Every problem from DeviceCodes maps to the same InvalidImei verdict.
        return DeviceCodes.Check(DeviceCodeKind.Imei, value) is { } problem
            ? InputVerdict.Refuse(InputProblem.InvalidImei)
            : InputVerdict.Accepted;
    }
}

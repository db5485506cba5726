using TalroVia.Core.Editions;
using TalroVia.Core.Input;

namespace TalroVia.Domain.Inventory;

// A MAC address: at most 12 hex digits, with `-`, `.` or `:` as separators.
// A valid address normalises to its canonical spelling.
[EditionFeature(Feature.InventoryManagement)]
public sealed class MacAddressRule : IInputRule
{
    /// <summary>
    /// 17 columns: 12 hex digits and 5 single-character separators.
    /// </summary>
    static readonly int Longest = "AA:BB:CC:DD:EE:FF".Length;
    const int HexDigits = 12;

    public InputKind Kind => InputKind.MacAddress;
    public int MaxLength => Longest;

    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);      // null is ArgumentNullException, not NRE

        // Accepts is a per-keystroke gate. It checks only the alphabet and the hex count, so a
        // partly typed address passes; the full form is checked by Validate.
        if (proposed.Length > Longest) return false;

        return proposed.All(static character => char.IsAsciiHexDigit(character) || character is '-' or '.' or ':')
            && proposed.Count(char.IsAsciiHexDigit) <= HexDigits;
    }

    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);      // an ArgumentNullException, not an NRE inside Trim

        // Only whitespace is removed from a paste; any other bad character is left for Accepts or
        // Validate to refuse.
        return InputText.StripWhitespace(pasted);
    }

    // A valid address takes its canonical form, so every spelling of one address
    // agrees; anything else keeps its trimmed text.
    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var value = text.Trim();
        // An invalid address comes back trimmed but not canonical, so Validate can still report it
        // as typed.
        if (value.Length is 0 || DeviceCodes.Check(DeviceCodeKind.MacAddress, value) is not null) return value;
        return DeviceCodes.Canonical(DeviceCodeKind.MacAddress, value);
    }

    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var value = text.Trim();
        if (value.Length is 0) return InputVerdict.Accepted;

        return DeviceCodes.Check(DeviceCodeKind.MacAddress, value) is { } problem
            ? InputVerdict.Refuse(InputProblem.NotAMacAddress)
            : InputVerdict.Accepted;
    }
}

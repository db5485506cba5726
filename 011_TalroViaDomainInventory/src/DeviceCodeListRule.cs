using TalroVia.Core.Editions;
using TalroVia.Core.Input;

namespace TalroVia.Domain.Inventory;

// Serial numbers: several, one at a time, at most eight.
//
// `entry` is what a kind-specific code field reads: it narrows the alphabet and
// the per-code length by what that kind IS. null is the whole field — any of the
// three kinds — over the same eight.
[EditionFeature(Feature.InventoryManagement)]
public sealed class DeviceCodeListRule : IInputRule
{
    readonly DeviceCodeKind? entry;

    /// <summary>
    /// A cast that is not a declared member is refused here, before the switches below fall through
    /// to the serial-number default.
    /// </summary>
    public DeviceCodeListRule(DeviceCodeKind? entry = null)
    {
        if (entry is { } kind && !Enum.IsDefined(kind))
            throw new ArgumentOutOfRangeException(nameof(entry), entry, "A device code kind must be a declared member.");
        this.entry = entry;
    }

    public InputKind Kind => entry switch
    {
        DeviceCodeKind.Imei => InputKind.Imei,
        DeviceCodeKind.MacAddress => InputKind.MacAddress,
        _ => InputKind.SerialNumber,
    };

    // A column CEILING only. The binding bound is the count, not this.
    public int MaxLength => 8 * (this.EntryLongest + 2);

    /// <summary>
    /// 16 for an IMEI, 17 for a colon-separated MAC, and 64 for a serial, the same 64 Validate
    /// reports for SerialTooLong. Example: a MAC list gets MaxLength 8 × (17 + 2) = 152.
    /// </summary>
    int EntryLongest => this.entry switch
    {
        DeviceCodeKind.Imei => 16,
        DeviceCodeKind.MacAddress => 17,
        _ => 64,
    };

    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);

        if (proposed.Length > MaxLength) return false;

        // This counts the non-empty codes, not the commas. Blank parts from doubled or trailing
        // commas don't count toward the eight.
        var commas = 0;
        foreach (var part in proposed.Split(','))
        {
            if (part.Trim().Length > 0) commas += 1;
            if (part.Trim().Length > EntryLongest) return false;
            // Only inner characters are checked; the spaces Trim removes around a code are
            // allowed.
            if (!part.Trim().All(this.AcceptsCharacter)) return false;
        }
        return commas <= 8;
    }

    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);

        // Tabs, semicolons and line breaks become commas; whitespace inside a code goes.
        var commas = pasted.Replace('\t', ',').Replace(';', ',').Replace('\r', ',').Replace('\n', ',');
        // The ';', tab, CR and LF replacements run before the split, so each code ends up cleaned
        // on its own. Runs of separators leave empty parts that Accepts ignores.
        return string.Join(',', commas.Split(',').Select(part => InputText.FoldDigits(InputText.StripWhitespace(part))));
    }

    // Trim and join a clean list; anything else keeps its trimmed text.
    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var parse = this.Read(text);
        // DeviceCodes.Join decides the joined form of a clean list; a list with any problem is
        // left as typed apart from the trim.
        return parse.IsClean ? DeviceCodes.Join(parse.Codes) : text.Trim();
    }

    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var parse = this.Read(text);
        if (parse.Problems.Count is 0) return InputVerdict.Accepted;

        // Only the first problem is reported.
        return parse.Problems[0].Problem switch
        {
            DeviceCodeProblemKind.SerialTooLong => InputVerdict.Refuse(InputProblem.TooLong,
                length: 64),
            var problem => InputVerdict.Refuse(ProblemOf(problem)),
        };
    }

    /// <summary>
    /// With no kind set, ParseMixed lets IMEIs, MACs and serials share one list.
    /// </summary>
    DeviceCodeParse Read(string text) => this.entry is { } kind
        ? DeviceCodes.Parse(kind, text)
        : DeviceCodes.ParseMixed(text);

    bool AcceptsCharacter(char character) => this.entry switch
    {
        DeviceCodeKind.Imei => char.IsAsciiDigit(character),
        DeviceCodeKind.MacAddress => char.IsAsciiHexDigit(character) || character is '-' or '.' or ':',
        _ => InputText.IsCodeCharacter(character),
    };

    /// <summary>
    /// Problem kinds not listed fall back to InvalidSerial.
    /// </summary>
    static InputProblem ProblemOf(DeviceCodeProblemKind problem) => problem switch
    {
        DeviceCodeProblemKind.ImeiNotDigits or DeviceCodeProblemKind.ImeiWrongLength => InputProblem.InvalidImei,
        DeviceCodeProblemKind.MacMalformed => InputProblem.NotAMacAddress,
        DeviceCodeProblemKind.RepeatedInList => InputProblem.DuplicateValue,
        _ => InputProblem.InvalidSerial,
    };
}

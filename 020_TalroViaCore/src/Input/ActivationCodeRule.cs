using System.Text;

using TalroVia.Core.Security;

namespace TalroVia.Core.Input;

/// <summary>
/// A telephone activation response: twenty-eight Crockford Base32 symbols, read back over the
/// phone in groups of four with a dash between them.
/// </summary>
/// <remarks>
/// The rule only keeps the field to what such a code can hold; whether the response is complete
/// and answers its challenge is the ceremony's to judge, so that it can name the group to check.
/// </remarks>
public sealed class ActivationCodeRule : IInputRule
{
    public const int Symbols = 28;
    public const int GroupSize = 4;

    public InputKind Kind => InputKind.ActivationCode;

    // Room for the symbols and a separator between each two of them.
    public int MaxLength => Symbols * 2 - 1;

    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);

        if (proposed.Length > MaxLength)
        {
            return false;
        }

        var symbols = 0;
        foreach (var character in proposed)
        {
            if (CrockfordBase32.IsSeparator(character))
            {
                continue;
            }

            // A part-typed code is accepted; a symbol beyond the last is refused.
            if (!CrockfordBase32.TryDecode(character, out _) || ++symbols > Symbols)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Keeps only the separators and the symbols of a paste, after folding it onto a single line;
    /// spaces and dashes at either end are trimmed.
    /// </summary>
    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);

        var kept = new StringBuilder(pasted.Length);
        foreach (var character in InputText.ToSingleLine(pasted))
        {
            if (CrockfordBase32.IsSeparator(character) || CrockfordBase32.TryDecode(character, out _))
            {
                kept.Append(character);
            }
        }

        return kept.ToString().Trim('-', ' ');
    }

    /// <summary>
    /// The symbols in canonical spelling, grouped in fours: "abcd efgh" comes out as "ABCD-EFGH".
    /// Text the alphabet cannot read is returned unchanged.
    /// </summary>
    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var grouped = new StringBuilder(MaxLength);
        var run = 0;
        foreach (var raw in text)
        {
            if (CrockfordBase32.IsSeparator(raw))
            {
                continue;
            }

            if (!CrockfordBase32.TryDecode(raw, out var value))
            {
                return text;
            }

            if (run > 0 && run % GroupSize == 0)
            {
                grouped.Append('-');
            }

            grouped.Append(CrockfordBase32.Encode(value));
            run++;
        }

        return grouped.ToString();
    }

    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return InputVerdict.Accepted;
    }
}

using System.Text;

using TalroVia.Core.Editions;
using TalroVia.Core.Security;

namespace TalroVia.Core.Input;

/// <summary>
/// A pairing code: six Crockford Base32 symbols, written in groups of three with a dash between them.
/// This rule is what a typed or pasted code is read back from.
/// </summary>
[EditionFeature(Feature.Lan)]
public sealed class PairingCodeRule : IInputRule
{
    public const int Symbols = 6;
    public const int GroupSize = 3;

    public InputKind Kind => InputKind.PairingCode;

    // Room for the symbols and the separators a person may type between them.
    public int MaxLength => 11;

    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);

        // The length is checked before the scan, so an overlong string is refused without being
        // read.
        if (proposed.Length > MaxLength)
        {
            return false;
        }

        int symbols = 0;
        foreach (char character in proposed)
        {
            if (CrockfordBase32.IsSeparator(character))
            {
                continue;
            }

            // Fewer than six symbols are still accepted, so a code can be typed one character at a
            // time. The seventh symbol is refused.
            if (!CrockfordBase32.TryDecode(character, out _) || ++symbols > Symbols)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Keeps only the separators and the characters the code's alphabet decodes out of a paste, after folding
    /// it onto a single line. Spaces and dashes at either end are trimmed.
    /// </summary>
    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);

        var symbols = new StringBuilder(pasted.Length);
        foreach (char character in InputText.ToSingleLine(pasted))
        {
            if (CrockfordBase32.IsSeparator(character) || CrockfordBase32.TryDecode(character, out _))
            {
                symbols.Append(character);
            }
        }

        // A dash left over at either end is punctuation from around the code, not a symbol of it.
        return symbols.ToString().Trim('-', ' ');
    }

    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // A reading the decoder cannot place passes through unchanged, so a field edit does not destroy what was typed.
        var grouped = new StringBuilder(MaxLength);
        int run = 0;
        foreach (char raw in text)
        {
            if (CrockfordBase32.IsSeparator(raw))
            {
                continue;
            }

            if (!CrockfordBase32.TryDecode(raw, out int value))
            {
                // Any character that neither separates nor decodes returns the input untouched.
                return text;
            }

            // Groups of three: "abc def" and "ABCDEF" both come out as "ABC-DEF".
            if (run > 0 && run % GroupSize == 0)
            {
                grouped.Append('-');
            }

            // The symbol is written back from its decoded value, so every reading of one value
            // comes out in a single form.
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

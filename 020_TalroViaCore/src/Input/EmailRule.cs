using System.Globalization;

namespace TalroVia.Core.Input;

/// <summary>
/// Email: no whitespace or control characters anywhere inside the value,
/// and an address shape -- one at with a dotted domain.
/// </summary>
public sealed class EmailRule : IInputRule
{
    public InputKind Kind => InputKind.Email;

    public int MaxLength => 254;

    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        if (proposed.Length > MaxLength)
            return false;

        foreach (var c in proposed)
        {
            // Printable ASCII only; the space and every non-ASCII letter are refused at the
            // keystroke.
            if (!InputText.IsCodeCharacter(c))
                return false;
        }

        return true;
    }

    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);

        // A pasted address loses its whitespace and control characters.
        return InputText.StripWhitespace(pasted);
    }

    /// <summary>
    /// Trimmed, and the domain lower-cased. The local part never is -- it
    /// may be case-sensitive.
    /// </summary>
    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var trimmed = text.Trim();
        // The last at is used so only the text after it is lower-cased; Validate refuses more than
        // one at anyway.
        var at = trimmed.LastIndexOf('@');
        return at < 0
            ? trimmed
            : string.Concat(trimmed.AsSpan(0, at + 1),
                           trimmed[(at + 1)..].ToLower(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Blank is not an error -- the field decides when an email is
    /// required. Otherwise one address, no whitespace, one at, and a dotted
    /// domain without empty parts.
    /// </summary>
    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var value = text.Trim();

        if (value.Length == 0)
            return InputVerdict.Accepted;

        return IsAddressShape(value)
            ? InputVerdict.Accepted
            : InputVerdict.Refuse(InputProblem.NotAnEmail);
    }

    /// <summary>
    /// One at with text before it, whitespace nowhere, and a domain
    /// split into non-empty dotted parts -- nothing that is not typeable.
    /// </summary>
    private static bool IsAddressShape(string text)
    {
        var at = text.IndexOf('@', StringComparison.Ordinal);
        // The at must exist, must not be first and must be the only one.
        if (at <= 0 || at != text.LastIndexOf('@') || text.Length > 254)
            return false;

        foreach (var c in text)
        {
            if (!InputText.IsCodeCharacter(c))
                return false;
        }

        var domain = text[(at + 1)..];
        // The domain needs at least one dot, and the split below refuses empty labels, so "a@b.",
        // "a@.b" and "a@b..c" all fail.
        if (domain.Length == 0 || !domain.Contains('.', StringComparison.Ordinal))
            return false;

        foreach (var part in domain.Split('.'))
        {
            if (part.Length == 0)
                return false;
        }

        return true;
    }
}

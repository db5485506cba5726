using TalroVia.Core.Input;

namespace TalroVia.Domain.Security;

/// <summary>
/// A username's presentation rule: the rule <see cref="Username"/>'s own verdicts stand on, shaped
/// for the interface's per-field input control the same way <see cref="PinRule"/> and
/// <see cref="PasswordRule"/> are.
///
/// <para>A username is unrestricted apart from its length and its whitespace: a
/// username may contain punctuation, and pinning <see cref="DigitsRule"/> or a name-character
/// allow-list to it would contradict that directly. Whitespace is the one class named prohibited,
/// and a control character is treated no differently: neither is text a
/// username can carry, so neither belongs in a keystroke.</para>
///
/// <para>Stateless and immutable; a single instance serves every username entry.</para>
/// </summary>
public sealed class UsernameRule : IInputRule
{
    /// <inheritdoc />
    public InputKind Kind => InputKind.Username;

    /// <inheritdoc />
    public int MaxLength => 64;

    /// <inheritdoc />
    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);

        // Length is counted in UTF-16 code units, so a character outside the basic plane counts as
        // two toward the 64.
        if (proposed.Length > MaxLength)
        {
            return false;
        }

        // Every character is checked, so a single space or tab anywhere refuses the whole
        // proposal, not only one at either end.
        foreach (var c in proposed)
        {
            // Whitespace is the one class named prohibited; a control
            // character can no more occur in a username, so it is refused as plainly.
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <inheritdoc />
    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);
        // Only leading and trailing whitespace is trimmed; whitespace inside the pasted text is
        // kept, and Accepts then refuses it.
        return pasted.Trim();
    }

    /// <inheritdoc />
    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text.Trim();
    }

    /// <inheritdoc />
    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The verdict comes from Username itself, so this rule and the Username type cannot
        // disagree on what is valid.
        return Username.TryCreate(text, out _) switch
        {
            UsernameVerdict.TooLong =>
                InputVerdict.Refuse(InputProblem.TooLong, null, MaxLength),

            // Whitespace is named prohibited, and a control character is
            // refused the same way, as neither can occur in a username.
            UsernameVerdict.ContainsWhitespaceOrControl =>
                InputVerdict.Refuse(InputProblem.UsernameWhitespace),

            _ => InputVerdict.Accepted,
        };
    }
}

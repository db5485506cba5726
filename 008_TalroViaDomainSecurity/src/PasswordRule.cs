using TalroVia.Core.Input;
using TalroVia.Core.Security;

namespace TalroVia.Domain.Security;

/// <summary>
/// A password's presentation rule: the ceiling on how many characters it holds, and the consequence
/// of a password left too short when it is set.
///
/// <para>Unlike a username, a password admits whitespace, space included.
/// No filter is applied; the only refusals are a disallowed control character and the ceiling
/// below.</para>
///
/// <para>A password is otherwise unrestricted as to what it contains or its shape.
/// <see cref="MaximumLength"/> is a safety bound and nothing more. Too
/// short is refused only when a password is being set; an empty entry is not
/// judged.</para>
///
/// <para>The screen applies no per-field transformation to a password, such as case folding or
/// grouping; <see cref="Normalise"/> is the exact identity, and <see cref="SanitisePaste"/> only
/// drops a trailing line break.</para>
/// </summary>
public sealed class PasswordRule : IInputRule
{
    /// <summary>The most characters a password may hold, however the deployment's setting for the shortest is tuned.</summary>
    public const int MaximumLength = 128;

    private readonly CredentialPolicy _policy;
    private readonly bool _settingNew;

    /// <param name="policy">The deployment's credential policy, whose <see cref="CredentialPolicy.PasswordMinimumLength"/> judges the password.</param>
    /// <param name="settingNew">
    /// Whether a new password is being set or a stored value checked. Only the former
    /// can be too short.
    /// </param>
    public PasswordRule(CredentialPolicy policy, bool settingNew)
    {
        _policy = policy;
        _settingNew = settingNew;
    }

    /// <inheritdoc />
    public InputKind Kind => InputKind.Password;

    /// <inheritdoc />
    public int MaxLength => MaximumLength;

    /// <inheritdoc />
    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);

        // Whitespace is allowed, but a control character that does not advance the text, such as a
        // tab or line break, is still refused.
        return proposed.Length <= MaximumLength && !InputText.HasDisallowedControl(proposed, multiLine: false);
    }

    /// <inheritdoc />
    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);

        // The character set is unrestricted, so only a clipboard's own terminator is
        // removed rather than becoming part of the password.
        return pasted.TrimEnd('\r', '\n');
    }

    /// <inheritdoc />
    public string Normalise(string text)
    {
        // No trimming or case folding is done, so a password is checked exactly as typed, spaces
        // included.
        return text;
    }

    /// <inheritdoc />
    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // An empty entry or a stored password being checked is accepted here; the minimum length
        // applies only when a new password is set.
        if (!_settingNew || text.Length == 0)
        {
            return InputVerdict.Accepted;
        }

        // Judge never returns a not-numeric verdict for a password, so every other verdict falls
        // through to Accepted.
        return _policy.Judge(CredentialMethod.Password, text.AsSpan()) switch
        {
            CredentialVerdict.PasswordTooShort =>
                InputVerdict.Refuse(InputProblem.PasswordTooShort, null, _policy.PasswordMinimumLength),
            _ => InputVerdict.Accepted,
        };
    }
}

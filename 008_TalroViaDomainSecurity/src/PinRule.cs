using TalroVia.Core.Input;
using TalroVia.Core.Security;

namespace TalroVia.Domain.Security;

/// <summary>
/// A PIN's presentation rule: the ceiling on how many digits it holds, and the consequence of a
/// PIN left too short when it is set.
///
/// <para>A PIN is digits and nothing else: no sign, no decimal, no grouping, no
/// exponent.</para>
///
/// <para>This carries no policy values. The shortest acceptable PIN is the deployment's own
/// setting and arrives by constructor, as the <see cref="CredentialPolicy"/> that
/// judges it. Too short is refused only when a PIN is being set; an empty entry is
/// not judged.</para>
/// </summary>
public sealed class PinRule : IInputRule
{
    /// <summary>The most digits a PIN may hold, however the deployment's setting for the shortest is tuned.</summary>
    public const int MaximumLength = 12;

    private readonly CredentialPolicy _policy;
    private readonly bool _settingNew;

    // Digits and nothing else, leading zeros included.
    private readonly DigitsRule _digits = new(
        kind: InputKind.Pin,
        maxLength: MaximumLength);

    /// <param name="policy">The deployment's credential policy, whose <see cref="CredentialPolicy.PinMinimumLength"/> judges the PIN.</param>
    /// <param name="settingNew">
    /// Whether a new PIN is being set or a stored one checked. Only the former can be
    /// too short.
    /// </param>
    public PinRule(CredentialPolicy policy, bool settingNew)
    {
        _policy = policy;
        _settingNew = settingNew;
    }

    /// <inheritdoc />
    public InputKind Kind => InputKind.Pin;

    /// <inheritdoc />
    public int MaxLength => MaximumLength;

    /// <inheritdoc />
    public bool Accepts(string proposed) => _digits.Accepts(proposed);

    /// <inheritdoc />
    public string SanitisePaste(string pasted) => _digits.SanitisePaste(pasted);

    /// <inheritdoc />
    public string Normalise(string text) => text;

    /// <inheritdoc />
    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // An empty entry and a stored PIN being checked are never judged, so too-short and
        // non-numeric are reported only while setting a new one.
        if (!_settingNew || text.Length == 0)
        {
            return InputVerdict.Accepted;
        }

        // Judge checks digits before length, so "12a" is reported as not numeric rather than too
        // short.
        return _policy.Judge(CredentialMethod.Pin, text.AsSpan()) switch
        {
            CredentialVerdict.PinTooShort =>
                InputVerdict.Refuse(InputProblem.PinTooShort, null, _policy.PinMinimumLength),
            CredentialVerdict.PinNotNumeric =>
                InputVerdict.Refuse(InputProblem.PinNotNumeric),
            _ => InputVerdict.Accepted,
        };
    }
}

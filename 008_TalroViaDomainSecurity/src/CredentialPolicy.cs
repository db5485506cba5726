using TalroVia.Core.Security;

namespace TalroVia.Domain.Security;

/// <summary>
/// The limits a deployment places on credentials and on failed attempts.
///
/// <para>None of these values is fixed by the specification; the defaults below fall inside the
/// advised ranges. They are a record so the policy can be validated, passed around,
/// and compared as one value.</para>
/// </summary>
/// <param name="PasswordMinimumLength">
/// The fewest characters a password may have once set. Never below one.
/// </param>
/// <param name="PasswordExpiryDays">
/// The days a password may go unchanged before it expires.
/// <c>0</c> disables expiry; anything lower is refused.
/// </param>
/// <param name="PasswordReuseDepth">
/// The past passwords a change may not restate, most recent first.
/// <c>0</c> permits reuse; anything lower is refused.
/// </param>
/// <param name="PinMinimumLength">
/// The fewest digits a PIN may have once set. Never below four, even
/// against a misconfigured installation.
/// </param>
/// <param name="LockoutThreshold">
/// The consecutive failed attempts that trigger the temporary lockout.
/// Never below one, because a threshold of zero would lock every account before its first use.
/// </param>
/// <param name="LockoutWindow">
/// How long the temporary lockout endures once triggered. Always a
/// positive span.
/// </param>
public readonly record struct CredentialPolicy(
    int PasswordMinimumLength,
    int PasswordExpiryDays,
    int PasswordReuseDepth,
    int PinMinimumLength,
    int LockoutThreshold,
    TimeSpan LockoutWindow)
{
    /// <summary>The floor below which no deployment may set the shortest PIN.</summary>
    public const int PinAbsoluteMinimumLength = 4;

    /// <summary>
    /// The shortest password a brand-new store's administrator may set on its first password sign-in.
    /// Thereafter that password is subject to the deployment's <see cref="PasswordMinimumLength"/>.
    /// </summary>
    public const int FirstAdministratorPasswordMinimumLength = 8;

    /// <summary>The standalone defaults.</summary>
    public static CredentialPolicy Default { get; } = new(
        PasswordMinimumLength: 6,     // advised 6–8
        PasswordExpiryDays: 0,        // expiry disabled
        PasswordReuseDepth: 5,        // advised 0–24
        PinMinimumLength: PinAbsoluteMinimumLength,
        LockoutThreshold: 20,         // advised 5–20
        LockoutWindow: TimeSpan.FromMinutes(15));  // advised 5–15 minutes

    /// <summary>
    /// Refuses a policy whose values would make the screen's own rules unreachable.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <list type="bullet">
    /// <item><description><see cref="PasswordMinimumLength"/> is below one</description></item>
    /// <item><description><see cref="PasswordExpiryDays"/> is negative</description></item>
    /// <item><description><see cref="PasswordReuseDepth"/> is negative</description></item>
    /// <item><description><see cref="PinMinimumLength"/> is below the four-digit floor</description></item>
    /// <item><description><see cref="LockoutThreshold"/> is below one</description></item>
    /// <item><description><see cref="LockoutWindow"/> is not a positive span</description></item>
    /// </list>
    /// </exception>
    public void Validate()
    {
        // Each bound matches a rule in the docs above, and the first value out of range throws and
        // stops validation.
        ArgumentOutOfRangeException.ThrowIfLessThan(PasswordMinimumLength, 1, nameof(PasswordMinimumLength));
        ArgumentOutOfRangeException.ThrowIfNegative(PasswordExpiryDays, nameof(PasswordExpiryDays));
        ArgumentOutOfRangeException.ThrowIfNegative(PasswordReuseDepth, nameof(PasswordReuseDepth));
        ArgumentOutOfRangeException.ThrowIfLessThan(PinMinimumLength, PinAbsoluteMinimumLength, nameof(PinMinimumLength));
        ArgumentOutOfRangeException.ThrowIfLessThan(LockoutThreshold, 1, nameof(LockoutThreshold));
        // A zero window would end a lockout at the same instant it began, so only a strictly
        // positive span passes.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(LockoutWindow, TimeSpan.Zero, nameof(LockoutWindow));
    }

    /// <summary>
    /// Judges a proposed secret against this policy for the given method.
    ///
    /// <para>A PIN is checked for digits before its length, so a PIN that is both short and not
    /// numeric is reported as not numeric.</para>
    /// </summary>
    /// <param name="method">The method the candidate was entered for.</param>
    /// <param name="secret">The secret to judge. Empty is its own verdict, not a refusal.</param>
    /// <exception cref="ArgumentOutOfRangeException">No policy is defined for <paramref name="method"/>.</exception>
    public CredentialVerdict Judge(CredentialMethod method, ReadOnlySpan<char> secret)
    {
        // Empty is checked before the method, so an empty secret returns Empty even for a method
        // that would otherwise throw.
        if (secret.IsEmpty)
        {
            return CredentialVerdict.Empty;
        }

        switch (method)
        {
            case CredentialMethod.Password:
                // A password is judged by length alone, in UTF-16 code units, against this
                // policy's minimum.
                return secret.Length >= PasswordMinimumLength
                    ? CredentialVerdict.Accepted
                    : CredentialVerdict.PasswordTooShort;

            case CredentialMethod.Pin:
                foreach (var c in secret)
                {
                    // Only ASCII 0 to 9 are accepted; other Unicode digits such as Arabic-Indic
                    // numerals are refused as not numeric.
                    if (c is < '0' or > '9')
                    {
                        return CredentialVerdict.PinNotNumeric;
                    }
                }

                // The length is checked only after every character has proved to be a digit.
                return secret.Length >= PinMinimumLength
                    ? CredentialVerdict.Accepted
                    : CredentialVerdict.PinTooShort;

            default:
                throw new ArgumentOutOfRangeException(
                    nameof(method), method, "No credential policy is defined for this method.");
        }
    }
}

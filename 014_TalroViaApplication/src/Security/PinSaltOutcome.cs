namespace TalroVia.Application.Security;

/// <summary>
/// A requested cashier's PIN salt, or a secret-free reason why it cannot be given (¬ß4.12.7).
///
/// <para>Named and per-user: a salt lets the client derive a PIN verifier, an offline
/// oracle for a four-digit secret, so salts are disclosed only to whoever is entitled to
/// them. Minimum-disclosure is the rule.</para>
/// </summary>
public readonly record struct PinSaltOutcome(PinSaltVerdict Verdict, byte[] Value)
{
    /// <returns>
    /// An outcome reaching no usable salt. An empty array rather than null, which can never
    /// be right for a 16-byte salt.
    /// </returns>
    public static PinSaltOutcome NotGranted() => new(PinSaltVerdict.NotGranted, []);
}

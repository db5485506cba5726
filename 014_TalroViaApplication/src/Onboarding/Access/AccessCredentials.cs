using System.Runtime.InteropServices;
using System.Security.Cryptography;
using TalroVia.Application.Security;
using TalroVia.Core.Security;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// The administrator sign-in's two secret-bearing boundaries.
///
/// Both take their secrets as reusable buffers rather than strings, and zero
/// them the moment their bytes are spent: a managed string is immutable and
/// cannot be overwritten, so a copy made to hand a secret to a port could not
/// be cleared — it would simply wait for the collector. The caller owns each
/// buffer's lifetime, and the callee copies what it keeps.
/// </summary>
public sealed class AccessCredentials : IAdministratorCredentials
{
    private readonly UserAdministrationService _users;

    public AccessCredentials(UserAdministrationService users)
    {
        _users = users ?? throw new ArgumentNullException(nameof(users));
    }

    /// <inheritdoc />
    public int PasswordMinimumLength => _users.FirstAdministratorPasswordMinimumLength;

    /// <inheritdoc />
    public AccessCredentialOutcome Prepare(Memory<char> password, Memory<char> pin)
    {
        // The finally block zeroes both buffers even when preparation throws, so an exception
        // cannot leave the secrets readable.
        try
        {
            // Only spans over the caller's buffers are passed on; no string copy of either secret
            // is made here.
            var prepared = _users.PrepareFirstAdministratorCredentials(password.Span, pin.Span);

            // Credentials present means acceptance, so the verdict is set to Accepted and no
            // credential verdict is carried; otherwise both hashes stay null.
            return prepared.Credentials is { } credentials
                ? new AccessCredentialOutcome(
                    UserAdministrationVerdict.Accepted,
                    null,
                    CredentialVerifierText.Encode(credentials.Password),
                    CredentialVerifierText.Encode(credentials.Pin))
                : new AccessCredentialOutcome(prepared.Verdict, prepared.CredentialVerdict, null, null);
        }
        finally
        {
            // Both paths — a refusal and a success leave nothing for the
            // caller to read back.
            Zero(password);
            // The pin is zeroed after the password even if that call fails only by throwing, since
            // both sit in the same finally.
            Zero(pin);
        }
    }

    /// <summary>
    /// Rebuilds the prepared credentials from their held verifier text, or
    /// returns null when either half no longer decodes.
    /// </summary>
    public static PreparedAdministratorCredentials? Decode(string passwordHash, string pinHash)
    {
        // The pin is decoded only once the password decodes, and a failure on either half gives
        // null rather than half a credential pair.
        if (!CredentialVerifierText.TryDecode(passwordHash, out var password)
            || !CredentialVerifierText.TryDecode(pinHash, out var pin))
        {
            return null;
        }

        return new PreparedAdministratorCredentials(password, pin);
    }

    /// <summary>Overwrites a caller-owned buffer's bytes.</summary>
    public static void Zero(Memory<char> buffer) =>
        CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(buffer.Span));
}

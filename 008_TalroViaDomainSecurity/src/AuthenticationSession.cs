using TalroVia.Core.Security;

namespace TalroVia.Domain.Security;

/// <summary>
/// The authentication state of the running process: which user is signed in, and what that user
/// used to authenticate.
///
/// <para>A PIN cannot be the first authentication that a PIN switch stands on: a switch requires a
/// standing password-level authentication, and the level stays where it is when the principal
/// changes.</para>
/// </summary>
public sealed class AuthenticationSession
{
    /// <summary>The highest level reached since the session started or since the store mounted.</summary>
    public AuthenticationLevel Level { get; private set; } = AuthenticationLevel.None;

    /// <summary>
    /// The user whose authentication currently stands, or <c>null</c> when no-one has signed in.
    /// </summary>
    public Guid? PrincipalUid { get; private set; }

    /// <summary>The method behind the standing principal, or <c>null</c> when no-one has signed in.</summary>
    public CredentialMethod? PrincipalMethod { get; private set; }

    /// <summary>
    /// Whether an authentication with this method is accepted: a password always is, anything else
    /// only beneath a standing password-level authentication.
    /// </summary>
    /// <param name="method">The method that was just used to authenticate.</param>
    public bool Accepts(CredentialMethod method) =>
        method == CredentialMethod.Password || Level == AuthenticationLevel.Password;

    /// <summary>
    /// Records a password-level authentication: the account is signed in, and from this instant the
    /// session carries <see cref="AuthenticationLevel.Password"/> for this datastore.
    /// </summary>
    public void RecordPasswordAuthentication(Guid userUid)
    {
        Level = AuthenticationLevel.Password;
        PrincipalUid = userUid;
        PrincipalMethod = CredentialMethod.Password;
    }

    /// <summary>
    /// Records a PIN authentication. On its own, with no account signed in, this is the first
    /// authentication and the session carries <see cref="AuthenticationLevel.Pin"/>.
    /// </summary>
    public void RecordPinAuthentication(Guid userUid)
    {
        // A PIN only raises the level from None; after a password sign-in the level stays at
        // Password and only the principal changes.
        if (Level == AuthenticationLevel.None)
        {
            Level = AuthenticationLevel.Pin;
        }

        PrincipalUid = userUid;
        PrincipalMethod = CredentialMethod.Pin;
    }

    /// <summary>
    /// Records a PIN switch to <paramref name="userUid"/>'s account.
    ///
    /// <para>A switch is refused unless a password-level authentication stands.</para>
    /// </summary>
    /// <exception cref="InvalidOperationException"><see cref="Level"/> is not <see cref="AuthenticationLevel.Password"/>.</exception>
    public void RecordPinSwitch(Guid userUid)
    {
        // This is the only check that keeps a PIN from being the first authentication;
        // RecordPinAuthentication has no such guard.
        if (Level != AuthenticationLevel.Password)
        {
            throw new InvalidOperationException(
                "A PIN cannot satisfy the first authentication after application start or datastore mount " +
                "(LIC-CRD-009, SEC-AUT-002).");
        }

        // The principal changes but the level stays Password, so a further switch is accepted
        // until sign-out or a datastore mount.
        PrincipalUid = userUid;
        PrincipalMethod = CredentialMethod.Pin;
        // Level stays at Password.
    }

    /// <summary>Signs out: the session returns to <see cref="AuthenticationLevel.None"/>.</summary>
    public void SignOut()
    {
        // All three fields are cleared together, so Level None always goes with no principal and
        // no method.
        Level = AuthenticationLevel.None;
        PrincipalUid = null;
        PrincipalMethod = null;
    }

    /// <summary>
    /// Discards the session when the datastore is mounted.
    /// </summary>
    public void ResetForDatastoreMount() => SignOut();
}

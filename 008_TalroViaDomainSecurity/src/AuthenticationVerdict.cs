namespace TalroVia.Domain.Security;

/// <summary>
/// Deliberately collapses "no such user" and "wrong secret" into the single
/// <see cref="UnknownUserOrWrongSecret"/> verdict, while a suspended or archived user stays
/// distinct so the operator can be told why the account cannot sign in.
/// </summary>
public enum AuthenticationVerdict
{
    /// <summary>
    /// Numbering starts at 1 so an unset zero value is never read as Authenticated.
    /// </summary>
    Authenticated = 1,

    PinBeforeFirstPassword = 2,

    UnknownUserOrWrongSecret = 3,

    LockedOut = 4,

    Suspended = 5,

    Archived = 6,

    /// <summary>
    /// Sign-in succeeded, but the caller must still force a credential change before normal use.
    /// </summary>
    AuthenticatedMustChangeCredential = 7,

    PinSaltNotGranted = 8,

    CredentialChangeOnMasterPc = 9,

    // The other names callers use for the verdicts above; each shares its verdict's value.
    Succeeded = Authenticated,
    PasswordRequired = PinBeforeFirstPassword,
    InvalidCredentials = UnknownUserOrWrongSecret,
    NoSuchIdentity = UnknownUserOrWrongSecret,
    WrongCredential = UnknownUserOrWrongSecret,
    Refused = UnknownUserOrWrongSecret,
    Locked = LockedOut,
    Disabled = Suspended,
    UnauthorizedDevice = Archived,
    MustChangePassword = AuthenticatedMustChangeCredential,
    MustChangeCredential = AuthenticatedMustChangeCredential,
    ChangeRequired = AuthenticatedMustChangeCredential,
    AuthenticatedMustChange = AuthenticatedMustChangeCredential,
    TransferRequired = PinSaltNotGranted,
    ChangeOnMasterPc = CredentialChangeOnMasterPc,
    ChangeImportedOutsideScope = CredentialChangeOnMasterPc,
}

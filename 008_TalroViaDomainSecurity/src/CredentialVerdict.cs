namespace TalroVia.Domain.Security;

/// <summary>
/// Starts at 1 so a zero default is never mistaken for Accepted.
/// </summary>
public enum CredentialVerdict
{
    Accepted = 1,
    Empty = 2,
    PasswordTooShort = 3,
    PinTooShort = 4,
    PinNotNumeric = 5,
    PasswordReused = 6,

    /// <summary>The other names callers use for the members above; each shares its member's value.</summary>
    Valid = Accepted,
    RejectedEmpty = Empty,
    TooShort = PasswordTooShort,
    RejectedTooShort = PasswordTooShort,
    PasswordTooWeak = PasswordTooShort,
    RejectedWeakPin = PinTooShort,
    RejectedWrongFormat = PinNotNumeric,
    Reused = PasswordReused,
    RejectedReusedPassword = PasswordReused,
}

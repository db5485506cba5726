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
}

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// Which of the two server operations a result came from.
///
/// Carried because an exception wraps one call, and "your token was
/// refused" means P1's doorkeeper refused when the account was asking to
/// create a business and the device's key when the machine was asking to
/// join one. Reading that from navigation state instead would mean a view
/// being in the right place at the moment something else let go.
/// </summary>
public enum AccessCallKind
{
    /// <summary>
    /// Carried with a result so a refused token can be read against the call it came from, not
    /// against where the screen happened to be.
    /// </summary>
    Business = 1,
    Device = 2,
}

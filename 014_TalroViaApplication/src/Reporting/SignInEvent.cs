using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One thing that can happen at the sign-in, recorded as it happens whether or not anyone is
/// signed in at the time. These rows go nowhere else: no balance, no ledger, nothing counted.
/// </summary>
[EditionFeature(Feature.InventoryStock)]
public enum SignInEvent
{
    /// <summary>
    /// Numbered from 1, so an unset value of zero matches no event.
    /// </summary>
    SignedIn = 1,
    SignedOut = 2,
    WrongPin = 3,
    LockedOut = 4,
    ScreenLocked = 5,
    ScreenUnlocked = 6,
    Switched = 7,
    CredentialChanged = 8,
}

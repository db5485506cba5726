namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// Sealing to the same business twice is reported, not refused; another business is refused.
/// </summary>
public enum DatastoreSealVerdict
{
    Sealed = 1,

    /// <summary>
    /// Seeing the same answer again is not an error. Applying an already-applied
    /// verdict is - seeing it a second time is the same fact, not a second one.
    /// </summary>
    AlreadySealedToThisBusiness,

    SealedToAnotherBusiness,
}

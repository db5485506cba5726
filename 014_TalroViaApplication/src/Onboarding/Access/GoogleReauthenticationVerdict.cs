namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// Only SameAccount proves the link; the rest are outcomes to present, not exceptions.
/// </summary>
public enum GoogleReauthenticationVerdict
{
    /// <summary>The same durable Brarivan account link was proven again.</summary>
    SameAccount = 1,

    /// <summary>
    /// Google finished, but not with the account this local business or device
    /// belongs to. This is an expected outcome, not a fault.
    /// </summary>
    DifferentAccount = 2,

    /// <summary>The operator closed the browser or the loopback receiver.</summary>
    Cancelled = 3,

    /// <summary>No browser, timeout, malformed response, or wrong OAuth client.</summary>
    Failed = 4,

    /// <summary>No learned Gmail identity exists for this Account UID.</summary>
    NoLinkStored = 5,
}

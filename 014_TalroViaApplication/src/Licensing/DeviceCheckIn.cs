using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Licensing;

/// <summary>
/// Everything the shell needs to remember between runs about the device check-in:
/// enough to say which computer this is and who to name, without keeping the whole
/// check-in answer.
/// </summary>
[EditionFeature(Feature.SignedInRenewal)]
public sealed record DeviceCheckInState(
    int? ComputerNumber,
    long RevocationEpoch,
    DateTimeOffset? ConfirmByUtc,
    DateTimeOffset? NextCheckInUtc,
    string? BusinessName,
    CloudStanding? LastStanding,
    DateTimeOffset? LastCheckInUtc,
    string? SupportPhoneE164,
    string? SupportWhatsAppE164)
{
    /// <summary>
    /// The empty state for a device with no stored check-in: every optional field is null and the
    /// revocation epoch starts at zero.
    /// </summary>
    public static DeviceCheckInState None { get; } =
        new(ComputerNumber: null,
            RevocationEpoch: 0,
            ConfirmByUtc: null,
            NextCheckInUtc: null,
            BusinessName: null,
            LastStanding: null,
            LastCheckInUtc: null,
            SupportPhoneE164: null,
            SupportWhatsAppE164: null);
}

/// <summary>
/// What one attempt to check in produced: the answer, and how long this device
/// should wait before asking again.
/// </summary>
[EditionFeature(Feature.SignedInRenewal)]
public sealed record DeviceCheckInOutcome(LicenceCheckOutcome Answer, TimeSpan NextDelay);

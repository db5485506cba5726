namespace TalroVia.Application.Onboarding.Access;

/// <summary>The answer of one accepted licence check-in.</summary>
public sealed record CheckInResult(
    int ComputerNumber,
    CloudLicenceStanding Standing,
    IssuedLicenceToken FreshToken,
    string BusinessName,
    long RevocationEpoch,
    DateTimeOffset? ConfirmComputerByUtc,
    SupportContact SupportContact,
    TimeSpan NextCheckInAfter);

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// The shop a finishing sequence returns.
///
/// A record and not a hand-written class: the value is compared, and two
/// hand-written classes over the same data would compare reference identity
/// and call the two returns different shops.
///
/// The credential verifiers are deliberately absent: the value is compared and
/// printed, so nothing that makes an account's password checkable belongs on it.
/// </summary>
public sealed record AccessFinishedShop(
    Guid? BusinessId,
    int? ComputerNumber,
    CloudLicenceStanding Standing,
    Guid AdministratorUid,
    bool RegistrationPending,
    IssuedLicenceVerdict? Licence);

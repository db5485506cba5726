using TalroVia.Core.Editions;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>The cloud's result of adding a computer.</summary>
/// <param name="BusinessId">The business the computer joined.</param>
/// <param name="Outcome"><see cref="DeviceAddedOutcome"/>.</param>
/// <param name="ComputerNumber">The computer's assigned number.</param>
/// <param name="Standing">The cloud's licence standing for the record.</param>
/// <param name="IssuedToken">The cloud-signed licence token.</param>
/// <param name="SupportContact">The business's current support channel; <see langword="null"/> when none is on file.</param>
/// <param name="Record">The business record, when the cloud carries one.</param>
public sealed record DeviceAdded(
    Guid BusinessId,
    DeviceAddedOutcome Outcome,
    int ComputerNumber,
    CloudLicenceStanding Standing,
    IssuedLicenceToken IssuedToken,
    SupportContact? SupportContact,
    BusinessRecord? Record = null);

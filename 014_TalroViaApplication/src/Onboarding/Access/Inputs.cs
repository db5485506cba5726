using TalroVia.Core.Editions;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// What the desktop posts when it adds a computer to this business. Business-scoped: the cloud's
/// resolver finds the business itself, so no business id travels on the wire.
/// </summary>
/// <param name="Ticket">The cloud-signed <c>ComputerSeatTicket</c>, or <see langword="null"/> on the machine's own first, seat-free computer.</param>
/// <param name="IdempotencyKey">Random key; re-posting a committed request returns the key's stored result.</param>
/// <param name="Device">The device posture.</param>
/// <param name="SoftFingerprint">The coarse install fingerprint.</param>
/// <param name="Edition">The product edition this desktop belongs to.</param>
/// <param name="ComputerName">The cosmetic hostname at the moment of posting. Never part of the device identity.</param>
public sealed record AddDeviceRequest(
    string? Ticket,
    Guid IdempotencyKey,
    AccessDevice Device,
    SoftFingerprint SoftFingerprint,
    ProductEdition Edition,
    string? ComputerName = null)
{
    /// <summary>Prints only the idempotency key and edition, so the ticket stays out of logs.</summary>
    public override string ToString() =>
        FormattableString.Invariant($"{nameof(AddDeviceRequest)} {{ {nameof(IdempotencyKey)} = {IdempotencyKey}, {nameof(Edition)} = {Edition} }}");
}

/// <summary>
/// One business record on the access record.
/// </summary>
/// <param name="CountryCode">Two-letter ISO country code.</param>
/// <param name="BusinessType">The business type.</param>
/// <param name="Profile">The business profile.</param>
public sealed record BusinessRecord(string CountryCode, AccessBusinessType BusinessType, AccessBusinessProfile Profile);

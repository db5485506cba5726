namespace TalroVia.Application.Onboarding.Access;

using TalroVia.Core.Editions;

/// <summary>What the self-service signup call carries. The API resolves the VERIFIED phone from the
/// Firebase ID token and passes it in as a server-side value — it is never read from the body or invented
/// by the client.</summary>
/// <param name="Ticket">The short-lived verification ticket from step 1.</param>
/// <param name="IdempotencyKey">The seller’s replay key; scoped to the ticket and the phone.</param>
/// <param name="BusinessType">Retail or Corporate — Online and Intermediary are not selectable here.</param>
/// <param name="CountryCode">The ISO country for region admission.</param>
/// <param name="Profile">The basic business profile.</param>
/// <param name="AdministratorUsername">The captive first user’s login name.</param>
/// <param name="AdministratorDisplayName">The captive first user’s display name.</param>
/// <param name="Device">The computer requesting the trial — its pinned public key used to bind the token.</param>
/// <param name="SoftFingerprint">The current soft fingerprint the client computed from its signals.</param>
/// <param name="MachineSignals">The per-signal hashes for a later re-pin comparison.</param>
/// <param name="Edition">The computer’s edition.</param>
/// <param name="ComputerName">The machine’s display name (<c>Environment.MachineName</c>). Optional.</param>
public sealed record CreateBusinessRequest(
    string Ticket,
    Guid IdempotencyKey,
    AccessBusinessType BusinessType,
    string CountryCode,
    AccessBusinessProfile Profile,
    string AdministratorUsername,
    string AdministratorDisplayName,
    AccessDevice Device,
    SoftFingerprint SoftFingerprint,
    MachineSignalHashes MachineSignals,
    ProductEdition Edition,
    string? ComputerName = null)
{
    /// <summary>Prints only the idempotency key and the edition, keeping the ticket, profile, device and
    /// machine signals out of logs.</summary>
    /// <returns>The redacted text form.</returns>
    public override string ToString() =>
        FormattableString.Invariant(
            $"{nameof(CreateBusinessRequest)} {{ {nameof(this.IdempotencyKey)} = {this.IdempotencyKey}, {nameof(this.Edition)} = {this.Edition} }}");
}

using TalroVia.Domain.Licensing;

namespace TalroVia.Composition;

/// <summary>
/// What a secondary terminal knows of the merchant’s licence, learned from the dual copy
/// the Master writes on signed-licence startup (Slice 9.05). LAN/offline terminals have no
/// direct path to the licensing service and so do not acquire a licence themselves; this copy
/// is the giving hand. By design it carries no secret and grants nothing — the caller always
/// falls back fail-safe, so no field (not even a forged one) extends entitlement.
/// </summary>
internal sealed record LanClientLicence(
    bool InForce,
    string MasterName,
    string SupportWhatsApp,
    string BusinessName,
    DateTimeOffset? LocksFrom = null,
    DateTimeOffset? TrialEnd = null,
    DecodedLicenceToken? RelayedToken = null);

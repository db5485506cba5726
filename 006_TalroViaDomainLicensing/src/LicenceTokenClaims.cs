using TalroVia.Core.Editions;

namespace TalroVia.Domain.Licensing;

/// <summary>One entry in the token's subscription ledger.</summary>
/// <remarks>
/// A raw <c>ushort</c> rather than <c>SubscriptionCode</c>, and deliberately not range-checked at decode
/// beyond fitting the wire: this verifier only knows some codes, and an unknown code must still reach evaluation
/// rather than be rejected as malformed at the door. <see cref="Known"/> is the typed view
/// for callers that can act on it.
/// </remarks>
public sealed record SubscriptionClaim(ushort Code, DateTimeOffset PaidUntil, ushort GraceDays)
{
    /// <summary>The code if this verifier knows it, otherwise null.</summary>
    public SubscriptionCode? Known => Enum.IsDefined((SubscriptionCode)Code) ? (SubscriptionCode)Code : null;

    /// <summary>Whether this line is still in force, its grace days included.</summary>
    public bool IsInForce(DateTimeOffset effectiveNow) =>
        effectiveNow < PaidUntil.AddDays(GraceDays);
}

/// <summary>
/// The licence token, decoded. Draft 12 §5.2.
/// </summary>
/// <remarks>
/// <see cref="DeviceBinding"/> is the DESIGN v10.5 native binding,
/// <c>SHA-256(canonical P-256 SPKI of the native token-signature key)</c>. <c>SubscriptionExpiry</c>
/// <b>may be null</b> (perpetual; canonical empty on the wire). These are the validator's inputs; arithmetic over
/// them is <see cref="LicensePolicy"/>.
/// </remarks>
public sealed record LicenceTokenClaims(
    Guid TokenId,
    DateTimeOffset IssuedAt,
    uint RevocationEpoch,
    Guid BusinessId,
    string BusinessName,
    Guid TenantId,
    Guid DeviceId,
    byte[] DeviceBinding,
    LicenceTier Tier,
    ushort Seats,
    bool SyncEnabled,
    bool FbrDiEnabled,
    DateTimeOffset? SubscriptionExpiry,
    uint? GracePeriodDays,
    DateTimeOffset NotBefore,
    DateTimeOffset HardExpiry,
    string Country,
    string PolicyId,
    string KeyId,
    ushort SchemaVersion = 1,
    LicenceKind? Kind = null,
    string? SupportPhone = null,
    string? SupportWhatsApp = null,
    byte? EditionCode = null,
    // A token from before the ledger existed carries none and must still read as valid.
    IReadOnlyList<SubscriptionClaim>? Subscriptions = null)
{
    /// <summary>The product this token's licence was issued for, or <c>null</c> when it carries none.</summary>
    /// <remarks>
    /// A signed claim, not a lookup: nothing is resolved against a policy bundle of a possibly different vintage,
    /// and an unrecognised code (a licence issued for a later release) reads as <c>null</c> rather than as some
    /// edition this build has never heard of.
    /// </remarks>
    public ProductEdition? Edition => EditionCode switch
    {
        2 => ProductEdition.Compact, 3 => ProductEdition.Business, _ => null,
    };
}

/*
 * Holds a business's delegated entitlement token, with an in-force flag and a revocation epoch
 * that default to true and zero.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>Delegated entitlement possession.</summary>
[EditionFeature(Feature.LocalNetwork)]
public sealed record MasterLicenceRelay(Guid BusinessUid, byte[] Token, bool InForce = true, long RevocationEpoch = 0)
{
    public const int MaximumTokenBytes = 4096;

    /// <summary>
    /// Reports only the token's length, not its bytes.
    /// </summary>
    public override string ToString()
        => FormattableString.Invariant($"MasterLicenceRelay(business {BusinessUid}, in force: {InForce}, {Token.Length} bytes)");
}

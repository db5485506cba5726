using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing;

[EditionFeature(Feature.Licensing)]
public sealed record TelephoneGrant(
    /// <summary>Joins the given token back to the challenge that earned it.</summary>
    Guid CeremonyUid,
    TelephoneGrantKind Kind,
    DateTimeOffset GrantedAt,
    DateTimeOffset? Ends,
    Guid? TokenIdAtGrant,
    Guid? SupersededByTokenId)
{
    /// <summary>
    /// The fixed length of the one self-serve trial — a declared value, never token-derived.
    /// </summary>
    public static readonly TimeSpan TrialLength = TimeSpan.FromDays(7);

    /// <summary>
    /// Whether a grant has been displaced by something real. Other grants are displaced only
    /// by a token that is not a trial; the trial is displaced by any other token — its
    /// displacement is the POINT of the flow.
    /// </summary>
    public bool IsSupersededBy(LicenceTokenClaims claims)
    {
        ArgumentNullException.ThrowIfNull(claims);
        // The token that was in place when the grant was made never displaces it, whatever its
        // kind.
        if (claims.TokenId == TokenIdAtGrant)
        {
            return false;
        }

        // For example, a trial token arriving after a non-trial grant leaves that grant standing.
        return Kind == TelephoneGrantKind.Trial
            ? true
            : claims.Kind != LicenceKind.Trial;
    }
}

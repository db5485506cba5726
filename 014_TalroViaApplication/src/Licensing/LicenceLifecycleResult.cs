using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing;

/// <summary>
/// One decided outcome for the licence ceremony and all local licence loading. A token for another
/// edition is returned together with its failure. Callers apply the outcome's consequences
/// themselves.
/// </summary>
/// <param name="Promoted">
/// True when this load adopted, as this edition's token, a token that had been kept aside for an edition
/// this build did not carry. Never set on a <c>Refused</c> result.
/// </param>
/// <param name="ReplacedEditionCode">
/// Set only together with <see cref="Promoted"/>. It holds the edition code of the service token that
/// the promotion replaced. It is null when there was none or it could not be read.
/// </param>
public sealed record LicenceLifecycleResult(
    bool Accepted,
    DecodedLicenceToken? Token,
    LicenceLifecycleFailure Failure,
    bool Promoted = false,
    byte? ReplacedEditionCode = null)
{
    /// <summary>
    /// Promoted and ReplacedEditionCode keep their defaults, so a plain success never claims a
    /// promotion.
    /// </summary>
    public static LicenceLifecycleResult Success(DecodedLicenceToken token) =>
        new(
            Accepted: true,
            Token: token,
            Failure: LicenceLifecycleFailure.None);

    /// <summary>
    /// A refusal carries no token, so callers can rely on Token being null whenever it came from
    /// Refused.
    /// </summary>
    public static LicenceLifecycleResult Refused(LicenceLifecycleFailure failure) =>
        new(
            Accepted: false,
            Token: null,
            Failure: failure);
}

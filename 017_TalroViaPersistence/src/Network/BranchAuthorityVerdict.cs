namespace TalroVia.Persistence.Network;

/// <summary>
/// The genesis outcome's three places, as the one service reports them: issued on a machine
/// that holds the key, already issued where this one recorded it, or waiting for a branch
/// row before there is anything to sign.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.NetworkAccess)]
public enum BranchAuthorityVerdict
{
    /// <summary>
    /// Values follow no order of events. NoKeyCustody is listed last, although the summary counts
    /// only three outcomes.
    /// </summary>
    AlreadyIssued = 1,
    Issued = 2,
    NoBranchYet = 3,
    NoKeyCustody = 4,
}

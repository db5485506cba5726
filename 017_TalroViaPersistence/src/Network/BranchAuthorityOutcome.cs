namespace TalroVia.Persistence.Network;

/// <summary>What making sure of a branch's authority came to.</summary>
/// <param name="Verdict">Whether the authority was already there, issued now, not held by this computer, or there is no branch.</param>
/// <param name="Authority">The branch's current authority, when it has one.</param>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.NetworkAccess)]
public sealed record BranchAuthorityOutcome(BranchAuthorityVerdict Verdict, BranchAuthorityRecord? Authority);

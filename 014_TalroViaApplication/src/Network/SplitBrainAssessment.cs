namespace TalroVia.Application.Network;

using TalroVia.Application.Sync;
using TalroVia.Core.Editions;

/// <summary>
/// Reads the three signals of split brain as one picture. Pure: nothing is looked up, so a wrong finding is
/// a test failure rather than a live outage.
/// </summary>
[EditionFeature(Feature.BranchPairing)]
public static class SplitBrainAssessment
{
    /// <param name="clashes">
    /// Two sightings sharing one ordinal are <i>one fault</i>, not two sightings.
    /// </param>
    /// <param name="claims">Master claims heard from peers; only proved and forged verdicts produce findings.</param>
    /// <param name="thisComputerSigns"><see langword="true"/> when this branch holds a master certificate.</param>
    public static IReadOnlyList<SplitBrainFinding> Assess(
        IReadOnlyList<IdentityClash> clashes,
        IReadOnlyList<MasterClaimResult> claims,
        bool thisComputerSigns)
    {
        // Both lists are required; an empty list is allowed and contributes no findings.
        ArgumentNullException.ThrowIfNull(clashes);
        ArgumentNullException.ThrowIfNull(claims);

        var findings = new List<SplitBrainFinding>();

        // Clash first: a terminal evidence class outranks two masters seen with it.
        foreach (var clash in clashes)
        {
            // Each clash becomes exactly one finding, with its sighting addresses deduplicated so
            // one device heard twice at the same address lists that address once.
            findings.Add(new SplitBrainFinding(
                SplitBrainKind.DuplicateIdentity,
                clash.DeviceUid,
                clash.Ordinal,
                clash.Name,
                [.. clash.Sightings.Select(sighting => sighting.Address).Distinct(StringComparer.Ordinal)],
                clash.InvolvesThisComputer));
        }

        // Claims with any verdict other than proved or forged produce no finding at all.
        var masterClaims = claims.Where(claim => claim.Verdict == CoordinatorClaimVerdict.Proved).ToList();

        // When this computer signs as well, one proved claim from a peer already means two masters;
        // otherwise it takes two proved claims.
        if (thisComputerSigns ? masterClaims.Count >= 1 : masterClaims.Count >= 2)
        {
            // Every proved claim is named, not just the extra one, so each competing master can be
            // found on the network.
            foreach (var claim in masterClaims)
            {
                findings.Add(Of(SplitBrainKind.TwoMasterPcs, claim.Peer, thisComputerSigns));
            }
        }

        // An anonymous forger is not a second master: naming it as one would manufacture split brain out
        // of attacker traffic.
        foreach (var claim in claims.Where(claim => claim.Verdict == CoordinatorClaimVerdict.Forged))
        {
            // Forged claims are reported whether or not this computer signs, and never count
            // towards the master total.
            findings.Add(Of(SplitBrainKind.ForeignMasterClaim, claim.Peer, involvesThisComputer: false));
        }

        // Sorting by device UID, then kind, gives the same order for the same input, so repeated
        // assessments compare equal and test output stays stable.
        return [.. findings.OrderBy(finding => finding.DeviceUid).ThenBy(finding => finding.Kind)];
    }

    /// <summary>
    /// Peer findings carry a single address: the one the claim arrived from.
    /// </summary>
    private static SplitBrainFinding Of(SplitBrainKind kind, DiscoveredPeer peer, bool involvesThisComputer)
    {
        return new SplitBrainFinding(
            kind,
            peer.Advertisement.DeviceUid,
            peer.Advertisement.Ordinal,
            peer.Advertisement.Name,
            [peer.Address],
            involvesThisComputer);
    }
}

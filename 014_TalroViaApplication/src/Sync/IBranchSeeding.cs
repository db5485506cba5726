using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// The places a new branch seeds a supplier's counter for, so the two branches' <i>distinct</i> places share nowhere and the bills they write can
/// never join to one another.
/// </summary>
public interface IBranchSeedingSource
{
    /// <summary>
    /// Read once per seeding. The places it returns are only for the new branch.
    /// </summary>
    BranchSeeding Read();
}

/// <summary>The coordinator's own claim, signed, so a member whose secret is shared can still tell it from something else</summary>
[EditionFeature(Feature.SyncUnderConflictStatus)]
public interface ICoordinatorClaimSigner
{
    /// <summary>
    /// Signs the coordinator's claim bytes. The signature lets a claim be checked even when the
    /// secret is shared.
    /// </summary>
    byte[] Sign(ReadOnlySpan<byte> payload);
}

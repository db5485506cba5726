/*
 * Replication pull verdicts start at one; a default zero matches no member.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

[EditionFeature(Feature.MultiBranchSync)]
public enum ReplicationPullVerdict
{
    Applied = 1,
    UpToDate = 2,
    Unreachable = 3,
    Refused = 4,
    Rejected = 5,
}

/*
 * Holds one numbered generation of a branch's receipt key bytes, flagged current or not.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>One receipt key generation for a branch.</summary>
[EditionFeature(Feature.LocalNetwork)]
public sealed record BranchReceiptKey(Guid Uid, int Generation, byte[] Material, bool IsCurrent)
{
    /// <summary>
    /// Leaves out Uid and the key Material, so the text shows no key bytes.
    /// </summary>
    public override string ToString()
        => FormattableString.Invariant($"BranchReceiptKey(generation {Generation}, current: {IsCurrent})");
}

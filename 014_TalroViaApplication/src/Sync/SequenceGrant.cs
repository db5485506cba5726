using TalroVia.Application.Security;

namespace TalroVia.Application.Sync;

/// <summary>One grant per (holder, kind) pair: a block of sequence values and how
/// far into it the holder has consumed.</summary>
public sealed record SequenceGrant(
    int HolderOrdinal,
    long HolderEpoch,
    SequenceKind Kind,
    string Scope,
    int Generation,
    long BlockStart,
    long BlockEnd,
    long ConsumedThrough)
{
    public long Remaining => BlockEnd - ConsumedThrough;
    public bool IsExhausted => Remaining <= 0;
}

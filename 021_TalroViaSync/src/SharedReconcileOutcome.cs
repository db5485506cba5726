using TalroVia.Application.Sync;

namespace TalroVia.Sync;

/// <summary>What shared-dataset replication did during one chain.</summary>
/// <remarks>
/// <para><b>Reading the counts.</b> <paramref name="Wanted"/> is rows the coordinator
/// holds at a version this client lacks or holds differently. <paramref name="Applied"/>
/// is rows the apply wrote. <paramref name="Retained"/> is rows this client has that the
/// coordinator does NOT — reported rather than discarded, because deleting them is
/// destructive.</para>
/// </remarks>
/// <param name="Refused">What the coordinator refused to store, by reason — so the count
/// is useful without opening the log.</param>
/// <param name="Refusal">Why the outcome is what it is, so an unchanged store and an
/// unreachable coordinator can be told apart.</param>
public sealed record SharedReconcileOutcome(
    SharedReconcileReason Reason,
    int Wanted,
    int Applied,
    int Retained,
    IReadOnlyList<SharedRefusal> Refused,
    ReplicationRefusalReason Refusal)
{
    /// <summary>
    /// The entity kinds this endpoint does not handle, so a caller can say what it did
    /// NOT do - not only what it did. Empty unless set.
    /// </summary>
    public IReadOnlyList<SharedEntityKind> Unsupported { get; init; } = [];

    /// <summary>
    /// Whether an endpoint was actually reached. The caller turns <c>false</c> into a
    /// refused chain rather than an empty one it reports as a success.
    /// </summary>
    public bool Reached { get; init; } = true;
}

using TalroVia.Core.Editions;
using TalroVia.Core.Sync;

namespace TalroVia.Application.Sync;

/// <summary>
/// Who a replication request is *about* — whose operations are being asked for —
/// distinct from who is asking. Records of ints — safe to flow out.
/// </summary>
[EditionFeature(Feature.Replication)] public readonly record struct StreamIdentity(int DeviceOrdinal, long InstallEpoch);

/// <summary>
/// The request half of the protocol: where a peer wants the conversation to start.
/// Records of ints — safe to flow out.
/// </summary>
[EditionFeature(Feature.Replication)] public readonly record struct ReplicationRequest(int DeviceOrdinal, long InstallEpoch, long AfterSeq)
{
    /// <summary>
    /// The coordinate this watermark stands at, or <see cref="OplogCoordinate.None"/> for
    /// the empty watermark.
    ///
    /// <see cref="AfterSeq"/> is exactly 0 or at least 1 — never in between — so this says
    /// either "before the first op" or names an op, without inventing either.
    /// </summary>
    public OplogCoordinate After => AfterSeq >= 1
        ? new OplogCoordinate(DeviceOrdinal, InstallEpoch, AfterSeq)
        : OplogCoordinate.None;
}

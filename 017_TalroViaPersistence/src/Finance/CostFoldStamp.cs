using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Time;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Finance;

/// <summary>
/// Everything one cost fold writes with besides the fold itself: its run, branch and device, its timestamps,
/// id generator and actor, the app version, its idempotency operation and its oplog writer.
/// </summary>
public readonly record struct CostFoldStamp(
    Guid RunUid,
    Guid BranchUid,
    int DeviceOrdinal,
    long InstallEpoch,
    DocumentTimestamps Timestamps,
    IIdGenerator Ids,
    Guid SystemActorUid,
    string AppVersion,
    OpenOperation? Operation,
    OplogWriter Oplog);

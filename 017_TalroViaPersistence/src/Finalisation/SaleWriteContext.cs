using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Finalisation;

/// <summary>
/// What every row a finalisation writes shares: the document it belongs to, who finalised it, its
/// business day, the one clock reading that stamps them all, the stamp that binds device and time,
/// and the source of new row uids.
/// </summary>
/// <param name="DocumentUid">The sale (or exchange) document the rows belong to.</param>
/// <param name="UserUid">The signed-in user who finalised it.</param>
/// <param name="BusinessDay">The business day of <paramref name="Timestamps"/>.</param>
/// <param name="Timestamps">The single clock reading every row is stamped with.</param>
/// <param name="Stamp">Binds the device ordinal and the timestamps into a row.</param>
/// <param name="Ids">Draws the uids of the rows written.</param>
public sealed record SaleWriteContext(
    Guid DocumentUid,
    Guid UserUid,
    DateOnly BusinessDay,
    DocumentTimestamps Timestamps,
    SecurityRowStamp Stamp,
    IIdGenerator Ids);

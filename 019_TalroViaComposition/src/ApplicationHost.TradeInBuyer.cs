using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Persistence.Finalisation;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    /// <summary>The sale finaliser's trade-in writer: the bought device, its bill and the seller's payment.</summary>
    private ISaleTradeIns BuildTradeInBuyer(IIdGenerator ids, IClock clock, Func<TimeConfidence> confidence) =>
        new SaleTradeIns(writer, NumberingSeries, supplierPaymentService, ids, clock, confidence, BusinessCalendar(),
            BaseCurrency, BranchUid, DeviceOrdinal, StockedProducts, oplog);

    private void UseTradeIns(
        IIdGenerator ids,
        IClock clock,
        Func<TimeConfidence> confidence,
        ref Func<ISaleTradeIns> buyer)
    {
        // The generator is copied into a local so the lambda captures that local.
        var allocator = ids;
        buyer = () => BuildTradeInBuyer(allocator, clock, confidence);
    }
}

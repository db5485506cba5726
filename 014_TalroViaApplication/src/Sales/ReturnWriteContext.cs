/*
 * Bundles the inputs one return write needs: session, location, numbering series, effective time
 * with its business-day calendar, user and approver, refund method, optional store-credit details,
 * and the No-Receipt approval.
 */
using TalroVia.Core.Idempotency;
using TalroVia.Core.Numbering;
using TalroVia.Core.Time;

namespace TalroVia.Application.Sales;

public readonly record struct ReturnWriteContext(
    Guid SessionUid, Guid LocationUid, Guid SeriesUid, NumberingSeries Series,
    DateTimeOffset EffectiveTime, BusinessDayCalendar Calendar,
    Guid UserUid, Guid ApproverUid, string RefundMethod, DateOnly BusinessDay,
    Guid StoreCreditMethodUid = default, DateTimeOffset? StoreCreditExpiresAt = null,
    Guid StoreCreditCustomerUid = default, OpenOperation StoreCreditOperation = null!)
{
    /// <summary>
    /// Not a positional parameter, so it is set only through an initializer; left unset, it stays
    /// null.
    /// </summary>
    public NoReceiptWrite NoReceipt { get; init; } = null!;
}

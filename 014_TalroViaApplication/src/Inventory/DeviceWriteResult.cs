using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// How one RECEIVE or ADJUST row's device fate ended, once it has been
/// applied or refused. Immediate rather than staged, and deliberately the
/// same shape as the trade-in application's own write result
/// (<c>TradeInDeviceWriteResult</c>): the refuse-the-document rule for
/// device writes needs the preview to be right, and a preview whose
/// after-state is never read back against the database once the whole
/// document has begun would say written for a unit the next device in the
/// same batch had already taken.
/// </summary>
[EditionFeature(Feature.DeviceHistory)]
public enum DeviceWriteResult
{
    /// <summary>The unit was written; the row's own outcome stands.</summary>
    Written = 1,

    /// <summary>
    /// The unit was not in the role the preview assigned it — held by
    /// somebody else now, sold already, or named twice in the one batch.
    /// The line is marked cancelled simultaneously, exactly as a stock
    /// document does when its device fails at save: never in a posted
    /// document what did not happen.
    /// </summary>
    NotInExpectedState = 2
}

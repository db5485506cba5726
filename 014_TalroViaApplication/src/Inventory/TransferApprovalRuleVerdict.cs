/*
 * Names how saving a transfer approval rule ended, with values numbered from 1 so that a default
 * zero matches no member.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory
{
    /// <summary>How saving a transfer approval rule went.</summary>
    [EditionFeature(Feature.StockTransfer)]
    public enum TransferApprovalRuleVerdict
    {
        Applied = 1,
        RefusedNoThreshold = 2,
        RefusedMode = 3,
        RefusedSameLocation = 4,
        RefusedUnknownLocation = 5,
        RefusedUnknown = 6,
    }
}

using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The shop's transfer approval rules — locations paired with the value beyond
    /// which movement between them waits for approval.
    /// </summary>
    [EditionFeature(Feature.StockTransfer)]
    public interface ITransferApprovalRuleStore
    {
        /// <summary>
        /// Each rule pairs two locations with the value above which a transfer between them waits.
        /// </summary>
        IReadOnlyList<TransferApprovalRule> List();

        /// <summary>
        /// Returns the rule as stored.
        /// </summary>
        TransferApprovalRule Save(TransferApprovalRule rule, Guid actorUid);

        /// <summary>
        /// False where no rule has that uid.
        /// </summary>
        bool Remove(Guid uid);
    }
}

using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The transfer document register. The write seam is <see cref="ITransferWriter"/>.
    /// </summary>
    [EditionFeature(Feature.StockTransfer)]
    public interface ITransferStore
    {
        /// <summary>The header plus its dispatch lines; null for an unknown uid.</summary>
        StockTransfer Find(Guid uid);

        /// <summary>
        /// Up to <paramref name="limit"/> transfers in the scope.
        /// </summary>
        IReadOnlyList<StockTransfer> List(TransferListScope scope, int limit);
    }
}

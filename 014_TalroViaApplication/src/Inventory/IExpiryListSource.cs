using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The shop's expiring-stock report — every dated consignment still on the shelf.
    /// Every row is in the shop's one currency.
    /// </summary>
    [EditionFeature(Feature.ExpiryAndBarcodeLabels)]
    public interface IExpiryListSource
    {
        /// <summary>
        /// The one currency every <see cref="ExpiryConsignment.UnitCost"/> here is quoted in.
        /// </summary>
        Currency Currency { get; }

        /// <summary>
        /// Every consignment's UnitCost is in Currency, so row values can be summed without
        /// conversion.
        /// </summary>
        IReadOnlyList<ExpiryConsignment> Holding();
    }
}

using System;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// Lets a return find the serial a sale line issued — so the return can open that
    /// serial back into stock — without the return knowing it is a serial at all.
    /// </summary>
    [EditionFeature(Feature.Customers)]
    public interface ISerialSaleLookup
    {
        /// <summary>The serial a sale line issued, and its tag's retail at that moment.</summary>
        SerialSaleFacts FactsFor(Guid saleLineUid);
    }
}

using System;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// A read of the shop's serials in stock, where it is bound.
    /// </summary>
    [EditionFeature(Feature.Customers)]
    public interface ISerialListSource
    {
        /// <summary>
        /// One page of the serials still in stock at <paramref name="request"/>'s location,
        /// with the total counted under the same filters and no paging.
        /// </summary>
        SerialListPage Page(SerialListRequest request);

        /// <summary>
        /// One serial's tag row, or null where this shop never registered it.
        /// </summary>
        SerialListRow Find(Guid serialUid);
    }
}

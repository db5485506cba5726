using System;
using System.Collections.Generic;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The read that turns a count's product filter into the products it covers. A
    /// stock-state filter is judged against the count's location.
    /// </summary>
    public interface IProductFilterQuery
    {
        /// <summary>
        /// Judged against locationUid, so one filter can cover different products at two locations.
        /// </summary>
        IReadOnlySet<Guid> Match(CountFilter filter, Guid locationUid);
    }
}

using System;
using System.Collections.Generic;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The products whose stock reads below zero, up to a limit.
    /// </summary>
    public interface INegativePositionQuery
    {
        /// <summary>
        /// At most limit rows.
        /// </summary>
        IReadOnlyList<NegativeStockRow> BelowZero(int limit);
    }
}

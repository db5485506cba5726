using System.Collections.Generic;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// Where each re-derivation's findings are recorded.
    /// </summary>
    public interface IStockIntegrityFindingStore
    {
        /// <summary>
        /// Records one finding for the record owner's attention.
        /// </summary>
        void Record(StockIntegrityFinding finding);

        /// <summary>
        /// The open findings, for the record owner to read back.
        /// </summary>
        IReadOnlyList<StockIntegrityFinding> Open(Unit baseUnit);
    }
}

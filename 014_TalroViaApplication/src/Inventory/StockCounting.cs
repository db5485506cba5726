using System;
using System.Collections.Generic;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// One sheet line, computed — the frozen book beside the newest reading, and whether
    /// its product already appears on the count's open batch.
    /// </summary>
    public sealed record CountingLine(CountLine Line, string ProductName, Unit ProductUnit,
        string ProductCode, Quantity BookStock, bool OnCurrentBatch,
        Quantity? Counted, Quantity? Difference)
    {
        /// <summary>The counted cell's text; empty where nothing has been entered yet.</summary>
        public string CountedDisplay => Counted is null
            ? string.Empty
            : ProductUnit.Format(Counted.Value.AsDecimalInUnit());

        /// <summary>The signed difference's text; empty where nothing has been entered yet.</summary>
        public string DifferenceDisplay => Difference is null
            ? string.Empty
            : ProductUnit.FormatSigned(Difference.Value.AsDecimalInUnit());
    }

    /// <summary>A count's sheet — its rows plus every section the sheet carries and how many of
    /// its lines are seen.</summary>
    public sealed record CountSheetExport(IReadOnlyList<CountingLine> Rows,
        IReadOnlyList<string> Sections, int TotalLines, int TotalSeen);

    /// <summary>
    /// A counter and the one section they are assigned to.
    /// </summary>
    public sealed record CountAssignment(Guid UserUid, string SectionName, DateTimeOffset AssignedAt,
        StockCountAssignmentUsage Usage = StockCountAssignmentUsage.Unchanged)
    {
        /// <summary>Alias of <see cref="SectionName"/> — the sheet's own column name.</summary>
        public string Section => SectionName;
    }
}

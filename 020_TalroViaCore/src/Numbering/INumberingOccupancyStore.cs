namespace TalroVia.Core.Numbering;

/// <summary>
/// Reads which numbers of one series and period the documents occupy, with the records that excuse
/// missing ones, for <see cref="NumberingGapReport.Explain"/> and the next-number floor.
/// </summary>
public interface INumberingOccupancyStore
{
    /// <summary>The occupied runs, ascending and coalesced, of the series and period the query names, with what explains the holes between them.</summary>
    NumberingGapScan Scan(NumberingGapQuery query);
}

using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Physical stock movement over a range: for every product at every location, what the shelf held
/// when the range opened, what moved through it, what it holds at the close, and the difference
/// between what was counted and what the books said.
/// </summary>
[EditionFeature(Feature.StockMovementReports)]
public readonly record struct StockFlowReport(
    IReadOnlyList<StockFlowGroup>? Shelves,
    int MatchedGroups,
    bool ShowsValue,
    ReportRange Range,
    DateTimeOffset GeneratedAtUtc,
    Currency Currency)
{
    /// <summary>
    /// Shelves is null on a default-constructed report; this keeps counting and filtering from
    /// throwing on it.
    /// </summary>
    public IReadOnlyList<StockFlowGroup> Groups => Shelves ?? [];

    /// <summary>
    /// MatchedGroups counts every group the query found, while Groups holds only those returned, so
    /// 250 matched with 200 held means 50 shelves are absent from the rows.
    /// </summary>
    public bool IsTruncated => MatchedGroups > Groups.Count;

    /// <summary>
    /// Judged on the matched count, not on the held rows, so a truncated report never claims
    /// nothing moved.
    /// </summary>
    public bool NothingMoved => MatchedGroups == 0;

    /// <summary>
    /// True only when every shelf was counted and agrees to the unit. A shelf nobody counted is
    /// never mistaken for agreement.
    /// </summary>
    public bool Ties => !IsTruncated && Groups.All(static group => group.Ties);

    /// <summary>
    /// Every shelf that does not tie, taken from <see cref="Groups"/>, so the number of rows here
    /// is never larger than the number the report holds.
    /// </summary>
    public IReadOnlyList<StockFlowGroup> Discrepancies =>
        [.. Groups.Where(static group => !group.Ties)];
}

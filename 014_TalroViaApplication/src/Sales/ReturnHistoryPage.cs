namespace TalroVia.Application.Sales;

using System.Collections.Generic;

/// <summary>One page of returns for the returns screen's history list, shaped as <see cref="ReturnHistoryRow"/>s.</summary>
public sealed record ReturnHistoryPage(
    IReadOnlyList<ReturnHistoryRow> Rows,
    int TotalMatches);

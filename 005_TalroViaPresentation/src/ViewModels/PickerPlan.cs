using System.Collections.Generic;
using TalroVia.Application.Catalog;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One planned state of the picker results: the rows to show, the hits behind them,
/// the total match count, the source hits, the family summaries, the query text and
/// the number of matches beyond the shown ones.
/// </summary>
public sealed record PickerPlan(
    IReadOnlyList<PlannedRow> Rows,
    IReadOnlyList<ProductHit> Hits,
    int? TotalMatches,
    IReadOnlyList<ProductHit> Source,
    IReadOnlyList<FamilySummary> Families,
    string QueryText,
    int Beyond);

namespace TalroVia.Application.Reporting;

/// <summary>What a tile's reader did with the selection.</summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum DashboardWidgetOutcome
{
    /// <summary>A figure stands behind it.</summary>
    Read = 1,

    /// <summary>No branch was chosen and the view is branch-scoped — no number is offered.</summary>
    Withheld = 2,

    /// <summary>The store refused or failed; the tile says so, and the other tiles keep their figures.</summary>
    Failed = 3,
}

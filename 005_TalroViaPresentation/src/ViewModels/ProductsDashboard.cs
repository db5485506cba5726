using System;
using System.Collections.Generic;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One attention row about the register: what needs doing, the one line that says how
/// many and what, and the number.
/// </summary>
public sealed record AttentionRow(ProductsAttention Kind, string Label, string Line, string Count,
    bool IsWarning, string AutomationName);

/// <summary>
/// One best-selling product's figures in the period — units, sales, profit, each with
/// its own rank against the other products of the same period. Flagged when what one
/// product sells is not a complete number.
/// </summary>
public sealed record BestSellerRow(Guid ProductUid, string Name, string IncompleteTag,
    string Units, string UnitsRank, bool UnitsTop,
    string Sales, string SalesRank, bool SalesTop,
    string Profit, string ProfitRank, bool ProfitTop,
    IReadOnlyList<double> Trend, string AutomationName)
{
    /// <summary>Whether the figures are incomplete — shown as a mark, never a green check.</summary>
    public bool IsIncomplete => IncompleteTag.Length > 0;
}

/// <summary>
/// Where the dashboard's arrows lead, and what the coverage says about the
/// not-yet-finished sale. The ranking arrow is optional. Each wiring returns whether
/// the menu accepted.
/// </summary>
public sealed record ProductsDashboardLinks(Func<ProductsIntent, bool> Products,
    Func<NavigationDestination, bool> CanOpen, Func<NavigationDestination, bool> Navigate,
    Func<DashboardCoverage> Coverage, Func<ReportRange, bool>? OpenRanking = null);

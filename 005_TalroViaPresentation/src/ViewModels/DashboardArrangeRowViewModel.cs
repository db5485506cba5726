using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One row in the dashboard-arrangement card. It holds a
/// <see cref="DashboardWidget"/> with its human-readable label, whether
/// the widget is hidden, whether the row may be removed, and the state
/// text shown for it.
/// </summary>
[EditionFeature(Feature.BasicReports)]
public readonly record struct DashboardArrangeRowViewModel(
    DashboardWidget Widget,
    string Name,
    bool IsHidden,
    bool CanRemove,
    string StateText)
{
    /// <summary>No row chosen in the arrange list.</summary>
    public static DashboardArrangeRowViewModel Empty { get; } = new(DashboardWidget.None, string.Empty, false, false, string.Empty);
}

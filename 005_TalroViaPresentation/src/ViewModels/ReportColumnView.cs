using TalroVia.Application.Interchange;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TableCellKind = TalroVia.Presentation.Views.TableCellKind;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One column header of a report view: the label, its cell alignment and the fixed width the
/// page gives it.</summary>
/// <param name="Heading">The column header text.</param>
/// <param name="Kind">How the figures in the column are aligned and presented.</param>
/// <param name="Width">The width of the column, in pixels.</param>
[EditionFeature(TalroVia.Core.Editions.Feature.ReportFamilies)]
public sealed record ReportColumnView(string Heading, TableCellKind Kind, double Width)
{
    /// <summary>True for a movement column — the only column whose figures take the theme's growth and
    /// contraction colours.</summary>
    public bool IsTrend { get; init; }

    /// <summary>True for a date column — one that sorts by the date it holds rather than by its text.</summary>
    public bool SortsByDate { get; init; }

    /// <summary>The page's kind for one retrieval cell kind — pages never name the interchange
    /// vocabulary, the same alignment classification the spreadsheet gives.</summary>
    public static TableCellKind TableKindOf(ReportCellKind kind) => kind switch
    {
        ReportCellKind.Number or ReportCellKind.Money or ReportCellKind.Percent or ReportCellKind.Quantity => TableCellKind.Number,
        ReportCellKind.Date => TableCellKind.Date,
        _ => TableCellKind.Text,
    };
}

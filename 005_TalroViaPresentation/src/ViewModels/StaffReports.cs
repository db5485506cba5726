/*
 * Declares the staff report family as one static definition of six tabs. Each tab names its report
 * by id, chooses the dimensions its bar groups by first, and fixes column widths in pixels keyed
 * by column index. Five tabs group by register and then cashier, and one groups by cashier alone.
 * The first four tabs give no width for column 0, while the last two do.
 */
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The staff report family: six report tabs, each grouped first by computer and person (or by person
/// alone), with their column widths.
/// </summary>
[EditionFeature(Feature.ReportFamilies)]
public static class StaffReports
{
    /// <summary>
    /// These static fields must stay above Definition: static initializers run in textual order, so
    /// moving the property before them would build the tabs with null grouping and width values.
    /// </summary>
    private static readonly ReportDimensions[] ComputerAndPerson = [ReportDimensions.Register, ReportDimensions.Cashier];
    /// <summary>
    /// Six equal columns of 150 pixels at indexes 1 to 6.
    /// </summary>
    private static readonly Dictionary<int, double> Figures = new()
    {
        [1] = 150, [2] = 150, [3] = 150, [4] = 150, [5] = 150, [6] = 150,
    };
    private static readonly Dictionary<int, double> DiscountColumns = new()
    {
        [1] = 160, [2] = 270, [3] = 180, [4] = 170, [5] = 140,
    };
    private static readonly Dictionary<int, double> ReturnColumns = new()
    {
        [1] = 110, [2] = 150, [3] = 170, [4] = 200, [5] = 230,
    };

    /// <summary>The staff family and its six report tabs.</summary>
    public static ReportFamilyDefinition Definition { get; } = new(
        ReportFamily.Employee,
        Tabs:
        [
            ReportTabDefinition.Report(ReportId.For("RPT-EMP-001"), new ReportTabOptions { BarFirst = ComputerAndPerson, ColumnWidths = Figures }),
            ReportTabDefinition.Report(ReportId.For("RPT-EMP-002"), new ReportTabOptions { BarFirst = ComputerAndPerson, ColumnWidths = DiscountColumns }),
            ReportTabDefinition.Report(ReportId.For("RPT-EMP-003"), new ReportTabOptions { BarFirst = ComputerAndPerson, ColumnWidths = ReturnColumns }),
            ReportTabDefinition.Report(ReportId.For("RPT-EMP-004"), new ReportTabOptions { BarFirst = ComputerAndPerson, ColumnWidths = new Dictionary<int, double> { [1] = 130, [2] = 150, [3] = 320, [4] = 200 } }),
            ReportTabDefinition.Report(ReportId.For("RPT-EMP-008"), new ReportTabOptions
                { BarFirst = [ReportDimensions.Cashier], ColumnWidths = new Dictionary<int, double> { [0] = 190, [1] = 400, [2] = 180, [3] = 180, [4] = 140 } }),
            ReportTabDefinition.Report(ReportId.For("RPT-EMP-011"), new ReportTabOptions { BarFirst = ComputerAndPerson, ColumnWidths = new Dictionary<int, double> { [0] = 220, [1] = 280, [2] = 240 } }),
        ],
        6,
        ReportPreset.ThisMonth);
}

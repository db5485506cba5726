using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;


namespace TalroVia.Presentation.Features.Reports.Stock;

/// <summary>
/// The Stock Reports family: seven ready-made stock reports, AND three bespoke tabs - the transfers ledger, the count accuracy and the
/// batch traces. The period opens on this month.
/// </summary>
[EditionFeature(Feature.Reports)]
public static class StockReports
{
    /// <summary>The transfers tab's stable key.</summary>
    public const string TransfersTab = "transfers";

    /// <summary>The count-accuracy tab's stable key.</summary>
    public const string CountAccuracyTab = "count-accuracy";

    /// <summary>The batch-trace tab's stable key.</summary>
    public const string BatchTraceTab = "batch-trace";

    /// <summary>Builds the family. Ten tabs: most stock reports share options that fix the period to this month and lead the bar with the item
    /// and the location.</summary>
    public static ReportFamilyDefinition Create(StockCardTabs cards)
    {
        // The bespoke tabs below read their content from the card set, so a null set fails here
        // rather than when a tab is first built.
        ArgumentNullException.ThrowIfNull(cards);
        ReportTabOptions item = new()
        {
            Period = ReportPreset.ThisMonth,
            PeriodFixed = true,
            BarFirst = [ReportDimensions.Product, ReportDimensions.Location],
        };
        // Both variants copy the shared item options and change only the column widths, so the
        // fixed month period and the item-and-location bar lead stay the same for every tab built
        // from them.
        ReportTabOptions wide = item with { ColumnWidths = new System.Collections.Generic.Dictionary<int, double> { [0] = 300, [1] = 280 } };
        // This widens columns 3 and 4 of the RPT-INV-003 tab; the other item-based tabs keep their
        // default widths.
        ReportTabOptions transferPath = item with { ColumnWidths = new System.Collections.Generic.Dictionary<int, double> { [3] = 210, [4] = 190 } };

        // The 6 given here counts from zero, so it points at the seventh tab, RPT-INV-006, with
        // the three bespoke tabs after it at 7 to 9.
        return new ReportFamilyDefinition(
            ReportFamily.Inventory,
            [
                ReportTabDefinition.Report(ReportId.For("RPT-INV-001"), wide),
                ReportTabDefinition.Report(ReportId.For("RPT-INV-002"), new ReportTabOptions
                {
                    Period = ReportPreset.ThisQuarter, BarFirst = [ReportDimensions.Category],
                }),
                ReportTabDefinition.Report(ReportId.For("RPT-INV-003"), transferPath),
                ReportTabDefinition.Report(ReportId.For("RPT-INV-004"), item),
                ReportTabDefinition.Report(ReportId.For("RPT-INV-005"), item),
                ReportTabDefinition.Report(ReportId.For("RPT-INV-008"), item),
                ReportTabDefinition.Report(ReportId.For("RPT-INV-006"), new ReportTabOptions
                {
                    Period = ReportPreset.ThisMonth, PeriodFixed = true,
                }),
                ReportTabDefinition.Bespoke(TransfersTab, ReportStockStringKeys.TabTransfers, cards.Transfers, null, Feature.ReportStockTransfers),
                ReportTabDefinition.Bespoke(CountAccuracyTab, ReportStockStringKeys.TabCountAccuracy, cards.CountAccuracy, null, Feature.ReportStockCountAccuracy),
                ReportTabDefinition.Bespoke(BatchTraceTab, ReportStockStringKeys.TabBatchTrace, cards.BatchTrace, Permissions.InventoryView, Feature.ReportStockBatchTrace),
            ],
            6,
            ReportPreset.ThisMonth);
    }
}

using System.Globalization;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// <para>Resolves <see cref="ReportRowDrill"/> to the report it names and the filter
/// set that shows the row's detail — a pure step over the shown filter, so every
/// surface handling a drill answers it the one way.</para>
/// </summary>
[EditionFeature(Feature.ReportsDashboard)]
public static class ReportDrills
{
    /// <summary>
    /// <c>rpt-sup-004</c> — the supplier statement a supplier row opens.
    /// </summary>
    public const string SupplierStatementReport = "rpt-sup-004";

    /// <summary>
    /// <c>rpt-inv-001</c> — the stock summary, the destination a category rollup opens.
    /// </summary>
    public const string StockSummaryReport = "rpt-inv-001";

    /// <summary>
    /// <c>rpt-inv-002</c> — the stock movements, the destination a shelf rollup opens
    /// with its shelf already set.
    /// </summary>
    public const string StockMovementReport = "rpt-inv-002";

    /// <summary>
    /// The report the drilled row opens and the filter that replaces the one shown, or
    /// <see langword="null"/> when the row's identifier names nothing it can open.
    /// </summary>
    public static ReportsIntent? ReportOf(ReportRowDrill drill, ReportFilter shown)
    {
        // An empty range leaves both dates unset, so the opened report keeps no period of its own.
        var from = shown.Range.IsEmpty ? (DateOnly?)null : shown.Range.From;
        var to = shown.Range.IsEmpty ? (DateOnly?)null : shown.Range.To;

        // A drill whose identifier fails to parse, or a target not listed, matches no case and
        // returns null.
        switch (drill.Target)
        {
            case ReportTarget.SalesSummary
                when SalesDrill.TryRead(drill.Identifier, out var title, out var dimension, out var value):
                {
                    // A day opens on that day alone.
                    if (dimension == SalesDrill.Dimension.Day)
                    {
                        // A day value must be exactly yyyy-MM-dd in the invariant culture; any
                        // other form gives null rather than guessing a date.
                        if (!DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                DateTimeStyles.None, out var day))
                            return null;

                        // The day replaces the shown range as both start and end, so the report
                        // covers that one day.
                        return ReportsIntent.Report(NavigationDestination.ReportsSales, title,
                            new ReportsFilterPrefill(day, day, null, null, null, null, null));
                    }

                    // Every dimension other than a day carries a Guid; a value that is not one
                    // opens nothing.
                    if (!Guid.TryParse(value, out var entity))
                        return null;

                    // The Guid lands in the slot matching its dimension; every other dimension is
                    // read as a brand.
                    var prefill = dimension switch
                    {
                        SalesDrill.Dimension.Product => new ReportsFilterPrefill(
                            from, to, ProductUid: entity),
                        SalesDrill.Dimension.Category => new ReportsFilterPrefill(
                            from, to, CategoryUid: entity),
                        SalesDrill.Dimension.Cashier => new ReportsFilterPrefill(
                            from, to, EmployeeUid: entity),
                        _ => new ReportsFilterPrefill(from, to, null, null, null, null, null) { BrandUid = entity }
                    };

                    return ReportsIntent.Report(NavigationDestination.ReportsSales, title, prefill);
                }

            // A category identifier is tried first; only when it fails does the same target try it
            // as a shelf.
            case ReportTarget.Stock
                when StockDrill.TryParseCategory(drill.Identifier, out var category):
                return ReportsIntent.Report(NavigationDestination.ReportsStock, StockSummaryReport,
                    new ReportsFilterPrefill(null, null, null, null, null, category, null));

            // Only the shelf is kept from this parse; the second result is dropped.
            case ReportTarget.Stock
                when StockDrill.TryParseShelf(drill.Identifier, out var shelf, out _):
                return ReportsIntent.Report(NavigationDestination.ReportsStock, StockMovementReport,
                    new ReportsFilterPrefill(null, null, null, null, shelf, null, null));

            // The Guid is written in D form and invariant culture, so the subject text never
            // depends on the user's culture.
            case ReportTarget.SupplierStatement
                when Guid.TryParse(drill.Identifier, out var supplier):
                // The statement opens with the supplier's id as its subject.
                return ReportsIntent.Report(NavigationDestination.ReportsSuppliers, SupplierStatementReport,
                    new ReportsFilterPrefill(from, to, null, supplier, null, null, null)
                        { Subject = supplier.ToString("D", CultureInfo.InvariantCulture) });
        }

        return null;
    }
}

/// <summary>
/// <para>One report family, the tabs it lays out, how many of them show before a
/// continuation, and the period a fresh open of the family is set to.</para>
/// </summary>
[EditionFeature(Feature.ReportsDashboard)]
public sealed record ReportFamilyDefinition(
    ReportFamily Family,
    IReadOnlyList<ReportTabDefinition> Tabs,
    int VisibleTabs = 6,
    ReportPreset DefaultPeriod = ReportPreset.ThisMonth);

/// <summary>
/// <para>One report tab inside a family window.</para>
///
/// <para>
/// <see cref="Report"/> tabs mount a catalog report by its id; <see cref="Bespoke"/>
/// tabs build their <see cref="IReportTabContent"/> from the tab context.
/// </para>
/// </summary>
[EditionFeature(Feature.ReportsDashboard)]
public abstract record ReportTabDefinition(string Key)
{
    /// <summary>
    /// No options falls back to the default set, so a report tab always holds options.
    /// </summary>
    public static ReportTabDefinition Report(ReportId id, ReportTabOptions? options = null)
        => new RegistryReportTab(id, options ?? ReportTabOptions.Default);

    /// <summary>
    /// A bespoke tab builds its content from the tab context through create; the permission and
    /// feature are optional.
    /// </summary>
    public static ReportTabDefinition Bespoke(
        string key,
        Presentation.Localisation.ResourceKey label,
        Func<ReportTabContext, IReportTabContent> create,
        Application.Security.PermissionKey? view = null,
        Feature? feature = null)
        => new BespokeReportTab(key, label, create, view, feature);
}

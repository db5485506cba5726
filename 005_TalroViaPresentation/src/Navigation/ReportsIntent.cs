using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Navigation;

/// <summary>The small value-typed filter-prefill record the Reports
/// destinations (<see cref="ReportsIntent"/>) accept as optional context. No
/// behaviour, only short scalar fields, e.g. a bounded date range or a
/// GUID, never a whole row or a CLR object. A receiving page may read it to
/// prefill its filters, and may ignore any field it has no matching filter for.</summary>
[EditionFeature(Feature.ReportsContext)]
public sealed record ReportsFilterPrefill(
    DateOnly? From = null,
    DateOnly? To = null,
    Guid? CustomerUid = null,
    Guid? SupplierUid = null,
    Guid? ProductUid = null,
    Guid? CategoryUid = null,
    Guid? EmployeeUid = null)
{
    /// <summary>No prefill at all; also the value a single-arg convenience
    /// overload can pass explicitly so a page never sees a null record.</summary>
    public static ReportsFilterPrefill None { get; } = new();

    /// <summary>Free-text report subject filter. Optional context: the page may
    /// read it to prefill its filter, or ignore it when the report has no such
    /// filter. An init-only property, so the primary constructor's signature
    /// stays as it is.</summary>
    public string? Subject { get; init; }

    /// <summary>A brand filter as a GUID. An init-only property, not a
    /// record-primary-constructor parameter, for the same reason
    /// <see cref="Subject"/> is.</summary>
    public Guid? BrandUid { get; init; }
}

/// <summary>One navigation to a Reports page: the target page plus an optional
/// value-typed filter prefill (<see cref="Prefill"/>) the caller can pass.
/// The intent is an in-process value the caller sets immediately before
/// <c>Navigate</c>.</summary>
[EditionFeature(Feature.ReportsContext)]
public sealed record ReportsIntent
{
    /// <summary>The longest accepted report id; a report id is a short
    /// registry name.</summary>
    public const int MaxReportIdLength = 80;

    /// <summary>
    /// The constructor is private, so an intent can only come from Page or Report. That means the
    /// destination and report id checks cannot be skipped, and a with-expression copy is the only
    /// way around them.
    /// </summary>
    private ReportsIntent(NavigationDestination target, string? reportId, ReportsFilterPrefill prefill)
    {
        Target = target;
        ReportId = reportId;
        Prefill = prefill;
    }

    /// <summary>Open a Reports page with no specific report preselected and no
    /// filter prefill.</summary>
    public static ReportsIntent Page(NavigationDestination page)
    {
        // The page is checked before anything is built, so no instance ever targets a non-Reports
        // destination. If a new Reports destination is added, it has to be added to IsReportsPage,
        // or both factories will reject it.
        if (!IsReportsPage(page))
        {
            throw new ArgumentOutOfRangeException(nameof(page), page,
                "Not a Reports page.");
        }

        // This uses the None singleton rather than a new empty prefill, so every no-prefill intent
        // shares one instance.
        return new ReportsIntent(page, reportId: null, ReportsFilterPrefill.None);
    }

    /// <summary>Open a Reports page with one report preselected and an optional
    /// filter prefill, never a row object. <paramref name="reportId"/> must be a
    /// non-blank short string (<see cref="ArgumentException"/> otherwise, with
    /// a length check against <see cref="MaxReportIdLength"/>).</summary>
    public static ReportsIntent Report(
        NavigationDestination page, string reportId, ReportsFilterPrefill? prefill = null)
    {
        if (!IsReportsPage(page))
        {
            throw new ArgumentOutOfRangeException(nameof(page), page,
                "Not a Reports page.");
        }

        // A null, empty or whitespace-only id throws here, so a Report intent always carries a
        // usable ReportId. Only an intent built by Page has a null one.
        ArgumentException.ThrowIfNullOrWhiteSpace(reportId);
        // This runs after the blank check, so by here reportId is known to be non-null. An id of
        // exactly 80 characters is accepted and one of 81 is rejected.
        if (reportId.Length > MaxReportIdLength)
        {
            throw new ArgumentException(
                "A report id is a short registry name.", nameof(reportId));
        }

        // Prefill is never null on a constructed intent, because a null argument becomes the
        // shared None instance, so a receiving page can read its fields without a null check.
        return new ReportsIntent(page, reportId, prefill ?? ReportsFilterPrefill.None);
    }

    /// <summary>The Reports destination this intent targets.</summary>
    public NavigationDestination Target { get; }

    /// <summary>A short report id, or null for a plain <see cref="Page"/> open.</summary>
    public string? ReportId { get; }

    /// <summary>The optional filter prefill (its empty singleton,
    /// <see cref="ReportsFilterPrefill.None"/>, when the caller passed none).</summary>
    public ReportsFilterPrefill Prefill { get; }

    /// <summary>True for exactly the nine Reports destinations this intent
    /// accepts. One predicate, so <see cref="Page"/> and <see cref="Report"/>
    /// share the same guard.</summary>
    public static bool IsReportsPage(NavigationDestination destination) =>
        destination is NavigationDestination.Reports
            or NavigationDestination.ReportsDashboard
            or NavigationDestination.ReportsSales
            or NavigationDestination.ReportsStock
            or NavigationDestination.ReportsCustomers
            or NavigationDestination.ReportsSuppliers
            or NavigationDestination.ReportsFinancial
            or NavigationDestination.ReportsStaff
            or NavigationDestination.ReportsAlerts;
}

using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// What the <b>expiring soon</b> and <b>expired stock</b> reports
/// are asked. Built once; both queries read the same shape.
///
/// <para>The <i>horizon</i> of "expiring soon" is a parameter; it is never
/// less than one day.</para>
/// </summary>
/// <param name="Report">The stock filter, the day, and the branch scope.</param>
/// <param name="Scope">Which side of today the report looks at.</param>
[EditionFeature(Feature.InventoryCore)]
public readonly record struct ExpiryRequest(InventoryReportRequest Report, ExpiryScope Scope)
{
    /// <summary>The default "expiring soon" horizon — 30 days.</summary>
    public const int SoonDays = 30;

    /// <summary>The "urgent" threshold — 7 days.</summary>
    public const int NearDays = 7;

    /// <summary>How far ahead "expiring" reaches when <see cref="Scope"/> is
    /// <see cref="ExpiryScope.Within"/>.</summary>
    public int HorizonDays { get; init; }

    /// <summary>
    /// The horizon is clamped to at least one day, so 0 or a negative count becomes 1 and a
    /// within-scope request never asks for an empty window; larger values pass through unchanged.
    /// </summary>
    public static ExpiryRequest Soon(ReportFilter filter, int days = SoonDays) =>
        new(InventoryReportRequest.For(filter), ExpiryScope.Within) { HorizonDays = Math.Max(1, days) };

    /// <summary>
    /// HorizonDays stays 0 here, so this scope does not read the horizon; the 7-day window lives in
    /// NearDays.
    /// </summary>
    public static ExpiryRequest Warning(ReportFilter filter) =>
        new(InventoryReportRequest.For(filter), ExpiryScope.Warning);

    /// <summary>
    /// Expired looks behind today, so no horizon is set and HorizonDays stays 0.
    /// </summary>
    public static ExpiryRequest Expired(ReportFilter filter) =>
        new(InventoryReportRequest.For(filter), ExpiryScope.Expired);
}

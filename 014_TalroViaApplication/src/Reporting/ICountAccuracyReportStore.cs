using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Projects sql/086's per-line ledger down to counts only — no value is materialised unless
/// includeValue is true. Never implies a worker: the request carries no person.
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.StockCounts)]
public interface ICountAccuracyReportStore
{
    /// <summary>
    /// Callers pass false unless the user may see value, so no figure is read only to be hidden.
    /// </summary>
    CountAccuracyReport Read(CountAccuracyRequest request, bool includeValue);
}
#pragma warning restore CA1040

using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The eight customer reports (sql/087). They are read-only; whose money a user may see is
/// another question, and a refusal says so.
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.Reports)]
public enum CustomerReportKind
{
    /// <summary>
    /// Numbered from one, so a zero read from storage is no report at all.
    /// </summary>
    ReceivablesAgeing = 1,
    Payments = 2,
    Purchases = 3,
    Profitability = 4,
    CreditExposure = 5,
    OverdueCustomers = 6,
    NewCustomers = 7,
    Statement = 8,
}
#pragma warning restore CA1040

using TalroVia.Core.Editions;

namespace TalroVia.Application.Finance;

/// <summary>Cash moved in and out for one ledger source type; <see cref="Net"/> is the
/// difference.</summary>

[EditionFeature(Feature.FinanceReports)]
public readonly record struct CashMovementBySource(int SourceType, long In, long Out)
{
    /// <summary>
    /// Negative when more cash left than came in; for example In 400 and Out 650 give -250.
    /// </summary>
    public long Net => In - Out;
}

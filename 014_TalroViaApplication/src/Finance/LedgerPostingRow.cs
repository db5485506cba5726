using TalroVia.Core.Editions;

namespace TalroVia.Application.Finance;

/// <summary>The reporting view of one ledger posting as flat columns, with no money
/// aggregate.</summary>
[EditionFeature(Feature.FinanceReports)]
public readonly record struct LedgerPostingRow(
    Guid Uid,
    int AccountCode,
    long Debit,
    long Credit,
    int SourceType,
    Guid SourceUid,
    DateOnly BusinessDay);

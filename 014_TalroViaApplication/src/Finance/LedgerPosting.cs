using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>
/// One debit or credit, posting <B>either</B> to a financial account or to a ledger
/// account. The two are told apart by whether <see cref="AccountUid"/> is set.
/// </summary>
/// <param name="AccountCode">The code to post to.</param>
/// <param name="AccountUid">
/// The uid of a financial account, or <c>null</c> for a ledger account.
/// </param>
/// <param name="Debit">The debited amount.</param>
/// <param name="Credit">The credited amount.</param>
/// <param name="Description">The row's description; empty where the journal names none.</param>
public readonly record struct LedgerPosting(
    int AccountCode,
    Money Debit,
    Money Credit,
    string Description = "",
    Guid? AccountUid = null);

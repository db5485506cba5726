using TalroVia.Application.Finance;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>
/// The journaled overload writes the ledger postings with the movement for the given business day.
/// </summary>
public interface ICashMovementStore
{
    void Append(CashMovement movement);

    void Append(CashMovement movement, LedgerJournal journal, IReadOnlyList<Guid> postingUids, DateOnly businessDay);

    CashMovement Find(Guid uid);

    IReadOnlyList<CashMovement> ForSession(Guid sessionUid, int limit);

    /// <summary>
    /// Net of movements for one session in one currency.
    /// </summary>
    Money NetFor(Guid sessionUid, Currency currency);

    (Money, Money) TotalsFor(Guid sessionUid, Currency currency);

    /// <summary>
    /// The same filter is used by CountMatching, so the count matches the rows returned.
    /// </summary>
    IReadOnlyList<CashMovement> Matching(CashMovementFilter filter);

    int CountMatching(CashMovementFilter filter);
}

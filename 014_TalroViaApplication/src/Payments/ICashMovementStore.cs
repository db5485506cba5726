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

    /// <summary>
    /// The session's movements, newest first, at most <paramref name="limit"/>; every one when no limit is given.
    /// </summary>
    IReadOnlyList<CashMovement> ForSession(Guid sessionUid, int limit = int.MaxValue);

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

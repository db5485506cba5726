/*
 * Party ledger with only appends and reads: entries go in, optionally tied to a journal and
 * postings, and reads return pages, balances and outstanding totals, each filtered by a party kind
 * that defaults to its zero value.
 */
using TalroVia.Application.Finance;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

public interface IPartyLedgerStore
{
    void Append(PartyLedgerEntry entry);

    /// <summary>
    /// Overload that also records the journal, the posting uids, the source document type and the
    /// business day.
    /// </summary>
    void Append(
        PartyLedgerEntry entry,
        LedgerJournal journal,
        IReadOnlyList<Guid> postingUids,
        NumberedDocumentType sourceType,
        DateOnly businessDay);

    /// <summary>
    /// Returns a bool result; newId supplies fresh ids for the reversal.
    /// </summary>
    bool AppendReversal(
        PartyLedgerEntry reversal,
        NumberedDocumentType postedUnder,
        DateOnly businessDay,
        Func<Guid> newId);

    (IReadOnlyList<PartyLedgerEntry> Entries, bool HasMore) Read(KhataQuery query, PartyKind kind = default);

    Money NetBefore(Guid partyUid, DateTimeOffset? before, PartyKind kind = default);

    LedgerBalance BalanceOf(Guid partyUid, PartyKind kind = default);

    IReadOnlyList<(Guid PartyUid, LedgerBalance Balance)> OutstandingBalances(int limit, PartyKind kind = default);

    Money OutstandingTotal(PartyKind kind = default);
}

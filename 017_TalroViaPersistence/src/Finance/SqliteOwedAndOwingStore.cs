/*
 * Lists every party of one kind that has party-ledger rows, with its net balance, its latest
 * movement and its terms. Rows are sorted by name without regard to case, then by uid. The ledger
 * is summed per party in a subquery, then joined to the customer or supplier table that the kind
 * selects.
 */
using TalroVia.Application.Finance;
using TalroVia.Core.Identity;
using TalroVia.Domain.Customers;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Finance;

/// <summary>
/// Each party's net on the party ledger (debits less credits: what a customer owes is
/// positive, what the shop owes a supplier is negative), its last movement, and its
/// agreed terms: a customer's credit period, a supplier's payment terms.
/// </summary>
public sealed class SqliteOwedAndOwingStore(DatastoreWriter writer) : IOwedAndOwingStore
{
    private readonly DatastoreWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));

    /// <inheritdoc />
    public IReadOnlyList<OwedPartyRow> Read(PartyKind kind)
    {
        // Both branches give the same column shape, so the join can use either. Missing terms read
        // as 0, and customers always carry a seller flag of 0.
        var party = kind == PartyKind.Supplier
            ? "SELECT uid, name, coalesce(payment_terms_days, 0) AS terms, coalesce(customer_seller, 0) AS seller FROM supplier"
            : "SELECT uid, name, coalesce(credit_period_days, 0) AS terms, 0 AS seller FROM customer";
        // The inner join drops parties that have no ledger rows, and ledger rows whose party is
        // missing. Net stays in the ledger's stored integer units.
        var sql = $"""
            SELECT p.uid, coalesce(p.name, ''), l.net, l.last_at, p.terms, p.seller
            FROM (SELECT party_uid,
                         coalesce(sum(debit_e4), 0) - coalesce(sum(credit_e4), 0) AS net,
                         max({MoneyAccountReads.Seconds}) AS last_at
                  FROM party_ledger l
                  WHERE l.party_kind = ?1
                  GROUP BY party_uid) AS l
            JOIN ({party}) AS p ON p.uid = l.party_uid
            ORDER BY p.name COLLATE NOCASE, p.uid;
            """;
        // The kind's integer value is bound to ?1. A NULL last_at becomes a null timestamp, and
        // the seller flag is true only for a stored 1.
        return writer.Read<IReadOnlyList<OwedPartyRow>>(connection => CatalogRead.Many(connection, sql,
            statement => raw.sqlite3_bind_int(statement, 1, (int)kind),
            statement => new OwedPartyRow(
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                raw.sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty,
                raw.sqlite3_column_int64(statement, 2),
                raw.sqlite3_column_type(statement, 3) == raw.SQLITE_NULL
                    ? null
                    : DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(statement, 3)),
                raw.sqlite3_column_int(statement, 4),
                raw.sqlite3_column_int(statement, 5) == 1)));
    }
}

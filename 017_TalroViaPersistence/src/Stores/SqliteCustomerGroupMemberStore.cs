/*
 * Reads and changes customer group membership in SQLite. Each read method runs inside one
 * writer.Read callback, so a page's count query and row query share one connection. MoveCustomers
 * instead goes through writer.Submit and wraps every check and update in one immediate
 * transaction, which commits only after the whole loop and rolls back on any exception. Member and
 * candidate SQL is assembled from fixed fragments chosen by boolean flags. A status of 1 is
 * treated as active in every query here.
 */
using TalroVia.Application.Customers;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// SQLite-backed group member management. Paging counts rows in the same read as the page of
/// rows, so the count and the slice agree.
/// </summary>
[EditionFeature(Feature.CustomerGroups)]
public sealed class SqliteCustomerGroupMemberStore : ICustomerGroupMemberStore
{
    /// <summary>
    /// AnyInheritsFromALimitedGroup matches this value in customer.credit_limit_e4 to find
    /// customers flagged as taking their limit from their group.
    /// </summary>
    private const long InheritedLimitSentinel = -2L;

    private readonly DatastoreWriter writer;
    /// <summary>
    /// Used only in Members, to turn scaled ledger sums into Money.
    /// </summary>
    private readonly Currency currency;

    public SqliteCustomerGroupMemberStore(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    /// <summary>
    /// One grouped pass: status 1 rows go to the first count and every other status to the second.
    /// Ungrouped customers are excluded, and groups with no customers get no entry. GROUP BY keeps
    /// keys unique, so ToDictionary cannot hit a duplicate key.
    /// </summary>
    public IReadOnlyDictionary<Guid, GroupCustomerCounts> CountsByGroup() =>
        writer.Read(connection => CatalogRead.Many(
                connection,
                """
                SELECT group_uid,
                       sum(CASE WHEN status = 1 THEN 1 ELSE 0 END),
                       sum(CASE WHEN status <> 1 THEN 1 ELSE 0 END)
                FROM customer
                WHERE group_uid IS NOT NULL
                GROUP BY group_uid;
                """,
                null,
                statement => (Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    new GroupCustomerCounts(raw.sqlite3_column_int(statement, 1), raw.sqlite3_column_int(statement, 2))))
            .ToDictionary(row => row.Item1, row => row.Item2));

    public (IReadOnlyList<GroupMember> Members, int Matching) Members(Guid groupUid, bool includeArchived, bool withBalances, bool withPhone, int limit, int offset)
    {
        // A limit of at least 1 and an offset of at least 0 are required before any SQL runs.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);

        // Net is debits minus credits for party_kind 0. The coalesce calls give 0 rather than NULL
        // for a customer with no ledger rows. For example, debits of 150000 and credits of 50000
        // give a net of 100000.
        var netExpression = withBalances
            ? "(SELECT coalesce(sum(l.debit_e4), 0) - coalesce(sum(l.credit_e4), 0) FROM party_ledger l WHERE l.party_uid = c.uid AND l.party_kind = 0)"
            : "0";
        // Ending on uid makes the order total, so consecutive offsets neither repeat nor skip rows
        // when names or nets tie. With balances, the largest net comes first.
        var orderBy = withBalances ? "net DESC, c.name COLLATE NOCASE, c.uid" : "c.name COLLATE NOCASE, c.uid";
        // Picks the primary phone first and then the lowest uid. A customer with no phone rows
        // gets an empty string.
        var phoneExpression = withPhone
            ? "coalesce((SELECT p.typed FROM customer_phone p WHERE p.customer_uid = c.uid ORDER BY p.is_primary DESC, p.uid LIMIT 1), '')"
            : "''";

        // The $$ raw string keeps single braces literal. Only the three fragments built above are
        // spliced in; the group uid, the archive flag, the limit and the offset are bound as ?1 to
        // ?4.
        var sql = $$"""
                    SELECT c.uid, c.name, c.name_urdu, c.status, {{phoneExpression}} AS phone, {{netExpression}} AS net
                    FROM customer c
                    WHERE c.group_uid = ?1 AND (?2 = 1 OR c.status = 1)
                    ORDER BY {{orderBy}}
                    LIMIT ?3 OFFSET ?4;
                    """;

        return writer.Read(connection =>
        {
            // Uses the same filter as the page query without LIMIT, so Matching is the total
            // across all pages.
            var total = CatalogRead.Count(
                connection,
                "SELECT count(*) FROM customer WHERE group_uid = ?1 AND (?2 = 1 OR status = 1);",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, groupUid);
                    raw.sqlite3_bind_int(statement, 2, includeArchived ? 1 : 0);
                });

            var rows = CatalogRead.Many(
                connection,
                sql,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, groupUid);
                    raw.sqlite3_bind_int(statement, 2, includeArchived ? 1 : 0);
                    raw.sqlite3_bind_int(statement, 3, limit);
                    raw.sqlite3_bind_int(statement, 4, offset);
                },
                statement => new GroupMember(
                    Uid: Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    Name: raw.sqlite3_column_text(statement, 1).utf8_to_string(),
                    NameUrdu: raw.sqlite3_column_text(statement, 2).utf8_to_string(),
                    Phone: raw.sqlite3_column_text(statement, 4).utf8_to_string(),
                    IsArchived: (CustomerStatus)raw.sqlite3_column_int(statement, 3) == CustomerStatus.Archived,
                    Balance: withBalances ? LedgerBalance.FromNet(Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 5), currency)) : null));

            return (rows, total);
        });
    }

    /// <summary>
    /// Candidates are active, non-walk-in customers not already in this group, and ungrouped
    /// customers are included.
    /// </summary>
    public (IReadOnlyList<GroupCandidate> Candidates, int Matching) Candidates(Guid groupUid, string term, bool withPhone, int limit, int offset)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);

        var phoneExpression = withPhone
            ? "coalesce((SELECT p.typed FROM customer_phone p WHERE p.customer_uid = customer.uid ORDER BY p.is_primary DESC, p.uid LIMIT 1), '')"
            : "''";

        // The explicit IS NULL test is needed because NULL <> ?1 yields NULL, which would drop
        // ungrouped customers. The count and the page share this clause, so their totals agree.
        var whereClause = FormattableString.Invariant($"""
            customer.status = 1
              AND customer.is_walk_in = 0
              AND (customer.group_uid IS NULL OR customer.group_uid <> ?1)
              AND {CustomerTermMatch.Predicate}
            """);

        var sql = FormattableString.Invariant($"""
            SELECT customer.uid, customer.name, customer.name_urdu, customer.group_uid,
                   coalesce((SELECT g.name FROM customer_group g WHERE g.uid = customer.group_uid), '') AS group_name,
                   {phoneExpression} AS phone
            FROM customer
            WHERE {whereClause}
            ORDER BY customer.name COLLATE NOCASE, customer.uid
            LIMIT ?7 OFFSET ?8;
            """);

        var countSql = FormattableString.Invariant($"SELECT count(*) FROM customer WHERE {whereClause};");

        return writer.Read(connection =>
        {
            var total = CatalogRead.Count(connection, countSql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, groupUid);
                CustomerTermMatch.Bind(statement, term);
            });

            var rows = CatalogRead.Many(
                connection,
                sql,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, groupUid);
                    CustomerTermMatch.Bind(statement, term);
                    // Limit and offset sit at 7 and 8, after the group uid at 1 and whatever
                    // CustomerTermMatch.Bind fills.
                    raw.sqlite3_bind_int(statement, 7, limit);
                    raw.sqlite3_bind_int(statement, 8, offset);
                },
                statement => new GroupCandidate(
                    Uid: Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    Name: raw.sqlite3_column_text(statement, 1).utf8_to_string(),
                    NameUrdu: raw.sqlite3_column_text(statement, 2).utf8_to_string(),
                    Phone: raw.sqlite3_column_text(statement, 5).utf8_to_string(),
                    GroupUid: CatalogRead.NullableUid(statement, 3),
                    GroupName: raw.sqlite3_column_text(statement, 4).utf8_to_string()));

            return (rows, total);
        });
    }

    /// <summary>
    /// Runs one query per customer. The inner JOIN drops ungrouped customers, and unknown uids
    /// count 0. An empty list returns false without querying.
    /// </summary>
    public bool AnyInheritsFromALimitedGroup(Guid groupUid, IReadOnlyList<Guid> customerUids)
    {
        ArgumentNullException.ThrowIfNull(customerUids);
        var sql = FormattableString.Invariant($"""
            SELECT count(*)
            FROM customer c JOIN customer_group g ON g.uid = c.group_uid
            WHERE c.uid = ?1 AND c.group_uid <> ?2 AND c.is_walk_in = 0 AND c.status <> {(int)CustomerStatus.Archived}
              AND c.credit_limit_e4 = {InheritedLimitSentinel} AND g.credit_limit_e4 IS NOT NULL;
            """);

        return writer.Read(connection =>
        {
            foreach (var uid in customerUids)
            {
                var blocked = CatalogRead.Count(connection, sql, statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, uid);
                    SecurityRowStamp.BindUid(statement, 2, groupUid);
                });
                // Stops at the first customer that matches.
                if (blocked > 0)
                {
                    return true;
                }
            }

            return false;
        });
    }

    /// <summary>
    /// Each uid is checked in order: unknown, then walk-in, then archived, then already in the
    /// group, and the first match decides the skip reason. An archived walk-in is therefore
    /// reported as WalkIn. If a uid appears twice, its second occurrence sees the group just
    /// written and is skipped as AlreadyInGroup.
    /// </summary>
    public GroupMoveResult MoveCustomers(Guid groupUid, IReadOnlyList<Guid> customerUids)
    {
        ArgumentNullException.ThrowIfNull(customerUids);
        // GetAwaiter().GetResult() blocks the caller until the submitted work finishes and
        // rethrows its exception directly.
        return writer.Submit(connection =>
        {
            // IMMEDIATE takes the write lock before the first read, so no other writer can change
            // a row between its check and its update.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                var moved = new List<MovedCustomer>();
                var skipped = new List<SkippedCustomer>();
                foreach (var uid in customerUids)
                {
                    var existing = CatalogRead.Many(
                        connection,
                        "SELECT group_uid, is_walk_in, status FROM customer WHERE uid = ?1;",
                        statement => SecurityRowStamp.BindUid(statement, 1, uid),
                        statement => (GroupUid: CatalogRead.NullableUid(statement, 0), IsWalkIn: raw.sqlite3_column_int(statement, 1) != 0, Status: (CustomerStatus)raw.sqlite3_column_int(statement, 2)));

                    if (existing.Count == 0)
                    {
                        skipped.Add(new SkippedCustomer(uid, AddCustomersSkipReason.Unknown));
                        continue;
                    }

                    var (existingGroupUid, isWalkIn, status) = existing[0];
                    if (isWalkIn)
                    {
                        skipped.Add(new SkippedCustomer(uid, AddCustomersSkipReason.WalkIn));
                        continue;
                    }
                    if (status == CustomerStatus.Archived)
                    {
                        skipped.Add(new SkippedCustomer(uid, AddCustomersSkipReason.Archived));
                        continue;
                    }
                    if (existingGroupUid == groupUid)
                    {
                        skipped.Add(new SkippedCustomer(uid, AddCustomersSkipReason.AlreadyInGroup));
                        continue;
                    }

                    SecurityRowStamp.Execute(connection, "UPDATE customer SET group_uid = ?2 WHERE uid = ?1;", statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, uid);
                        SecurityRowStamp.BindUid(statement, 2, groupUid);
                    });
                    // Records the previous group, which is null for a customer that had none.
                    moved.Add(new MovedCustomer(uid, existingGroupUid));
                }

                SqliteCall.Execute(connection.Handle, "COMMIT;");
                return new GroupMoveResult(moved, skipped);
            }
            catch
            {
                // Undoes every update made so far in this call before rethrowing, so a failure
                // partway through leaves no customer moved.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();
    }
}

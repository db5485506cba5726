using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.SalespersonCommission;

/// <summary>
/// Splits a staff member's unsettled commission entries by maturity.
/// <list type="bullet">
///   <item><description><c>maturesAt = businessDay + holdDays</c> — the pay date of an earn row.
///   Any other row inherits the latest maturesAt of the unsettled earn rows its sale traces back to.</description></item>
/// </list>
/// <para>
/// A non-earn row with no held anchor left is current; for a leaver it may instead be a recovery to
/// claw back.
/// </para>
/// </summary>
[EditionFeature(Feature.Commission)]
internal static class CommissionMaturity
{
    /// <summary>
    /// A settlement tied to a voided payslip does not count, so an entry paid only on a voided
    /// payslip reads as open again.
    /// </summary>
    internal const string NoLiveSettlement = """
        NOT EXISTS (
          SELECT 1 FROM sales_commission_settlement s
          WHERE s.entry_uid = e.uid
            AND NOT EXISTS (SELECT 1 FROM payslip_void v WHERE v.payslip_uid = s.payslip_uid))
        """;

    internal const string HasLiveSettlement = """
        EXISTS (
          SELECT 1 FROM sales_commission_settlement s
          WHERE s.entry_uid = e.uid
            AND NOT EXISTS (SELECT 1 FROM payslip_void v WHERE v.payslip_uid = s.payslip_uid))
        """;

    /// <summary>A leaver's split carries their latest <c>staff_final_pay.last_day</c>.</summary>
    internal static CommissionSplit Split(
        DatastoreConnection connection, Guid staffUid, DateOnly through, int holdDays)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var open = CatalogRead.Many(
            connection,
            $"""
            SELECT e.uid, e.staff_uid, e.kind, e.sale_uid, e.amount_e4, e.business_day
            FROM sales_commission_entry e
            WHERE e.staff_uid = ?1 AND e.business_day <= ?2 AND {NoLiveSettlement}
            ORDER BY e.business_day, e.occurred_at_utc, e.uid;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, staffUid);
                raw.sqlite3_bind_int(statement, 2, through.DayNumber);
            },
            Read);

        var leftOn = LeftOn(connection, staffUid);
        // A zero hold holds nothing back, and for a non-leaver nothing else is to be decided, so it is
        // the fast path. A leaver's entries still have to be sorted into recoveries.
        if (holdDays <= 0 && leftOn is null) return new(open, [], [], null);

        // Math.Max keeps a negative hold from pushing the cutoff past through; with a zero or
        // negative hold every earn row is current.
        var cutoff = through.AddDays(-Math.Max(0, holdDays));
        var current = new List<OpenEntry>();
        var held = new List<HeldEntry>();
        var recovery = new List<OpenEntry>();

        foreach (var entry in open)
        {
            if (entry.Kind == 1)
            {
                if (entry.Day <= cutoff) current.Add(entry);
                else held.Add(new(entry, entry.Day.AddDays(holdDays)));
                continue;
            }

            // Anchors are the unsettled kind-1 rows of this sale and of every sale it carries
            // from, for the same staff member; a fresh seen set per entry lets each entry walk the
            // carry graph on its own.
            var anchors = Anchors(connection, entry.SaleUid, staffUid, []);
            DateOnly? maturesAt = null;
            foreach (var anchor in anchors)
            {
                // An anchor at or before the cutoff is no longer held, so it cannot keep this
                // entry waiting.
                if (anchor.Day <= cutoff) continue;
                var anchorMaturesAt = anchor.Day.AddDays(holdDays);
                // The latest held anchor wins: the entry waits until every earning it traces back
                // to has matured.
                if (maturesAt is null || anchorMaturesAt > maturesAt.Value) maturesAt = anchorMaturesAt;
            }

            if (maturesAt is not null) { held.Add(new(entry, maturesAt.Value)); continue; }

            // With no anchor still held, a leaver's entry may be clawed back; every other staff keeps
            // it current.
            if (leftOn is not null && IsRecoveryFromALeaver(connection, entry, anchors.Count))
                recovery.Add(entry);
            else
                current.Add(entry);
        }

        return new(current, held, recovery, leftOn);
    }

    /// <summary>
    /// A NULL max (no final pay row) maps to -1 so the pattern below yields null rather than day
    /// zero.
    /// </summary>
    private static DateOnly? LeftOn(DatastoreConnection connection, Guid staffUid) =>
        CatalogRead.Many(
                connection,
                "SELECT max(last_day) FROM staff_final_pay WHERE staff_uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, staffUid),
                statement => raw.sqlite3_column_type(statement, 0) == raw.SQLITE_NULL
                    ? -1 : raw.sqlite3_column_int(statement, 0))
            is [>= 0 and var day]
            ? DateOnly.FromDayNumber(day)
            : null;

    /// <summary>An entry is clawed back from a leaver only when its sale has no unsettled anchor left.</summary>
    private static bool IsRecoveryFromALeaver(
        DatastoreConnection connection,
        OpenEntry entry,
        int unsettledAnchors)
    {
        // Any unsettled anchor, matured or not, can still absorb this entry, so nothing is clawed
        // back while one exists.
        if (unsettledAnchors > 0) return false;
        if (entry.Kind != 4) return true;

        // A kind-4 entry is clawed back only when it exceeds what the settled kind-2 and kind-3 entries
        // of its sale add up to.
        var settledE4 = CatalogRead.Many(
                connection,
                $"""
                SELECT coalesce(-sum(e.amount_e4), 0)
                FROM sales_commission_entry e
                WHERE e.sale_uid = ?1 AND e.staff_uid = ?2 AND e.kind IN (2, 3) AND {HasLiveSettlement};
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, entry.SaleUid);
                    SecurityRowStamp.BindUid(statement, 2, entry.StaffUid);
                },
                statement => raw.sqlite3_column_int64(statement, 0));
        return settledE4.Count == 0 || settledE4[0] < entry.AmountE4;
    }

    /// <summary>The unsettled anchor entries a sale accrued directly or inherited, swept through carries.</summary>
    private static List<OpenEntry> Anchors(
        DatastoreConnection connection,
        Guid saleUid,
        Guid staffUid,
        HashSet<Guid> seen)
    {
        var result = new List<OpenEntry>();
        // A sale already visited yields nothing, so a cycle or a diamond in the carry graph ends
        // the walk instead of recursing forever or counting anchors twice.
        if (!seen.Add(saleUid)) return result;

        result.AddRange(CatalogRead.Many(
            connection,
            $"""
            SELECT e.uid, e.staff_uid, e.kind, e.sale_uid, e.amount_e4, e.business_day
            FROM sales_commission_entry e
            WHERE e.sale_uid = ?1 AND e.staff_uid = ?2 AND e.kind = 1 AND {NoLiveSettlement};
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, saleUid);
                SecurityRowStamp.BindUid(statement, 2, staffUid);
            },
            Read));

        foreach (var from in CatalogRead.Many(
            connection,
            "SELECT from_sale_uid FROM sales_commission_carry WHERE sale_uid = ?1 AND staff_uid = ?2;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, saleUid);
                SecurityRowStamp.BindUid(statement, 2, staffUid);
            },
            statement => Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0))))
            result.AddRange(Anchors(connection, from, staffUid, seen));

        return result;
    }

    private static OpenEntry Read(sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
        raw.sqlite3_column_int(statement, 2),
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 3)),
        raw.sqlite3_column_int64(statement, 4),
        DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 5)));
}

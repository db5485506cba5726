/*
 * Builds the ledger part of the purge as four steps that run in order: planning, carrying party
 * balances, carrying account balances and deleting. Plan reads the purge_doc table, which must
 * already list the removed document uids, and fills two temp tables: purge_lp_go holds party
 * ledger uids and purge_lf_go holds financial journal keys. The two carry steps net the marked
 * rows into new opening rows. Delete then removes the marked rows and drops the temp tables, so
 * the steps share state only through tables on the one connection. Checks supplies SQL queries
 * that each yield a key and two amounts over the restated ledgers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance;

namespace TalroVia.Persistence.Backup.DataPurge;

/// <summary>
/// Removes the party and financial ledger rows that belong to removed documents or lie before the cutoff, and writes opening rows
/// in their place so that every party balance and every account balance stays as it was.
/// </summary>
[EditionFeature(Feature.DataPurge)]
internal static class LedgerSteps
{
    /// <summary>
    /// Journals of this source type go whole once their latest business day falls before the cutoff
    /// day.
    /// </summary>
    internal const int CostFoldSource = 9;
    private const int PartyOpeningEntryType = 1;
    private const int PartyOpeningDocumentType = 1;
    /// <summary>
    /// Source type that CarryBooks gives its opening rows; older journals of this type are folded
    /// into the new one.
    /// </summary>
    private const int OpeningSource = 99;
    private const int ReceivablesAccount = 1200;
    private const int InventoryAccount = 1300;
    private const int PayablesAccount = 2000;
    private const int RetainedEarningsAccount = 3200;
    /// <summary>
    /// Values above 100,000,000,000 are taken as microseconds already and smaller ones are
    /// multiplied by a million, so 1,700,000,000 reads as 1,700,000,000,000,000.
    /// </summary>
    private const string MicrosOfLedgerInstant = "CASE WHEN occurred_at_utc > 100000000000 THEN occurred_at_utc ELSE occurred_at_utc * 1000000 END";

    /// <summary>
    /// Comma-separated, sorted, de-duplicated revenue and expense codes plus retained earnings,
    /// formatted invariantly so the list can be spliced into SQL IN lists.
    /// </summary>
    private static readonly string ProfitAndLossCodes = string.Join(',', ChartOfAccounts.All
        .Where(account => account.Type is AccountType.Revenue or AccountType.Expense)
        .Select(account => account.Code)
        .Append(RetainedEarningsAccount)
        .Distinct()
        .OrderBy(code => code)
        .Select(code => code.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Subtracting this from a business day gives days since 1970-01-01, which treats business days
    /// as DateOnly day numbers.
    /// </summary>
    private static readonly int EpochDayNumber = new DateOnly(1970, 1, 1).DayNumber;

    /// <summary>
    /// Plan must run first because the other steps read its temp tables, and Delete must come after
    /// both carries so the carried amounts are read from rows that still exist.
    /// </summary>
    internal static IReadOnlyList<IPurgeStep> Create() =>
    [
        new LedgerStep("ledger.plan", PurgePhase.Conserve, Plan),
        new LedgerStep("ledger.carry.parties", PurgePhase.Conserve, CarryParties),
        new LedgerStep("ledger.carry.books", PurgePhase.Conserve, CarryBooks),
        new LedgerStep("ledger.delete", PurgePhase.Delete, Delete),
    ];

    /// <summary>
    /// Each balance query returns rows only for groups whose debits and credits differ; the
    /// receivables check compares account 1200 with party kind 0, and the payables check compares
    /// account 2000 with party kind 1.
    /// </summary>
    internal static IReadOnlyList<ConservationCheck> Checks() =>
    [
        new ConservationCheck("party balance",
            "SELECT party_kind || ':' || hex(party_uid) AS k, sum(debit_e4) - sum(credit_e4) AS a, 0 AS b FROM party_ledger "
            + "GROUP BY party_kind, party_uid HAVING sum(debit_e4) <> sum(credit_e4)"),
        new ConservationCheck("account balance",
            "SELECT account_code || ':' || coalesce(hex(account_uid), '-') AS k, sum(debit_e4) - sum(credit_e4) AS a, 0 AS b "
            + "FROM financial_ledger WHERE account_code NOT IN (" + ProfitAndLossCodes + ") "
            + "GROUP BY account_code, account_uid HAVING sum(debit_e4) <> sum(credit_e4)"),
        new ConservationCheck("profit and loss rolled into retained earnings",
            "SELECT 'pnl_and_retained' AS k, coalesce(sum(credit_e4), 0) - coalesce(sum(debit_e4), 0) AS a, 0 AS b "
            + "FROM financial_ledger WHERE account_code IN (" + ProfitAndLossCodes + ")"),
        new ConservationCheck("inventory (account 1300)",
            "SELECT 'inventory' AS k, coalesce(sum(debit_e4), 0) - coalesce(sum(credit_e4), 0) AS a, 0 AS b "
            + "FROM financial_ledger WHERE account_code = " + Invariant(InventoryAccount)),
        new ConservationCheck("receivables and payables against the party ledger",
            "SELECT 'books_vs_parties' AS k, "
            + "(SELECT coalesce(sum(debit_e4), 0) - coalesce(sum(credit_e4), 0) FROM financial_ledger WHERE account_code = "
            + Invariant(ReceivablesAccount) + ") - "
            + "(SELECT coalesce(sum(debit_e4), 0) - coalesce(sum(credit_e4), 0) FROM party_ledger WHERE party_kind = 0) AS a, "
            + "(SELECT coalesce(sum(credit_e4), 0) - coalesce(sum(debit_e4), 0) FROM financial_ledger WHERE account_code = "
            + Invariant(PayablesAccount) + ") - "
            + "(SELECT coalesce(sum(credit_e4), 0) - coalesce(sum(debit_e4), 0) FROM party_ledger WHERE party_kind = 1) AS b"),
        new ConservationCheck("grand total of the books",
            "SELECT 'grand' AS k, coalesce(sum(debit_e4), 0) - coalesce(sum(credit_e4), 0) AS a, 0 AS b FROM financial_ledger"),
        new ConservationCheck("journals that do not balance",
            "SELECT source_type || ':' || hex(source_uid) AS k, sum(debit_e4) - sum(credit_e4) AS a, 0 AS b FROM financial_ledger "
            + "GROUP BY source_type, source_uid HAVING sum(debit_e4) <> sum(credit_e4)"),
    ];

    /// <summary>Marks the party rows and the financial journals that go.</summary>
    private static void Plan(PurgeContext ctx)
    {
        // Dropping first lets CREATE succeed even when tables from an earlier unfinished run on
        // this connection are still present.
        DropTemp(ctx);
        ctx.Run("CREATE TEMP TABLE purge_lp_go (uid BLOB NOT NULL PRIMARY KEY) WITHOUT ROWID;");
        ctx.Run("CREATE TEMP TABLE purge_lf_go (source_type INTEGER NOT NULL, source_uid BLOB NOT NULL, PRIMARY KEY (source_type, source_uid)) WITHOUT ROWID;");
        var day = Invariant(ctx.CutoffDay);
        var partyCutoff = Invariant(PartyCutoffMicros(ctx));

        // A party row is marked when it, or the document it points to, is being removed. A
        // free-standing row is also marked when its own khata document predates the cutoff day,
        // or, if it has no khata document, when it occurred before the party cutoff instant.
        ctx.Run("INSERT OR IGNORE INTO purge_lp_go (uid) SELECT p.uid FROM party_ledger p "
            + "WHERE p.uid IN (SELECT uid FROM purge_doc) OR p.document_uid IN (SELECT uid FROM purge_doc) "
            + "OR (p.document_uid IS NULL AND (EXISTS (SELECT 1 FROM khata_document k WHERE k.uid = p.uid AND k.business_day < " + day + ") "
            + "OR (NOT EXISTS (SELECT 1 FROM khata_document k WHERE k.uid = p.uid) AND p.occurred_at_utc < " + partyCutoff + ")));");
        // Rows pointing at a marked row are added when they themselves predate the cutoff by the
        // same rule; this reaches only one level.
        ctx.Run("INSERT OR IGNORE INTO purge_lp_go (uid) SELECT r.uid FROM party_ledger r WHERE r.document_uid IN (SELECT uid FROM purge_lp_go) "
            + "AND (EXISTS (SELECT 1 FROM khata_document k WHERE k.uid = r.uid AND k.business_day < " + day + ") "
            + "OR (NOT EXISTS (SELECT 1 FROM khata_document k WHERE k.uid = r.uid) AND r.occurred_at_utc < " + partyCutoff + "));");

        // A row whose follow-up rows stay cannot go either.
        for (var pass = 0; pass < 3; pass++)
        {
            // Each pass unmarks rows whose follow-up row is unmarked, so one more level of a chain
            // is unmarked with every pass; three passes reach three levels.
            ctx.Run("DELETE FROM purge_lp_go WHERE uid IN (SELECT x.uid FROM purge_lp_go x JOIN party_ledger r ON r.document_uid = x.uid "
                + "LEFT JOIN purge_lp_go y ON y.uid = r.uid WHERE y.uid IS NULL);");
        }

        // An opening row alone is not worth replacing; an opening row of a party with rows going is folded into the new one.
        ctx.Run("DELETE FROM purge_lp_go WHERE uid IN (SELECT p.uid FROM party_ledger p JOIN purge_lp_go g ON g.uid = p.uid WHERE p.entry_type = "
            + Invariant(PartyOpeningEntryType)
            + " AND (SELECT count(*) FROM party_ledger q JOIN purge_lp_go h ON h.uid = q.uid WHERE q.party_kind = p.party_kind AND q.party_uid = p.party_uid) = 1);");
        // Every opening row of a party that still has marked rows joins them, so CarryParties nets
        // the old opening into the single new one instead of leaving two.
        ctx.Run("INSERT OR IGNORE INTO purge_lp_go (uid) SELECT o.uid FROM party_ledger o WHERE o.entry_type = "
            + Invariant(PartyOpeningEntryType)
            + " AND EXISTS (SELECT 1 FROM party_ledger q JOIN purge_lp_go h ON h.uid = q.uid WHERE q.party_kind = o.party_kind AND q.party_uid = o.party_uid);");

        // A journal goes with its removed document unless a kept party row shares that uid, and it
        // always goes with a marked party row.
        ctx.Run("INSERT OR IGNORE INTO purge_lf_go (source_type, source_uid) SELECT DISTINCT f.source_type, f.source_uid FROM financial_ledger f "
            + "WHERE (f.source_uid IN (SELECT uid FROM purge_doc) AND NOT EXISTS (SELECT 1 FROM party_ledger q WHERE q.uid = f.source_uid AND q.uid NOT IN (SELECT uid FROM purge_lp_go))) "
            + "OR f.source_uid IN (SELECT uid FROM purge_lp_go);");
        ctx.Run("INSERT OR IGNORE INTO purge_lf_go (source_type, source_uid) SELECT source_type, source_uid FROM financial_ledger WHERE source_type = "
            + Invariant(CostFoldSource) + " GROUP BY source_type, source_uid HAVING max(business_day) < " + day + ";");

        // Earlier opening journals are folded in only when something else goes, so a run with
        // nothing to remove leaves existing openings untouched.
        if (ctx.Scalar("SELECT count(*) FROM purge_lf_go;") > 0 || ctx.Scalar("SELECT count(*) FROM purge_lp_go;") > 0)
        {
            // Only opening journals whose latest business day is before the cutoff day are added.
            ctx.Run("INSERT OR IGNORE INTO purge_lf_go (source_type, source_uid) SELECT source_type, source_uid FROM financial_ledger WHERE source_type = "
                + Invariant(OpeningSource) + " GROUP BY source_type, source_uid HAVING max(business_day) < " + day + ";");
        }

        // Diagnostic counts of rows before the cutoff that stay; they change nothing.
        ctx.Note("kept.financial_rows_before_cutoff", ctx.Scalar("SELECT count(*) FROM financial_ledger f "
            + "WHERE f.business_day < " + day + " AND f.source_type <> " + Invariant(OpeningSource) + " "
            + "AND NOT EXISTS (SELECT 1 FROM purge_lf_go g WHERE g.source_type = f.source_type AND g.source_uid = f.source_uid);"));
        ctx.Note("kept.party_rows_before_cutoff", ctx.Scalar("SELECT count(*) FROM party_ledger p "
            + "WHERE p.occurred_at_utc < " + partyCutoff + " AND p.entry_type <> " + Invariant(PartyOpeningEntryType) + " "
            + "AND p.uid NOT IN (SELECT uid FROM purge_lp_go);"));
    }

    /// <summary>Writes one opening row per party for the net of its rows that go.</summary>
    private static void CarryParties(PurgeContext ctx)
    {
        // The eight-byte run prefix joined to an eight-digit row number gives each new uid 16
        // bytes, as long as row numbers stay within eight digits.
        var prefix = RunPrefix(ctx);
        var partyCutoff = Invariant(PartyCutoffMicros(ctx));
        // The net per party is debits less credits over its marked rows. A net of 2500 becomes
        // debit 2500, credit 0; -700 becomes debit 0, credit 700; a party with a net of zero gets
        // no row. The instant is one microsecond before the earlier of the party's first kept row
        // and the party cutoff, so with kept 5,000 and cutoff 8,000 it is 4,999.
        ctx.Run("INSERT INTO party_ledger (uid, party_kind, party_uid, entry_type, document_type, document_uid, document_number, description, "
            + "debit_e4, credit_e4, branch_uid, user_uid, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence) "
            + "SELECT CAST(" + prefix + " || CAST(printf('%08d', t.rn) AS BLOB) AS BLOB), t.party_kind, t.party_uid, "
            + Invariant(PartyOpeningEntryType) + ", " + Invariant(PartyOpeningDocumentType) + ", NULL, '', '', "
            + "max(t.net, 0), max(-t.net, 0), t.branch_uid, t.user_uid, t.device_ordinal, "
            + "min(coalesce((SELECT min(r.occurred_at_utc) FROM party_ledger r WHERE r.party_kind = t.party_kind AND r.party_uid = t.party_uid "
            + "AND r.uid NOT IN (SELECT uid FROM purge_lp_go)), " + partyCutoff + "), " + partyCutoff + ") - 1, "
            + Invariant(ctx.RunMicros) + ", t.boot_session_id, 0, t.time_confidence "
            + "FROM (SELECT row_number() OVER (ORDER BY q.party_kind, q.party_uid) AS rn, q.party_kind AS party_kind, q.party_uid AS party_uid, "
            + "sum(q.debit_e4) - sum(q.credit_e4) AS net, min(q.branch_uid) AS branch_uid, min(q.user_uid) AS user_uid, "
            + "min(q.device_ordinal) AS device_ordinal, min(q.boot_session_id) AS boot_session_id, max(q.time_confidence) AS time_confidence "
            + "FROM party_ledger q JOIN purge_lp_go g ON g.uid = q.uid GROUP BY q.party_kind, q.party_uid) t WHERE t.net <> 0;",
            "opening.party_ledger");
    }

    /// <summary>
    /// Writes one opening row per account for the net of the journals that go, with profit and loss rolled into retained earnings.
    /// </summary>
    private static void CarryBooks(PurgeContext ctx)
    {
        var prefix = RunPrefix(ctx);
        // Cleared first so that CREATE TABLE AS does not fail on a table left by an earlier run.
        ctx.Run("DROP TABLE IF EXISTS temp.purge_lf_net;");
        // Profit and loss codes collapse to retained earnings with a NULL account uid, so the
        // income and expenses of removed journals become one retained-earnings net; GROUP BY 1, 2
        // groups on code and acct.
        ctx.Run("CREATE TEMP TABLE purge_lf_net AS "
            + "SELECT CASE WHEN f.account_code IN (" + ProfitAndLossCodes + ") THEN " + Invariant(RetainedEarningsAccount) + " ELSE f.account_code END AS code, "
            + "CASE WHEN f.account_code IN (" + ProfitAndLossCodes + ") THEN NULL ELSE f.account_uid END AS acct, "
            + "sum(f.debit_e4) - sum(f.credit_e4) AS net, min(f.branch_uid) AS branch, min(f.device_ordinal) AS dev, "
            + "min(f.boot_session_id) AS boot, max(f.time_confidence) AS conf "
            + "FROM financial_ledger f JOIN purge_lf_go g ON g.source_type = f.source_type AND g.source_uid = f.source_uid GROUP BY 1, 2;");

        // The nets sum to total debits less credits of every removed row, so a nonzero sum means
        // the one opening journal could not balance; throwing here happens before the Delete step
        // runs.
        var imbalance = ctx.Scalar("SELECT coalesce(sum(net), 0) FROM purge_lf_net;");
        if (imbalance != 0)
        {
            throw new InvalidOperationException("The financial rows to be removed do not balance (debits less credits is "
                + Invariant(imbalance) + " in scale-4 units), so their opening rows could not balance either. Nothing was deleted.");
        }

        // Zero when no financial row stays.
        var firstKeptDay = ctx.Scalar("SELECT coalesce(min(f.business_day), 0) FROM financial_ledger f "
            + "WHERE NOT EXISTS (SELECT 1 FROM purge_lf_go g WHERE g.source_type = f.source_type AND g.source_uid = f.source_uid);");
        // The day before the earlier of the cutoff and the first kept day: cutoff 739000 with
        // first kept 738990 gives 738989, and no kept rows gives 738999.
        var openingDay = (firstKeptDay > 0 ? Math.Min(ctx.CutoffDay, firstKeptDay) : ctx.CutoffDay) - 1;
        // Midnight of the opening day as microseconds since 1970, at 86,400,000,000 per day.
        var openingDayMicros = (openingDay - EpochDayNumber) * 86_400_000_000L;
        var firstKeptMicros = ctx.Scalar("SELECT coalesce(min(" + MicrosOfLedgerInstant + "), 0) FROM financial_ledger "
            + "WHERE NOT EXISTS (SELECT 1 FROM purge_lf_go g WHERE g.source_type = financial_ledger.source_type AND g.source_uid = financial_ledger.source_uid);");
        // One microsecond before the earlier of that midnight and the first kept instant, never
        // below 1: midnight 1,000,000 with first kept 900,000 gives 899,999.
        var openingMicros = Math.Max(1L, (firstKeptMicros > 0 ? Math.Min(openingDayMicros, firstKeptMicros) : openingDayMicros) - 1);

        // All rows share source type 99 and the full run uid as source_uid, forming one journal
        // that balances because the check above found the nets summing to zero.
        ctx.Run("INSERT INTO financial_ledger (uid, account_code, debit_e4, credit_e4, source_type, source_uid, branch_uid, description, business_day, "
            + "device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence, account_uid) "
            + "SELECT CAST(" + prefix + " || CAST(printf('%08d', row_number() OVER (ORDER BY code, hex(acct))) AS BLOB) AS BLOB), code, max(net, 0), max(-net, 0), "
            + Invariant(OpeningSource) + ", " + ctx.RunUidLiteral + ", branch, '', " + Invariant(openingDay) + ", dev, "
            + Invariant(openingMicros) + ", " + Invariant(ctx.RunMicros) + ", boot, 0, conf, acct FROM purge_lf_net WHERE net <> 0;",
            "opening.financial_ledger");
    }

    private static void Delete(PurgeContext ctx)
    {
        // Journals are keyed by a pair, so rows are matched through rowid.
        ctx.Run("DELETE FROM financial_ledger WHERE rowid IN (SELECT f.rowid FROM financial_ledger f JOIN purge_lf_go g ON g.source_type = f.source_type AND g.source_uid = f.source_uid);",
            "deleted.financial_ledger");
        ctx.Run("DELETE FROM party_ledger WHERE uid IN (SELECT uid FROM purge_lp_go);", "deleted.party_ledger");
        // Khata documents whose uid matches a removed party row go with it.
        ctx.Run("DELETE FROM khata_document WHERE uid IN (SELECT uid FROM purge_lp_go);", "deleted.khata_document");
        // Leaves no temp tables behind on the connection.
        DropTemp(ctx);
    }

    private static void DropTemp(PurgeContext ctx)
    {
        ctx.Run("DROP TABLE IF EXISTS temp.purge_lp_go;");
        ctx.Run("DROP TABLE IF EXISTS temp.purge_lf_go;");
        ctx.Run("DROP TABLE IF EXISTS temp.purge_lf_net;");
    }

    /// <summary>
    /// The earliest instant recorded on or after the cutoff day, bounded by the cutoff instant when that is a real microsecond stamp.
    /// </summary>
    private static long PartyCutoffMicros(PurgeContext ctx)
    {
        var day = Invariant(ctx.CutoffDay);
        // Earliest instant on or after the cutoff day across documents and ledgers, with ledger
        // stamps brought to microseconds; zero when there is none.
        var earliest = ctx.Scalar("SELECT coalesce(min(t), 0) FROM ("
            + "SELECT MIN(occurred_at_utc) AS t FROM sale WHERE business_day >= " + day
            + " UNION ALL SELECT MIN(occurred_at_utc) FROM return_document WHERE business_day >= " + day
            + " UNION ALL SELECT MIN(occurred_at_utc) FROM return_void WHERE business_day >= " + day
            + " UNION ALL SELECT MIN(occurred_at_utc) FROM purchase_bill WHERE business_day >= " + day
            + " UNION ALL SELECT MIN(occurred_at_utc) FROM expense WHERE business_day >= " + day
            + " UNION ALL SELECT MIN(occurred_at_utc) FROM khata_document WHERE business_day >= " + day + " "
            + "UNION ALL SELECT MIN(" + MicrosOfLedgerInstant + ") FROM financial_ledger WHERE business_day >= " + day + " "
            + "UNION ALL SELECT MIN(" + MicrosOfLedgerInstant + ") FROM stock_ledger WHERE business_day >= " + day + ");");
        // A cutoff counts as a microsecond stamp only above 100,000,000,000,000.
        var cutoffIsMicros = ctx.CutoffMicros > 100_000_000_000_000L;
        if (earliest <= 0)
        {
            // With nothing recorded on or after the cutoff day, the run instant stands in when the
            // cutoff is not a microsecond stamp.
            return cutoffIsMicros ? ctx.CutoffMicros : ctx.RunMicros;
        }

        // With earliest 5,000,000,000,000,000 and cutoff 4,000,000,000,000,000 the result is the
        // cutoff.
        return cutoffIsMicros ? Math.Min(earliest, ctx.CutoffMicros) : earliest;
    }

    /// <summary>
    /// Only the first eight bytes are used, so the row number completes the uid.
    /// </summary>
    private static string RunPrefix(PurgeContext ctx) => "X'" + Convert.ToHexString(ctx.RunUid.AsSpan(0, 8)) + "'";

    /// <summary>
    /// Invariant formatting keeps culture group separators out of numbers spliced into SQL.
    /// </summary>
    private static string Invariant(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Adapts a named delegate to IPurgeStep so each ledger method can be listed as a step with its
    /// phase.
    /// </summary>
    [EditionFeature(Feature.DataPurge)]
    private sealed class LedgerStep : IPurgeStep
    {
        private readonly Action<PurgeContext> work;

        public LedgerStep(string name, PurgePhase phase, Action<PurgeContext> work)
        {
            this.work = work;
            Name = name;
            Phase = phase;
        }

        public string Name { get; }

        public PurgePhase Phase { get; }

        public void Execute(PurgeContext context) => work(context);
    }
}

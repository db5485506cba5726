/*
 * Reads the return history: a filtered, sorted and paged search of return documents, the distinct
 * return reasons for a filter, and a full detail view of one return. Search and detail both select
 * the shared HistoryColumns through the shared HistoryFrom joins and map each row with HistoryRow,
 * whose column ordinals must stay aligned with that column list. Settlements are attached after
 * the header rows are read: one IN query for a whole page, or one query for a single detail. Each
 * public entry point runs all of its statements inside one writer.Read call on one connection.
 */
using TalroVia.Application.Sales;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Sales;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

public sealed partial class SqliteReturnStore
{
    /// <summary>
    /// Builds one numbered placeholder per uid, so a count of 3 yields "IN (?1,?2,?3)"; invariant
    /// formatting keeps the numbers free of culture-specific digits. Rows come back grouped by
    /// return and in line order within each return. A count of zero would produce "IN ()", which is
    /// why the caller returns early on an empty array.
    /// </summary>
    internal static string SettlementsSql(int count) =>
        "SELECT return_uid,uid,line_no,method_uid,method_name,method_class,amount_e4,reference " +
        "FROM return_settlement WHERE return_uid IN (" +
        string.Join(',', Enumerable.Range(1, count).Select(index =>
            FormattableString.Invariant($"?{index}"))) +
        ") ORDER BY return_uid,line_no;";

    /// <summary>
    /// Returns settlements keyed by return uid; a return with no settlement rows has no entry at
    /// all, so callers need a fallback.
    /// </summary>
    private Dictionary<Guid, IReadOnlyList<ReturnSettlement>> HistorySettlements(
        DatastoreConnection connection, Guid[] uids)
    {
        // An empty page skips the query entirely and never builds the empty IN list.
        if (uids.Length == 0)
        {
            return [];
        }

        // Each row is read as a pair of the owning return uid and the settlement; GroupBy keeps
        // the SQL order inside each group, so each list stays sorted by line_no.
        return CatalogRead.Many(connection, SettlementsSql(uids.Length), s =>
        {
            for (int i = 0; i < uids.Length; i++)
            {
                // Placeholder i+1 matches the ?N numbering SettlementsSql emitted for array
                // position i.
                SecurityRowStamp.BindUid(s, i + 1, uids[i]);
            }
        }, s => (Uid(s, 0), new ReturnSettlement(Uid(s, 1), raw.sqlite3_column_int(s, 2), Uid(s, 3),
            Text(s, 4), (PaymentBehaviourClass)raw.sqlite3_column_int(s, 5), Amount(s, 6), Text(s, 7))))
            .GroupBy(each => each.Item1).ToDictionary(group => group.Key, group =>
                (IReadOnlyList<ReturnSettlement>)[.. group.Select(each => each.Item2)]);
    }

    /// <summary>
    /// HistoryRow reads ordinals 0 to 28 of these columns by position, so adding or reordering a
    /// column means changing HistoryRow too. COALESCE turns missing sale, replacement and void data
    /// into empty text or zero, while the uid columns from the outer joins stay NULL so HistoryRow
    /// can tell absence apart.
    /// </summary>
    private const string HistoryColumns =
        "d.uid, d.business_number, d.sale_uid, d.sale_number, d.customer_uid, d.customer_name,\n" +
        "d.reason, d.total_e4, d.settled_to_khata_e4, d.occurred_at_utc, d.business_day,\n" +
        "d.user_uid, d.approver_uid, d.branch_uid, d.register_uid, d.location_uid, d.note,\n" +
        "d.is_without_invoice, x.sale_uid, COALESCE(s.business_number,''), COALESCE(s.total_e4,0),\n" +
        "rc_by.replacement_return_uid, COALESCE(rb.business_number,''),\n" +
        "rc_of.replaces_return_uid, COALESCE(rc_of.replaces_number,''),\n" +
        "rv.uid, COALESCE(rv.reason,''), COALESCE(rv.occurred_at_utc,0), rv.user_uid";

    /// <summary>
    /// Every join is LEFT, so a return is listed whether or not it has an exchange link, a
    /// correction in either direction, or a void; rc_by finds the correction that replaced this
    /// return, rc_of the correction this return is the replacement in. The predicates built in
    /// SearchReturns refer to these aliases, and the count query repeats the same joins, so the two
    /// must stay in step.
    /// </summary>
    private const string HistoryFrom =
        " FROM return_document d LEFT JOIN exchange_link x ON x.return_uid = d.uid\n" +
        " LEFT JOIN sale s ON s.uid = x.sale_uid\n" +
        " LEFT JOIN return_correction rc_by ON rc_by.replaces_return_uid = d.uid\n" +
        " LEFT JOIN return_document rb ON rb.uid = rc_by.replacement_return_uid\n" +
        " LEFT JOIN return_correction rc_of ON rc_of.replacement_return_uid = d.uid\n" +
        " LEFT JOIN return_void rv ON rv.return_uid = d.uid";

    /// <inheritdoc />
    public ReturnHistoryPage SearchReturns(ReturnHistorySearch search)
    {
        ArgumentNullException.ThrowIfNull(search);
        var predicates = new List<string>();
        var bindings = new List<Action<sqlite3_stmt, int>>();
        // The binding is appended before the text is rewritten, so every "@" becomes "?N" where N
        // is that binding's 1-based position; with two earlier bindings, "d.user_uid = @" becomes
        // "d.user_uid = ?3". A predicate with several "@" marks, like the number search, reuses
        // the one bound value for each.
        void Add(string predicate, Action<sqlite3_stmt, int> bind)
        {
            bindings.Add(bind);
            predicates.Add(predicate.Replace("@", "?" + bindings.Count.ToString(), StringComparison.Ordinal));
        }
        // Adds one binding per value and returns their placeholders, for example "?4,?5" after
        // three earlier bindings. The returned text can appear twice in one predicate because a
        // numbered SQLite parameter may repeat.
        string InList<T>(IEnumerable<T> values, Action<sqlite3_stmt, int, T> bindValue)
        {
            var placeholders = new List<string>();
            foreach (T value in values)
            {
                bindings.Add((s, i) => bindValue(s, i, value));
                placeholders.Add("?" + bindings.Count);
            }
            return string.Join(",", placeholders);
        }
        // Filters run in SQL; only the requested page's rows are materialised.
        if (search.CustomerUid is { } customer)
        {
            Add("d.customer_uid = @", (s, i) => SecurityRowStamp.BindUid(s, i, customer));
        }
        // This and the single customer filter can both apply and are ANDed; Distinct drops
        // repeated uids from the placeholder list.
        if (search.CustomerUids is { Count: > 0 } customers)
        {
            predicates.Add("d.customer_uid IN (" + InList(customers.Distinct(), SecurityRowStamp.BindUid) + ")");
        }
        if (search.UserUid is { } user)
        {
            Add("d.user_uid = @", (s, i) => SecurityRowStamp.BindUid(s, i, user));
        }
        if (search.UserUids is { Count: > 0 } users)
        {
            predicates.Add("d.user_uid IN (" + InList(users.Distinct(), SecurityRowStamp.BindUid) + ")");
        }
        if (search.FromBusinessDay is { } from)
        {
            Add("d.business_day >= @", (s, i) => raw.sqlite3_bind_int(s, i, from.DayNumber));
        }
        if (search.ToBusinessDay is { } to)
        {
            Add("d.business_day <= @", (s, i) => raw.sqlite3_bind_int(s, i, to.DayNumber));
        }
        // A null or whitespace-only number adds no filter; otherwise the trimmed text is matched
        // as a case-insensitive substring of the return number or the sale number. instr treats
        // the text literally, so "%" or "_" in it match only themselves.
        string number = (search.Number ?? string.Empty).Trim();
        if (number.Length > 0)
        {
            Add("(instr(lower(d.business_number),lower(@)) > 0 OR instr(lower(d.sale_number),lower(@)) > 0)",
                (s, i) => raw.sqlite3_bind_text(s, i, number));
        }
        if (!string.IsNullOrEmpty(search.Reason))
        {
            // exact reason only, on header OR any line (the reason facet is distinct-matched, so LIKE
            // wildcards in the value would broaden the match set)
            Add("(d.reason = @ OR EXISTS (SELECT 1 FROM return_line l WHERE l.return_uid=d.uid AND l.reason=@))",
                (s, i) => raw.sqlite3_bind_text(s, i, search.Reason));
        }
        // Empty entries are dropped and duplicates removed by ordinal comparison before the IN
        // list is built; a list holding only empty strings adds no filter.
        string[] reasons = (search.Reasons ?? []).Where(reason => !string.IsNullOrEmpty(reason))
            .Distinct(StringComparer.Ordinal).ToArray();
        if (reasons.Length > 0)
        {
            string exactReasons = InList(reasons, (s, i, reason) => raw.sqlite3_bind_text(s, i, reason));
            predicates.Add("(d.reason IN (" + exactReasons + ") OR EXISTS (SELECT 1 FROM return_line l " +
                "WHERE l.return_uid=d.uid AND l.reason IN (" + exactReasons + ")))");
        }
        // Only Exchange is tested for; any other outcome value selects returns without an exchange
        // link.
        if (search.Outcome is { } exact)
        {
            predicates.Add(exact == ReturnOutcomeKind.Exchange
                ? "x.sale_uid IS NOT NULL" : "x.sale_uid IS NULL");
        }
        ReturnOutcomeKind[] outcomes = (search.Outcomes ?? []).Distinct().ToArray();
        // A single distinct outcome becomes a filter; more than one distinct outcome adds none.
        // This predicate is ANDed with the one from Outcome when both are set.
        if (outcomes.Length == 1)
        {
            predicates.Add(outcomes[0] == ReturnOutcomeKind.Exchange
                ? "x.sale_uid IS NOT NULL" : "x.sale_uid IS NULL");
        }
        // As with outcomes, only a single distinct receipt kind filters: Without selects returns
        // taken without an invoice, any other value those with one.
        ReturnReceiptKind[] receipts = (search.Receipts ?? []).Distinct().ToArray();
        if (receipts.Length == 1)
        {
            predicates.Add(receipts[0] == ReturnReceiptKind.Without
                ? "d.is_without_invoice = 1" : "d.is_without_invoice = 0");
        }
        ReturnStatusKind[] statuses = (search.Statuses ?? []).Distinct().ToArray();
        // Standing means neither voided nor replaced; Replaced checks only the correction, so a
        // return that was replaced and also voided still matches it; every other status value
        // tests the void. The chosen statuses are ORed together.
        if (statuses.Length > 0 && statuses.Length < 3)
        {
            // status comes from the correction and void joins; all three statuses means no filter
            predicates.Add("(" + string.Join(" OR ", statuses.Select(status => status switch
            {
                ReturnStatusKind.Standing => "(rv.uid IS NULL AND rc_by.replacement_return_uid IS NULL)",
                ReturnStatusKind.Replaced => "rc_by.replacement_return_uid IS NOT NULL",
                _ => "rv.uid IS NOT NULL",
            })) + ")");
        }
        // All predicates are ANDed; with none, both queries read every return document.
        string where = predicates.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", predicates);
        string direction = search.Descending ? " DESC" : " ASC";
        // Ties on the primary key fall through occurred_at_utc, series_number and device_ordinal
        // in the same direction, fixing the order so that LIMIT and OFFSET pages neither repeat
        // nor skip rows. When sorting by time the second key repeats the first harmlessly.
        string primary = search.SortByValue ? "d.total_e4" : "d.occurred_at_utc";
        string order = primary + direction + ", d.occurred_at_utc" + direction +
            ", d.series_number" + direction + ", d.device_ordinal" + direction;
        // A limit of 0 becomes 1 and 10000 becomes 500, and a negative offset becomes 0; both are
        // formatted into the SQL text rather than bound.
        int limit = Math.Clamp(search.Limit, 1, 500), offset = Math.Max(0, search.Offset);
        return writer.Read(connection =>
        {
            // The total counts every match across all pages, using the same joins and WHERE text
            // as the page query so both see the same set.
            int total = CatalogRead.Many(connection,
                "SELECT count(*) FROM return_document d LEFT JOIN exchange_link x ON x.return_uid = d.uid " +
                "LEFT JOIN sale s ON s.uid = x.sale_uid " +
                "LEFT JOIN return_correction rc_by ON rc_by.replaces_return_uid = d.uid " +
                "LEFT JOIN return_document rb ON rb.uid = rc_by.replacement_return_uid " +
                "LEFT JOIN return_correction rc_of ON rc_of.replacement_return_uid = d.uid " +
                "LEFT JOIN return_void rv ON rv.return_uid = d.uid" + where,
                statement =>
                {
                    // The same binding list is replayed on each statement; index i binds
                    // placeholder ?(i+1), matching the numbers Add and InList wrote.
                    for (int i = 0; i < bindings.Count; i++)
                    {
                        bindings[i](statement, i + 1);
                    }
                },
                statement => raw.sqlite3_column_int(statement, 0)).Single();
            var page = CatalogRead.Many(connection,
                "SELECT " + HistoryColumns +
                HistoryFrom + where + FormattableString.Invariant($" ORDER BY {order} LIMIT {limit} OFFSET {offset};"),
                statement =>
                {
                    for (int i = 0; i < bindings.Count; i++)
                    {
                        bindings[i](statement, i + 1);
                    }
                }, statement => HistoryRow(statement));
            // One IN query fetches settlements for the whole page instead of one query per row.
            var settlements = HistorySettlements(connection, [.. page.Select(row => row.Uid)]);
            // Each row is copied with its settlements, or with an empty list when the return has
            // none.
            return new ReturnHistoryPage(
                [.. page.Select(row => row with
                {
                    Settlement = settlements.TryGetValue(row.Uid, out IReadOnlyList<ReturnSettlement>? value)
                        ? value : Array.Empty<ReturnSettlement>(),
                })], total);
        });
    }
    /// <summary>
    /// Lists distinct non-empty reasons in sort order. A document's header reason counts only when
    /// none of its lines has a reason; otherwise its line reasons count. A null user or day is
    /// bound as SQL NULL, which makes "?1 IS NULL" true and switches that filter off.
    /// </summary>
    public IReadOnlyList<string> ReturnReasons(Guid? userUid, DateOnly? fromBusinessDay) =>
        writer.Read(connection => CatalogRead.Many(connection,
            // header reasons of documents without line reasons, plus every line reason,
            // among the documents that pass the user and business-day filters
            "WITH visible AS (SELECT uid,reason FROM return_document WHERE\n" +
            "  (?1 IS NULL OR user_uid=?1) AND (?2 IS NULL OR business_day>=?2))\n" +
            "SELECT v.reason FROM visible v WHERE v.reason<>''\n" +
            "  AND NOT EXISTS (SELECT 1 FROM return_line l WHERE l.return_uid=v.uid AND l.reason<>'')\n" +
            "UNION SELECT l.reason FROM return_line l\n" +
            "  JOIN visible v ON v.uid=l.return_uid WHERE l.reason<>'' ORDER BY 1;",
            s =>
            {
                // Both parameters are bound on every call, to a value or explicitly to NULL,
                // because the SQL tests each one for NULL.
                if (userUid is { } u)
                {
                    SecurityRowStamp.BindUid(s, 1, u);
                }
                else
                {
                    raw.sqlite3_bind_null(s, 1);
                }
                if (fromBusinessDay is { } d)
                {
                    raw.sqlite3_bind_int(s, 2, d.DayNumber);
                }
                else
                {
                    raw.sqlite3_bind_null(s, 2);
                }
            },
            s => raw.sqlite3_column_text(s, 0).utf8_to_string()));
    public ReturnHistoryDetail? ReturnDetail(Guid uid) =>
        writer.Read(connection =>
        {
            // Returns null when the uid has no return document; otherwise assembles the header
            // row, the document with its lines, per-line serial numbers, the original sale's
            // balance, the stock movements and any replacement sale lines, all on one connection.
            var page = CatalogRead.Many(connection,
                "SELECT " + HistoryColumns +
                HistoryFrom + " WHERE d.uid=?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, uid),
                HistoryRow);
            if (page.Count == 0)
            {
                return null;
            }

            // The single-return settlement query replaces the empty list HistoryRow puts in.
            ReturnHistoryRow header = page[0] with
            {
                Settlement = HistorySettlement(connection, uid),
            };
            // Taking [0] relies on the header query above having found this uid in the same table.
            ReturnDocument document = ReadDocuments(connection,
                "SELECT uid, business_number, sale_uid, sale_number, customer_uid, customer_name, reason, " +
                "goods_e4, tax_e4, settled_to_khata_e4, refunded_e4, occurred_at_utc, is_without_invoice, " +
                "tax_treatment, client_key FROM return_document WHERE uid=?1;",
                s => SecurityRowStamp.BindUid(s, 1, uid))[0];
            // Serial and second IMEI come from the sale line each return line points at; a return
            // line without a matching sale line gets empty strings.
            var lineSerialRows = CatalogRead.Many(connection,
                "SELECT l.uid, COALESCE(s.serial_no,''), COALESCE(s.imei2,'') " +
                "FROM return_line l LEFT JOIN sale_line s ON s.uid=l.sale_line_uid WHERE l.return_uid=?1;",
                s => SecurityRowStamp.BindUid(s, 1, uid), s => (Uid: Uid(s, 0), Serial: Text(s, 1), Imei2: Text(s, 2)));
            // ToDictionary throws on a repeated line uid and the indexer below throws on a missing
            // one; both queries select return_line by the same return uid, so each document line
            // has an entry.
            var serialByLine = lineSerialRows.ToDictionary(row => row.Uid);
            ReturnHistoryLine[] lines = [.. document.Lines.Select(line => new ReturnHistoryLine(line,
                serialByLine[line.Uid].Serial, serialByLine[line.Uid].Imei2))];
            ReturnOriginalBalance? original = null;
            // A return without an invoice, or with no sale, has no original balance.
            if (!header.WithoutInvoice && header.SaleUid != Guid.Empty)
            {
                // Reads the sale total, the total of its live returns, and what is still
                // returnable: zero when the sale has a void record, else line gross minus live
                // returns, floored at zero. Lines summing to 1000000 scaled units with live
                // returns of 300000 leave 700000; returns of 1200000 leave 0. The live returns
                // include this return when it is itself live.
                IReadOnlyList<ReturnOriginalBalance> loadedSale = CatalogRead.Many(connection,
                    "SELECT s.total_e4," +
                    "COALESCE((SELECT sum(r.total_e4) FROM return_document r WHERE r.sale_uid=s.uid " +
                    "AND " + ReturnStanding.Live("r.uid") + "),0)," +
                    "CASE WHEN EXISTS (SELECT 1 FROM void_record v WHERE v.sale_uid=s.uid) THEN 0 ELSE " +
                    "max(0, COALESCE((SELECT sum(l.gross_e4) FROM sale_line l WHERE l.sale_uid=s.uid),0)" +
                    " - COALESCE((SELECT sum(r.total_e4) FROM return_document r WHERE r.sale_uid=s.uid " +
                    "AND " + ReturnStanding.Live("r.uid") + "),0)) END " +
                    "FROM sale s WHERE s.uid=?1;",
                    statement => SecurityRowStamp.BindUid(statement, 1, header.SaleUid),
                    statement => new ReturnOriginalBalance(Amount(statement, 0), Amount(statement, 1),
                        Amount(statement, 2)));
                // An unknown sale uid leaves the balance null.
                original = loadedSale.Count == 0 ? null : loadedSale[0];
            }
            // Picks ledger rows sourced from this return with source_type 3, in time then device
            // order. Each row's product name comes from this return's lowest-numbered line for the
            // same product, or is empty when none matches.
            IReadOnlyList<ReturnHistoryMovement> movements = CatalogRead.Many(connection,
                "SELECT COALESCE((SELECT l.product_name FROM return_line l WHERE l.return_uid=k.source_uid" +
                "  AND l.product_uid=k.product_uid ORDER BY l.line_no LIMIT 1),''),\n" +
                "  k.location_uid,k.qty_delta_e6,k.occurred_at_utc FROM stock_ledger k" +
                "  WHERE k.source_type=3 AND k.source_uid=?1 ORDER BY k.occurred_at_utc,k.device_ordinal;",
                statement => SecurityRowStamp.BindUid(statement, 1, uid),
                statement => new ReturnHistoryMovement(Text(statement, 0), Uid(statement, 1),
                    raw.sqlite3_column_int64(statement, 2),
                    SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 3))));
            // Without a replacement sale the list is empty and no query runs; otherwise the sale's
            // lines are read in line order.
            IReadOnlyList<ReturnReplacementLine> replacement = header.ReplacementSaleUid == Guid.Empty
                ? Array.Empty<ReturnReplacementLine>()
                : CatalogRead.Many(connection,
                    "SELECT product_name,unit_name,unit_precision,qty_e6,unit_price_e4,gross_e4,serial_no," +
                    PackLineReads.RebuildFactor("sale_line") + "," +
                    PackLineReads.RootBaseCode("sale_line") + "," +
                    PackLineReads.RootBasePlaces("sale_line") +
                    " FROM sale_line WHERE sale_uid=?1 ORDER BY line_no;",
                    statement => SecurityRowStamp.BindUid(statement, 1, header.ReplacementSaleUid),
                    statement =>
                    {
                        // A factor above 1 marks a pack line: its unit is rebuilt from the stored
                        // unit, precision, factor and root base unit, and the last constructor
                        // argument records it as a pack line. Other lines use the injected unit
                        // factory.
                        long replacementFactor = raw.sqlite3_column_int64(statement, 7);
                        return new ReturnReplacementLine(Text(statement, 0),
                            Quantity.FromScaledUnits(raw.sqlite3_column_int64(statement, 3),
                                replacementFactor > 1 ? PackLineReads.Rebuild(Text(statement, 1),
                                    raw.sqlite3_column_int(statement, 2),
                                    replacementFactor, Text(statement, 8),
                                    raw.sqlite3_column_int(statement, 9))
                                    : units(Text(statement, 1), raw.sqlite3_column_int(statement, 2))),
                            Amount(statement, 4), Amount(statement, 5), Text(statement, 6),
                            replacementFactor > 1);
                    });
            return new ReturnHistoryDetail(header, document, lines, original, movements, replacement);
        });

    /// <summary>
    /// Reads HistoryColumns by position. A NULL exchange sale (18) means a refund with Guid.Empty
    /// as sale; NULL replacement, replaced and void uids become Guid.Empty. The void time is
    /// checked against the void uid (25) because column 27 is COALESCEd and never NULL; without a
    /// void it reads as default. Settlements start empty and callers fill them.
    /// </summary>
    private ReturnHistoryRow HistoryRow(sqlite3_stmt s) =>
        new(Uid(s, 0), Text(s, 1), Uid(s, 2), Text(s, 3), Uid(s, 4), Text(s, 5), Text(s, 6),
            Amount(s, 7), Amount(s, 8), SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(s, 9)),
            DateOnly.FromDayNumber(raw.sqlite3_column_int(s, 10)), Uid(s, 11), Uid(s, 12), Uid(s, 13),
            Uid(s, 14), Uid(s, 15), Text(s, 16), raw.sqlite3_column_int(s, 17) == 1,
            raw.sqlite3_column_type(s, 18) == raw.SQLITE_NULL
                ? ReturnOutcomeKind.Refund : ReturnOutcomeKind.Exchange,
            raw.sqlite3_column_type(s, 18) == raw.SQLITE_NULL ? Guid.Empty : Uid(s, 18),
            Text(s, 19), Amount(s, 20), Array.Empty<ReturnSettlement>(),
            raw.sqlite3_column_type(s, 21) == raw.SQLITE_NULL ? Guid.Empty : Uid(s, 21), Text(s, 22),
            raw.sqlite3_column_type(s, 23) == raw.SQLITE_NULL ? Guid.Empty : Uid(s, 23), Text(s, 24),
            raw.sqlite3_column_type(s, 25) == raw.SQLITE_NULL ? Guid.Empty : Uid(s, 25), Text(s, 26),
            raw.sqlite3_column_type(s, 25) == raw.SQLITE_NULL ? default : SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(s, 27)),
            raw.sqlite3_column_type(s, 28) == raw.SQLITE_NULL ? Guid.Empty : Uid(s, 28));

    /// <summary>
    /// Settlements of one return in line order, without the return uid column the batched query
    /// adds.
    /// </summary>
    private IReadOnlyList<ReturnSettlement> HistorySettlement(
        DatastoreConnection connection, Guid uid) =>
        CatalogRead.Many(
            connection,
            "SELECT uid,line_no,method_uid,method_name,method_class,amount_e4,reference " +
            "FROM return_settlement WHERE return_uid=?1 ORDER BY line_no;",
            statement => SecurityRowStamp.BindUid(statement, 1, uid),
            statement => new ReturnSettlement(Uid(statement, 0), raw.sqlite3_column_int(statement, 1),
                Uid(statement, 2), Text(statement, 3),
                (PaymentBehaviourClass)raw.sqlite3_column_int(statement, 4), Amount(statement, 5),
                Text(statement, 6)));

    /// <summary>
    /// Converts a stored scaled integer into money in the business currency.
    /// </summary>
    private Money Amount(sqlite3_stmt s, int column) =>
        Money.FromScaledUnits(raw.sqlite3_column_int64(s, column), businessCurrency);
    /// <summary>
    /// A NULL text column reads as an empty string.
    /// </summary>
    private static string Text(sqlite3_stmt s, int column) => raw.sqlite3_column_text(s, column).utf8_to_string() ?? string.Empty;
    /// <summary>A uid column; one the writer left empty (no customer, no approver) reads as <see cref="Guid.Empty"/>.</summary>
    private static Guid Uid(sqlite3_stmt s, int column) => CatalogRead.NullableUid(s, column) ?? Guid.Empty;
}

using System.Collections.Generic;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Recovery;

/// <summary>One finalised sale with its business number and effective UTC
/// occurrence, for the cross-restart printed-history recovery.</summary>
/// <param name="DocumentUid">The sale's local identity.</param>
/// <param name="BusinessNumber">The business sale number.</param>
/// <param name="OccurredAtEffectiveUtc">The effective UTC occurrence.</param>
public sealed record UnprintedSale(
    System.Guid DocumentUid,
    string BusinessNumber,
    System.DateTimeOffset OccurredAtEffectiveUtc);

/// <summary>The bounded output of one unprinted-sale scan: the page (at most
/// <see cref="UnprintedSaleScan.Limit"/> rows, occurrence-ordered) and whether
/// the page was full - more qualifying rows exist below it, so the caller
/// reports a truncated page rather than imply the list is complete.</summary>
/// <param name="Sales">The occurrence-ordered page of unprinted sales.</param>
/// <param name="MoreThanReported">True when the page hit its row bound; the
/// caller must report a truncated page, never a complete list.</param>
public readonly record struct UnprintedSaleScanResult(
    IReadOnlyList<UnprintedSale> Sales,
    bool MoreThanReported)
{
    /// <summary>No resolved anchor, so no trusted bound to scan from.</summary>
    public static UnprintedSaleScanResult Empty { get; }
        = new(System.Array.Empty<UnprintedSale>(), false);
}

/// <summary>The bounded scan behind the cross-restart printed-history recovery
/// finding: finalised sales with no print history, oldest first, from
/// trusted local facts only - a single range of sales whose occurrence is at or
/// after a caller-resolved anchor, each checked for a print-history row in the
/// same read.</summary>
public static class UnprintedSaleScan
{
    /// <summary>The maximum unprinted sales one scan reports.</summary>
    public const int Limit = 50;

    // Finalised sales (status 0) at or after the anchor with no print job at
    // all, in occurrence order; one row past the bound tells the caller the
    // page is truncated.
    private const string Sql =
        "SELECT uid, business_number, occurred_at_utc\n" +
        "FROM sale\n" +
        "WHERE occurred_at_utc >= ?1\n" +
        "  AND status = 0\n" +
        "  AND NOT EXISTS (SELECT 1 FROM print_job WHERE print_job.document_uid = sale.uid)\n" +
        "ORDER BY occurred_at_utc\n" +
        "LIMIT ?2;";

    /// <summary>Reads at most <see cref="Limit"/> unprinted sales at or after an
    /// anchor, in occurrence order, from one snapshot on the short read path.
    /// The scan is a single bounded range over <c>occurred_at_utc &gt;= anchor</c>
    /// with the print-history probe inside it, never a whole-history scan and
    /// never a per-day loop - the caller resolves the anchor from the verified
    /// snapshot and switches days only on operator intent. Any print
    /// row counts as printed history here, whether or not it is synced.
    /// The same anchor on a backdated original day finds bills printed only in
    /// a later session, because the probe spans the whole history.</summary>
    /// <param name="connection">The authority datastore connection.</param>
    /// <param name="sinceEffectiveUtc">The trusted anchor: the effective UTC
    /// instant below which nothing is examined, or <c>null</c> when no anchor
    /// is trusted, which yields an empty result rather than a whole-history
    /// scan.</param>
    /// <returns>The occurrence-ordered page and whether more rows qualified
    /// below the page bound.</returns>
    public static UnprintedSaleScanResult Read(
        TalroVia.Persistence.Engine.DatastoreConnection connection,
        System.DateTimeOffset? sinceEffectiveUtc)
    {
        System.ArgumentNullException.ThrowIfNull(connection);
        // A null anchor returns the empty page at once, so no statement is prepared and no row is
        // read.
        if (sinceEffectiveUtc is not { } since)
        {
            return UnprintedSaleScanResult.Empty;
        }

        var statement = TalroVia.Persistence.Engine.SqliteCall.PrepareForRead(
            connection.Handle, Sql);
        try
        {
            // The bound instant loses anything below a millisecond before scaling, so
            // 12:00:00.0007 binds as 12:00:00.000 times 1000 and the scan starts slightly earlier
            // than the exact anchor.
            raw.sqlite3_bind_int64(statement, 1, ToEpochMicroseconds(since));
            // One row past the bound is asked for, 51 for a limit of 50, so a full page can be
            // told apart from a page that merely happens to hold exactly fifty rows.
            raw.sqlite3_bind_int(statement, 2, Limit + 1);
            var sales = new List<UnprintedSale>();
            while (TalroVia.Persistence.Engine.SqliteCall.Step(statement, connection.Handle))
            {
                // The fifty-first row is never read into the list; its arrival alone marks the
                // page truncated, and the returned list holds exactly fifty sales.
                if (sales.Count == Limit)
                {
                    return new UnprintedSaleScanResult(sales, true);
                }
                var uid = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0));
                var businessNumber = raw.sqlite3_column_text(statement, 1).utf8_to_string();
                var occurredAtUtc = FromEpochMicroseconds(raw.sqlite3_column_int64(statement, 2));
                sales.Add(new UnprintedSale(uid, businessNumber, occurredAtUtc));
            }
            // Reaching the end of the rows before the extra one means every qualifying sale is in
            // the list, including when there are none.
            return new UnprintedSaleScanResult(sales, false);
        }
        finally
        {
            // The statement is finalised on every path, including the early truncated return and
            // any exception raised by a step or a column read.
            raw.sqlite3_finalize(statement);
        }
    }

    private static long ToEpochMicroseconds(System.DateTimeOffset instant)
        => instant.ToUnixTimeMilliseconds() * 1000L;

    /// <summary>
    /// Integer division drops the sub-millisecond part, so 1700000000123456 microseconds reads back
    /// as 1700000000123 milliseconds; a round trip through these two helpers never gains precision.
    /// </summary>
    private static System.DateTimeOffset FromEpochMicroseconds(long microseconds)
        => System.DateTimeOffset.FromUnixTimeMilliseconds(microseconds / 1000L);
}

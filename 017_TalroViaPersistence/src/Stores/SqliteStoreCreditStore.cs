/*
 * Reads a customer's store-credit state from SQLite: the redeemable and expired balance with the
 * soonest expiry, recent history, the first issue entry for a document number, and one voucher's
 * remaining amount. Every query runs inside a DatastoreWriter.Read callback. Amounts come back as
 * scaled integers and become Money in the store's single currency. Timestamps are Unix
 * microseconds, converted through FromMicros. The balance split itself is done by
 * StoreCreditRows.SplitOn, which is given either the injected clock's time or the database's own
 * current time.
 */
namespace TalroVia.Persistence.Stores;

using System;
using System.Collections.Generic;
using TalroVia.Application.Customers;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Sales;
using SQLitePCL;

/// <summary>
/// The persisted store-credit ledger. Credit movements are rows on <c>store_credit_entry</c> and vouchers are rows
/// on <c>store_credit_issue</c>; an outstanding voucher is the issued amount less every credit entry that names it
/// as its source (<c>applies_to_uid</c>). Redeemable balance and expiry always compute fresh from those rows.
/// </summary>
[EditionFeature(Feature.StoreCredit)]
public sealed class SqliteStoreCreditStore : IStoreCreditStore
{
    private readonly DatastoreWriter writer;
    private readonly Currency currency;
    /// <summary>
    /// Optional; when supplied, every balance split is computed at the clock's effective instant
    /// instead of the database's time at the moment of the call.
    /// </summary>
    private readonly IClock? clock;

    public SqliteStoreCreditStore(DatastoreWriter writer, Currency currency, IClock? clock = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
        this.clock = clock;
    }

    /// <summary>
    /// Takes one full breakdown read and keeps only the redeemable part, discarding the expired
    /// amount and the expiry.
    /// </summary>
    public Money BalanceOf(Guid customerUid) => BreakdownOf(customerUid).Redeemable;

    public StoreCreditBalance BreakdownOf(Guid customerUid)
    {
        // An empty customer id returns zero balances and no expiry without opening a read.
        if (customerUid == Guid.Empty)
        {
            return new StoreCreditBalance(Money.Zero(currency), Money.Zero(currency), null);
        }

        // With a clock supplied, "now" comes from it; otherwise it is read from the database.
        var fixedNow = this.clock is null ? (long?)null : StoreCreditRows.Micros(this.clock.Effective);
        // The fallback runs inside the callback so that the wall-clock query uses the same
        // connection as the split.
        var split = this.writer.Read(connection => StoreCreditRows.SplitOn(
            connection,
            customerUid,
            fixedNow ?? WallClockMicros(connection)));

        // Negative totals are clamped to zero, so a split of -2500 scaled units reports a zero
        // balance rather than a negative one.
        var redeemable = Money.FromScaledUnits(Math.Max(0L, split.Redeemable), this.currency);
        var expired = Money.FromScaledUnits(Math.Max(0L, split.Expired), this.currency);
        var soonest = split.SoonestExpiryMicros is { } micros ? FromMicros(micros) : (DateTimeOffset?)null;
        return new StoreCreditBalance(redeemable, expired, soonest);
    }

    /// <summary>
    /// The limit is clamped to 1..500 before being formatted into the SQL, so 0 becomes 1 and 10000
    /// becomes 500. Rows with direction 4 are left out, and the newest come first.
    /// </summary>
    public IReadOnlyList<StoreCreditEntry> History(Guid customerUid, int limit) =>
        this.writer.Read(connection => CatalogRead.Many(
            connection,
            FormattableString.Invariant($"""
SELECT uid, customer_uid, direction, amount_e4, document_number, occurred_at_utc, expires_at
  FROM store_credit_entry
 WHERE customer_uid = ?1 AND direction <> 4
 ORDER BY occurred_at_utc DESC
 LIMIT {Math.Clamp(limit, 1, 500)};
"""),
            statement =>
            {
                // The id is bound as a 16-byte blob in the Uuid7Storage layout, because the uid
                // columns are compared as blobs.
                var buffer = new byte[16];
                Uuid7Storage.WriteBytes(customerUid, buffer);
                SQLitePCL.raw.sqlite3_bind_blob(statement, 1, buffer);
            },
            statement => new StoreCreditEntry(
                Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 1)),
                (StoreCreditDirection)SQLitePCL.raw.sqlite3_column_int(statement, 2),
                Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 3), this.currency),
                SQLitePCL.raw.sqlite3_column_text(statement, 4).utf8_to_string() ?? string.Empty,
                FromMicros(SQLitePCL.raw.sqlite3_column_int64(statement, 5)),
                SQLitePCL.raw.sqlite3_column_type(statement, 6) == SQLitePCL.raw.SQLITE_NULL
                    ? null
                    : FromMicros(SQLitePCL.raw.sqlite3_column_int64(statement, 6)))));

    /// <summary>
    /// A null number throws, and an empty one returns null without a query. Only direction-1 rows
    /// match, and if several share the number, the earliest by occurred_at_utc wins.
    /// </summary>
    public StoreCreditEntry? FindIssued(string documentNumber)
    {
        ArgumentNullException.ThrowIfNull(documentNumber);
        if (documentNumber.Length == 0)
        {
            return null;
        }

        // The braces interpolate the constant 1 into the SQL text, while the document number stays
        // a bound parameter.
        var found = this.writer.Read(connection => CatalogRead.Many(
            connection,
            FormattableString.Invariant($"""
SELECT uid, customer_uid, direction, amount_e4, document_number, occurred_at_utc, expires_at
  FROM store_credit_entry
 WHERE direction = {1} AND document_number = ?1
 ORDER BY occurred_at_utc ASC
 LIMIT 1;
"""),
            statement => SQLitePCL.raw.sqlite3_bind_text(statement, 1, documentNumber),
            statement => new StoreCreditEntry(
                Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 1)),
                (StoreCreditDirection)SQLitePCL.raw.sqlite3_column_int(statement, 2),
                Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 3), this.currency),
                SQLitePCL.raw.sqlite3_column_text(statement, 4).utf8_to_string() ?? string.Empty,
                FromMicros(SQLitePCL.raw.sqlite3_column_int64(statement, 5)),
                SQLitePCL.raw.sqlite3_column_type(statement, 6) == SQLitePCL.raw.SQLITE_NULL
                    ? null
                    : FromMicros(SQLitePCL.raw.sqlite3_column_int64(statement, 6)))));
        return found.Count == 0 ? null : found[0];
    }

    public StoreCreditVoucherBalance? VoucherOf(Guid issueUid)
    {
        // Remaining equals the issued amount less all direction 2 and 3 entries whose
        // applies_to_uid names this voucher; COALESCE makes a voucher with no such entries keep
        // its full amount. For example, 100000 less 30000 and 20000 leaves 50000, and a result
        // below zero is reported as zero.
        var found = this.writer.Read(connection => CatalogRead.Many(
            connection,
            """
SELECT i.uid, i.customer_uid, i.document_number, i.amount_e4, i.expires_at,
       i.amount_e4 - COALESCE((SELECT sum(r.amount_e4)
                                 FROM store_credit_entry r
                                WHERE r.direction IN (2, 3) AND r.applies_to_uid = i.uid), 0)
  FROM store_credit_issue i
 WHERE i.uid = ?1;
""",
            statement =>
            {
                var buffer = new byte[16];
                Uuid7Storage.WriteBytes(issueUid, buffer);
                SQLitePCL.raw.sqlite3_bind_blob(statement, 1, buffer);
            },
            statement => new StoreCreditVoucherBalance(
                Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 1)),
                SQLitePCL.raw.sqlite3_column_text(statement, 2).utf8_to_string() ?? string.Empty,
                Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 3), this.currency),
                Money.FromScaledUnits(Math.Max(0L, SQLitePCL.raw.sqlite3_column_int64(statement, 5)), this.currency),
                SQLitePCL.raw.sqlite3_column_type(statement, 4) == SQLitePCL.raw.SQLITE_NULL
                    ? null
                    : FromMicros(SQLitePCL.raw.sqlite3_column_int64(statement, 4)))));
        // Null when no issue row has this uid.
        return found.Count == 0 ? null : found[0];
    }

    internal static long WallClockMicros(DatastoreConnection connection)
    {
        // strftime gives whole seconds, so the result has no sub-second part: N seconds becomes N
        // × 1,000,000 microseconds.
        var statement = SqliteCall.PrepareForRead(connection.Handle, "SELECT CAST(strftime('%s', 'now') AS INTEGER) * 1000000;");
        try
        {
            // If the statement yields no row, the time falls back to 0.
            return SqliteCall.Step(statement, connection.Handle) ? SQLitePCL.raw.sqlite3_column_int64(statement, 0) : 0L;
        }
        finally
        {
            // Finalizing in finally releases the prepared statement even when stepping throws.
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Integer division drops the sub-millisecond digits, so 1,234,567 microseconds becomes 1,234
    /// milliseconds.
    /// </summary>
    internal static DateTimeOffset FromMicros(long micros) =>
        DateTimeOffset.FromUnixTimeMilliseconds(micros / 1000);
}

namespace TalroVia.Persistence.Sales;

using System;
using System.Collections.Generic;
using SQLitePCL;
using TalroVia.Application.Customers;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;

/// <summary>A STORE CREDIT balance split into what may still be REDEEMED and what has EXPIRED, with the soonest expiry.</summary>
[EditionFeature(Feature.StoreCredit)]
internal readonly record struct StoreCreditSplit(long Redeemable, long Expired, long? SoonestExpiryMicros)
{
    /// <summary>The whole balance — the two halves added back together.</summary>
    public long Total => Redeemable + Expired;
}

/// <summary>One store credit issue: its amount, what is left of it, when it expires and when it was issued.</summary>
[EditionFeature(Feature.StoreCredit)]
internal readonly record struct CreditIssue(Guid Uid, long Amount, long Left, long? ExpiresAtMicros, long OccurredAtMicros);

/// <summary>
/// The store-credit ledger's rows: a customer's vouchers (<c>store_credit_issue</c>) with what
/// is left of each after the redemptions and revocations that name it (<c>applies_to_uid</c>),
/// the split of that into redeemable and expired, the allocation of a tender across vouchers,
/// and the entry row a write appends.
/// </summary>
[EditionFeature(Feature.StoreCredit)]
internal static class StoreCreditRows
{
    private const int Issued = (int)StoreCreditDirection.Issued;
    private const int Redeemed = (int)StoreCreditDirection.Redeemed;
    private const int Revoked = (int)StoreCreditDirection.Revoked;

    private const string IssuesSql = """
        SELECT i.uid, i.amount_e4,
               i.amount_e4 - COALESCE((SELECT sum(r.amount_e4) FROM store_credit_entry r
                                        WHERE r.direction IN (?2, ?3) AND r.applies_to_uid = i.uid), 0),
               i.expires_at, i.occurred_at_utc
          FROM store_credit_issue i
         WHERE i.customer_uid = ?1
         ORDER BY i.occurred_at_utc, i.uid;
        """;

    /// <summary>The ledger's instant scale: microseconds since the Unix epoch.</summary>
    internal static long Micros(DateTimeOffset instant) =>
        (instant.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks) / 10L;

    /// <summary>
    /// Every voucher issued to the customer, oldest first, with what is left of it;
    /// <paramref name="left"/> is the sum of what is left across them.
    /// </summary>
    internal static IReadOnlyList<CreditIssue> IssuesOn(DatastoreConnection connection, Guid customerUid, out long left)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var issues = CatalogRead.Many(connection, IssuesSql,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, customerUid);
                raw.sqlite3_bind_int(statement, 2, Redeemed);
                raw.sqlite3_bind_int(statement, 3, Revoked);
            },
            statement => new CreditIssue(
                TalroVia.Core.Identity.Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                raw.sqlite3_column_int64(statement, 1),
                Math.Max(0L, raw.sqlite3_column_int64(statement, 2)),
                raw.sqlite3_column_type(statement, 3) == raw.SQLITE_NULL ? null : raw.sqlite3_column_int64(statement, 3),
                raw.sqlite3_column_int64(statement, 4)));
        left = 0;
        foreach (var issue in issues)
        {
            left += issue.Left;
        }

        return issues;
    }

    /// <summary>
    /// The customer's credit split at <paramref name="nowMicros"/>: what is left on vouchers not
    /// yet expired, what is left on expired ones, and the soonest expiry still ahead.
    /// </summary>
    internal static StoreCreditSplit SplitOn(DatastoreConnection connection, Guid customerUid, long nowMicros)
    {
        long redeemable = 0, expired = 0;
        long? soonest = null;
        foreach (var issue in IssuesOn(connection, customerUid, out _))
        {
            if (issue.Left <= 0)
            {
                continue;
            }

            if (issue.ExpiresAtMicros is { } expires && expires <= nowMicros)
            {
                expired += issue.Left;
                continue;
            }

            redeemable += issue.Left;
            if (issue.ExpiresAtMicros is { } ahead && (soonest is null || ahead < soonest))
            {
                soonest = ahead;
            }
        }

        return new StoreCreditSplit(redeemable, expired, soonest);
    }

    /// <summary>
    /// Takes <paramref name="amountScaled"/> from the named vouchers in the order given, or,
    /// when none is named, from the customer's live vouchers soonest expiry first. Expired
    /// vouchers give nothing. Null when what is left cannot cover the amount.
    /// </summary>
    internal static IReadOnlyList<(Guid VoucherUid, Guid IssueUid, long Taken)>? AllocateFor(
        DatastoreConnection connection, IReadOnlyList<Guid> voucherUids, Guid customerUid, long amountScaled, long nowMicros)
    {
        ArgumentNullException.ThrowIfNull(voucherUids);
        var live = new List<CreditIssue>();
        foreach (var issue in IssuesOn(connection, customerUid, out _))
        {
            if (issue.Left > 0 && (issue.ExpiresAtMicros is not { } expires || expires > nowMicros))
            {
                live.Add(issue);
            }
        }

        IEnumerable<CreditIssue> order = voucherUids.Count > 0
            ? voucherUids.Distinct().Select(uid => live.Find(issue => issue.Uid == uid)).Where(issue => issue.Uid != Guid.Empty)
            : live.OrderBy(issue => issue.ExpiresAtMicros ?? long.MaxValue).ThenBy(issue => issue.OccurredAtMicros);
        var taken = new List<(Guid, Guid, long)>();
        var remaining = amountScaled;
        foreach (var issue in order)
        {
            if (remaining <= 0)
            {
                break;
            }

            var take = Math.Min(issue.Left, remaining);
            taken.Add((issue.Uid, issue.Uid, take));
            remaining -= take;
        }

        return remaining > 0 ? null : taken;
    }

    /// <summary>
    /// One ledger entry against a voucher: the customer is the voucher's holder, and the entry
    /// names the voucher it applies to so the voucher's remaining amount falls by it.
    /// </summary>
    internal static FinalisationRow Entry(
        Guid uid, Guid appliesToUid, StoreCreditDirection direction, Money amount, Guid documentUid,
        string documentNumber, Guid userUid, DateOnly businessDay, int deviceOrdinal, DateTimeOffset occurredAtUtc,
        Guid? sourceLineUid = null) =>
        new("""
            INSERT INTO store_credit_entry (
              uid, customer_uid, direction, amount_e4, document_uid, document_number, occurred_at_utc,
              applies_to_uid, user_uid, business_day, device_ordinal, source_line_uid)
            VALUES (?1, (SELECT customer_uid FROM store_credit_issue WHERE uid = ?2), ?3, ?4, ?5, ?6, ?7,
                    ?2, ?8, ?9, ?10, ?11);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                SecurityRowStamp.BindUid(statement, 2, appliesToUid);
                raw.sqlite3_bind_int(statement, 3, (int)direction);
                raw.sqlite3_bind_int64(statement, 4, amount.ScaledUnits);
                SecurityRowStamp.BindUid(statement, 5, documentUid);
                raw.sqlite3_bind_text(statement, 6, documentNumber ?? string.Empty);
                raw.sqlite3_bind_int64(statement, 7, Micros(occurredAtUtc));
                SecurityRowStamp.BindUid(statement, 8, userUid);
                raw.sqlite3_bind_int(statement, 9, businessDay.DayNumber);
                raw.sqlite3_bind_int(statement, 10, deviceOrdinal);
                CatalogRead.BindNullableUid(statement, 11, sourceLineUid);
            });
}

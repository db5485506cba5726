/*
 * Reads one product's sales and audit history from SQLite for the Catalog layer. Each public
 * method runs one fixed query through the writer's Read, binds its parameters in a callback and
 * maps each result row in a second callback through CatalogRead.Many. Times are stored as
 * microsecond integers and converted by SecurityRowStamp in both directions. The methods share no
 * state beyond the injected writer and currency, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TalroVia.Application.Catalog;
using TalroVia.Core.Auditing;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The product's own history behind Catalog's IProductHistorySource: every kept sale line
/// through an inclusive business-day range, the time of its most recent kept sale, and the
/// product's product.* audit rows inside a range. Kept sales exclude the sale's voided status
/// and its void record BOTH.
/// </summary>
public sealed class SqliteProductHistorySource : IProductHistorySource
{
    /// <summary>
    /// The day range is inclusive at both ends, and business_day is compared with the bound
    /// DayNumber integers. A missing own unit factor falls back to 1. Ordering by time, then sale
    /// uid, then line_no keeps lines stable when two sales share a timestamp.
    /// </summary>
    private static readonly string LinesSql =
        "SELECT s.uid, s.occurred_at_utc, l.qty_e6, l.net_e4, l.gross_e4,\n" +
        "       l.unit_factor, coalesce(" + PackLineReads.OwnUnitFactor("l") + ", 1)\n" +
        "FROM sale s\n" +
        "JOIN sale_line l ON l.sale_uid = s.uid\n" +
        "WHERE s.business_day >= ?1 AND s.business_day <= ?2 AND s.status = 0 AND l.product_uid = ?3\n" +
        "  AND NOT EXISTS (SELECT 1 FROM void_record vr WHERE vr.sale_uid = s.uid)\n" +
        "ORDER BY s.occurred_at_utc, s.uid, l.line_no;";

    /// <summary>
    /// There is no day range here, and the DESC order with LIMIT 1 yields only the latest kept
    /// sale.
    /// </summary>
    private const string LastSoldSql =
        "SELECT s.occurred_at_utc\n" +
        "FROM sale_line l\n" +
        "JOIN sale s ON s.uid = l.sale_uid\n" +
        "WHERE l.product_uid = ?1 AND s.status = 0\n" +
        "  AND NOT EXISTS (SELECT 1 FROM void_record vr WHERE vr.sale_uid = s.uid)\n" +
        "ORDER BY s.occurred_at_utc DESC\n" +
        "LIMIT 1;";

    /// <summary>
    /// The time window is half-open, from inclusive and before exclusive. Ties on occurred_at_utc
    /// are broken by seq, so the newest row still comes first.
    /// </summary>
    private const string AuditSql =
        "SELECT occurred_at_utc, actor_uid, action, before_value, after_value\n" +
        "FROM audit\n" +
        "WHERE entity_type = ?1 AND entity_uid = ?2 AND occurred_at_utc >= ?3 AND occurred_at_utc < ?4\n" +
        "  AND action IN (?5, ?6)\n" +
        "ORDER BY occurred_at_utc DESC, seq DESC;";

    private readonly DatastoreWriter writer;

    /// <summary>
    /// The currency is stored as given and is only exposed through the Currency property.
    /// </summary>
    public SqliteProductHistorySource(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        Currency = currency;
    }

    /// <summary>The setup's own single currency.</summary>
    public Currency Currency { get; }

    /// <inheritdoc />
    public IReadOnlyList<ProductSaleLine> SaleLines(Guid productUid, DateOnly firstDay, DateOnly lastDay)
    {
        // The mapper reads columns out of SELECT order: quantity (2) is rescaled with the line
        // factor (5) and own factor (6), then net (3) and gross (4) follow.
        return writer.Read(connection => CatalogRead.Many(
            connection,
            LinesSql,
            statement =>
            {
                // business_day must hold the same day count as DateOnly.DayNumber, or the range
                // compares unrelated numbers.
                raw.sqlite3_bind_int(statement, 1, firstDay.DayNumber);
                raw.sqlite3_bind_int(statement, 2, lastDay.DayNumber);
                SecurityRowStamp.BindUid(statement, 3, productUid);
            },
            statement => new ProductSaleLine(
                InventoryRead.Uid(statement, 0),
                SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 1)),
                PackLineReads.InOwnUnit(
                    raw.sqlite3_column_int64(statement, 2),
                    raw.sqlite3_column_int64(statement, 5),
                    raw.sqlite3_column_int64(statement, 6)),
                raw.sqlite3_column_int64(statement, 3),
                raw.sqlite3_column_int64(statement, 4))));
    }

    /// <inheritdoc />
    public DateTimeOffset? LastSold(Guid productUid)
    {
        // Because of LIMIT 1, the list holds zero or one value.
        var values = writer.Read(connection => CatalogRead.Many(
            connection,
            LastSoldSql,
            statement => SecurityRowStamp.BindUid(statement, 1, productUid),
            statement => raw.sqlite3_column_int64(statement, 0)));
        // An empty result gives null, meaning the product has no kept sale at all.
        return values.Count == 0 ? null : SecurityRowStamp.FromMicroseconds(values[0]);
    }

    /// <inheritdoc />
    public IReadOnlyList<ProductAuditRow> AuditRows(Guid productUid, DateTimeOffset fromUtc, DateTimeOffset beforeUtc)
    {
        return writer.Read(connection => CatalogRead.Many(
            connection,
            AuditSql,
            statement =>
            {
                raw.sqlite3_bind_int(statement, 1, (int)AuditEntityType.Product);
                SecurityRowStamp.BindUid(statement, 2, productUid);
                // Both bounds go through the same microsecond conversion as the stored column, so
                // the comparison stays exact.
                raw.sqlite3_bind_int64(statement, 3, SecurityRowStamp.ToMicroseconds(fromUtc));
                raw.sqlite3_bind_int64(statement, 4, SecurityRowStamp.ToMicroseconds(beforeUtc));
                raw.sqlite3_bind_int(statement, 5, (int)AuditAction.ProductEdited);
                raw.sqlite3_bind_int(statement, 6, (int)AuditAction.ProductCreated);
            },
            statement => new ProductAuditRow(
                SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 0)),
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
                (AuditAction)raw.sqlite3_column_int(statement, 2),
                Text(statement, 3),
                Text(statement, 4))));
    }

    // Each payload carries a leading type byte: NULL, an empty payload and any payload that is
    // not marked as text all render empty, so a foreign byte never reads as text.
    private static string Text(sqlite3_stmt statement, int index)
    {
        if (raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL)
        {
            return string.Empty;
        }
        ReadOnlySpan<byte> payload = raw.sqlite3_column_blob(statement, index);
        // A payload holding only the marker byte decodes an empty slice and also yields an empty
        // string.
        if (payload.Length <= 0 || payload[0] != 4)
        {
            return string.Empty;
        }
        return Encoding.UTF8.GetString(payload.Slice(1));
    }
}

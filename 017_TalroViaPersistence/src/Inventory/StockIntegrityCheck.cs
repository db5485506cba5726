using System;
using System.Collections.Generic;
using TalroVia.Application.Inventory;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Inventory;

/// <summary>A stock position the integrity check could not resolve, identified by its product
/// and location.</summary>
public sealed record UnresolvedStockPosition(Guid ProductUid, Guid LocationUid);

/// <summary>The stock-integrity report: every drift the check found, plus the positions it could
/// not attribute.</summary>
public sealed record StockIntegrityReport(
    int PositionsChecked,
    IReadOnlyList<StockIntegrityFinding> Findings,
    IReadOnlyList<UnresolvedStockPosition> Unresolvable);

/// <summary>
/// Re-derives every stock position from the full ledger and compares it with the cached
/// <c>stock_position</c> row: a (product, location) the ledger says should hold a position but no
/// row does, or whose cached quantity or value disagrees, is a finding. After a restore or a sync
/// catch-up, when the records may have changed beneath the cache, the cached row is rebuilt from
/// the ledger in one transaction; a scheduled or on-demand pass only reports. Every finding is then
/// recorded in the finding store.
/// </summary>
public sealed class StockIntegrityCheck
{
    private const string DriftSql = """
        WITH ledger AS (
          SELECT product_uid, location_uid, sum(qty_delta_e6) AS qty, sum(coalesce(cost_effect_e4, 0)) AS value
          FROM stock_ledger GROUP BY product_uid, location_uid
        ),
        compared AS (
          SELECT coalesce(l.product_uid, p.product_uid) AS product_uid, coalesce(l.location_uid, p.location_uid) AS location_uid,
                 coalesce(l.qty, 0) AS ledger_qty, coalesce(l.value, 0) AS ledger_value,
                 coalesce(p.total_qty_e6, 0) AS cached_qty, coalesce(p.total_value_e4, 0) AS cached_value,
                 p.product_uid IS NULL AS missing
          FROM ledger l FULL OUTER JOIN stock_position p ON p.product_uid = l.product_uid AND p.location_uid = l.location_uid
        )
        SELECT c.product_uid, c.location_uid, c.ledger_qty, c.ledger_value, c.cached_qty, c.cached_value,
               (SELECT coalesce(b.code, u.code) FROM product pr JOIN unit u ON u.code = pr.unit_code
                  LEFT JOIN unit b ON b.code = u.base_code WHERE pr.uid = c.product_uid),
               (SELECT coalesce(b.decimal_places, u.decimal_places) FROM product pr JOIN unit u ON u.code = pr.unit_code
                  LEFT JOIN unit b ON b.code = u.base_code WHERE pr.uid = c.product_uid),
               c.missing
        FROM compared c
        WHERE c.ledger_qty <> c.cached_qty OR c.ledger_value <> c.cached_value OR (c.missing AND c.ledger_qty <> 0)
        ORDER BY c.product_uid, c.location_uid;
        """;

    private const string RebuildSql = """
        INSERT INTO stock_position (product_uid, location_uid, total_value_e4, total_qty_e6)
        VALUES (?1, ?2, ?3, ?4)
        ON CONFLICT (product_uid, location_uid) DO UPDATE SET
          total_value_e4 = excluded.total_value_e4,
          total_qty_e6 = excluded.total_qty_e6;
        """;

    private readonly DatastoreWriter writer;
    private readonly IStockIntegrityFindingStore findings;
    private readonly Currency currency;
    private readonly IClock clock;

    public StockIntegrityCheck(DatastoreWriter writer, IStockIntegrityFindingStore findings, Currency currency, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(findings);
        ArgumentNullException.ThrowIfNull(clock);
        this.writer = writer;
        this.findings = findings;
        this.currency = currency;
        this.clock = clock;
    }

    /// <summary>Runs one pass and reports what it found; see the class remarks for when it rebuilds.</summary>
    public StockIntegrityReport Run(IntegrityCheckTrigger trigger)
    {
        var rebuild = trigger is IntegrityCheckTrigger.AfterRestore or IntegrityCheckTrigger.AfterSyncCatchUp;
        var occurred = clock.Effective;
        var report = writer.Submit(connection =>
        {
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                var checkedCount = CatalogRead.Count(connection, """
                    SELECT count(*) FROM (SELECT product_uid, location_uid FROM stock_ledger
                      UNION SELECT product_uid, location_uid FROM stock_position);
                    """, null);
                var drifts = CatalogRead.Many(connection, DriftSql, statement => (
                    Product: CatalogRead.NullableUid(statement, 0) ?? Guid.Empty,
                    Location: CatalogRead.NullableUid(statement, 1) ?? Guid.Empty,
                    LedgerQty: sqlite3_column_int64(statement, 2),
                    LedgerValue: sqlite3_column_int64(statement, 3),
                    CachedQty: sqlite3_column_int64(statement, 4),
                    CachedValue: sqlite3_column_int64(statement, 5),
                    UnitCode: sqlite3_column_text(statement, 6).utf8_to_string(),
                    UnitPlaces: sqlite3_column_int(statement, 7)));
                var found = new List<StockIntegrityFinding>();
                var unresolvable = new List<UnresolvedStockPosition>();
                foreach (var drift in drifts)
                {
                    if (string.IsNullOrEmpty(drift.UnitCode))
                    {
                        // No product row names the unit the figures are counted in.
                        unresolvable.Add(new UnresolvedStockPosition(drift.Product, drift.Location));
                        continue;
                    }

                    var unit = Unit.CreateBase(drift.UnitCode, drift.UnitPlaces);
                    var finding = new StockIntegrityFinding(
                        Guid.CreateVersion7(occurred),
                        drift.Product,
                        drift.Location,
                        StockValuation.FromStored(drift.LedgerValue, drift.LedgerQty, unit, currency),
                        StockValuation.FromStored(drift.CachedValue, drift.CachedQty, unit, currency),
                        trigger,
                        rebuild);
                    if (rebuild)
                    {
                        SecurityRowStamp.Execute(connection, RebuildSql, statement =>
                        {
                            SecurityRowStamp.BindUid(statement, 1, drift.Product);
                            SecurityRowStamp.BindUid(statement, 2, drift.Location);
                            sqlite3_bind_int64(statement, 3, drift.LedgerValue);
                            sqlite3_bind_int64(statement, 4, drift.LedgerQty);
                        });
                    }

                    found.Add(finding);
                }

                SqliteCall.Execute(connection.Handle, "COMMIT;");
                return new StockIntegrityReport(checkedCount, found, unresolvable);
            }
            catch
            {
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();
        foreach (var finding in report.Findings)
        {
            findings.Record(finding);
        }

        return report;
    }
}

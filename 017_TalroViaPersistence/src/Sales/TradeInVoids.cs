namespace TalroVia.Persistence.Sales;

using System.Text.Json;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Stores;
using SQLitePCL;

/// <summary>
/// Unwinds what a trade-in handed back when the sale is amended: the purchase
/// bill its device entered through and, where one was paid, the settlement
/// payment against that voucher and, where the device came back to the office
/// and was bought then, the payout against the bill raised for that buy.
///
/// The sale only counts while nothing has gone on to become of those two things,
/// and once nothing has, all of it faces them: rolling the one back while the
/// other stands would leave the flow open at one end and owed at the other. The
/// plan therefore describes every reversal the sale pulls with it before any is
/// made, and a refusal names the device that still has a use.
/// </summary>
[EditionFeature(Feature.TradeDevice)]
public sealed class TradeInVoids : ISaleTradeInVoids
{
    private readonly DatastoreWriter writer;
    private readonly SupplierPaymentService payments;
    private readonly PurchaseBillVoidService bills;

    public TradeInVoids(
        DatastoreWriter writer,
        SupplierPaymentService payments,
        PurchaseBillVoidService bills)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(payments);
        ArgumentNullException.ThrowIfNull(bills);
        this.writer = writer;
        this.payments = payments;
        this.bills = bills;
    }

    /// <summary>A sale without trade-ins gets an empty plan, so the void adds nothing for it.</summary>
    async Task<ITradeInVoidPlan> ISaleTradeInVoids.PrepareAsync(
        Guid saleUid, string reason, CancellationToken cancellationToken) =>
        await this.PrepareAsync(saleUid, reason, cancellationToken).ConfigureAwait(false) ?? new TradeInVoidPlan([], []);

    /// <summary>
    /// Reads each step outside any transaction, so everything checked here is checked again when
    /// rows are written.
    /// </summary>
    internal async Task<TradeInVoidPlan?> PrepareAsync(
        Guid saleUid, string reason, CancellationToken cancellationToken)
    {
        // Enough of each trade-in to reverse it: the devices written into the
        // voucher and the stock movements to pull.
        var trades = writer.Read(connection =>
            CatalogRead.Many(
                connection,
                """
                SELECT t.uid, t.position, t.serial_uid, t.bill_uid, t.settlement_payment_uid, t.payout_payment_uid,
                       t.value_e4, t.unit_before_json, COALESCE(p.name, ''), COALESCE(s.serial_no, '')
                  FROM trade_in t
                  LEFT JOIN product p ON p.uid = t.product_uid
                  LEFT JOIN serial s ON s.uid = t.serial_uid
                 WHERE t.sale_uid = ?1
                 ORDER BY t.position;
                """,
                statement => SecurityRowStamp.BindUid(statement, 1, saleUid),
                statement => new TradeInRecord(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    raw.sqlite3_column_int(statement, 1),
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 2)),
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 3)),
                    CatalogRead.NullableUid(statement, 4),
                    CatalogRead.NullableUid(statement, 5),
                    raw.sqlite3_column_int64(statement, 6),
                    raw.sqlite3_column_type(statement, 7) == raw.SQLITE_NULL ? null : raw.sqlite3_column_text(statement, 7).utf8_to_string(),
                    (raw.sqlite3_column_text(statement, 8).utf8_to_string()
                     + " " + raw.sqlite3_column_text(statement, 9).utf8_to_string()).Trim())));

        // A sale without trade-ins has nothing to unwind, and null tells the caller no plan is
        // needed.
        if (trades.Count == 0)
        {
            return null;
        }

        var items = new List<TradeInVoidItem>(trades.Count);
        var movements = new List<StockMovementRequest>(trades.Count);

        foreach (var trade in trades)
        {
            // A null bill means there is no purchase bill to reverse for this trade-in, so neither
            // the stock checks nor its movements apply, and only the payments can be reversed.
            var bill = await bills.PrepareForTradeInAsync(trade.BillUid, cancellationToken)
                .ConfigureAwait(false);

            if (bill is not null)
            {
                // A device whose received stock has already gone out cannot be pulled back, so the
                // whole plan refuses before any reversal is prepared, naming that device.
                if (writer.Read(c => GoodsReceiptService.StockHasMoved(c, bill.Received)))
                {
                    throw new SaleRuleRefusedException(SaleRule.TradeInDeviceGone)
                    {
                        Subject = trade.Device
                    };
                }

                // With an empty receipt there is no earliest entry to compare against, so the
                // history check is skipped.
                if (trade.UnitBeforeJson is null && bill.Received.Count > 0
                    && this.HadEarlierLife(trade.SerialUid, bill.Received))
                {
                    // Unwinding would delete an entry that stands behind stock which
                    // existed before it, so the quantities could not be traced back
                    // afterwards, and a device restored to how it read means nothing
                    // when it had been carried elsewhere since. Only a row from an
                    // older build can read this way, and only there.
                    throw new SaleRuleRefusedException(SaleRule.TradeInDeviceUnknown)
                    {
                        Subject = trade.Device
                    };
                }

                // Movements are gathered across all trade-ins in position order, so the plan pulls
                // every device's stock in one list.
                movements.AddRange(bill.Movements);
            }

            items.Add(new TradeInVoidItem(
                trade,
                trade.PayoutPaymentUid is { } payout
                    ? payments.PrepareReversalForTradeIn(payout, reason) : null,
                trade.SettlementPaymentUid is { } settlement
                    ? payments.PrepareReversalForTradeIn(settlement, reason) : null,
                bill));
        }

        return new TradeInVoidPlan(items, movements);
    }

    private bool HadEarlierLife(Guid serialUid,
        IReadOnlyList<StockLedgerEntry> received)
    {
        // Ledger uids are compared by order, so the smallest uid among the bill's own entries
        // marks where this bill's history begins; entries below it belong to an earlier life of
        // the serial.
        var first = received.Min(entry => entry.Uid);

        // Movements of the same bill are the ones being reversed; anything else,
        // or an earlier movement of it, means stock had been here before.
        return writer.Read(connection =>
            CatalogRead.Count(
                connection,
                "SELECT count(*) FROM stock_ledger WHERE serial_uid = ?1 AND source_uid <> ?2 AND uid < ?3;",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, serialUid);
                    // All received entries are taken to share one source, the bill, so the first
                    // entry's source stands for every one of them.
                    SecurityRowStamp.BindUid(statement, 2, received[0].SourceUid);
                    SecurityRowStamp.BindUid(statement, 3, first);
                }) > 0);
    }

    internal List<FinalisationRow> Rows(
        TradeInVoidPlan plan,
        DatastoreConnection connection,
        StockMovementInstant instant,
        Guid actorUid,
        string reason,
        DocumentOperation? replication)
    {
        var rows = new List<FinalisationRow>();

        // The operation goes with the rows of the whole plan, the payouts
        // included: the amendment owns none of them, so their own import cannot
        // carry it.
        var operation = replication is { } op ? new DocumentOperation(op.Key, null) : (DocumentOperation?)null;

        foreach (var trade in plan.Items)
        {
            // Checked again inside the transaction: stock that has left since the
            // plan was prepared refuses the same way.
            if (trade.Bill is { } received
                && GoodsReceiptService.StockHasMoved(connection, received.Received))
            {
                throw new SaleRuleRefusedException(SaleRule.TradeInDeviceGone)
                {
                    Subject = trade.Trade.Device
                };
            }

            // Payout comes before settlement and both before the bill, so the payments against a
            // bill are reversed ahead of the bill they stand on.
            if (trade.Payout is { } payout)
            {
                rows.AddRange(payout.Rows(connection, instant, actorUid, operation));
            }

            if (trade.Settlement is { } settlement)
            {
                rows.AddRange(settlement.Rows(connection, instant, actorUid, operation));
            }

            if (trade.Bill is { } bill)
            {
                rows.AddRange(bills.RowsForTradeIn(
                    connection, instant, actorUid, reason, bill, operation));
            }
        }

        return rows;
    }

    /// <summary>
    /// Static so the plan can build these rows itself, after the stock movements have left the
    /// devices, in a transaction of their own.
    /// </summary>
    internal static List<FinalisationRow> UnitRows(TradeInVoidPlan plan)
    {
        var rows = new List<FinalisationRow>();

        foreach (var trade in plan.Items)
        {
            // A plain replacement that was never purchased onwards has no row: it
            // was written at selling, not at buying, so unselling undoes it on
            // its own.
            if (trade.Bill is { } bill)
            {
                // A stored before-image means the serial existed before this trade-in, so it is
                // restored as it read; without one, the device was created by the bill and is
                // voided with it.
                if (trade.Trade.UnitBeforeJson is { } before)
                {
                    rows.Add(TradeInUnitBefore.RestoreRow(trade.Trade.SerialUid, before));
                }
                else
                {
                    rows.AddRange(PurchasedDevices.VoidRows(bill.Received));
                }
            }
        }

        return rows;
    }
}

[EditionFeature(Feature.TradeDevice)]
internal sealed record TradeInRecord(
    Guid TradeInUid,
    int Position,
    Guid SerialUid,
    Guid BillUid,
    Guid? SettlementPaymentUid,
    Guid? PayoutPaymentUid,
    long ValueE4,
    string? UnitBeforeJson,
    string Device);

[EditionFeature(Feature.TradeDevice)]
internal sealed record TradeInVoidItem(
    TradeInRecord Trade,
    SupplierPaymentService.PaymentReversalAtVoid? Payout,
    SupplierPaymentService.PaymentReversalAtVoid? Settlement,
    PurchaseBillVoidService.TradeInBillVoid? Bill);

[EditionFeature(Feature.TradeDevice)]
internal sealed class TradeInVoidPlan(
    IReadOnlyList<TradeInVoidItem> items,
    IReadOnlyList<StockMovementRequest> movements) : ITradeInVoidPlan
{
    internal IReadOnlyList<TradeInVoidItem> Items { get; } = items;

    /// <summary>
    /// The stock pull-outs the unwinding makes, in the tenant's connection, in
    /// the same transaction, under the same source sale.
    /// </summary>
    public IReadOnlyList<StockMovementRequest> Movements { get; } = movements;

    /// <summary>The rows putting the handed-back devices back, to go rows of their own transaction after the stock has left them.</summary>
    public List<FinalisationRow> UnitRows() => TradeInVoids.UnitRows(this);
}

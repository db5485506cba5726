/*
 * Buys each device a sale takes in trade from its seller, inside the sale's own write. Prepare
 * runs first through the writer's read calls: it resolves purchase-bill and settlement numbering,
 * checks each trade-in's seller, device and payout, and keeps on the instance what it read, keyed
 * by trade-in uid. WriteEarlyRows then writes, on the sale's connection, any supplier and party
 * link the seller needs and the serial as in stock. AppendRows adds the bill, its line, payable,
 * ledger, sync, settlement, payout, trade-in and seller rows plus an audit entry. Both write calls
 * read the numbering fields and dictionary Prepare set, and pair plan items with sellers by index,
 * so the same instance must prepare before it writes.
 */
using System.Text.Json;
using SQLitePCL;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Numbering;
using TalroVia.Application.Parties;
using TalroVia.Application.Sales;
using TalroVia.Application.Sync;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Finalisation;

/// <summary>
/// The sale finaliser's trade-in writer. Each device a sale takes in trade is bought from its seller inside the
/// sale's own transaction: the customer stands as a supplier (linked once), the device is received into stock
/// at the sale's location on a purchase bill of its own, the part set against the sale settles that bill from
/// the trade-in clearing account, and any payout is paid to the seller against it.
/// </summary>
[EditionFeature(Feature.TradeDevice)]
public sealed class SaleTradeIns : ISaleTradeIns
{
    /// <summary>
    /// Snake-case names for the seller snapshot that SellerRow serialises into the seller_json
    /// column.
    /// </summary>
    private static readonly JsonSerializerOptions SellerJson = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly DatastoreWriter writer;
    private readonly INumberingSeriesStore series;
    private readonly SupplierPaymentService payments;
    private readonly IIdGenerator ids;
    private readonly ISerialStore serials;
    private readonly BusinessDayCalendar calendar;
    private readonly Currency currency;
    private readonly Guid branchUid;
    /// <summary>
    /// Goes into the numbering counter store, the bill, payable and ledger rows, and the outbox
    /// entry, so numbers and rows carry this device's ordinal.
    /// </summary>
    private readonly int deviceOrdinal;
    private readonly IStockedProductQuery products;
    private readonly OplogWriter oplog;

    // What Prepare read for this sale, for the write calls of the same sale.
    private readonly Dictionary<Guid, (Serial? Before, SellerSnapshot Seller, SupplierPaymentService.PaymentAtSave? Payout, Guid? SettlementUid)> read = [];
    /// <summary>
    /// Set by Prepare through TryBuild and used by AppendRows to allocate each bill's number; it
    /// stays unset until Prepare has succeeded.
    /// </summary>
    private NumberingSeries billNumbers = null!;
    /// <summary>
    /// Recorded on every bill header so each bill names the series its number came from.
    /// </summary>
    private Guid billSeriesUid;
    /// <summary>
    /// Filled together with the next field by payments.TryNumbering in Prepare, then handed to the
    /// settlement rows in AppendRows.
    /// </summary>
    private NumberingSeriesDefinition settlementSeries = null!;
    private NumberingSeries settlementNumbers = null!;

    public SaleTradeIns(
        DatastoreWriter writer,
        INumberingSeriesStore series,
        SupplierPaymentService payments,
        IIdGenerator ids,
        IClock clock,
        Func<TimeConfidence> confidence,
        BusinessDayCalendar calendar,
        Currency currency,
        Guid branchUid,
        int deviceOrdinal,
        IStockedProductQuery products,
        OplogWriter oplog)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(payments);
        ArgumentNullException.ThrowIfNull(confidence);
        this.writer = writer;
        this.series = series;
        this.payments = payments;
        this.ids = ids;
        // The serial store reads through the same writer, so Prepare's device lookups see the same
        // datastore that the sale writes to.
        serials = new SqliteSerialStore(writer, clock, currency);
        this.calendar = calendar;
        this.currency = currency;
        this.branchUid = branchUid;
        this.deviceOrdinal = deviceOrdinal;
        this.products = products;
        this.oplog = oplog;
    }

    /// <inheritdoc />
    public ITradeInPlan Prepare(SaleDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Resolves the purchase-bill series for this branch; each trade-in gets a bill numbered
        // from it.
        var bills = NumberingSeriesResolver.Resolve(series, NumberedDocumentType.PurchaseBill, branchUid, null);
        // A missing bill series, a series that cannot build, or no settlement numbering refuses
        // every trade-in at once, with an empty code because no line has been looked at yet.
        if (bills is null || !bills.TryBuild(out billNumbers, out _)
            || !payments.TryNumbering(out settlementSeries, out settlementNumbers))
        {
            return TradeInPlan.Refused(SaleFinalisationVerdict.RefusedTradeInUnavailable, string.Empty);
        }

        // Only stored once all numbering is known to work.
        billSeriesUid = bills.Uid;
        var items = new List<PlannedTradeIn>();
        var sellers = new List<SellerPlan>();
        var movements = new List<StockMovementRequest>();
        // Trade-ins are checked in order, and the first refusal returns at once, so a plan is only
        // built when every line passes.
        for (var position = 0; position < draft.TradeIns.Count; position++)
        {
            var settlement = draft.TradeIns[position];
            var entry = settlement.Entry;
            var code = entry.PrimaryCode;
            // SellerOf yields null when no customer row exists, which refuses the line under its
            // primary code.
            if (SellerOf(entry.SellerCustomerUid) is not { } seller)
            {
                return TradeInPlan.Refused(SaleFinalisationVerdict.RefusedTradeInSeller, code);
            }

            // A CNIC typed on the form goes with the line where the seller's record has none.
            if (seller.Cnic.Length == 0 && entry.SellerCnic is { Length: > 0 } typed) seller = seller with { Cnic = typed };

            // A device still held here, or one that is no device, cannot be bought in.
            var before = serials.FindByCodes([.. entry.Device.Codes.Select(each => each.Code)]).Values.FirstOrDefault();
            // Refused when the product is unknown or not serial-tracked, when no codes were given,
            // or when the first serial found for the codes is in a held state; a found serial in
            // any other state is readmitted rather than created.
            if (products.Find(entry.ProductUid) is not { SerialTracked: true } product || entry.Device.Codes.Count == 0
                || before is not null && SerialStateRules.IsHeld(before.State))
            {
                return TradeInPlan.Refused(SaleFinalisationVerdict.RefusedTradeInDevice, code);
            }

            // An existing customer-to-supplier link is reused; LIMIT 1 takes one row when several
            // exist.
            var linked = writer.Read(connection => CatalogRead.One(connection,
                "SELECT supplier_uid FROM party_link WHERE customer_uid = ?1 LIMIT 1;",
                statement => SecurityRowStamp.BindUid(statement, 1, seller.CustomerUid),
                statement => (Guid?)ProcurementRead.Uid(statement, 0)));
            SupplierPaymentService.PaymentAtSave? payout = null;
            // The settlement's uid is taken before the payout's, so the payout that finishes the bill reads as the later payment.
            Guid? settlementUid = settlement.Applied.ScaledUnits > 0 ? ids.NewId() : null;
            // Without a link, the supplier uid is derived from the customer uid, so repeat
            // trade-ins from one customer land on the same supplier.
            var supplierUid = linked ?? CustomerSellerIdentity.SupplierUidOf(seller.CustomerUid);
            // A zero payout means the whole value went against the sale and no payment to the
            // seller is prepared.
            if (settlement.Payout.ScaledUnits > 0)
            {
                var method = settlement.PayoutMethod;
                // Prepared now so refusals surface before any row is written; its rows are
                // produced later in AppendRows. Cash payouts pass no account uid, and overdraft is
                // allowed.
                payout = payments.AtSave(supplierUid, settlement.Payout, method.MethodName,
                    method.IsCash ? null : method.AccountUid, method.IsCash, allowOverdraft: true, null);
                // Any other refusal reason maps to RefusedTradeInPayout.
                if (payout.Refused is { } refused)
                {
                    // Cash paid out needs an open till session; the refusal names what stops the payout.
                    return TradeInPlan.Refused(refused == SupplierPaymentVerdict.NoOpenSession
                        ? SaleFinalisationVerdict.RefusedRegisterSessionRequired
                        : SaleFinalisationVerdict.RefusedTradeInPayout, code);
                }
            }

            // Every trade-in gets its own bill, so one sale with two devices yields two bills.
            var billUid = ids.NewId();
            // A readmitted device keeps its old serial uid; a new one gets a fresh uid.
            var serialUid = before?.Uid ?? ids.NewId();
            // The prior serial's state is captured as JSON and later stored in the trade_in row's
            // unit_before_json column.
            var item = new PlannedTradeIn(ids.NewId(), position, settlement, serialUid, billUid,
                before is null ? null : TradeInUnitBefore.Write(before));
            // Keyed by trade-in uid so both write calls recover the serial, seller snapshot,
            // payout and settlement uid read here.
            read[item.TradeInUid] = (before, seller, payout, settlementUid);
            items.Add(item);
            // LinkUid is set only when no link was found, and WriteEarlyRows uses its presence to
            // decide whether to create the link.
            sellers.Add(new SellerPlan(ids.NewId(), billUid, seller.CustomerUid, supplierUid,
                linked is null ? CustomerSellerIdentity.LinkUidOf(seller.CustomerUid) : null));
            // One base unit enters stock at the sale's location as a purchase receipt sourced to
            // the bill and valued at the trade-in value.
            movements.Add(new StockMovementRequest(entry.ProductUid, draft.LocationUid, Quantity.FromDecimal(1m, product.BaseUnit),
                MovementDirection.Increase, MovementReason.PurchaseReceipt, StockSourceType.PurchaseReceipt, billUid, entry.Value,
                SerialUid: serialUid));
        }

        return new TradeInPlan(items, sellers, movements, null!);
    }

    /// <inheritdoc />
    public void WriteEarlyRows(ITradeInPlan plan, DatastoreConnection connection, SaleWriteContext context, SaleDraft draft,
        AuditTerminal terminal)
    {
        // The plan must be the one this class's Prepare returned; the cast fails on any other
        // implementation.
        var trades = (TradeInPlan)plan;
        for (var index = 0; index < trades.Items.Count; index++)
        {
            var item = trades.Items[index];
            // Sellers were added alongside Items in Prepare, so the same index names the same
            // trade-in.
            var seller = trades.Sellers[index];
            var (before, snapshot, _, _) = read[item.TradeInUid];
            var rows = new List<FinalisationRow>();
            // The customer becomes a supplier once; a link made by an earlier trade-in stands.
            if (seller.LinkUid is { } linkUid && CatalogRead.Count(connection, "SELECT count(*) FROM party_link WHERE uid = ?1;",
                    statement => SecurityRowStamp.BindUid(statement, 1, linkUid)) == 0)
            {
                // The supplier row is built from the seller snapshot only when no supplier with
                // the derived uid exists yet.
                if (CatalogRead.Count(connection, "SELECT count(*) FROM supplier WHERE uid = ?1;",
                        statement => SecurityRowStamp.BindUid(statement, 1, seller.SupplierUid)) == 0)
                {
                    rows.AddRange(SqliteSupplierStore.InsertRows(CustomerSellerIdentity.SupplierFor(seller.SupplierUid,
                        snapshot.Name, snapshot.NameUrdu, snapshot.PrimaryPhoneTyped, snapshot.Email, snapshot.Ntn),
                        context.Stamp, context.Timestamps, ids));
                }

                // The link is written after the supplier so the supplier it names is present.
                rows.Add(SqlitePartyLinkStore.InsertRow(new PartyLink(linkUid, seller.CustomerUid, seller.SupplierUid),
                    context.UserUid, context.Stamp, context.Timestamps));
            }

            // The device is in stock here, bought from its seller on the trade-in's bill.
            var device = item.Settlement.Entry.Device;
            // The serial is in stock at the sale's location, its first code serves as the serial
            // number, and its supplier and bill are the trade-in's; the entry value is passed
            // twice, in both cost positions.
            var unit = new Serial(item.SerialUid, item.Settlement.Entry.ProductUid, device.Codes[0].Code, device.Codes,
                SerialState.InStock, draft.LocationUid, null, item.Settlement.Entry.Value, seller.SupplierUid, item.BillUid,
                device.SellingPrice, device.BatteryHealthPercent, device.BatteryCycleCount, device.ConditionNote, device.Condition,
                device.MinPrice, device.Facts, item.Settlement.Entry.Value, ReceivedAt: context.Timestamps.OccurredAtUtc);
            // A new device is inserted; a known one is readmitted keeping its old serial number
            // and codes, with only codes not already held added. With held codes A and B and typed
            // codes A and C, C is added and the held count passed is 2.
            rows.AddRange(before is null
                ? SqliteSerialStore.InsertRows(unit, context.Timestamps.OccurredAtUtc.ToUnixTimeSeconds())
                : SqliteSerialStore.ReadmitRows(unit with { SerialNo = before.SerialNo, Codes = before.Codes },
                    [.. device.Codes.Where(code => before.Codes.All(held => held.Code != code.Code))], before.Codes.Count));
            // Written straight to the connection rather than returned, so these rows exist before
            // the rows AppendRows collects.
            foreach (var row in rows)
            {
                FinalisationTransaction.Write(connection, row);
            }
        }
    }

    /// <inheritdoc />
    public void AppendRows(ITradeInPlan plan, DatastoreConnection connection, SaleWriteContext context, SaleDraft draft,
        AuditTerminal terminal, List<FinalisationRow> rows)
    {
        var trades = (TradeInPlan)plan;
        // One instant stamps every row of every trade-in in this sale.
        var instant = new StockMovementInstant(context.Timestamps.OccurredAtUtc, context.BusinessDay, context.Timestamps);
        // Counters are read and advanced on the sale's connection, so bill numbers commit or roll
        // back with the sale.
        var allocator = new NumberingAllocator(new SqliteNumberingCounterStore(connection, deviceOrdinal));
        for (var index = 0; index < trades.Items.Count; index++)
        {
            var item = trades.Items[index];
            var seller = trades.Sellers[index];
            var (_, snapshot, payout, settlementUid) = read[item.TradeInUid];
            var entry = item.Settlement.Entry;
            var value = entry.Value;
            // Bill numbers are taken in trade-in order, dated by the shared instant and the
            // business-day calendar.
            var number = allocator.Allocate(billNumbers, instant.OccurredAtUtc, calendar);
            // Only the value is carried, in the first and last positions with zeros between, so a
            // 25,000 trade-in gives a bill of 25,000 with nothing added or taken off.
            var totals = new PurchaseTotals(value, Money.Zero(currency), Money.Zero(currency), Money.Zero(currency), value);
            rows.Add(PurchaseBillRows.Bill(new BillHeader(item.BillUid, number.DocumentNumber, number.Number, billSeriesUid,
                string.Empty, seller.SupplierUid, draft.LocationUid, string.Empty, totals, Money.Zero(currency), entry.ProductName,
                context.UserUid, instant.OccurredAtUtc, 0, context.DocumentUid, BillStockSource.Bill, context.BusinessDay, null),
                instant, branchUid, deviceOrdinal));
            // A single line for the product, at the trade-in value, tied to the serial written
            // earlier.
            rows.Add(PurchaseBillRows.Line(ids.NewId(), item.BillUid, 1, entry.ProductUid, null, 1_000_000, value,
                Money.Zero(currency), value, null, null, 1, null, item.SerialUid));
            // The payable owes the seller the full value against the bill; the settlement and
            // payout below pay it down.
            rows.Add(PurchaseBillRows.Payable(ids.NewId(), seller.SupplierUid, number.DocumentNumber, item.BillUid, value,
                context.UserUid, instant, branchUid, deviceOrdinal));
            var journal = PurchasePostings.Bill(value, Money.Zero(currency), default);
            // Each journal line gets its own fresh uid.
            rows.AddRange(LedgerRows.For(journal, [.. journal.Lines.Select(_ => ids.NewId())], NumberedDocumentType.PurchaseBill,
                item.BillUid, branchUid, deviceOrdinal, instant.OccurredAtUtc, instant.BusinessDay,
                instant.Timestamps.SystemClockUtc, instant.Timestamps.Monotonic, instant.Timestamps.Confidence));
            // The bill travels to the branch's other computers as a document of its own, as the trade-in row requires.
            var appended = oplog.Append(connection, OplogEntityKind.PurchaseBill, item.BillUid, OperationKey.None, instant.OccurredAtUtc);
            // The outbox time is the instant in Unix milliseconds times 1000.
            new OutboxRepository(connection).Enqueue(ids.NewId(), OutboxKind.LanUpstream,
                LanUpstreamItem.Encode(new LanUpstreamItem(appended.Coordinate, OplogEntityKind.PurchaseBill, item.BillUid)),
                deviceOrdinal, instant.OccurredAtUtc.ToUnixTimeMilliseconds() * 1000);

            // What the sale took for the device settles the bill; the rest goes back to the seller as a payout.
            if (settlementUid is { } settled)
            {
                // Settles the bill for the amount applied to the sale, using the uid taken in
                // Prepare; the method name comes from the first payment line whose method is the
                // trade-in tender, so such a line must exist whenever an amount was applied.
                rows.AddRange(payments.TradeInSettlementRows(connection, instant, context.UserUid, seller.SupplierUid,
                    item.BillUid, item.Settlement.Applied, settled, settlementSeries, settlementNumbers,
                    draft.Payment.Lines.First(line => TradeInTender.Is(line.MethodUid)).MethodName));
            }

            if (payout is not null)
            {
                // Turns the payment prepared in Prepare into rows against this bill.
                rows.AddRange(payout.Rows(connection, instant, context.UserUid, item.BillUid, out _));
            }

            // The trade-in row records both payment uids, either of which may be null.
            rows.Add(TradeInRow(item, seller, context, settlementUid, payout?.PaymentUid));
            rows.Add(SellerRow(seller, snapshot, context));
            // Audits the serial going from absent to the trade-in value, naming the approver.
            TradeInAudit.Append(connection, draft, context, terminal, AuditAction.TradeInTaken, AuditEntityType.Serial,
                item.SerialUid, AuditValue.Absent, AuditValue.FromMoney(value), entry.ApprovedByUid);
        }
    }

    /// <summary>The customer the trade-in names, as the seller row carries it; null when no such customer is held.</summary>
    private SellerSnapshot? SellerOf(Guid customerUid) => writer.Read(connection =>
    {
        // Phones are read in uid order, with missing values read as empty text and a non-primary
        // flag.
        var phones = CatalogRead.Many(connection,
            "SELECT coalesce(typed, ''), coalesce(canonical, ''), coalesce(is_primary, 0) FROM customer_phone WHERE customer_uid = ?1 ORDER BY uid;",
            statement => SecurityRowStamp.BindUid(statement, 1, customerUid),
            statement => new SellerSnapshotPhone(ProcurementRead.Text(statement, 0), ProcurementRead.Text(statement, 1),
                raw.sqlite3_column_int(statement, 2) != 0));
        // Null columns read as empty strings, which is why Prepare can test the CNIC by length
        // alone.
        return CatalogRead.One(connection,
            """
            SELECT coalesce(code, ''), coalesce(cnic, ''), coalesce(name, ''), coalesce(name_urdu, ''), coalesce(email, ''),
                   coalesce(ntn, '')
            FROM customer WHERE uid = ?1;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, customerUid),
            statement => new SellerSnapshot(customerUid, ProcurementRead.Text(statement, 0), ProcurementRead.Text(statement, 1),
                ProcurementRead.Text(statement, 2), ProcurementRead.Text(statement, 3), ProcurementRead.Text(statement, 4),
                ProcurementRead.Text(statement, 5), phones));
    });

    /// <summary>
    /// Amounts go into the _e4 columns as their scaled units, and the payout account is only bound
    /// when a payout exists.
    /// </summary>
    private FinalisationRow TradeInRow(PlannedTradeIn item, SellerPlan seller, SaleWriteContext context, Guid? settlementUid,
        Guid? payoutUid) => new(
        """
        INSERT INTO trade_in (
          uid, sale_uid, position, serial_uid, product_uid, seller_customer_uid, seller_supplier_uid, bill_uid,
          settlement_payment_uid, payout_payment_uid, value_e4, applied_e4, payout_e4, payout_account_uid, approved_by_uid,
          created_at_utc, unit_before_json)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17);
        """,
        statement =>
        {
            var settlement = item.Settlement;
            SecurityRowStamp.BindUid(statement, 1, item.TradeInUid);
            SecurityRowStamp.BindUid(statement, 2, context.DocumentUid);
            raw.sqlite3_bind_int(statement, 3, item.Position);
            SecurityRowStamp.BindUid(statement, 4, item.SerialUid);
            SecurityRowStamp.BindUid(statement, 5, settlement.Entry.ProductUid);
            SecurityRowStamp.BindUid(statement, 6, seller.CustomerUid);
            SecurityRowStamp.BindUid(statement, 7, seller.SupplierUid);
            SecurityRowStamp.BindUid(statement, 8, item.BillUid);
            CatalogRead.BindNullableUid(statement, 9, settlementUid);
            CatalogRead.BindNullableUid(statement, 10, payoutUid);
            raw.sqlite3_bind_int64(statement, 11, settlement.Entry.Value.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 12, settlement.Applied.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 13, settlement.Payout.ScaledUnits);
            // Only a trade-in with a payout records the payout method's account.
            CatalogRead.BindNullableUid(statement, 14, payoutUid is null ? null : settlement.PayoutMethod.AccountUid);
            CatalogRead.BindNullableUid(statement, 15, settlement.Entry.ApprovedByUid);
            raw.sqlite3_bind_int64(statement, 16, context.Timestamps.OccurredAtUtc.ToUnixTimeSeconds());
            // Null for a device that had no earlier serial.
            if (item.UnitBeforeJson is { } before) raw.sqlite3_bind_text(statement, 17, before);
            else raw.sqlite3_bind_null(statement, 17);
        });

    /// <summary>
    /// Records who sold the device on which bill, with the seller as read at the time of the sale.
    /// </summary>
    private static FinalisationRow SellerRow(SellerPlan seller, SellerSnapshot snapshot, SaleWriteContext context) => new(
        """
        INSERT INTO trade_in_seller (
          uid, bill_uid, customer_uid, supplier_uid, link_uid, user_uid, seller_json, device_ordinal, occurred_at_utc,
          sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13);
        """,
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, seller.SellerRowUid);
            SecurityRowStamp.BindUid(statement, 2, seller.BillUid);
            SecurityRowStamp.BindUid(statement, 3, seller.CustomerUid);
            SecurityRowStamp.BindUid(statement, 4, seller.SupplierUid);
            // When an existing link was reused the plan holds no link uid, so the uid derived from
            // the customer is written instead.
            SecurityRowStamp.BindUid(statement, 5, seller.LinkUid ?? CustomerSellerIdentity.LinkUidOf(seller.CustomerUid));
            SecurityRowStamp.BindUid(statement, 6, context.UserUid);
            raw.sqlite3_bind_text(statement, 7, JsonSerializer.Serialize(snapshot, SellerJson));
            // Fills the device ordinal and time columns from parameter 8 onward.
            context.Stamp.BindDeviceAndTime(statement, 8, context.Timestamps);
        });
}

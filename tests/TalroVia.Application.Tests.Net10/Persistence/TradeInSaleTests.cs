/*
 * Runs sale finalisation end to end against a SQLite data store launched in a temporary folder,
 * covering trade-in intake, resale of a traded-in phone and credit refusals. The nested Shop
 * record seeds each store once: a unit, a rice product and a serial-tracked phone, ten bags of
 * opening stock, three numbering series and one customer. It then hands out the finaliser, the
 * trade-in buyer, oplog writers, sale drafts and tenders, all built over the same writer, clock
 * and ids. Each test opens its own shop, finalises a draft and reads the outcome back through
 * fresh SQLite stores. The trade-in tests pass a buyer factory to the finaliser; the credit tests
 * pass FinalisationRules instead.
 */
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Numbering;
using TalroVia.Application.Payments;
using TalroVia.Application.Sales;
using TalroVia.Application.Sync;
using TalroVia.Core.Identity;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Startup;
using TalroVia.Persistence.Stores;

namespace TalroVia.Application.Tests.Persistence;

/// <summary>A sale's commit over SQLite with the pieces the host hands the finaliser: the trade-in buyer and the rules.</summary>
public sealed class TradeInSaleTests
{
    /// <summary>
    /// Every amount in these tests is in Pakistani rupees, matching the Currency.Pkr that every
    /// store is built with.
    /// </summary>
    private static Money Rs(decimal amount) => Money.FromDecimal(amount, Currency.Pkr);

    /// <summary>A shop with ten bags of rice on the shelf, a phone product, the three document series and one customer.</summary>
    private sealed record Shop(LaunchResult Launch, TestClock Clock, Uuid7Generator Ids, SqliteStockedProductReader Stocked,
        StockLedgerWriter Ledger, SqliteNumberingSeriesStore Series, BusinessDayCalendar Calendar, Product Rice, Product Phone,
        Customer Bilal, Guid Shelf, Guid Cashier)
    {
        /// <summary>
        /// Runs the launch sequence first because every store below writes through the launch's
        /// writer; the credit terms go onto the one customer, so each test picks the customer's
        /// credit.
        /// </summary>
        internal static async Task<Shop> OpenAsync(string folder, CreditTerms credit)
        {
            LaunchResult launch = await new LaunchSequence(TestLaunch.OptionsFor(folder)).RunAsync();
            // A separate clock from the one inside the launch options; the stores, ledger, ids and
            // oplog built here all use this one.
            TestClock clock = new();
            Uuid7Generator ids = new(clock, clock);
            Func<TimeConfidence> trusted = () => TimeConfidence.Trusted;
            DatastoreWriter writer = launch.Writer!;
            SqliteUnitStore units = new(writer, clock, trusted, launch.DeviceOrdinal);
            // The "EA" unit must exist before the products and the stocked reader, since both
            // products use "EA" and Stocked.Find reads its base unit from this store.
            units.Add(new UnitDefinition(Guid.NewGuid(), "EA", "Each", "", "ea", 0, false, "EA", 1, UnitClass.Countable));
            SqliteProductStore products = new(writer, Currency.Pkr, clock, trusted, launch.DeviceOrdinal);
            Product rice = Product.Create(Guid.NewGuid(), "Basmati Rice 1kg", Rs(450m), "EA")!;
            // The phone is priced at zero and set to capture one code per unit, which makes each
            // phone taken in a serial found later by its IMEI.
            Product phone = Product.Create(Guid.NewGuid(), "Used phone", Rs(0m), "EA")! with { SerialCaptureMode = SerialCaptureMode.OneCode };
            products.Add(rice);
            products.Add(phone);
            SqliteStockedProductReader stocked = new(writer, units, Currency.Pkr);
            // Business days run on UTC and start at midnight, and the ledger, series and payments
            // all share this calendar.
            BusinessDayCalendar calendar = BusinessDayCalendar.Create(BusinessTimeZone.Resolve("UTC"), TimeOnly.MinValue);
            StockLedgerWriter ledger = new(writer, stocked, ids, clock, trusted, calendar, Currency.Pkr, launch.DeviceOrdinal);
            Guid shelf = Guid.NewGuid(), cashier = Guid.NewGuid();
            // Opening stock of ten rice at the shelf, costed at 400 each; the final callback
            // returns an empty collection for any input.
            await ledger.AppendAsync(new StockMovementContext(cashier, null),
                [new StockMovementRequest(rice.Uid, shelf, Quantity.FromDecimal(10m, stocked.Find(rice.Uid)!.Value.BaseUnit),
                    MovementDirection.Increase, MovementReason.OpeningStock, StockSourceType.OpeningBalance, Guid.NewGuid(), Rs(400m))],
                (_, _) => []);
            SqliteNumberingSeriesStore series = new(writer, clock, trusted, launch.DeviceOrdinal);
            // Sales, purchase bills and supplier payments each get a series under the system
            // branch, which every draft and payment here uses; the trade-in buy is read back later
            // as a purchase bill.
            foreach (var (type, prefix) in new[] { (NumberedDocumentType.SaleInvoice, "INV-"), (NumberedDocumentType.PurchaseBill, "BILL-"),
                (NumberedDocumentType.SupplierPayment, "PAY-") })
            {
                series.Add(new NumberingSeriesDefinition
                {
                    Uid = Guid.NewGuid(), DocumentType = type, BranchUid = launch.SystemBranchUid, BranchCode = "MAIN",
                    Prefix = prefix, PaddedWidth = 6, ResetPeriod = NumberingResetPeriod.Never,
                });
            }

            // The customer is saved with the credit terms the test chose, so the credit rules in
            // the last two tests can read them back.
            Customer bilal = new(Guid.NewGuid(), "C-1", "Bilal Ahmed", "", [], [], "", "", "", null, null, "", false, false, credit);
            new SqliteCustomerStore(writer, Currency.Pkr, ids, clock, trusted, launch.DeviceOrdinal).Save(bilal);
            return new Shop(launch, clock, ids, stocked, ledger, series, calendar, rice, phone, bilal, shelf, cashier);
        }

        /// <summary>
        /// Rules and the trade-in factory are optional; tests that do not need one pass null, and
        /// each call builds a fresh service with a fresh oplog writer.
        /// </summary>
        internal SaleFinalisationService Finaliser(FinalisationRules? rules, Func<ISaleTradeIns?>? tradeIns) =>
            new(Launch.Writer!, Series, Ledger, Ids, Clock, () => TimeConfidence.Trusted, Calendar,
                new AuditTerminal(Launch.DeviceOrdinal, "1.0.0"), Oplog(), new CounterActivity(), rules: rules, tradeIns: tradeIns);

        /// <summary>The trade-in buyer the host hands the finaliser, paying sellers through the supplier payments.</summary>
        internal SaleTradeIns Buyer()
        {
            DatastoreWriter writer = Launch.Writer!;
            Func<TimeConfidence> trusted = () => TimeConfidence.Trusted;
            // Supplier payments need their own supplier store and operation journal over the same
            // writer, and they draw their numbers from the shop's PAY- series.
            SupplierPaymentService payments = new(writer, Series, new SqliteSupplierStore(writer, Ids, Clock, trusted, Launch.DeviceOrdinal),
                new OperationJournal(new WriterOperationStore(writer), Ids), Oplog(), Clock, trusted, Ids, Calendar,
                Currency.Pkr, Launch.SystemBranchUid, null, Launch.DeviceOrdinal);
            // The buyer shares the shop's series, ids, clock and stocked reader, so a phone taken
            // in lands in the same ledger the sale uses.
            return new(writer, Series, payments, Ids, Clock, trusted, Calendar, Currency.Pkr,
                Launch.SystemBranchUid, Launch.DeviceOrdinal, Stocked, Oplog());
        }

        /// <summary>
        /// A new oplog writer each call, using an install epoch of 0 when the launch reports none.
        /// </summary>
        internal OplogWriter Oplog() => new(Launch.DeviceOrdinal, Launch.DeviceInstallEpoch ?? 0, new HybridLogicalClock(Clock), Ids);

        /// <summary>Two bags of rice for the customer, paid by the given tenders.</summary>
        internal SaleDraft TwoBags(Func<Money, IReadOnlyList<PaymentLine>> tenders, IReadOnlyList<TradeInSettlement>? tradeIns = null)
        {
            // Two bags at 450 each; the tender callback receives the cart total, so a test can
            // size the cash as whatever is left after the trade-ins.
            SalesCart cart = new(Currency.Pkr, "Walk-in", new UnknownCartStockAdvisor());
            cart.Add(new CartAddRequest
            {
                ProductUid = Rice.Uid, ProductName = Rice.Name, Quantity = Quantity.FromDecimal(2m, Stocked.Find(Rice.Uid)!.Value.BaseUnit),
                UnitPrice = Rs(450m),
            });
            // Every payment composition is tied to a sale operation opened in the journal at the
            // clock's effective time.
            OpenOperation operation = new OperationJournal(new WriterOperationStore(Launch.Writer!), Ids)
                .Open(Launch.DeviceOrdinal, OplogEntityKind.Sale, Clock.Effective);
            // The draft is for the shop's customer at the shelf, with zero in both of the two
            // extra money arguments, and it opens the drawer.
            return new SaleDraft
            {
                Lines = cart.DraftLines(), CartTotals = cart.Totals, LocationUid = Shelf, BranchUid = Launch.SystemBranchUid,
                CashierName = "Ayesha", CustomerUid = Bilal.Uid,
                Payment = PaymentComposition.Create(operation, cart.Totals, tenders(cart.Totals.Total), Rs(0m), Rs(0m), opensDrawer: true, tradeIns),
            };
        }

        /// <summary>
        /// Puts the amount in both of the first two money arguments and zero in the other three,
        /// and records the shop's cashier on every line.
        /// </summary>
        internal PaymentLine Tender(int line, Guid method, string name, PaymentBehaviourClass kind, Money amount, int account) =>
            new(line, method, name, kind, amount, amount, Rs(0m), Rs(0m), Rs(0m), "", account, "PKR", Cashier, Guid.Empty, "");
    }

    [Fact]
    public async Task A_sale_with_a_trade_in_completes_and_the_phone_taken_in_is_in_stock_on_its_paid_bill()
    {
        // Each test uses its own uniquely named temp folder, so runs never share a database.
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-tradein-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Credit terms with no limit and no stop, so only the trade-in path matters here.
            Shop shop = await Shop.OpenAsync(folder, new CreditTerms(null, 0, null, false));
            using LaunchResult launch = shop.Launch;
            DatastoreWriter writer = launch.Writer!;
            SaleTradeIns buyer = shop.Buyer();
            // One used phone from the customer, identified by its IMEI and valued at 300.
            TradeInSettlement phone = new(new TradeInEntry(shop.Phone.Uid, new DeviceUnitEntry([new DeviceCode("356938035643809", DeviceCodeKind.Imei)],
                DeviceCondition.Used), shop.Bilal.Uid, "", Rs(300m), null, "Used phone"), Rs(300m), Rs(0m), null!);

            // The trade-in line carries the 300 the phone is worth, and cash covers the rest of
            // the total; if the total is 900, cash is 600.
            SaleFinalisationResult result = await shop.Finaliser(null, () => buyer).FinaliseAsync(shop.TwoBags(total =>
                [shop.Tender(1, TradeInTender.MethodUid, "Trade-in", TradeInTender.Class, Rs(300m), TradeInTender.AccountCode),
                 shop.Tender(2, Guid.NewGuid(), "Cash", PaymentBehaviourClass.Cash, total - Rs(300m), 1000)], [phone]), shop.Cashier);

            Assert.Equal(SaleFinalisationVerdict.Completed, result.Verdict);
            // The phone can be found by its IMEI only if the trade-in buy created a serial for it.
            Serial taken = new SqliteSerialStore(writer, shop.Clock, Currency.Pkr).FindByCode("356938035643809")!;
            // Read as bought from a customer, so the till's entry refuses it until it has its own price.
            Assert.Equal((SerialState.InStock, shop.Shelf, shop.Phone.Uid, true), (taken.State, taken.LocationUid, taken.ProductUid, taken.BoughtFromCustomer));
            // Exactly one stock position for the phone product, holding one unit.
            Assert.Equal(Quantity.FromDecimal(1m, shop.Stocked.Find(shop.Phone.Uid)!.Value.BaseUnit),
                Assert.Single(new SqliteStockLedgerStore(writer, shop.Stocked, Currency.Pkr).PositionsOf(shop.Phone.Uid)).OnHand);
            // The bill the phone came in on is settled by what the sale took for it, so the seller is owed nothing.
            BillBalance bill = new SqlitePurchaseBillStore(writer, Currency.Pkr).Find(taken.ReceiptUid!.Value)!.Value;
            // Total and paid are both 300, the value the settlement gave the phone.
            Assert.Equal((Rs(300m), Rs(300m)), (bill.Total, bill.Paid));
        }
        finally
        {
            // The using declaration disposes the launch when the try block ends, before this
            // delete runs.
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task Finalisation_rules_refuse_a_sale_on_account_past_the_customers_credit_limit()
    {
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-credit-" + Guid.NewGuid().ToString("N"));
        try
        {
            // A limit of 500 with the Block policy, while the two bags cost 900 unless the cart
            // adds anything.
            Shop shop = await Shop.OpenAsync(folder, new CreditTerms(Rs(500m), 30, CreditBreachPolicy.Block, false));
            using LaunchResult launch = shop.Launch;
            SqliteCustomerStore customers = new(launch.Writer!, Currency.Pkr, shop.Ids, shop.Clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal);
            // Negative stock is blocked, and the credit rule reads the customer's stored terms; an
            // unknown customer gets no credit rule.
            FinalisationRules rules = new(() => NegativeStockPolicy.Blocked,
                uid => customers.Find(uid) is { } customer ? new FinalisationCreditRule(customer.Credit, CreditBreachPolicy.Block) : null);

            // The whole total goes on account, so the sale alone goes past the 500 limit.
            SaleFinalisationResult result = await shop.Finaliser(rules, null).FinaliseAsync(shop.TwoBags(total =>
                [shop.Tender(1, Guid.NewGuid(), "On account", PaymentBehaviourClass.CreditOnAccount, total, 1100)]), shop.Cashier);

            // Refused for the limit, not as blocked, because these terms do not stop credit.
            Assert.Equal(SaleFinalisationVerdict.RefusedCreditLimit, result.Verdict);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task Finalisation_rules_refuse_a_sale_on_account_to_a_customer_whose_credit_is_stopped_as_stopped()
    {
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-credit-" + Guid.NewGuid().ToString("N"));
        try
        {
            Shop shop = await Shop.OpenAsync(folder, new CreditTerms(null, 30, null, true));
            using LaunchResult launch = shop.Launch;
            // This rule ignores the customer id and always answers with stopped terms, whatever
            // the store holds.
            FinalisationRules rules = new(() => NegativeStockPolicy.Blocked,
                _ => new FinalisationCreditRule(new CreditTerms(null, 30, null, true), CreditBreachPolicy.Block));

            SaleFinalisationResult result = await shop.Finaliser(rules, null).FinaliseAsync(shop.TwoBags(total =>
                [shop.Tender(1, Guid.NewGuid(), "On account", PaymentBehaviourClass.CreditOnAccount, total, 1100)]), shop.Cashier);

            // The stopped flag gives a separate verdict from the limit refusal.
            Assert.Equal(SaleFinalisationVerdict.RefusedCreditBlocked, result.Verdict);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task A_phone_taken_in_and_sold_again_leaves_stock_at_its_take_in_value_and_the_device_books_agree()
    {
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-resale-" + Guid.NewGuid().ToString("N"));
        try
        {
            Shop shop = await Shop.OpenAsync(folder, new CreditTerms(null, 0, null, false));
            using LaunchResult launch = shop.Launch;
            DatastoreWriter writer = launch.Writer!;
            SaleTradeIns buyer = shop.Buyer();
            // Builds a settlement for one phone whose IMEI and value are given, so the two phones
            // differ only in those fields.
            TradeInSettlement Phone(string imei, decimal value) => new(new TradeInEntry(shop.Phone.Uid, new DeviceUnitEntry(
                [new DeviceCode(imei, DeviceCodeKind.Imei)], DeviceCondition.Used), shop.Bilal.Uid, "", Rs(value), null, "Used phone"), Rs(value), Rs(0m), null!);
            // Two phones taken in at 300 and 500, so the model's average (400) is not the first one's own value.
            await shop.Finaliser(null, () => buyer).FinaliseAsync(shop.TwoBags(total =>
                [shop.Tender(1, TradeInTender.MethodUid, "Trade-in", TradeInTender.Class, Rs(300m), TradeInTender.AccountCode),
                 shop.Tender(2, TradeInTender.MethodUid, "Trade-in", TradeInTender.Class, Rs(500m), TradeInTender.AccountCode),
                 shop.Tender(3, Guid.NewGuid(), "Cash", PaymentBehaviourClass.Cash, total - Rs(800m), 1000)],
                [Phone("356938035643809", 300m), Phone("490154203237518", 500m)]), shop.Cashier);
            // Taken-in phones have no selling price, so the first phone gets 450 before the till
            // is asked to sell it.
            SqliteSerialStore serials = new(writer, shop.Clock, Currency.Pkr);
            Serial taken = serials.FindByCode("356938035643809")!;
            serials.Update(taken with { SellingPrice = Rs(450m) });

            // A one-unit line tied to that specific serial, so the sale has to move that phone and
            // no other.
            SalesCart cart = new(Currency.Pkr, "Walk-in", new UnknownCartStockAdvisor());
            cart.Add(new CartAddRequest
            {
                ProductUid = shop.Phone.Uid, ProductName = shop.Phone.Name, UnitPrice = Rs(450m), SerialUid = taken.Uid, SerialNo = taken.SerialNo,
                Quantity = Quantity.FromDecimal(1m, shop.Stocked.Find(shop.Phone.Uid)!.Value.BaseUnit),
            });
            OpenOperation operation = new OperationJournal(new WriterOperationStore(writer), shop.Ids).Open(launch.DeviceOrdinal, OplogEntityKind.Sale, shop.Clock.Effective);
            // The resale has no customer and is paid fully in cash.
            SaleFinalisationResult resold = await shop.Finaliser(null, () => buyer).FinaliseAsync(new SaleDraft
            {
                Lines = cart.DraftLines(), CartTotals = cart.Totals, LocationUid = shop.Shelf, BranchUid = launch.SystemBranchUid, CashierName = "Ayesha",
                Payment = PaymentComposition.Create(operation, cart.Totals,
                    [shop.Tender(1, Guid.NewGuid(), "Cash", PaymentBehaviourClass.Cash, cart.Totals.Total, 1000)], Rs(0m), Rs(0m), opensDrawer: true),
            }, shop.Cashier);

            Assert.Equal(SaleFinalisationVerdict.Completed, resold.Verdict);
            // Exactly one ledger entry records a sale of this serial.
            StockLedgerEntry sold = Assert.Single(new SqliteStockLedgerStore(writer, shop.Stocked, Currency.Pkr)
                .Read(new StockLedgerQuery(SerialUid: taken.Uid, Reason: MovementReason.Sale)));
            // The cost applied is the first phone's own 300, not the model's 400 average of 300
            // and 500.
            Assert.Equal(Rs(300m), sold.UnitCostApplied);
            // After the resale, an on-demand books check finds no mismatch between the device
            // stock and its units.
            Assert.DoesNotContain(new SqliteBooksIntegrity(writer).Run(BooksCheckTrigger.OnDemand).Findings,
                finding => finding.Discrepancy == BooksDiscrepancy.DeviceStockDisagreesWithUnits);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}

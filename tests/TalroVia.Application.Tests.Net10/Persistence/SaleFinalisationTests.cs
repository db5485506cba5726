/*
 * Drives a whole cash sale through a freshly launched data store. A unit and a product are stored,
 * ten units of opening stock go into the ledger, an invoice series is defined, a two-unit cart is
 * paid in cash, and SaleFinalisationService finalises the sale. The stored sale is then read back
 * to check its number, total and line, and the ledger is checked for the stock left. Every store
 * shares the launch writer, one TestClock and one Uuid7Generator, so all setup precedes the
 * finalisation call.
 */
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
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Startup;
using TalroVia.Persistence.Stores;

namespace TalroVia.Application.Tests.Persistence;

public sealed class SaleFinalisationTests
{
    private static Money Rs(decimal amount) => Money.FromDecimal(amount, Currency.Pkr);

    [Fact]
    public async Task A_cash_sale_is_finalised_numbered_and_read_back_with_its_stock_taken()
    {
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-sale-" + Guid.NewGuid().ToString("N"));
        try
        {
            using LaunchResult launch = await new LaunchSequence(TestLaunch.OptionsFor(folder)).RunAsync();
            TestClock clock = new();
            Uuid7Generator ids = new(clock, clock);
            Func<TimeConfidence> trusted = () => TimeConfidence.Trusted;
            var writer = launch.Writer!;
            // The sale goes to the launch's system branch, while the shelf and cashier ids are
            // fresh for this test.
            Guid branch = launch.SystemBranchUid, shelf = Guid.NewGuid(), cashier = Guid.NewGuid();

            SqliteUnitStore units = new(writer, clock, trusted, launch.DeviceOrdinal);
            units.Add(new UnitDefinition(Guid.NewGuid(), "EA", "Each", "", "ea", 0, false, "EA", 1, UnitClass.Countable));
            Product rice = Product.Create(Guid.NewGuid(), "Basmati Rice 1kg", Rs(450m), "EA")!;
            new SqliteProductStore(writer, Currency.Pkr, clock, trusted, launch.DeviceOrdinal).Add(rice);
            SqliteStockedProductReader stocked = new(writer, units, Currency.Pkr);
            // The base unit is taken from the stocked reader, so quantities use the unit as the
            // store resolves it.
            Unit each = stocked.Find(rice.Uid)!.Value.BaseUnit;
            // UTC with a midnight boundary, so business days are plain calendar days.
            BusinessDayCalendar calendar = BusinessDayCalendar.Create(BusinessTimeZone.Resolve("UTC"), TimeOnly.MinValue);
            StockLedgerWriter ledger = new(writer, stocked, ids, clock, trusted, calendar, Currency.Pkr, launch.DeviceOrdinal);
            // Opening stock of 10 at a cost of 400; the callback hands back an empty list for
            // every call.
            await ledger.AppendAsync(new StockMovementContext(cashier, null),
                [new StockMovementRequest(rice.Uid, shelf, Quantity.FromDecimal(10m, each), MovementDirection.Increase, MovementReason.OpeningStock,
                    StockSourceType.OpeningBalance, Guid.NewGuid(), Rs(400m))],
                (_, _) => []);

            SqliteNumberingSeriesStore series = new(writer, clock, trusted, launch.DeviceOrdinal);
            // Prefix INV-, six-digit padding and no reset, so the first number is INV-000001.
            series.Add(new NumberingSeriesDefinition
            {
                Uid = Guid.NewGuid(), DocumentType = NumberedDocumentType.SaleInvoice, BranchUid = branch, BranchCode = "MAIN",
                Prefix = "INV-", PaddedWidth = 6, ResetPeriod = NumberingResetPeriod.Never,
            });

            // The cart holds 2 × 450 = 900.
            SalesCart cart = new(Currency.Pkr, "Walk-in", new UnknownCartStockAdvisor());
            cart.Add(new CartAddRequest { ProductUid = rice.Uid, ProductName = rice.Name, Quantity = Quantity.FromDecimal(2m, each), UnitPrice = Rs(450m) });
            // The payment composition is built against this open operation.
            OpenOperation operation = new OperationJournal(new WriterOperationStore(writer), ids).Open(launch.DeviceOrdinal, OplogEntityKind.Sale, clock.Effective);
            PaymentComposition payment = PaymentComposition.Create(operation, cart.Totals,
                [new PaymentLine(1, Guid.NewGuid(), "Cash", PaymentBehaviourClass.Cash, Rs(900m), Rs(1000m), Rs(100m), Rs(0m), Rs(0m), "", 0, "PKR", cashier, Guid.Empty, "")],
                Rs(100m), Rs(0m), opensDrawer: true);

            SaleFinalisationService finalisation = new(writer, series, ledger, ids, clock, trusted, calendar, new AuditTerminal(launch.DeviceOrdinal, "1.0.0"),
                new OplogWriter(launch.DeviceOrdinal, launch.DeviceInstallEpoch ?? 0, new HybridLogicalClock(clock), ids), new CounterActivity());
            SaleFinalisationResult result = await finalisation.FinaliseAsync(new SaleDraft
            {
                Lines = cart.DraftLines(), Payment = payment, CartTotals = cart.Totals, LocationUid = shelf, BranchUid = branch, CashierName = "Ayesha",
            }, cashier);

            Assert.Equal(SaleFinalisationVerdict.Completed, result.Verdict);
            Assert.Equal("INV-000001", result.BusinessNumber);
            StoredSale sale = new SqliteSaleCorrectionSource(writer).Read(result.DocumentUid)!;
            // The stored total is kept in scaled units, so 900 is compared as
            // Rs(900m).ScaledUnits.
            Assert.Equal(("INV-000001", Rs(900m).ScaledUnits), (sale.BusinessNumber, sale.TotalScaled));
            Assert.Equal(rice.Uid, Assert.Single(sale.Lines).ProductUid);
            // The opening 10 less the 2 sold leaves 8, in a single position.
            Assert.Equal(Quantity.FromDecimal(8m, each), Assert.Single(new SqliteStockLedgerStore(writer, stocked, Currency.Pkr).PositionsOf(rice.Uid)).OnHand);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}

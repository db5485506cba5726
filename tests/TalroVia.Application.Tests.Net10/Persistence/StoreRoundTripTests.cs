using TalroVia.Application.Settings;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Startup;
using TalroVia.Persistence.Stores;

namespace TalroVia.Application.Tests.Persistence;

public sealed class StoreRoundTripTests
{
    private static Task InFreshStore(string name, Action<LaunchResult> work) =>
        InFreshStore(name, launch => { work(launch); return Task.CompletedTask; });

    private static async Task InFreshStore(string name, Func<LaunchResult, Task> work)
    {
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-" + name + "-" + Guid.NewGuid().ToString("N"));
        try
        {
            using LaunchResult launch = await new LaunchSequence(LaunchTests.OptionsFor(folder)).RunAsync();
            Assert.True(launch.Started);
            await work(launch);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public Task A_setting_written_reads_back() => InFreshStore("setting", launch =>
    {
        TestClock clock = new();
        SqliteSettingStore settings = new(launch.Writer!, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal, new Uuid7Generator(clock, clock));
        settings.Write(new StoredSetting(SettingsCatalog.TwelveHourClock.Id, SettingScope.Business, Guid.Empty, SettingValue.FromFlag(true)));

        Assert.Contains(new StoredSetting(SettingsCatalog.TwelveHourClock.Id, SettingScope.Business, Guid.Empty, SettingValue.FromFlag(true)), settings.ReadAll());
    });

    [Fact]
    public Task An_expense_category_added_reads_back_by_uid_and_code() => InFreshStore("expense", launch =>
    {
        SqliteExpenseCategoryStore categories = new(launch.Writer!, new TestClock(), () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        ExpenseCategory saved = new(Guid.NewGuid(), "EXP-RENT", "Shop Rent", null);
        categories.Add(saved);

        Assert.Equal(saved, categories.Find(saved.Uid));
        Assert.Equal(saved.Uid, categories.FindByCode("EXP-RENT")?.Uid);
    });

    [Fact]
    public Task A_reserved_username_stays_reserved() => InFreshStore("username", launch =>
    {
        SqliteUsernameReservationStore names = new(launch.Writer!, new TestClock(), () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        names.Reserve("ayesha", Guid.NewGuid());

        Assert.True(names.IsReserved("ayesha"));
        Assert.False(names.IsReserved("bilal"));
    });

    [Fact]
    public Task Stock_put_into_the_ledger_reads_back_as_stock_on_hand() => InFreshStore("stock", async launch =>
    {
        TestClock clock = new();
        SqliteUnitStore units = new(launch.Writer!, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        units.Add(new UnitDefinition(Guid.NewGuid(), "EA", "Each", "", "ea", 0, false, "EA", 1, UnitClass.Countable));
        SqliteProductStore products = new(launch.Writer!, Currency.Pkr, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        Product rice = Product.Create(Guid.NewGuid(), "Basmati Rice 1kg", Money.FromDecimal(450m, Currency.Pkr), "EA")!;
        products.Add(rice);
        SqliteStockedProductReader stocked = new(launch.Writer!, units, Currency.Pkr);
        Unit each = stocked.Find(rice.Uid)!.Value.BaseUnit;
        StockLedgerWriter ledger = new(launch.Writer!, stocked, new Uuid7Generator(clock, clock), clock, () => TimeConfidence.Trusted,
            BusinessDayCalendar.Create(BusinessTimeZone.Resolve("UTC"), TimeOnly.MinValue), Currency.Pkr, launch.DeviceOrdinal);
        Guid shelf = Guid.NewGuid();

        await ledger.AppendAsync(new StockMovementContext(Guid.NewGuid(), null),
            [new StockMovementRequest(rice.Uid, shelf, Quantity.FromDecimal(12m, each), MovementDirection.Increase, MovementReason.OpeningStock,
                StockSourceType.OpeningBalance, Guid.NewGuid(), Money.FromDecimal(400m, Currency.Pkr))],
            (_, _) => []);

        var position = Assert.Single(new SqliteStockLedgerStore(launch.Writer!, stocked, Currency.Pkr).PositionsOf(rice.Uid));
        Assert.Equal((shelf, Quantity.FromDecimal(12m, each)), (position.LocationUid, position.OnHand));
    });

    [Fact]
    public Task A_supplier_added_reads_back() => InFreshStore("supplier", launch =>
    {
        TestClock clock = new();
        SqliteSupplierStore suppliers = new(launch.Writer!, new Uuid7Generator(clock, clock), clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        Supplier saved = new(Guid.NewGuid(), "S-0001", "Karachi Grains", null, "Karachi Grains Pvt", "Imran", [SupplierPhone.Of("0321 7654321", isPrimary: true)],
            null, null, "Karachi", null, null, 30, 0, null, SupplierStatus.Active);
        suppliers.Add(saved);

        Supplier? read = suppliers.Find(saved.Uid);
        Assert.NotNull(read);
        Assert.Equal(("S-0001", "Karachi Grains", "0321 7654321", 30), (read.Code, read.Name, read.PrimaryPhone.Typed, read.PaymentTermsDays));
        Assert.True(suppliers.CodeIsTaken("S-0001", Guid.Empty));
    });
}

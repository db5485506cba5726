/*
 * Round-trip tests for the SQLite-backed stores and operations on a freshly launched data folder:
 * each test writes through a store or operation and reads back through it or a related reader.
 * InFreshStore launches a new folder, asserts the launch started, runs the test body, then
 * disposes the launch and deletes the folder. Three IAuditWriter fakes stand in for auditing: one
 * drops events and two keep them in a list. Two tests insert rows with raw SQLite calls and then
 * read them through a report or scan.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Numbering;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Numbering;
using TalroVia.Domain.Payments;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Keyring;
using TalroVia.Persistence.Network;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Recovery;
using TalroVia.Persistence.Startup;
using TalroVia.Persistence.Stores;

namespace TalroVia.Application.Tests.Persistence;

public sealed class StoreRoundTripTests
{
    /// <summary>
    /// Synchronous bodies are wrapped to return a completed task, so both kinds run through the
    /// async overload.
    /// </summary>
    private static Task InFreshStore(string name, Action<LaunchResult> work) =>
        InFreshStore(name, launch => { work(launch); return Task.CompletedTask; });

    private static async Task InFreshStore(string name, Func<LaunchResult, Task> work)
    {
        // The folder name carries the test's name and a new Guid, so tests running at once get
        // separate folders.
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-" + name + "-" + Guid.NewGuid().ToString("N"));
        try
        {
            using LaunchResult launch = await new LaunchSequence(TestLaunch.OptionsFor(folder)).RunAsync();
            Assert.True(launch.Started);
            await work(launch);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Audit writer that discards every event, for operations whose audit is not checked.
    /// </summary>
    private sealed class NoAudit : TalroVia.Core.Auditing.IAuditWriter
    {
        public void Enqueue(TalroVia.Core.Auditing.AuditEvent auditEvent) { }

        public Task WriteAsync(TalroVia.Core.Auditing.AuditEvent auditEvent, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Audit writer that records events from both Enqueue and WriteAsync in arrival order, so a
    /// test can index them.
    /// </summary>
    private sealed class KeptAudit : TalroVia.Core.Auditing.IAuditWriter
    {
        public List<TalroVia.Core.Auditing.AuditEvent> Events { get; } = [];

        public void Enqueue(TalroVia.Core.Auditing.AuditEvent auditEvent) => Events.Add(auditEvent);

        public Task WriteAsync(TalroVia.Core.Auditing.AuditEvent auditEvent, CancellationToken cancellationToken = default)
        {
            Events.Add(auditEvent);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Two saves of the same rule through SaveTransferApprovalRuleOperation, checking the before
    /// and after values the audit records.
    /// </summary>
    [Fact]
    public Task A_transfer_approval_rule_saved_over_is_audited_with_the_rule_it_replaced() => InFreshStore("approval-rule", async launch =>
    {
        TestClock clock = new();
        KeptAudit audit = new();
        SaveTransferApprovalRuleOperation save = new(new SqliteTransferApprovalRuleStore(launch.Writer!, clock, new Uuid7Generator(clock, clock), Currency.Pkr),
            new SqliteLocationStore(launch.Writer!, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal), audit, Guid.NewGuid(), null);
        // An actor holding location.manage with no limit.
        UserActor owner = new(Guid.NewGuid(), EffectivePermissionSet.Of([KeyValuePair.Create(PermissionKey.For("location.manage"), PermissionLimit.Unbounded)]));

        // The Guid.Empty arguments appear as "any" for from and to in the audit text, and the null
        // minimum appears as "none".
        await save.InvokeAsync(owner, new SaveTransferApprovalRule(Guid.Empty, Guid.Empty, Guid.Empty, ApprovalMode.AlwaysRequire, null));
        // The second save uses the same rule keys with a different mode.
        await save.InvokeAsync(owner, new SaveTransferApprovalRule(Guid.Empty, Guid.Empty, Guid.Empty, ApprovalMode.AlwaysAllow, null));

        // The first save has nothing before it, so its before value is Absent. The second save
        // records the first rule's text as its before value.
        Assert.Equal(TalroVia.Core.Auditing.AuditValue.Absent, audit.Events[0].BeforeValue);
        Assert.Equal(TalroVia.Core.Auditing.AuditValue.FromText("from=any to=any mode=AlwaysRequire min=none"), audit.Events[1].BeforeValue);
        Assert.Equal(TalroVia.Core.Auditing.AuditValue.FromText("from=any to=any mode=AlwaysAllow min=none"), audit.Events[1].AfterValue);
    });

    [Fact]
    public Task A_transfer_written_off_on_two_lines_values_each_loss_at_its_own_lines_cost() => InFreshStore("transfer-loss", launch =>
    {
        // One transfer of two products costing 100 and 10, both arrived in full, then 1 and 2 written off.
        string path = launch.Writer!.Read(connection => connection.Path);
        SQLitePCL.raw.sqlite3_open(path, out SQLitePCL.sqlite3 database);
        try
        {
            // Quantities are in millionths (10000000 is 10) and costs in ten-thousandths (1000000
            // is 100), as the column suffixes show.
            Assert.Equal(SQLitePCL.raw.SQLITE_OK, SQLitePCL.raw.sqlite3_exec(database, """
                INSERT INTO transfer_document (uid, source_location_uid, destination_location_uid, status, dispatched_business_day, dispatched_at_utc, received_at_utc)
                VALUES (X'0000000000000000000000000000000D', X'0000000000000000000000000000000A', X'0000000000000000000000000000000B', 3, 740000, 0, 86400);
                INSERT INTO transfer_line (uid, document_uid, line_no, product_uid, dispatched_qty_e6, received_qty_e6, unit_cost_e4) VALUES
                  (X'00000000000000000000000000000011', X'0000000000000000000000000000000D', 1, X'00000000000000000000000000000001', 10000000, 10000000, 1000000),
                  (X'00000000000000000000000000000012', X'0000000000000000000000000000000D', 2, X'00000000000000000000000000000002', 10000000, 10000000, 100000);
                INSERT INTO stock_ledger (uid, product_uid, qty_delta_e6, reason, source_uid) VALUES
                  (X'00000000000000000000000000000021', X'00000000000000000000000000000001', -1000000, 9, X'0000000000000000000000000000000D'),
                  (X'00000000000000000000000000000022', X'00000000000000000000000000000002', -2000000, 9, X'0000000000000000000000000000000D');
                """));
        }
        finally
        {
            // Closed in finally, so the raw connection is released even when an insert fails,
            // before the writer reads the same file.
            SQLitePCL.raw.sqlite3_close(database);
        }

        // The same day number as the dispatch day, so the one-day range covers the transfer.
        DateOnly day = DateOnly.FromDayNumber(740000);
        var route = Assert.Single(new TalroVia.Persistence.Reporting.SqliteTransferReportStore(launch.Writer!, Currency.Pkr)
            .Read(new TalroVia.Application.Reporting.TransferSummaryRequest(new TalroVia.Application.Reporting.ReportRange(day, day), day)).ByRoute);
        // Received is 20 units less the 3 written off, which is 17 in millionths. The shortfall is
        // 1 × 100 + 2 × 10 = 120, each loss valued at its own line's cost.
        Assert.Equal((17_000_000L, Money.FromDecimal(120m, Currency.Pkr)), (route.ReceivedScaledUnits, route.ShortfallValue));
    });

    [Fact]
    public Task Wrong_pairing_codes_claimed_at_once_are_judged_no_more_than_the_five_attempts_allow() => InFreshStore("pairing", async launch =>
    {
        TestClock clock = new();
        Uuid7Generator ids = new(clock, clock);
        Guid branch = Guid.NewGuid();
        // Branch keys are kept in the launch's keyring folder through the DPAPI device keyring.
        BranchAuthorityKeyStore keys = new(launch.Location!.KeyringFolder, new DpapiDeviceKeyring(launch.Location.KeyringFolder));
        // The branch authority is issued first, and the offer for the same branch follows.
        await new BranchAuthorityIssuer(launch.Writer!, keys, clock, () => TimeConfidence.Trusted, ids, launch.DeviceOrdinal, NullLog.Instance)
            .EnsureIssuedAsync(branch);
        // The pairing service shares the key store and writer with the issuer and audits into the
        // discarding writer.
        PairingService pairing = new(launch.Writer!, keys, clock, () => TimeConfidence.Trusted, ids, launch.DeviceOrdinal,
            new NoAudit(), Guid.NewGuid(), "1.0.0", NullLog.Instance);
        Assert.NotNull(await pairing.OfferAsync(branch));

        // Eight claims for the branch run at once through Task.WhenAll, and the test expects
        // exactly five of them to be judged a wrong code.
        PairingOutcome[] outcomes = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => pairing.RedeemAsync(
            new PairingClaim(branch, Guid.NewGuid(), "Till 2", new byte[65], new byte[32]), new byte[32])));

        // The rest are refused as too many attempts, or as not offered once the code is dropped.
        Assert.Equal(5, outcomes.Count(outcome => outcome.Verdict == PairingVerdict.RefusedCodeWrong));
    });

    [Fact]
    public Task A_setting_written_reads_back() => InFreshStore("setting", launch =>
    {
        TestClock clock = new();
        SqliteSettingStore settings = new(launch.Writer!, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal, new Uuid7Generator(clock, clock));
        // A business-scoped flag with Guid.Empty as its scope id.
        settings.Write(new StoredSetting(SettingsCatalog.TwelveHourClock.Id, SettingScope.Business, Guid.Empty, SettingValue.FromFlag(true)));

        // A fresh but equal StoredSetting is looked for, so the match depends on value equality.
        Assert.Contains(new StoredSetting(SettingsCatalog.TwelveHourClock.Id, SettingScope.Business, Guid.Empty, SettingValue.FromFlag(true)), settings.ReadAll());
    });

    /// <summary>
    /// Recording fake like KeptAudit, used by the location test.
    /// </summary>
    private sealed class AuditLog : TalroVia.Core.Auditing.IAuditWriter
    {
        public List<TalroVia.Core.Auditing.AuditEvent> Written { get; } = [];

        public void Enqueue(TalroVia.Core.Auditing.AuditEvent auditEvent) => Written.Add(auditEvent);

        public Task WriteAsync(TalroVia.Core.Auditing.AuditEvent auditEvent, CancellationToken cancellationToken = default)
        {
            Written.Add(auditEvent);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public Task A_location_edit_is_saved_and_audited_under_the_location() => InFreshStore("location", async launch =>
    {
        SqliteLocationStore locations = new(launch.Writer!, new TestClock(), () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        // The location is created in the launch's system branch, which is also the branch given to
        // the update operation.
        Location shop = new() { Uid = Guid.NewGuid(), BranchUid = launch.SystemBranchUid, Name = "Front", Code = "F1" };
        locations.Add(shop);
        AuditLog audit = new();
        UserActor owner = new(Guid.NewGuid(), EffectivePermissionSet.Of([KeyValuePair.Create(PermissionKey.For("location.manage"), PermissionLimit.Unbounded)]));

        // Renames the location while keeping its code F1.
        var outcome = await new UpdateLocationOperation(locations, audit, launch.SystemBranchUid, null)
            .InvokeAsync(owner, new EditLocation { Uid = shop.Uid, Name = "Front Shop", Code = "F1" });

        // The update is reported as Applied, and the new name reads back from the store.
        Assert.Equal(BusinessConfigVerdict.Applied, outcome.Result.Verdict);
        Assert.Equal("Front Shop", locations.Find(shop.Uid).Name);
        // Exactly one audit entry concerns this location, and it is typed as a Location entry.
        var written = Assert.Single(audit.Written, entry => entry.EntityUid == shop.Uid);
        Assert.Equal(TalroVia.Core.Auditing.AuditEntityType.Location, written.EntityType);
    });

    [Fact]
    public Task An_expense_category_added_reads_back_by_uid_and_code() => InFreshStore("expense", launch =>
    {
        SqliteExpenseCategoryStore categories = new(launch.Writer!, new TestClock(), () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        ExpenseCategory saved = new(Guid.NewGuid(), "EXP-RENT", "Shop Rent", null);
        categories.Add(saved);

        // Find returns a value equal to what was added.
        Assert.Equal(saved, categories.Find(saved.Uid));
        Assert.Equal(saved.Uid, categories.FindByCode("EXP-RENT")?.Uid);
    });

    [Fact]
    public Task A_reserved_username_stays_reserved() => InFreshStore("username", launch =>
    {
        SqliteUsernameReservationStore names = new(launch.Writer!, new TestClock(), () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        // Only the reserved name reads as reserved; another name does not.
        names.Reserve("ayesha", Guid.NewGuid());

        Assert.True(names.IsReserved("ayesha"));
        Assert.False(names.IsReserved("bilal"));
    });

    [Fact]
    public Task Stock_put_into_the_ledger_reads_back_as_stock_on_hand() => InFreshStore("stock", async launch =>
    {
        TestClock clock = new();
        // The EA unit is stored first; the product refers to it by code, and the stocked reader
        // later resolves it as the base unit.
        SqliteUnitStore units = new(launch.Writer!, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        units.Add(new UnitDefinition(Guid.NewGuid(), "EA", "Each", "", "ea", 0, false, "EA", 1, UnitClass.Countable));
        SqliteProductStore products = new(launch.Writer!, Currency.Pkr, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        Product rice = Product.Create(Guid.NewGuid(), "Basmati Rice 1kg", Money.FromDecimal(450m, Currency.Pkr), "EA")!;
        products.Add(rice);
        SqliteStockedProductReader stocked = new(launch.Writer!, units, Currency.Pkr);
        // The base unit comes from the stocked reader, so the quantity uses the unit as the store
        // resolves it.
        Unit each = stocked.Find(rice.Uid)!.Value.BaseUnit;
        StockLedgerWriter ledger = new(launch.Writer!, stocked, new Uuid7Generator(clock, clock), clock, () => TimeConfidence.Trusted,
            BusinessDayCalendar.Create(BusinessTimeZone.Resolve("UTC"), TimeOnly.MinValue), Currency.Pkr, launch.DeviceOrdinal);
        Guid shelf = Guid.NewGuid();

        // Twelve units in, at a cost of 400, to a fresh location id.
        await ledger.AppendAsync(new StockMovementContext(Guid.NewGuid(), null),
            [new StockMovementRequest(rice.Uid, shelf, Quantity.FromDecimal(12m, each), MovementDirection.Increase, MovementReason.OpeningStock,
                StockSourceType.OpeningBalance, Guid.NewGuid(), Money.FromDecimal(400m, Currency.Pkr))],
            (_, _) => []);

        // Exactly one position, at that location, holding 12.
        var position = Assert.Single(new SqliteStockLedgerStore(launch.Writer!, stocked, Currency.Pkr).PositionsOf(rice.Uid));
        Assert.Equal((shelf, Quantity.FromDecimal(12m, each)), (position.LocationUid, position.OnHand));
    });

    [Fact]
    public Task A_supplier_added_reads_back() => InFreshStore("supplier", launch =>
    {
        TestClock clock = new();
        SqliteSupplierStore suppliers = new(launch.Writer!, new Uuid7Generator(clock, clock), clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        // Payment terms of 30 days and an active status; the read-back checks code, name, primary
        // phone and terms.
        Supplier saved = new(Guid.NewGuid(), "S-0001", "Karachi Grains", null, "Karachi Grains Pvt", "Imran", [SupplierPhone.Of("0321 7654321", isPrimary: true)],
            null, null, "Karachi", null, null, 30, 0, null, SupplierStatus.Active);
        suppliers.Add(saved);

        Supplier? read = suppliers.Find(saved.Uid);
        Assert.NotNull(read);
        Assert.Equal(("S-0001", "Karachi Grains", "0321 7654321", 30), (read.Code, read.Name, read.PrimaryPhone.Typed, read.PaymentTermsDays));
        // CodeIsTaken reports S-0001 as taken when Guid.Empty is passed as the second argument.
        Assert.True(suppliers.CodeIsTaken("S-0001", Guid.Empty));
    });

    [Fact]
    public Task A_purchase_order_saved_as_a_draft_reads_back_numbered_with_its_lines() => InFreshStore("order", async launch =>
    {
        TestClock clock = new();
        Uuid7Generator ids = new(clock, clock);
        var writer = launch.Writer!;
        Guid branch = launch.SystemBranchUid, store = Guid.NewGuid();
        // The order's location is stored first, in the system branch.
        new SqliteLocationStore(writer, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal).Add(new Location { Uid = store, BranchUid = branch, Name = "Back store" });
        SqliteUnitStore units = new(writer, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        units.Add(new UnitDefinition(Guid.NewGuid(), "EA", "Each", "", "ea", 0, false, "EA", 1, UnitClass.Countable));
        Product oil = Product.Create(Guid.NewGuid(), "Cooking Oil 5L", Money.FromDecimal(2900m, Currency.Pkr), "EA")!;
        new SqliteProductStore(writer, Currency.Pkr, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal).Add(oil);
        SqliteStockedProductReader stocked = new(writer, units, Currency.Pkr);
        SqliteSupplierStore suppliers = new(writer, ids, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        // A bare supplier with no phones or terms, enough for the order to reference.
        Supplier grains = new(Guid.NewGuid(), "S-0001", "Karachi Grains", null, "", "", [], null, null, "", null, null, 0, 0, null, SupplierStatus.Active);
        suppliers.Add(grains);
        SqliteNumberingSeriesStore series = new(writer, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        // The series uses the shipped purchase-order prefix and width, and the expected PO-000001
        // shows them as PO- and six digits.
        series.Add(new NumberingSeriesDefinition
        {
            Uid = Guid.NewGuid(), DocumentType = NumberedDocumentType.PurchaseOrder, BranchUid = branch, BranchCode = "MAIN",
            Prefix = DocumentSeriesSeeder.ShippedPurchaseOrderPrefix, PaddedWidth = DocumentSeriesSeeder.ShippedWidth, ResetPeriod = NumberingResetPeriod.Never,
        });
        // The order service is bound to the system branch and to a UTC calendar with a midnight
        // boundary.
        PurchaseOrderService orders = new(writer, series, suppliers, stocked, ids, clock, () => TimeConfidence.Trusted,
            BusinessDayCalendar.Create(BusinessTimeZone.Resolve("UTC"), TimeOnly.MinValue), Currency.Pkr, branch, launch.DeviceOrdinal);
        Unit each = stocked.Find(oil.Uid)!.Value.BaseUnit;

        // One line of 6 × 2500, so the saved total is 15000.
        PurchaseOrderOutcome saved = await orders.SaveDraftAsync(Guid.NewGuid(), new PurchaseOrderDraft(Guid.NewGuid(), null, grains.Uid, store,
            new DateOnly(2026, 12, 1), null, "", [new PurchaseOrderLine(oil.Uid, Quantity.FromDecimal(6m, each), Money.FromDecimal(2500m, Currency.Pkr))]));

        Assert.Equal(PurchaseOrderVerdict.Applied, saved.Verdict);
        // Read back for the system branch, the order carries the first number, the supplier and
        // the location.
        PurchaseOrderDetail read = new SqlitePurchaseOrderReads(writer, stocked, Currency.Pkr, branch).Find(saved.OrderUid)!;
        Assert.Equal(("PO-000001", grains.Uid, store), (read.DocumentNumber, read.SupplierUid, read.LocationUid));
        Assert.Equal(Money.FromDecimal(15000m, Currency.Pkr), saved.Total);
    });

    [Fact]
    public Task A_cash_movement_appended_reads_back_for_its_session() => InFreshStore("cash", launch =>
    {
        TestClock clock = new();
        SqliteCashMovementStore cash = new(launch.Writer!, Currency.Pkr, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        Guid session = Guid.NewGuid();
        // An Out movement of 500 for a fresh session id.
        CashMovement payout = new(Guid.NewGuid(), launch.SystemBranchUid, Guid.NewGuid(), session, CashDirection.Out,
            Money.FromDecimal(500m, Currency.Pkr), "Tea", "", Guid.NewGuid(), Guid.Empty, null, clock.Effective);
        cash.Append(payout);

        Assert.Equal((payout.Uid, payout.Amount), (cash.Find(payout.Uid).Uid, cash.Find(payout.Uid).Amount));
        // An outward movement counts as negative in the session's net.
        Assert.Equal(Money.FromDecimal(-500m, Currency.Pkr), cash.NetFor(session, Currency.Pkr));
    });

    [Fact]
    public Task The_unprinted_sale_scan_reports_only_finalised_sales() => InFreshStore("unprinted", async launch =>
    {
        // Opens the data store file directly, and the connection is closed before the writer runs
        // the scan.
        SQLitePCL.raw.sqlite3_open(launch.Location!.DatastorePath, out SQLitePCL.sqlite3 db);
        // A finalised sale (status 0) and a sale in another status, both after the anchor and never printed.
        Assert.Equal(0, SQLitePCL.raw.sqlite3_exec(db, """
            INSERT INTO sale (uid, business_number, status, occurred_at_utc) VALUES
              (randomblob(16), 'INV-000001', 0, 1767225600000000),
              (randomblob(16), 'INV-000002', 1, 1767225660000000);
            """));
        SQLitePCL.raw.sqlite3_close(db);

        // The scan runs on the writer's connection against a fixed UTC anchor.
        UnprintedSaleScanResult scanned = await launch.Writer!.Submit(connection =>
            UnprintedSaleScan.Read(connection, new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero)));

        // Only the status-0 sale comes back.
        Assert.Equal("INV-000001", Assert.Single(scanned.Sales).BusinessNumber);
    });

    [Fact]
    public Task A_staff_role_added_reads_back_by_uid_and_name() => InFreshStore("role", launch =>
    {
        SqliteRoleStore roles = new(launch.Writer!, new TestClock(), () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        Role cashier = new() { Uid = Guid.NewGuid(), Name = "Senior Cashier", Description = "Runs the counter" };
        roles.Add(cashier);

        // Name and description survive the round trip.
        Assert.Equal(("Senior Cashier", "Runs the counter"), (roles.Find(cashier.Uid)?.Name, roles.Find(cashier.Uid)?.Description));
        // FindByName takes the role's normalised name rather than the typed one.
        Assert.Equal(cashier.Uid, roles.FindByName(cashier.NormalisedName)?.Uid);
    });

    [Fact]
    public Task A_role_saved_with_a_key_it_does_not_hold_reads_back_without_it() => InFreshStore("role-not-held", launch =>
    {
        SqliteRoleStore roles = new(launch.Writer!, new TestClock(), () => TimeConfidence.Trusted, launch.DeviceOrdinal);
        // SalesVoidLine is stored as NotHeld next to an unbounded SalesCreate.
        Role cashier = new()
        {
            Uid = Guid.NewGuid(), Name = "Cashier",
            Permissions = new Dictionary<PermissionKey, PermissionLimit> { [Permissions.SalesCreate] = PermissionLimit.Unbounded, [Permissions.SalesVoidLine] = PermissionLimit.NotHeld },
        };
        roles.Add(cashier);

        Role read = roles.Find(cashier.Uid)!;
        // The held key reads back as unbounded.
        Assert.True(read.Permissions[Permissions.SalesCreate].IsUnbounded);
        // GetValueOrDefault is used because a not-held key may come back absent, and either way it
        // has to read as not held.
        Assert.False(read.Permissions.GetValueOrDefault(Permissions.SalesVoidLine).IsHeld);
    });
}

/*
 * Builds the eight roles the system ships with as system Role records, each with a fixed Uid, a
 * name, a colour and a map from permission key to either an unbounded grant or a numeric ceiling.
 * Each role builder gathers its unbounded keys by listing them, pulling whole catalogue groups, or
 * filtering the entire catalogue, then passes them with any bounded pairs to Holdings; Compose
 * wraps the result into a role. All() creates fresh role objects on every call, and All(scale)
 * copies them, rewriting each held, bounded money ceiling through the jurisdiction scale.
 */
using System.Collections.Frozen;
using TalroVia.Core.Localisation;

namespace TalroVia.Application.Security;

/// <summary>
/// The roles the system ships with, and the grants each of them holds.
/// </summary>
/// <remarks>
/// Role UIDs are fixed, so records that point at a shipped role stay joined to
/// it even after the role is renamed.
///
/// A bounded grant here is a <b>ceiling</b>: the holder may act up to that
/// amount and not beyond it.
/// </remarks>
public static class ShippedRoles
{
    /// <summary>The first administrator's role.</summary>
    public static Guid AdministratorUid { get; } = new("0192d1a0-0000-7000-8000-0000000000a1");

    /// <summary>
    /// The Uid of a former owner role, now folded into <see cref="AdministratorUid"/>.
    /// </summary>
    public static Guid RetiredOwnerUid { get; } = new("0192d1a0-0000-7000-8000-0000000000a2");

    /// <summary>
    /// Retired role Uids mapped to the role they collapsed into.
    /// </summary>
    public static IReadOnlyDictionary<Guid, Guid> Retired { get; } =
        new Dictionary<Guid, Guid>
        {
            [RetiredOwnerUid] = AdministratorUid,
        }.ToFrozenDictionary();

    /// <summary>Day-to-day management, without closing finance periods or cross-branch and profit reports.</summary>
    public static Guid ManagerUid { get; } = new("0192d1a0-0000-7000-8000-0000000000a3");

    /// <summary>Approves what a cashier cannot, and steps in at the till sometimes.</summary>
    public static Guid SupervisorUid { get; } = new("0192d1a0-0000-7000-8000-0000000000a4");

    /// <summary>Drawer-resident till work; a small discount ceiling is the only extra.</summary>
    public static Guid CashierUid { get; } = new("0192d1a0-0000-7000-8000-0000000000a5");

    /// <summary>Stock and its records; counts the shelf, transfers it, but does not value it.</summary>
    public static Guid StorekeeperUid { get; } = new("0192d1a0-0000-7000-8000-0000000000a6");

    /// <summary>Books and cost, with no selling of their own.</summary>
    public static Guid AccountantUid { get; } = new("0192d1a0-0000-7000-8000-0000000000a7");

    /// <summary>Read-only access.</summary>
    public static Guid ViewerUid { get; } = new("0192d1a0-0000-7000-8000-0000000000a8");

    /// <summary>
    /// Selling without the drawer: creates and holds sales but handles no cash.
    /// </summary>
    public static Guid SalespersonUid { get; } = new("0192d1a0-0000-7000-8000-0000000000a9");

    /// <summary>
    /// The core of the administrator grant: managing roles and users, and reading the audit trail.
    /// </summary>
    public static IReadOnlySet<PermissionKey> AdministratorCore { get; } =
        new[]
        {
            Permissions.RoleManage,
            Permissions.UserManage,
            Permissions.AuditView,
        }.ToFrozenSet();

    /// <summary>
    /// Grants added after a shipped role existed; an existing role gains each one it lacks.
    /// </summary>
    public static IReadOnlyList<ShippedRoleGrant> LaterGrants { get; } =
        new ShippedRoleGrant[]
        {
            new(CashierUid, Permissions.CatalogView),
            new(CashierUid, Permissions.CashView),
            new(SupervisorUid, Key("approve.register_close")),
            new(AdministratorUid, Permissions.LabelTemplateManage),
            new(ManagerUid, Permissions.LabelTemplateManage),
            new(AdministratorUid, Permissions.TrainingClear),
            new(AdministratorUid, Permissions.TrainingResume),
            new(AdministratorUid, Permissions.AlertViewStock),
            new(AdministratorUid, Permissions.AlertViewCredit),
            new(AdministratorUid, Permissions.AlertViewCash),
            new(AdministratorUid, Permissions.AlertViewOperations),
            new(AdministratorUid, Permissions.AlertAcknowledge),
            new(ManagerUid, Permissions.AlertViewStock),
            new(ManagerUid, Permissions.AlertViewCredit),
            new(ManagerUid, Permissions.AlertViewCash),
            new(ManagerUid, Permissions.AlertViewOperations),
            new(ManagerUid, Permissions.AlertAcknowledge),
            new(AdministratorUid, Permissions.InventoryReplenishmentManage),
            new(ManagerUid, Permissions.InventoryReplenishmentManage),
            new(StorekeeperUid, Permissions.InventoryReplenishmentManage),
            new(AdministratorUid, Permissions.ProductSupplierManage),
            new(ManagerUid, Permissions.ProductSupplierManage),
            new(StorekeeperUid, Permissions.ProductSupplierManage),
            new(AdministratorUid, Permissions.ApproveStockCount),
            new(ManagerUid, Permissions.ApproveStockCount),
            new(AdministratorUid, Permissions.AttendanceMark),
            new(AdministratorUid, Permissions.AttendanceEditPast),
            new(AdministratorUid, Permissions.PayView),
            new(AdministratorUid, Permissions.PaySetup),
            new(AdministratorUid, Permissions.PayPay),
            new(AdministratorUid, Permissions.PayAdvance),
            new(AdministratorUid, Permissions.PayVoid),
            new(ManagerUid, Permissions.AttendanceMark),
            new(ManagerUid, Permissions.AttendanceEditPast),
            new(AdministratorUid, Permissions.SyncResolveConflict),
            new(AdministratorUid, Permissions.StoreCreditManage),
            new(ManagerUid, Permissions.StoreCreditManage),
            new(AdministratorUid, Permissions.SettingsBusinessName),
            new(AdministratorUid, Permissions.SaleTradeIn),
            new(ManagerUid, Permissions.SaleTradeIn),
            new(SupervisorUid, Permissions.SaleTradeIn),
            new(CashierUid, Permissions.SaleTradeIn),
            new(AdministratorUid, Permissions.ApproveTradeIn),
            new(ManagerUid, Permissions.ApproveTradeIn),
            new(CashierUid, Permissions.SalesCustomItem),
            new(SupervisorUid, Permissions.SalesCustomItem),
            new(AdministratorUid, Permissions.UpdateInstall),
            new(ManagerUid, Permissions.UpdateInstall),
            new(AdministratorUid, Permissions.DataFactoryReset),
            new(ViewerUid, Permissions.SalesViewOwn),
            new(AccountantUid, Permissions.SalesViewOwn),
            new(AccountantUid, Permissions.OrderView),
            new(AdministratorUid, Permissions.ApproveBelowMinimumPrice),
        };

    /// <summary>
    /// Keys built from their names and used only as exclusions in the Manager and Accountant
    /// filters. Comparing against them removes a key wherever the catalogue happens to place it,
    /// and does nothing if the group never contained it.
    /// </summary>
    private static readonly PermissionKey NumberingOverride = Key("settings.numbering.override");
    private static readonly PermissionKey PeriodClose = Key("finance.period.close");
    private static readonly PermissionKey PeriodReopen = Key("finance.period.reopen");
    private static readonly PermissionKey AllBranches = Key("report.view_all_branches");
    private static readonly PermissionKey ProfitKey = Key("report.view_profit");
    private static readonly PermissionKey StaffPerformance = Key("report.view.staff_performance");
    /// <summary>
    /// Inside this class, an unqualified AlertViewStock or AlertAcknowledge means these private
    /// fields, not the Permissions members of the same names that LaterGrants uses.
    /// </summary>
    private static readonly PermissionKey AlertViewStock = Key("alert.view.stock");
    private static readonly PermissionKey AlertAcknowledge = Key("alert.acknowledge");

    /// <summary>
    /// Every permission in the catalogue except the numbering override.
    /// </summary>
    private static Role Administrator() => Compose(
        AdministratorUid, "Administrator", "#C62828",
        Holdings(Everything().Where(key => key != NumberingOverride)));

    /// <summary>
    /// Unbounded grants are the union of seven whole groups, plus CashAndFinance without the period
    /// close and reopen keys, Reports without cross-branch and profit views, Approvals without the
    /// below-minimum-price approval, and five extra keys. The three bounded pairs are applied after
    /// the unbounded keys, so any of them that also sits in a group becomes a ceiling rather than
    /// an unbounded grant.
    /// </summary>
    private static Role Manager() => Compose(
        ManagerUid, "Manager", "#1565C0",
        Holdings(
            Group(PermissionGroup.SalesAndPos)
                .Concat(Group(PermissionGroup.Customers))
                .Concat(Group(PermissionGroup.CatalogAndPricing))
                .Concat(Group(PermissionGroup.Inventory))
                .Concat(Group(PermissionGroup.Procurement))
                .Concat(Group(PermissionGroup.Orders))
                .Concat(Group(PermissionGroup.CashAndFinance).Where(key => key != PeriodClose && key != PeriodReopen))
                .Concat(Group(PermissionGroup.Reports)
                    .Where(key => key != AllBranches && key != ProfitKey))
                .Concat(Group(PermissionGroup.Approvals).Where(key => key != Permissions.ApproveBelowMinimumPrice))
                .Concat([Permissions.UserManage, Permissions.AuditView, Permissions.AttendanceMark, Permissions.AttendanceEditPast, Permissions.UpdateInstall]),
            ("inventory.adjust", Rupees100_000),
            ("approve.stock_adjustment", Rupees100_000),
            ("inventory.count.apply", Rupees25_000)));

    /// <summary>
    /// Starts from the full cashier list and adds oversight keys. The bounded pairs then give
    /// discount, refund and cash-out ceilings. Because Holdings applies bounded pairs last, the
    /// cashier's own line-discount ceiling is replaced here by FifteenPercent.
    /// </summary>
    private static Role Supervisor() => Compose(
        SupervisorUid, "Supervisor", "#00838F",
        Holdings(
            [.. CashierPermissions(),
                Key("sales.view_all"), Key("sales.resume_any"), Key("sales.void_sale"), Key("sales.return"),
                Key("sales.exchange"), Key("sales.reprint_excess"), Key("sales.add_post_note"),
                Key("register.close_approve"), Key("approve.register_close"), Key("register.reopen"),
                Key("register.view_others"), Key("cash.in"),
                Key("approve.price_override"), Key("sales.override_fefo"), Key("approve.void"),
                Key("approve.return_no_invoice"), Key("approve.batch_override"),
                Permissions.InventoryView, Permissions.ReportViewSales, Permissions.DashboardView],
            ("sales.discount_line", FifteenPercent), ("sales.discount_invoice", FifteenPercent),
            ("approve.discount", FifteenPercent),
            ("sales.refund", Rupees5_000), ("approve.refund", Rupees5_000),
            ("cash.out", Rupees5_000), ("approve.cash_out", Rupees5_000)));

    /// <summary>
    /// The single bounded pair is FivePercent, which is 50,000 in the same scaled units where
    /// FifteenPercent is 150,000.
    /// </summary>
    private static Role Cashier() => Compose(
        CashierUid, "Cashier", "#2E7D32",
        Holdings(
            CashierPermissions(),
            // Only the line discount is open to a cashier, and only up to a small share.
            ("sales.discount_line", FivePercent)));

    /// <summary>
    /// Shared by Cashier and Supervisor, so adding a key here widens both roles. The array is
    /// rebuilt on each call, so callers cannot change what a later call returns.
    /// </summary>
    private static PermissionKey[] CashierPermissions() =>
    [
            Permissions.SalesCreate, Permissions.CatalogView, Key("sales.view_own"), Key("sales.hold"),
            Key("sales.resume_own"), Key("sales.void_line"), Key("sales.reprint"), Key("sales.fire_to_kitchen"),
            Permissions.SaleTradeIn, Permissions.SalesCustomItem,
            Key("customer.create"), Key("cash.open_drawer"),
            Key("register.open"), Key("register.close"), Key("register.x_report"),
            Permissions.CashView, Permissions.CustomerView,
        ];

    /// <summary>
    /// "inventory.count.apply" appears in both the unbounded list and the bounded pairs. Holdings
    /// overwrites the unbounded entry, leaving a 25,000-rupee ceiling that is held as 250,000,000
    /// scaled units.
    /// </summary>
    private static Role Storekeeper() => Compose(
        StorekeeperUid, "Storekeeper", "#EF6C00",
        Holdings(
            [Permissions.InventoryView, Key("inventory.count.create"), Key("inventory.count.enter"),
                Key("inventory.count.review"), Key("inventory.count.apply"),
                Key("inventory.transfer.create"), Key("inventory.transfer.receive"),
                Key("inventory.batch.manage"), Key("inventory.serial.manage"),
                Permissions.CatalogView, Key("product.create"), Key("product.edit"),
                Key("barcode.generate"), Key("label.print"),
                Key("purchase.view"), Key("purchase.receive"), Key("supplier.view"),
                Key("report.view.inventory"),
                Permissions.InventoryReplenishmentManage, Permissions.ProductSupplierManage],
            ("inventory.adjust", Rupees10_000),
            ("inventory.count.apply", Rupees25_000)));

    /// <summary>
    /// The explicit list is concatenated with the Reports group minus five keys. Holdings runs
    /// Distinct, so a report key that appears both in the list and in the group produces one entry
    /// instead of making ToDictionary throw. The expense and purchase payment ceilings are each
    /// 50,000 rupees.
    /// </summary>
    private static Role Accountant() => Compose(
        AccountantUid, "Accountant", "#4E342E",
        Holdings(
            new List<PermissionKey>
            {
                Key("cash.view"),
                Key("finance.view"), Key("finance.view_pl"), Key("finance.view_bs"), Key("finance.view_cf"),
                Key("finance.account.manage"), Key("finance.transfer"), Key("finance.period.close"), Key("finance.period.reopen"),
                Key("expense.view"), Key("expense.approve"), Key("expense.void"), Key("income.create"),
                Permissions.SalesViewOwn, Permissions.OrderView, Key("sales.view_all"), Key("sales.view_profit"),
                Key("product.view_cost"), Key("inventory.view_valuation"),
                Permissions.CustomerView, Key("customer.view_balance"), Key("supplier.view"),
                Key("supplier.view_balance"), Key("purchase.view"),
                Key("purchase.bill.create"),
                Permissions.AuditView,
            }.Concat(Group(PermissionGroup.Reports)
                   .Where(key => key != AllBranches && key != ProfitKey && key != StaffPerformance
                       && key != AlertViewStock && key != AlertAcknowledge))
                                      .ToList(),
            ("expense.create", Rupees50_000), ("purchase.pay", Rupees50_000)));

    /// <summary>
    /// With no bounded pairs, every holding is unbounded, so All(scale) passes this role through
    /// unchanged.
    /// </summary>
    private static Role Viewer() => Compose(
        ViewerUid, "Viewer", "#546E7A",
        Holdings([Permissions.SalesViewOwn, Key("sales.view_all"), Key("purchase.view"), Key("supplier.view"),
            Key("order.view"), Key("cash.view"),
            Key("report.view.inventory"), Key("report.view.customer"), Key("report.view.supplier"),
            Permissions.CustomerView, Permissions.CatalogView, Permissions.InventoryView,
            Permissions.ReportViewSales, Permissions.DashboardView]));

    /// <summary>Five percent, in scaled units.</summary>
    private const long FivePercent = 500_00L;

    /// <summary>Fifteen percent.</summary>
    private const long FifteenPercent = 1500_00L;

    /// <summary>
    /// Gets a selling subset of the cashier's keys with no register or drawer keys and no bounded
    /// pairs. It joins the roster only through AppendFeatureRoles.
    /// </summary>
    private static Role Salesperson() => Compose(
        SalespersonUid, "Salesperson", "#8E24AA",
        Holdings(new[]
        {
            Permissions.SalesCreate, Permissions.CatalogView,
            Key("sales.view_own"), Key("sales.hold"), Key("sales.resume_own"), Key("sales.void_line"),
            Key("sales.reprint"), Key("customer.create"), Permissions.CustomerView,
        }));

    /// <summary>Whether a role Uid has been retired.</summary>
    public static bool IsRetired(Guid roleUid) => Retired.ContainsKey(roleUid);

    /// <summary>
    /// The order of the result matters: Administrator is first and Salesperson last. Every call
    /// runs every builder again and re-reads the catalogue, so the roles reflect the catalogue as
    /// it stands at that moment.
    /// </summary>
    public static IReadOnlyList<Role> All()
    {
        // Holds the seven core roles. The collection is a mutable List so that AppendFeatureRoles
        // can add to it before it is returned as read-only.
        List<Role> roles =
        [
            Administrator(), Manager(), Supervisor(), Cashier(),
            Storekeeper(), Accountant(), Viewer(),
        ];
        // Adds Salesperson after the core roles. Moving this call would change the position of
        // roles in the returned list.
        AppendFeatureRoles(roles);
        // The list is returned through IReadOnlyList, so callers see a read-only view of a list
        // that no one else holds.
        return roles;
    }

    /// <summary>
    /// Runs once per All() call, so every call adds a new Salesperson instance.
    /// </summary>
    private static void AppendFeatureRoles(List<Role> roles) => roles.Add(Salesperson());

    /// <summary>
    /// The shipped roles with every money ceiling converted by the given money
    /// scale. Without a scale, money ceilings become zero; other holdings pass
    /// through unchanged.
    /// </summary>
    public static IReadOnlyList<Role> All(MoneyDefaultScale? scale) =>
        [.. All().Select(role => role with { Permissions = role.Permissions.ToDictionary(
            holding => holding.Key,
            holding => IsMoneyCeiling(holding.Key, holding.Value)
                ? PermissionLimit.UpTo(scale?.Apply(holding.Value.ScaledUnits) ?? 0L)
                : holding.Value) })];

    /// <summary>Whether a holding is a money ceiling a jurisdiction scale applies to.</summary>
    public static bool IsMoneyCeiling(PermissionKey key, PermissionLimit limit) =>
        limit.IsHeld && !limit.IsUnbounded && PermissionCatalog.IsDeclared(key)
        && PermissionCatalog.Definition(key).ThresholdUnit == PermissionThresholdUnit.Money;

    // ----- composition ---------------------------------------------------

    /// <summary>Rupee caps in scaled units, ten thousand to the rupee.</summary>
    private const long Rupees5_000 = 5_000_0000L;
    /// <summary>
    /// Each constant is the rupee amount times ten thousand, for example 10,000 rupees × 10,000 =
    /// 100,000,000.
    /// </summary>
    private const long Rupees10_000 = 10_000_0000L;
    /// <summary>
    /// 25,000 × 10,000 = 250,000,000.
    /// </summary>
    private const long Rupees25_000 = 25_000_0000L;
    /// <summary>
    /// 50,000 × 10,000 = 500,000,000.
    /// </summary>
    private const long Rupees50_000 = 50_000_0000L;
    /// <summary>
    /// 100,000 × 10,000 = 1,000,000,000, which fits easily in a long.
    /// </summary>
    private const long Rupees100_000 = 100_000_0000L;

    /// <summary>
    /// Administrator filters this sequence, so a permission added to the catalogue reaches that
    /// role on the next All() call without any edit here.
    /// </summary>
    private static IEnumerable<PermissionKey> Everything() => PermissionCatalog.All.Select(definition => definition.Key);

    /// <summary>
    /// The sequence is evaluated lazily, so the catalogue is read when Holdings enumerates it, not
    /// when the role expression is written.
    /// </summary>
    private static IEnumerable<PermissionKey> Group(PermissionGroup group) => PermissionCatalog.InGroup(group).Select(definition => definition.Key);

    /// <summary>
    /// Builds one role's grant map from unbounded keys and bounded (name, ceiling) pairs, with the
    /// ceiling in scaled units.
    /// </summary>
    private static Dictionary<PermissionKey, PermissionLimit> Holdings(
        IEnumerable<PermissionKey> unbounded, params (string Name, long Limit)[] bounded)
    {
        // Distinct comes before ToDictionary because ToDictionary throws on a repeated key, and
        // the concatenated groups and lists can overlap.
        var holdings = unbounded.Distinct().ToDictionary(key => key, _ => PermissionLimit.Unbounded);
        // Bounded pairs are applied after the unbounded keys. A key in both places therefore ends
        // as a ceiling, and if the same name is paired twice, the last ceiling wins.
        foreach ((string name, long limit) in bounded)
        {
            // The indexer assignment adds the key or replaces an existing entry, where Add would
            // throw on a key that is already present.
            holdings[Key(name)] = PermissionLimit.UpTo(limit);
        }

        // The map is returned mutable, but Compose stores it through IReadOnlyDictionary.
        return holdings;
    }

    /// <summary>
    /// Builds a key from its dotted name. The name is not checked against the catalogue here,
    /// although IsMoneyCeiling does check whether a key is declared.
    /// </summary>
    private static PermissionKey Key(string name) => PermissionKey.For(name);

    /// <summary>
    /// Sets IsSystem to true on every role this class builds. The colour is kept as the given hex
    /// string.
    /// </summary>
    private static Role Compose(Guid uid, string name, string colour,
        IReadOnlyDictionary<PermissionKey, PermissionLimit> permissions) =>
        new() { Uid = uid, Name = name, Colour = colour, IsSystem = true, Permissions = permissions };
}

/*
 * Holds a fixed list of permission definitions and answers lookups over it. It also wraps three
 * stores so that writes which alter what a user may do call a supplied callback. The catalog
 * builds one array from Build when the type is initialised, then derives a frozen
 * key-to-definition dictionary and an ordinal name set from that same array. Every query reads one
 * of these three, and none of them changes afterwards. The wrappers forward each call to their
 * inner store; Update, Assign and Unassign invoke the callback only after the inner call returns,
 * while reads, adds and logins pass through without it. A caller can hand the same action to all
 * three wrappers.
 */
using System.Collections.Frozen;

namespace TalroVia.Application.Security;

/// <summary>
/// Every member is static and the data is fixed at type initialisation, so the catalog is identical
/// for the whole process; declaring a permission means adding a line to Build.
/// </summary>
public static class PermissionCatalog
{
    /// <summary>
    /// A const is copied into referencing code at compile time, so assemblies that read Version see
    /// a new value only after they are rebuilt.
    /// </summary>
    public const int Version = 14;

    /// <summary>
    /// Exposes the backing array in declaration order, the same order InGroup filters from.
    /// </summary>
    public static IReadOnlyList<PermissionDefinition> All => Definitions;

    /// <summary>
    /// Comes from the frozen dictionary, which makes no promise of declaration order; use All or
    /// InGroup where order matters.
    /// </summary>
    public static IReadOnlyCollection<PermissionKey> Keys => ByKey.Keys;

    /// <summary>
    /// Counts array entries; because ByKey fails to build when two keys are equal, this also equals
    /// the number of entries in Keys.
    /// </summary>
    public static int Count => Definitions.Length;

    /// <summary>
    /// Returns false for null instead of throwing, and matches case-sensitively: "sales.create" is
    /// declared, while "Sales.create" is not.
    /// </summary>
    public static bool IsDeclared(string name) => name is not null && Names.Contains(name);

    /// <summary>
    /// A key that fails IsPresent is reported as undeclared without reaching the dictionary.
    /// </summary>
    public static bool IsDeclared(PermissionKey key) => key.IsPresent && ByKey.ContainsKey(key);

    /// <summary>
    /// Uses the frozen dictionary's indexer, so an undeclared key throws KeyNotFoundException; call
    /// IsDeclared first when the key comes from outside the catalog.
    /// </summary>
    public static PermissionDefinition Definition(PermissionKey key) => ByKey[key];

    /// <summary>
    /// Unlike IsDeclared(string), this throws on a null name, and it walks the array instead of
    /// using the set, so its cost grows with the catalog's size.
    /// </summary>
    public static bool TryGet(string name, out PermissionDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Scans in declaration order and returns the first ordinal match; a miss visits every
        // definition before giving up.
        foreach (PermissionDefinition candidate in Definitions)
        {
            if (string.Equals(candidate.Key.Name, name, StringComparison.Ordinal))
            {
                definition = candidate;
                return true;
            }
        }

        // On a miss the out value is null despite its non-nullable type, so callers should read it
        // only when the method returned true.
        definition = null!;
        return false;
    }

    // Declaration order within a group is the display order.
    public static IReadOnlyList<PermissionDefinition> InGroup(PermissionGroup group)
    {
        // Builds a fresh list on each call, so callers never share one result and an empty group
        // yields an empty list rather than null.
        List<PermissionDefinition> inGroup = [];
        // Filtering keeps the array's order. For example, store_credit.manage is declared among
        // the Administration entries but tagged Customers, so InGroup(Customers) returns it after
        // customer.void_payment.
        inGroup.AddRange(Definitions.Where(definition => definition.Group == group));
        // The read-only wrapper stops callers from adding to or removing from the returned list.
        return inGroup.AsReadOnly();
    }

    /// <summary>
    /// Declares a plain on/off permission: its unit is None, so BearsThreshold on the resulting
    /// definition is false.
    /// </summary>
    private static PermissionDefinition On(string name, PermissionGroup group) =>
        new(PermissionKey.Declare(name), group, PermissionThresholdUnit.None);

    /// <summary>
    /// Declares a permission whose grant carries a limit in the given unit; sales.refund uses Money
    /// and sales.discount_line uses Percentage.
    /// </summary>
    private static PermissionDefinition Limited(string name, PermissionGroup group, PermissionThresholdUnit unit) =>
        new(PermissionKey.Declare(name), group, unit);

    /// <summary>
    /// Runs once, from the Definitions initialiser. A definition's group comes from its argument,
    /// not from where the line sits, and within a group the order of these lines is the order All
    /// and InGroup return.
    /// </summary>
    private static PermissionDefinition[] Build() =>
    [
        On("sales.create", PermissionGroup.SalesAndPos),
        On("sales.view_own", PermissionGroup.SalesAndPos),
        On("sales.view_all", PermissionGroup.SalesAndPos),
        On("sales.hold", PermissionGroup.SalesAndPos),
        On("sales.resume_own", PermissionGroup.SalesAndPos),
        On("sales.resume_any", PermissionGroup.SalesAndPos),
        On("sales.delete_held", PermissionGroup.SalesAndPos),
        On("sales.custom_item", PermissionGroup.SalesAndPos),
        On("sales.change_price", PermissionGroup.SalesAndPos),
        On("sales.change_tax", PermissionGroup.SalesAndPos),
        Limited("sales.discount_line", PermissionGroup.SalesAndPos, PermissionThresholdUnit.Percentage),
        Limited("sales.discount_invoice", PermissionGroup.SalesAndPos, PermissionThresholdUnit.Percentage),
        On("sales.credit", PermissionGroup.SalesAndPos),
        On("sales.void_line", PermissionGroup.SalesAndPos),
        On("sales.void_sale", PermissionGroup.SalesAndPos),
        On("sales.void_closed_session", PermissionGroup.SalesAndPos),
        On("sales.return", PermissionGroup.SalesAndPos),
        On("sales.return_no_invoice", PermissionGroup.SalesAndPos),
        On("sales.return_over_window", PermissionGroup.SalesAndPos),
        On("sales.exchange", PermissionGroup.SalesAndPos),
        Limited("sales.refund", PermissionGroup.SalesAndPos, PermissionThresholdUnit.Money),
        On("sales.refund_method_override", PermissionGroup.SalesAndPos),
        On("sales.reprint", PermissionGroup.SalesAndPos),
        On("sales.reprint_excess", PermissionGroup.SalesAndPos),
        On("sales.add_post_note", PermissionGroup.SalesAndPos),
        On("sales.correct_document", PermissionGroup.SalesAndPos),
        On("sales.backdate", PermissionGroup.SalesAndPos),
        On("sales.view_profit", PermissionGroup.SalesAndPos),
        On("sales.negative_stock", PermissionGroup.SalesAndPos),
        On("sales.override_mrp", PermissionGroup.SalesAndPos),
        On("sales.override_min_price", PermissionGroup.SalesAndPos),
        On("sales.override_expiry", PermissionGroup.SalesAndPos),
        On("sales.override_fefo", PermissionGroup.SalesAndPos),
        On("sales.fire_to_kitchen", PermissionGroup.SalesAndPos),
        On("sale.trade_in", PermissionGroup.SalesAndPos),

        On("customer.view", PermissionGroup.Customers),
        On("customer.create", PermissionGroup.Customers),
        On("customer.edit", PermissionGroup.Customers),
        On("customer.edit_credit", PermissionGroup.Customers),
        On("customer.archive", PermissionGroup.Customers),
        On("customer.delete", PermissionGroup.Customers),
        On("customer.view_balance", PermissionGroup.Customers),
        On("customer.view_pii", PermissionGroup.Customers),
        On("customer.adjust_ledger", PermissionGroup.Customers),
        On("customer.write_off", PermissionGroup.Customers),
        On("customer.export", PermissionGroup.Customers),
        On("customer.merge", PermissionGroup.Customers),
        On("customer.receive_payment", PermissionGroup.Customers),
        On("customer.void_payment", PermissionGroup.Customers),

        On("catalog.view", PermissionGroup.CatalogAndPricing),
        On("product.create", PermissionGroup.CatalogAndPricing),
        On("product.edit", PermissionGroup.CatalogAndPricing),
        On("product.archive", PermissionGroup.CatalogAndPricing),
        On("product.delete", PermissionGroup.CatalogAndPricing),
        On("product.view_cost", PermissionGroup.CatalogAndPricing),
        On("product.bulk_edit", PermissionGroup.CatalogAndPricing),
        On("product.import", PermissionGroup.CatalogAndPricing),
        On("product.export", PermissionGroup.CatalogAndPricing),
        On("pricing.manage", PermissionGroup.CatalogAndPricing),
        On("pricelist.manage", PermissionGroup.CatalogAndPricing),
        On("promotion.manage", PermissionGroup.CatalogAndPricing),
        On("barcode.generate", PermissionGroup.CatalogAndPricing),
        On("label.print", PermissionGroup.CatalogAndPricing),
        On("label.template.manage", PermissionGroup.CatalogAndPricing),

        On("inventory.view", PermissionGroup.Inventory),
        Limited("inventory.adjust", PermissionGroup.Inventory, PermissionThresholdUnit.Money),
        On("inventory.count.create", PermissionGroup.Inventory),
        On("inventory.count.enter", PermissionGroup.Inventory),
        On("inventory.count.review", PermissionGroup.Inventory),
        Limited("inventory.count.apply", PermissionGroup.Inventory, PermissionThresholdUnit.Money),
        On("inventory.transfer.create", PermissionGroup.Inventory),
        On("inventory.transfer.receive", PermissionGroup.Inventory),
        On("inventory.batch.manage", PermissionGroup.Inventory),
        On("inventory.serial.manage", PermissionGroup.Inventory),
        On("inventory.view_valuation", PermissionGroup.Inventory),
        On("inventory.revalue", PermissionGroup.Inventory),
        On("location.manage", PermissionGroup.Inventory),
        On("inventory.replenishment.manage", PermissionGroup.Inventory),
        On("product.supplier.manage", PermissionGroup.Inventory),

        On("purchase.view", PermissionGroup.Procurement),
        On("purchase.po.create", PermissionGroup.Procurement),
        On("purchase.po.approve", PermissionGroup.Procurement),
        On("purchase.receive", PermissionGroup.Procurement),
        On("purchase.bill.create", PermissionGroup.Procurement),
        On("purchase.bill.void", PermissionGroup.Procurement),
        On("purchase.return", PermissionGroup.Procurement),
        Limited("purchase.pay", PermissionGroup.Procurement, PermissionThresholdUnit.Money),
        On("supplier.view", PermissionGroup.Procurement),
        On("supplier.create", PermissionGroup.Procurement),
        On("supplier.edit", PermissionGroup.Procurement),
        On("supplier.archive", PermissionGroup.Procurement),
        On("supplier.view_balance", PermissionGroup.Procurement),
        On("supplier.export", PermissionGroup.Procurement),

        On("order.view", PermissionGroup.Orders),
        On("order.create", PermissionGroup.Orders),
        On("order.confirm", PermissionGroup.Orders),
        On("order.cancel", PermissionGroup.Orders),
        On("quotation.create", PermissionGroup.Orders),
        On("quotation.convert", PermissionGroup.Orders),
        On("delivery.manage", PermissionGroup.Orders),
        On("delivery.settle_rider", PermissionGroup.Orders),
        On("table.manage", PermissionGroup.Orders),
        On("kot.cancel", PermissionGroup.Orders),

        On("cash.view", PermissionGroup.CashAndFinance),
        On("cash.in", PermissionGroup.CashAndFinance),
        Limited("cash.out", PermissionGroup.CashAndFinance, PermissionThresholdUnit.Money),
        On("cash.open_drawer", PermissionGroup.CashAndFinance),
        On("register.open", PermissionGroup.CashAndFinance),
        On("register.close", PermissionGroup.CashAndFinance),
        On("register.close_approve", PermissionGroup.CashAndFinance),
        On("register.reopen", PermissionGroup.CashAndFinance),
        On("register.x_report", PermissionGroup.CashAndFinance),
        On("register.view_others", PermissionGroup.CashAndFinance),
        On("finance.view", PermissionGroup.CashAndFinance),
        On("finance.view_pl", PermissionGroup.CashAndFinance),
        On("finance.view_bs", PermissionGroup.CashAndFinance),
        On("finance.view_cf", PermissionGroup.CashAndFinance),
        On("finance.account.manage", PermissionGroup.CashAndFinance),
        On("finance.transfer", PermissionGroup.CashAndFinance),
        On("finance.period.close", PermissionGroup.CashAndFinance),
        On("finance.period.reopen", PermissionGroup.CashAndFinance),
        On("expense.view", PermissionGroup.CashAndFinance),
        Limited("expense.create", PermissionGroup.CashAndFinance, PermissionThresholdUnit.Money),
        On("expense.approve", PermissionGroup.CashAndFinance),
        On("expense.void", PermissionGroup.CashAndFinance),
        On("income.create", PermissionGroup.CashAndFinance),

        On("report.view.sales", PermissionGroup.Reports),
        On("report.view.inventory", PermissionGroup.Reports),
        On("report.view.customer", PermissionGroup.Reports),
        On("report.view.supplier", PermissionGroup.Reports),
        On("report.view.financial", PermissionGroup.Reports),
        On("report.view.employee", PermissionGroup.Reports),
        On("report.view.tax", PermissionGroup.Reports),
        On("report.view_profit", PermissionGroup.Reports),
        On("report.view_all_branches", PermissionGroup.Reports),
        On("report.view.staff_performance", PermissionGroup.Reports),
        On("alert.view.stock", PermissionGroup.Reports),
        On("alert.view.credit", PermissionGroup.Reports),
        On("alert.view.cash", PermissionGroup.Reports),
        On("alert.view.operations", PermissionGroup.Reports),
        On("alert.acknowledge", PermissionGroup.Reports),
        On("report.export.sales", PermissionGroup.Reports),
        On("report.export.inventory", PermissionGroup.Reports),
        On("report.export.customer", PermissionGroup.Reports),
        On("report.export.supplier", PermissionGroup.Reports),
        On("report.export.financial", PermissionGroup.Reports),
        On("report.export.employee", PermissionGroup.Reports),
        On("report.export.tax", PermissionGroup.Reports),
        On("report.schedule", PermissionGroup.Reports),
        On("dashboard.view", PermissionGroup.Reports),
        On("dashboard.view_financial", PermissionGroup.Reports),

        On("user.manage", PermissionGroup.Administration),
        On("role.manage", PermissionGroup.Administration),
        On("settings.manage", PermissionGroup.Administration),
        On("settings.tax", PermissionGroup.Administration),
        On("settings.numbering", PermissionGroup.Administration),
        On("settings.numbering.override", PermissionGroup.Administration),
        On("settings.receipt", PermissionGroup.Administration),
        On("settings.hardware", PermissionGroup.Administration),
        On("settings.business_name", PermissionGroup.Administration),
        On("settings.time.correct", PermissionGroup.Administration),
        On("integration.manage", PermissionGroup.Administration),
        On("integration.view_credentials", PermissionGroup.Administration),
        On("backup.manage", PermissionGroup.Administration),
        On("backup.restore", PermissionGroup.Administration),
        On("update.install", PermissionGroup.Administration),
        On("sync.manage", PermissionGroup.Administration),
        On("sync.resolve_conflict", PermissionGroup.Administration),
        On("store_credit.manage", PermissionGroup.Customers),
        On("device.authorise", PermissionGroup.Administration),
        On("audit.view", PermissionGroup.Administration),
        On("audit.export", PermissionGroup.Administration),
        On("training.toggle", PermissionGroup.Administration),
        On("training.resume", PermissionGroup.Administration),
        On("training.clear", PermissionGroup.Administration),
        On("data.purge", PermissionGroup.Administration),
        On("data.factory_reset", PermissionGroup.Administration),
        On("fbr.manage", PermissionGroup.Administration),
        On("fbr.submit", PermissionGroup.Administration),
        On("fbr.retry", PermissionGroup.Administration),
        On("fbr.view_queue", PermissionGroup.Administration),

        On("attendance.mark", PermissionGroup.Administration),
        On("attendance.edit_past", PermissionGroup.Administration),
        On("pay.view", PermissionGroup.Administration),
        On("pay.setup", PermissionGroup.Administration),
        On("pay.pay", PermissionGroup.Administration),
        On("pay.advance", PermissionGroup.Administration),
        On("pay.void", PermissionGroup.Administration),

        Limited("approve.discount", PermissionGroup.Approvals, PermissionThresholdUnit.Percentage),
        On("approve.price_override", PermissionGroup.Approvals),
        On("approve.below_minimum_price", PermissionGroup.Approvals),
        Limited("approve.refund", PermissionGroup.Approvals, PermissionThresholdUnit.Money),
        On("approve.return_no_invoice", PermissionGroup.Approvals),
        On("approve.void", PermissionGroup.Approvals),
        On("approve.negative_stock", PermissionGroup.Approvals),
        Limited("approve.stock_adjustment", PermissionGroup.Approvals, PermissionThresholdUnit.Money),
        Limited("approve.cash_out", PermissionGroup.Approvals, PermissionThresholdUnit.Money),
        On("approve.credit_limit", PermissionGroup.Approvals),
        On("approve.register_close", PermissionGroup.Approvals),
        On("approve.reopen_session", PermissionGroup.Approvals),
        On("approve.purchase_order", PermissionGroup.Approvals),
        On("approve.expense", PermissionGroup.Approvals),
        Limited("approve.stock_transfer", PermissionGroup.Approvals, PermissionThresholdUnit.Money),
        On("approve.batch_override", PermissionGroup.Approvals),
        Limited("approve.stock_count", PermissionGroup.Approvals, PermissionThresholdUnit.Money),
        On("approve.trade_in", PermissionGroup.Approvals)
    ];

    /// <summary>
    /// Static initialisers run in textual order, so Definitions must stay above ByKey and Names,
    /// which read it; if it were moved below them, they would see a null array and type
    /// initialisation would fail.
    /// </summary>
    private static readonly PermissionDefinition[] Definitions = Build();
    /// <summary>
    /// Building the dictionary throws if two definitions have equal keys, so a repeated declaration
    /// stops type initialisation rather than leaving one definition unreachable by key.
    /// </summary>
    private static readonly FrozenDictionary<PermissionKey, PermissionDefinition> ByKey =
        Definitions.ToFrozenDictionary(definition => definition.Key);
    /// <summary>
    /// Ordinal comparison keeps IsDeclared(string) in line with TryGet, which also compares names
    /// ordinally; the set itself would drop a repeated name silently.
    /// </summary>
    private static readonly FrozenSet<string> Names = Definitions.Select(definition => definition.Key.Name).ToFrozenSet(StringComparer.Ordinal);
}

/// <summary>Tells the session cache that a role's permissions changed after the change is committed.</summary>
public sealed class PermissionChangeNotifyingRoleStore(IRoleStore inner, Action changed) : IRoleStore
{
    /// <summary>
    /// Rejects a null inner store at construction, so every forwarding member can call it without
    /// its own check.
    /// </summary>
    private readonly IRoleStore inner = inner ?? throw new ArgumentNullException(nameof(inner));
    /// <summary>
    /// Rejects a null callback up front, so Update never meets a null action after the inner write
    /// has already gone through.
    /// </summary>
    private readonly Action changed = changed ?? throw new ArgumentNullException(nameof(changed));

    public Role? Find(Guid uid) => inner.Find(uid);

    public IReadOnlyDictionary<Guid, Role> FindMany(IReadOnlyCollection<Guid> uids) => inner.FindMany(uids);

    public Role? FindByName(string normalisedName) => inner.FindByName(normalisedName);

    public IReadOnlyList<Role> List() => inner.List();

    /// <summary>
    /// Adding a role is forwarded without invoking changed; only Update is announced.
    /// </summary>
    public void Add(Role role) => inner.Add(role);

    public void Update(Role role)
    {
        // The inner update runs first; if it throws, control leaves before changed runs, so
        // listeners are not told of a change that did not happen.
        inner.Update(role);
        // Runs on the caller's thread after the inner write returns; if the callback throws, the
        // exception reaches the caller even though the role is already updated.
        changed();
    }

    public int CountHolders(Guid roleUid) => inner.CountHolders(roleUid);

    /// <summary>
    /// Forwarded as is; this wrapper adds no filtering or notification to reads.
    /// </summary>
    public IReadOnlyList<string> UndeclaredPermissionNames() => inner.UndeclaredPermissionNames();
}

/// <summary>Same, for the user-role links: a changed assignment changes the member's permissions and the holders of the role.</summary>
public sealed class PermissionChangeNotifyingUserRoleStore(IUserRoleStore inner, Action changed) : IUserRoleStore
{
    /// <summary>
    /// Rejects a null inner store at construction, so each forwarding member can call it without
    /// its own check.
    /// </summary>
    private readonly IUserRoleStore inner = inner ?? throw new ArgumentNullException(nameof(inner));
    /// <summary>
    /// Rejects a null callback here rather than at the first Assign or Unassign.
    /// </summary>
    private readonly Action changed = changed ?? throw new ArgumentNullException(nameof(changed));

    public IReadOnlyList<Role> RolesOf(Guid userUid) => inner.RolesOf(userUid);

    public IReadOnlyDictionary<Guid, IReadOnlyList<Role>> RolesOfMany(IReadOnlyCollection<Guid> userUids) =>
        inner.RolesOfMany(userUids);

    /// <summary>
    /// No check is made here for whether the link already existed, so a repeated assignment that
    /// the inner store accepts still invokes changed.
    /// </summary>
    public void Assign(Guid userUid, Guid roleUid)
    {
        // The inner write comes first; if it throws, the callback is skipped.
        inner.Assign(userUid, roleUid);
        // Runs only after the link is stored; an exception from the callback reaches the caller
        // with the assignment already made.
        changed();
    }

    /// <summary>
    /// Works in the same order as Assign: the inner removal first, then the callback; a removal
    /// that throws skips the callback.
    /// </summary>
    public void Unassign(Guid userUid, Guid roleUid)
    {
        inner.Unassign(userUid, roleUid);
        changed();
    }

    /// <summary>
    /// Reads such as this one and RolesOf forward without invoking changed.
    /// </summary>
    public IReadOnlyList<Guid> HoldersOf(Guid roleUid) => inner.HoldersOf(roleUid);
}

/// <summary>Same for accounts: an updated account is a permission change, so every open session recomputes.</summary>
public sealed class PermissionChangeNotifyingUserStore(IUserStore inner, Action changed) : IUserStore
{
    /// <summary>
    /// Rejects a null inner store at construction, so each forwarding member can call it without
    /// its own check.
    /// </summary>
    private readonly IUserStore inner = inner ?? throw new ArgumentNullException(nameof(inner));
    /// <summary>
    /// Rejects a null callback up front, so Update cannot fail on it after the account is saved.
    /// </summary>
    private readonly Action changed = changed ?? throw new ArgumentNullException(nameof(changed));

    public TalroVia.Domain.Security.User? FindByUsername(string normalisedUsername) =>
        inner.FindByUsername(normalisedUsername);

    public TalroVia.Domain.Security.User? Find(Guid uid) => inner.Find(uid);

    /// <summary>
    /// A new account is forwarded without invoking changed; only Update is announced.
    /// </summary>
    public void Add(TalroVia.Domain.Security.User user) => inner.Add(user);

    public void Update(TalroVia.Domain.Security.User user)
    {
        // If the inner update throws, changed is skipped, so listeners only hear of updates that
        // returned.
        inner.Update(user);
        // Fires for any account update, whatever field changed, because this wrapper cannot tell
        // which changes matter.
        changed();
    }

    // A login is not a permission change, so it is not announced.
    public void RecordLogin(Guid uid, DateTimeOffset effectiveUtc) => inner.RecordLogin(uid, effectiveUtc);

    /// <summary>
    /// Forwarded read; like List and the finds, it triggers no notification.
    /// </summary>
    public bool IsLastActiveAdministrator(Guid uid) => inner.IsLastActiveAdministrator(uid);

    public IReadOnlyList<TalroVia.Domain.Security.User> List() => inner.List();
}

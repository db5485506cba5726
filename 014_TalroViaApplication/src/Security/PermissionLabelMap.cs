using System.Collections.Frozen;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Security;

/// <summary>
/// The single agreed place where every permission the system enforces is
/// turned into something a shopkeeper can read. It holds the menus, the
/// line of items each menu shows, the limited-authority pairs behind some
/// of those lines, and the keys that no menu line may gate.
/// </summary>
[EditionFeature(Feature.OwnerApp)]
public static class PermissionLabelMap
{
    /// <summary>
    /// The limited-authority pairs. Each one belongs to a menu line that
    /// declares its kind.
    /// </summary>
    private static readonly LimitedPermissionPair[] Pairs =
    [
        new(
            PermissionLimitKind.Discount,
            [K("sales.discount_line"), K("sales.discount_invoice")],
            K("approve.discount"),
            PermissionThresholdUnit.Percentage),

        new(
            PermissionLimitKind.MoneyBack,
            [K("sales.refund")],
            K("approve.refund"),
            PermissionThresholdUnit.Money),

        new(
            PermissionLimitKind.StockChange,
            [K("inventory.adjust")],
            K("approve.stock_adjustment"),
            PermissionThresholdUnit.Money),
    ];

    /// <summary>
    /// Every menu line, in the order it is offered.
    /// </summary>
    private static readonly PermissionLine[] All =
    [
        // Selling ---------------------------------------------------------------
        Line("sell", PermissionMenu.Selling, ["sales.create"], can: 1, cannot: 1),
        Line("hold", PermissionMenu.Selling, ["sales.hold", "sales.resume_own"], can: 2),
        Line(
            "discount",
            PermissionMenu.Selling,
            ["sales.discount_line", "sales.discount_invoice"],
            PermissionLimitKind.Discount,
            can: 3),
        Line("change_price", PermissionMenu.Selling, ["sales.change_price"]),
        Line("other_item", PermissionMenu.Selling, ["sales.custom_item"]),
        Line("credit", PermissionMenu.Selling, ["sales.credit"]),
        Line("void_line", PermissionMenu.Selling, ["sales.void_line"]),
        Line("void_sale", PermissionMenu.Selling, ["sales.void_sale"], cannot: 3),
        Line(
            "returns",
            PermissionMenu.Selling,
            ["sales.return", "sales.refund"],
            PermissionLimitKind.MoneyBack,
            can: 4),
        Line("reprint", PermissionMenu.Selling, ["sales.reprint"]),

        // Orders & sales history -----------------------------------------------
        Line("past_sales", PermissionMenu.Orders, ["order.view", "sales.view_own"]),
        Line("all_sales", PermissionMenu.Orders, ["sales.view_all"]),
        Line("export_sales", PermissionMenu.Orders, ["report.export.sales"]),

        // Products ---------------------------------------------------------------
        Line("see_products", PermissionMenu.Products, ["catalog.view"]),
        Line("edit_products", PermissionMenu.Products, ["product.create", "product.edit"]),
        Line("prices", PermissionMenu.Products, ["pricing.manage", "pricelist.manage"]),
        Line("promotions", PermissionMenu.Products, ["promotion.manage"]),
        Line("see_cost", PermissionMenu.Products, ["product.view_cost"], cannot: 2),
        Line("product_suppliers", PermissionMenu.Products, ["product.supplier.manage"]),
        Line("archive_products", PermissionMenu.Products, ["product.archive"]),
        Line("labels", PermissionMenu.Products, ["label.print"]),

        // Stock -------------------------------------------------------------------
        Line("see_stock", PermissionMenu.Stock, ["inventory.view"]),
        Line(
            "adjust",
            PermissionMenu.Stock,
            ["inventory.adjust"],
            PermissionLimitKind.StockChange,
            can: 8),
        Line(
            "count",
            PermissionMenu.Stock,
            ["inventory.count.create", "inventory.count.enter"],
            can: 6),
        Line("apply_count", PermissionMenu.Stock, ["inventory.count.review", "inventory.count.apply"], can: 7),
        Line("reorder", PermissionMenu.Stock, ["inventory.replenishment.manage"]),
        Line("valuation", PermissionMenu.Stock, ["inventory.view_valuation"]),

        // Purchases ---------------------------------------------------------------
        Line("see_purchases", PermissionMenu.Purchases, ["purchase.view", "supplier.view"]),
        Line("purchase_orders", PermissionMenu.Purchases, ["purchase.po.create"]),
        Line("receive", PermissionMenu.Purchases, ["purchase.receive"], can: 5),
        Line("bills", PermissionMenu.Purchases, ["purchase.bill.create"], can: 11),
        Line("pay_suppliers", PermissionMenu.Purchases, ["purchase.pay"], can: 12),
        Line("supplier_balance", PermissionMenu.Purchases, ["supplier.view_balance"]),

        // Customers ---------------------------------------------------------------
        Line("see_customers", PermissionMenu.Customers, ["customer.view"]),
        Line(
            "edit_customers",
            PermissionMenu.Customers,
            ["customer.create", "customer.edit"]),
        Line("customer_balance", PermissionMenu.Customers, ["customer.view_balance"]),
        Line("receive_payment", PermissionMenu.Customers, ["customer.receive_payment"]),
        Line("credit_limit", PermissionMenu.Customers, ["customer.edit_credit"]),

        // Money -------------------------------------------------------------------
        Line("accounts", PermissionMenu.Money, ["cash.view", "finance.view"], can: 9, cannot: 4),
        Line("expense", PermissionMenu.Money, ["expense.create"], can: 10),
        Line("cash_out", PermissionMenu.Money, ["cash.out"]),
        Line("transfer", PermissionMenu.Money, ["finance.transfer"]),
        Line("profit_loss", PermissionMenu.Money, ["finance.view_pl"]),

        // Reports -----------------------------------------------------------------
        Line("sales_reports", PermissionMenu.Reports, ["report.view.sales"], can: 13),
        Line("stock_reports", PermissionMenu.Reports, ["report.view.inventory"]),
        Line("staff_reports", PermissionMenu.Reports, ["report.view.employee"]),
        Line("report_profit", PermissionMenu.Reports, ["report.view_profit"]),
        Line(
            "export_reports",
            PermissionMenu.Reports,
            [
                "report.export.inventory", "report.export.customer", "report.export.supplier",
                "report.export.financial", "report.export.employee", "report.export.tax",
            ]),

        // Staff & Setup -------------------------------------------------------------
        Line("staff", PermissionMenu.Staff, ["user.manage"]),
        Line("roles", PermissionMenu.Staff, ["role.manage"], cannot: 5),
        Line("settings", PermissionMenu.Setup, ["settings.manage", "settings.receipt", "settings.numbering"], cannot: 6),
        Line("hardware", PermissionMenu.Setup, ["settings.hardware"]),
        Line("backup", PermissionMenu.Setup, ["backup.manage", "backup.restore"], cannot: 7),
        Line("updates", PermissionMenu.Setup, ["update.install"]),
        Line("audit", PermissionMenu.Setup, ["audit.view"], cannot: 8),
    ];

    /// <summary>The pair every menu line that needs one speaks about.</summary>
    public static IReadOnlyList<LimitedPermissionPair> LimitedPermissionPairs => Pairs;

    /// <summary>The complete menu, in the order it is offered.</summary>
    public static IReadOnlyList<PermissionLine> Lines => All;

    /// <summary>The lines one menu shows, already in the right order.</summary>
    public static IReadOnlyList<PermissionLine> InMenu(PermissionMenu menu)
    {
        // A fresh list is built on every call, so a caller cannot cast the result back and change
        // the shared array; lines keep the order of the array, and a menu with no lines gives an
        // empty list.
        var lines = new List<PermissionLine>();
        lines.AddRange(All.Where(line => line.Menu == menu));
        return lines.AsReadOnly();
    }

    /// <summary>The line a permission id names, or null for an unknown id.</summary>
    public static PermissionLine? Find(string id) =>
        All.FirstOrDefault(line => string.Equals(line.Id, id, StringComparison.Ordinal));

    /// <summary>The line a key is part of, counting the approver key of the line's pair.</summary>
    public static PermissionLine? LineOf(PermissionKey key) =>
        All.FirstOrDefault(line =>
            line.Keys.Contains(key) || (line.Pair is { } pair && pair.ApproverKey == key));

    /// <summary>The one editor pair of a limited-authority kind, if there is one.</summary>
    public static LimitedPermissionPair? PairFor(PermissionLimitKind kind) =>
        Pairs.FirstOrDefault(pair => pair.Kind == kind);

    /// <summary>
    /// The three states one menu line can show, read from what a role
    /// holds right now.
    /// </summary>
    public static PermissionLineState StateOf(
        IReadOnlyDictionary<PermissionKey, PermissionLimit> held,
        PermissionLine line)
    {
        // Both arguments are required; a key missing from the role counts as not held rather than
        // failing.
        ArgumentNullException.ThrowIfNull(held);
        ArgumentNullException.ThrowIfNull(line);

        // A key present in the dictionary still counts only when its limit says it is held, so a
        // stored but revoked entry does not light the line.
        var onKeys = line.Keys.Count(key => held.TryGetValue(key, out var limit) && limit.IsHeld);
        // A line with no keys would read Off here, since zero held keys is checked before the
        // all-held comparison.
        return onKeys == 0
            ? PermissionLineState.Off
            : onKeys == line.Keys.Count
                ? PermissionLineState.On
                : PermissionLineState.Partly;
    }

    /// <summary>
    /// The tightest limit any held doer key in the kind's pair reaches, so
    /// an account that holds one discount key but not the other is shown
    /// honestly. A bounded limit wins over an unbounded one, and the lower
    /// of two bounded ones wins.
    /// </summary>
    public static PermissionLimit LimitOf(
        IReadOnlyDictionary<PermissionKey, PermissionLimit> held,
        PermissionLimitKind kind)
    {
        // Only the held set is checked; an unknown kind is handled below rather than thrown.
        ArgumentNullException.ThrowIfNull(held);

        // A kind with no pair, such as None, has nothing to limit and reads as not held.
        var pair = PairFor(kind);
        if (pair is null)
        {
            return PermissionLimit.NotHeld;
        }

        // Starts as not held so the first held doer key always wins the first comparison.
        var widest = PermissionLimit.NotHeld;
        foreach (var key in pair.DoerKeys)
        {
            // Only the doer keys are read here; the approver key of the pair never sets the limit.
            if (!held.TryGetValue(key, out var limit) || !limit.IsHeld)
            {
                continue;
            }

            // Order of preference: any held limit beats none, a bounded limit beats an unbounded
            // one, and a lower bound beats a higher one. With discount keys at 10 and 25 units the
            // result is 10; with one unbounded and one at 25 it is 25.
            if (!widest.IsHeld
                || (widest.IsUnbounded && !limit.IsUnbounded)
                || (!widest.IsUnbounded && !limit.IsUnbounded && limit.ScaledUnits < widest.ScaledUnits))
            {
                widest = limit;
            }
        }

        return widest;
    }

    /// <summary>
    /// Whether one line is drawn on this install at all: at least one key
    /// it gates, or its pair's approver, must be present in the edition
    /// this binary compiled.
    /// </summary>
    public static bool IsOffered(PermissionLine line) =>
        IsOffered(line, static feature => EditionFeatures.Has(feature));

    /// <summary>
    /// The same decision with the edition lookup passed in.
    /// </summary>
    public static bool IsOffered(PermissionLine line, Func<Feature?, bool> has)
    {
        // The edition lookup is passed in so the decision can be made without the compiled
        // edition.
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(has);

        // A key whose feature is null is passed to the lookup as null, so the lookup decides
        // whether unfeatured keys count as present.
        var keys = line.Keys.Any(key => has(PermissionFeature.Of(key)));
        // A line whose own keys are all absent is still drawn when its pair's approver key is
        // present, so the limit can still be granted.
        return keys || (line.Pair is { } pair && has(PermissionFeature.Of(pair.ApproverKey)));
    }

    /// <summary>
    /// Converts a name to a key; used when building the pairs, the lines and the hidden set.
    /// </summary>
    private static PermissionKey K(string name) => PermissionKey.For(name);

    /// <summary>
    /// The can and cannot numbers are kept on the line as given; zero is the default for a line
    /// that sets neither.
    /// </summary>
    private static PermissionLine Line(
        string id,
        PermissionMenu menu,
        string[] keys,
        PermissionLimitKind limit = PermissionLimitKind.None,
        int can = 0,
        int cannot = 0) =>
        new(id, menu, [..keys.Select(K)], limit, can, cannot);

    /// <summary>
    /// Every enforced permission key that no menu line is allowed to gate.
    /// </summary>
    public static IReadOnlySet<PermissionKey> DeliberatelyHidden { get; } =
        new string[]
        {
            // Workflow steps inside the wider areas.
            "sales.resume_any", "sales.delete_held", "sales.change_tax",
            "sales.void_closed_session", "sales.return_no_invoice", "sales.return_over_window",
            "sales.exchange", "sales.refund_method_override", "sales.reprint_excess",
            "sales.add_post_note", "sales.correct_document", "sales.backdate",
            "sales.view_profit", "sales.negative_stock", "sales.override_mrp",
            "sales.override_min_price", "sales.override_expiry", "sales.override_fefo",
            "sales.fire_to_kitchen", "sale.trade_in",
            "customer.archive", "customer.delete", "customer.view_pii",
            "customer.adjust_ledger", "customer.write_off", "customer.export",
            "customer.merge", "customer.void_payment",
            "product.delete", "product.bulk_edit", "product.import", "product.export",
            "barcode.generate",
            "label.template.manage",
            "inventory.transfer.create", "inventory.transfer.receive",
            "inventory.batch.manage", "inventory.serial.manage",
            "inventory.revalue", "location.manage",
            "purchase.po.approve", "purchase.bill.void", "purchase.return",
            "supplier.create", "supplier.edit", "supplier.archive", "supplier.export",
            "order.create", "order.confirm", "order.cancel",
            "quotation.create", "quotation.convert",
            "delivery.manage", "delivery.settle_rider",
            "table.manage", "kot.cancel",
            "cash.in", "cash.open_drawer", "register.open", "register.close",
            "register.close_approve", "register.reopen", "register.x_report",
            "register.view_others",

            // Finance, reporting, setup and other surfaces no menu line carries.
            "finance.view_bs", "finance.view_cf", "finance.account.manage",
            "finance.period.close", "finance.period.reopen",
            "expense.view", "expense.approve", "expense.void", "income.create",
            "report.view.customer", "report.view.supplier", "report.view.financial",
            "report.view.tax", "report.view_all_branches", "report.view.staff_performance",
            "alert.view.stock", "alert.view.credit", "alert.view.cash",
            "alert.view.operations", "alert.acknowledge", "report.schedule",
            "dashboard.view", "dashboard.view_financial",
            "settings.tax", "settings.business_name", "settings.numbering.override",
            "settings.time.correct", "integration.manage", "integration.view_credentials",
            "sync.manage", "sync.resolve_conflict",
            "store_credit.manage", "device.authorise", "audit.export",
            "training.toggle", "training.resume", "training.clear",
            "data.purge", "data.factory_reset", "fbr.manage", "fbr.submit",
            "fbr.retry", "fbr.view_queue",
            "attendance.mark", "attendance.edit_past",
            "pay.view", "pay.setup", "pay.pay", "pay.advance", "pay.void",

            // Approver keys that belong to no editor pair.
            "approve.price_override", "approve.return_no_invoice", "approve.void",
            "approve.negative_stock", "approve.cash_out", "approve.credit_limit",
            "approve.register_close", "approve.reopen_session", "approve.purchase_order",
            "approve.expense", "approve.stock_transfer", "approve.batch_override",
            "approve.stock_count", "approve.trade_in", "approve.below_minimum_price",
        }.Select(K).ToFrozenSet();

    /// <summary>The menus in the order they are drawn.</summary>
    public static IReadOnlyList<PermissionMenu> Menus { get; } = Enum.GetValues<PermissionMenu>();

    /// <summary>Every key a menu line gates, and the approver key of every pair.</summary>
    public static IReadOnlySet<PermissionKey> Mapped { get; } =
        All.SelectMany(line => line.Keys)
            .Concat(Pairs.Select(pair => pair.ApproverKey))
            .ToFrozenSet();
}

/*
 * Declares which tables replicate for six purchase-side document families: supplier bill, bill
 * void, purchase return, supplier payment, expense and store credit. Each static class keeps a
 * private array of SaleDocumentTable entries. Each entry names a DocumentTable value, the database
 * table, its replication class, its key column, the columns that travel and a note. The class then
 * publishes that array through All as a read-only view and checks it in a static constructor on
 * first use. Every entry here uses replication class A and the key column uid. The two record
 * structs at the end carry one batch's placement and the counts from rebuilding placements.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>A supplier bill is its own document family.</summary>
[EditionFeature(Feature.Purchases)]
public static class PurchaseBillDocumentTables
{
    /// <summary>
    /// The root table comes first, then its children, and each child names its parent through
    /// bill_uid while keeping its own uid. The key column given is the first name in every column
    /// list. This field must stay declared above All, because static initializers run in text order
    /// and All wraps this array; wrapping it before it is set would throw.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    [
        new(DocumentTable.PurchaseBill, "purchase_bill", ReplicationClass.A, "uid",
            ["uid", "document_number", "series_uid", "business_number", "supplier_bill_number", "supplier_uid", "branch_uid", "location_uid", "delivery_reference", "subtotal_e4", "discount_e4", "charges_e4", "tax_e4", "total_e4", "amount_paid_e4", "note", "user_uid", "occurred_at_utc", "business_day", "received_at_utc", "sys_clock_utc", "time_confidence", "device_ordinal", "due_at_utc", "operation_uid", "stock_moved_by", "bill_day", "client_key"],
            "The document root. Its uid is what oplog.entity_uid names once a producer exists (FEAT-SYN-013 §3.1) -- the cost basis every later sale of that stock is valued from."),
        new(DocumentTable.PurchaseBillLine, "purchase_bill_line", ReplicationClass.A, "uid",
            ["uid", "bill_uid", "line_no", "product_uid", "batch_uid", "serial_uid", "quantity_e6", "unit_cost_e4", "discount_e4", "line_total_e4", "receipt_line_uid", "unit_code", "unit_factor", "unit_quantity_e6"],
            "Child, REFERENCES purchase_bill(uid). Carries its own uid for the same reason sale_line does -- SYN-OFF-007 gives child rows identities too."),
        new(DocumentTable.TradeInSeller, "trade_in_seller", ReplicationClass.A, "uid",
            ["uid", "bill_uid", "customer_uid", "supplier_uid", "link_uid", "user_uid", "seller_json", "device_ordinal", "occurred_at_utc", "sys_clock_utc", "boot_session_id", "mono_ticks", "time_confidence"],
            "Child, conditional: who a trade-in bought a device from (CUS-LNK-010). The receiver makes the customer, the supplier and the link from seller_json only if absent, sets the CNIC only if empty, and never refuses (ADR-0164 D11c)."),
    ];

    /// <summary>
    /// ReadOnlyCollection wraps the same array rather than copying it, so callers cannot add,
    /// remove or replace entries through All, even by casting it back to a list.
    /// </summary>
    public static IReadOnlyList<SaleDocumentTable> All { get; } =
        new System.Collections.ObjectModel.ReadOnlyCollection<SaleDocumentTable>(Entries);

    /// <summary>
    /// Runs only after both static initializers, so Validate sees the filled array. If it throws,
    /// the runtime reports a TypeInitializationException on this use and on every later use of the
    /// class.
    /// </summary>
    static PurchaseBillDocumentTables() => DocumentTableRegistration.Validate("PurchaseBill", Entries);
}

/// <summary>The void of a supplier bill: its own document, never an edit of the bill it undoes.</summary>
[EditionFeature(Feature.Purchases)]
public static class PurchaseBillVoidDocumentTables
{
    /// <summary>
    /// A single root row with no children; it refers to the voided bill by bill_uid and bill_number
    /// and carries no purchase_bill columns of its own.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    [
        new(DocumentTable.PurchaseBillVoid, "purchase_bill_void", ReplicationClass.A, "uid",
            ["uid", "bill_uid", "bill_number", "supplier_uid", "branch_uid", "reason", "total_e4", "ledger_entry_uid", "user_uid", "occurred_at_utc", "business_day", "sys_clock_utc", "time_confidence", "device_ordinal", "operation_uid"],
            "The document root. Its own document, never an edit of the bill it voids (X-INT-01, FEAT-SYN-013 §3.1). operation_uid appended by migration 0083."),
    ];

    /// <summary>
    /// The same read-only view as the bill's, holding one entry.
    /// </summary>
    public static IReadOnlyList<SaleDocumentTable> All { get; } =
        new System.Collections.ObjectModel.ReadOnlyCollection<SaleDocumentTable>(Entries);

    /// <summary>
    /// Each family class initializes on its own, so this check runs on the first use of the void
    /// family, whether or not the bill family has been touched.
    /// </summary>
    static PurchaseBillVoidDocumentTables() => DocumentTableRegistration.Validate("PurchaseBillVoid", Entries);
}

/// <summary>A purchase return: its own document.</summary>
[EditionFeature(Feature.Purchases)]
public static class PurchaseReturnDocumentTables
{
    /// <summary>
    /// Return lines point at their return through return_uid and at the bill line they send back
    /// through bill_line_uid. Unlike purchase_bill, this root's column list has no client_key.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    [
        new(DocumentTable.PurchaseReturn, "purchase_return", ReplicationClass.A, "uid",
            ["uid", "document_number", "series_uid", "business_number", "supplier_uid", "bill_uid", "branch_uid", "location_uid", "reason", "note", "total_e4", "ledger_entry_uid", "user_uid", "occurred_at_utc", "business_day", "sys_clock_utc", "time_confidence", "device_ordinal", "operation_uid"],
            "The document root. What went back to the supplier, with the cost it went back at (FEAT-SYN-013 §3.1). client_key is local on purpose."),
        new(DocumentTable.PurchaseReturnLine, "purchase_return_line", ReplicationClass.A, "uid",
            ["uid", "return_uid", "line_no", "bill_line_uid", "product_uid", "quantity_e6", "unit_cost_e4", "line_total_e4", "batch_uid", "serial_uid"],
            "Child, REFERENCES purchase_return(uid). Carries its own uid for the same reason sale_line does. batch_uid appended by migration 0465, serial_uid by 0480."),
    ];

    /// <summary>
    /// A read-only view over the two return entries, root first.
    /// </summary>
    public static IReadOnlyList<SaleDocumentTable> All { get; } =
        new System.Collections.ObjectModel.ReadOnlyCollection<SaleDocumentTable>(Entries);

    /// <summary>
    /// Checks the return family under its own name on first use of this class.
    /// </summary>
    static PurchaseReturnDocumentTables() => DocumentTableRegistration.Validate("PurchaseReturn", Entries);
}

/// <summary>A supplier payment: its own document; the cash movement it posted comes with it as a <c>cash_movement</c> row.</summary>
[EditionFeature(Feature.Purchases)]
public static class SupplierPaymentDocumentTables
{
    /// <summary>
    /// The payment root names its drawer movement by cash_movement_uid, but cash_movement is not
    /// among these entries. Each allocation row ties one payment_uid to one bill_uid with an
    /// amount, so a payment across several bills gives several allocation rows.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    [
        new(DocumentTable.SupplierPayment, "supplier_payment", ReplicationClass.A, "uid",
            ["uid", "document_number", "series_uid", "business_number", "supplier_uid", "branch_uid", "amount_e4", "allocated_e4", "method_name", "account_uid", "reference", "note", "cash_movement_uid", "ledger_entry_uid", "reverses_uid", "void_reason", "user_uid", "approver_uid", "occurred_at_utc", "business_day", "sys_clock_utc", "time_confidence", "device_ordinal", "operation_uid", "client_key", "credit_applied"],
            "The document root. Its cash_movement_uid points at the drawer movement it commits with (FEAT-SYN-013 §3.1); the movement travels with it as a cash_movement row."),
        new(DocumentTable.SupplierPaymentAllocation, "supplier_payment_allocation", ReplicationClass.A, "uid",
            ["uid", "payment_uid", "bill_uid", "amount_e4"],
            "Child, REFERENCES supplier_payment(uid). What this payment settled, bill by bill (PUR-PAY-002)."),
    ];

    /// <summary>
    /// Written on one line, but it is the same read-only view as the other families.
    /// </summary>
    public static IReadOnlyList<SaleDocumentTable> All { get; } = new System.Collections.ObjectModel.ReadOnlyCollection<SaleDocumentTable>(Entries);

    /// <summary>
    /// Checks the payment root and its allocation child together, in this order.
    /// </summary>
    static SupplierPaymentDocumentTables() => DocumentTableRegistration.Validate("SupplierPayment", Entries);
}

/// <summary>An expense: its own document, recorded at the counter with the coordinator off.</summary>
[EditionFeature(Feature.Purchases)]
public static class ExpenseDocumentTables
{
    /// <summary>
    /// A single root with no children. It carries category_name and account_name beside
    /// category_uid and account_uid.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    [
        new(DocumentTable.Expense, "expense", ReplicationClass.A, "uid",
            ["uid", "document_number", "series_uid", "business_number", "category_uid", "category_name", "account_uid", "account_name", "branch_uid", "payee", "reference", "note", "amount_e4", "tax_e4", "user_uid", "approver_uid", "occurred_at_utc", "business_day", "sys_clock_utc", "time_confidence", "device_ordinal", "operation_uid"],
            "The document root. Recorded at the counter with the coordinator off (FEAT-SYN-013 §3.1)."),
    ];

    public static IReadOnlyList<SaleDocumentTable> All { get; } =
        new System.Collections.ObjectModel.ReadOnlyCollection<SaleDocumentTable>(Entries);

    /// <summary>
    /// Checks the single expense entry on first use of this class.
    /// </summary>
    static ExpenseDocumentTables() => DocumentTableRegistration.Validate("Expense", Entries);
}

/// <summary>A store credit movement: one issue, or one revoke or change of an issue, each its own document.</summary>
[EditionFeature(Feature.Purchases)]
public static class StoreCreditDocumentTables
{
    /// <summary>
    /// A single root table with no children. The columns its note names as appended, operation_uid,
    /// reason, holder_uid and note, sit at the end of the list.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    [
        new(DocumentTable.StoreCreditEntry, "store_credit_entry", ReplicationClass.A, "uid",
            ["uid", "customer_uid", "direction", "amount_e4", "document_uid", "document_number", "user_uid", "business_day", "device_ordinal", "occurred_at_utc", "expires_at", "applies_to_uid", "operation_uid", "reason", "holder_uid", "note"],
            "The document root: one ISSUE, made by a plain return (migration 0441), or one REVOKE or CHANGE of an issue, each its own document (migration 0442, FEAT-CUS-013). customer_uid is the all-zero uid where the credit has no named holder. operation_uid appended by migration 0441; reason, holder_uid and note by migration 0442."),
    ];

    public static IReadOnlyList<SaleDocumentTable> All { get; } =
        new System.Collections.ObjectModel.ReadOnlyCollection<SaleDocumentTable>(Entries);

    /// <summary>
    /// Checks the single store credit entry on first use of this class.
    /// </summary>
    static StoreCreditDocumentTables() => DocumentTableRegistration.Validate("StoreCredit", Entries);
}

/// <summary>One batch's placement: the location it stands at and the device that put it there.</summary>
[EditionFeature(Feature.Purchases)]
public readonly record struct BatchPlacement(Guid BatchUid, Guid LocationUid, int OriginDeviceOrdinal);

/// <summary>What rebuilding a branch's placements produced.</summary>
[EditionFeature(Feature.Purchases)]
public readonly record struct BatchRebuildResult(int Rebuilt, int Refused);

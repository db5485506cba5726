
namespace TalroVia.Application.Sync;

/// <summary>
/// One table a sale document carries, with the
/// references it makes to rows that live outside the document.
/// </summary>
/// <remarks>
/// Required references are the rows a receiver demands before it applies the
/// document; soft ones never hold a document back.
/// </remarks>
public sealed record SaleDocumentTable(
    DocumentTable Table,
    string Name,
    ReplicationClass Class,
    string KeyColumn,
    IReadOnlyList<string> Columns,
    string Remark)
{
    /// <summary>
    /// Defaults to empty, and no shown entry sets it. Extra key columns go here; KeyColumn stays
    /// the single primary key.
    /// </summary>
    public IReadOnlyList<string> AlsoKeyedBy { get; init; } = [];

    /// <summary>
    /// Empty on every shown entry. A reference placed here names a parent row that the document
    /// does not wait for.
    /// </summary>
    public IReadOnlyList<SoftReference> SoftReferences { get; init; } = [];

    /// <summary>
    /// Only the trade_in entry sets this; every other table has an empty list. A reference listed
    /// here is a row the receiver must already hold before it applies the document. The same parent
    /// in SoftReferences would never hold the document back. Both lists use the SoftReference
    /// record, so the property a reference sits in is the only thing that marks it as required.
    /// </summary>
    public IReadOnlyList<SoftReference> RequiredReferences { get; init; } = [];
}

/// <summary>
/// Column is a column of the carrying table. ParentTable and ParentKeyColumn name the row outside
/// the document that it points at, for example bill_uid -&gt; purchase_bill.uid.
/// </summary>
public sealed record SoftReference(string Column, string ParentTable, string ParentKeyColumn);

/// <summary>
/// The tables a sale document carries, and how each one travels. The register
/// tables live in <see cref="ReplicationCatalog"/>; this holds one per document
/// table and puts every Sale document table on those registers rather than on
/// a second list.
/// </summary>
public static class SaleDocumentTables
{
    /// <summary>
    /// Each Columns list is in wire order, and new columns are only ever added at the end. Moving,
    /// removing or inserting a column shifts every later field for a peer that reads from the first
    /// column. The order of the entries themselves is the order All and Names expose. Every entry
    /// except credit_invoice keys on "uid"; credit_invoice keys on sale_uid, which KeyColumn must
    /// name exactly.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    [
        new(DocumentTable.Operation, "operation", ReplicationClass.A, "uid",
            ["uid", "state", "result_uid", "device_ordinal", "occurred_at_utc",
                "resolved_at_utc"],
            "X-DUP-01's idempotency key. NOT the sale's child -- sale.operation_uid "
            + "points at it, and a receiver holding the coordinate but not the key "
            + "cannot answer *have I already applied this* except by coordinate, "
            + "which ADR-0074 proved insufficient."),
        new(DocumentTable.Sale, "sale", ReplicationClass.A, "uid",
            ["uid", "operation_uid", "series_uid", "business_number", "series_number",
                "sale_type", "register_uid", "session_uid", "location_uid", "user_uid",
                "customer_uid", "customer_name", "customer_tax_id", "subtotal_e4",
                "item_discount_e4", "invoice_discount_e4", "taxable_e4", "tax_e4",
                "charges_e4", "round_off_e4", "total_e4", "rounding_mode",
                "currency_precision", "round_off_rule", "status", "business_day",
                "device_ordinal", "occurred_at_utc", "sys_clock_utc",
                "boot_session_id", "mono_ticks", "time_confidence",
                "group_discount_e4", "customer_group_uid", "customer_group_name",
                "group_discount_pct_e4",
                // Migration 0475: the promotions' part of
                // item_discount_e4, appended the same way the four
                // group-discount columns were (no new wire
                // format, every existing field keeps its offset). 0 on a sale
                // that predates it.
                "promotion_discount_e4",
                // Migration 0491: the person the sale is
                // credited to, appended the same way (NULL on a sale from
                // before 0491 and on one credited to nobody).
                "salesperson_uid"],
            "The document root. Its uid is what oplog.entity_uid names, so this "
            + "is the one table the coordinate already identifies. The group "
            + "discount's four columns (migration 0418, ADR-0132) are appended, "
            + "additive, no FormatVersion change. promotion_discount_e4 "
            + "(migration 0475, FEAT-CAT-004) is the promotions' part of "
            + "item_discount_e4, appended the same way; 0 on sales from before "
            + "0475. salesperson_uid (migration 0491, FEAT-STF-011) is the "
            + "person the sale is credited to, appended the same way and NULL "
            + "on sales from before 0491 and on every sale credited to nobody."),
        new(DocumentTable.SaleLine, "sale_line", ReplicationClass.A, "uid",
            ["uid", "sale_uid", "line_no", "product_uid", "batch_uid", "serial_uid",
                "product_name", "product_sku", "unit_name", "unit_precision", "qty_e6",
                "entered_qty_e6", "entered_unit", "unit_price_e4", "price_source",
                "discount_e4", "net_e4", "tax_e4", "gross_e4", "unit_cost_e4",
                "cost_basis", "device_ordinal", "invoice_discount_e4", "batch_no",
                "serial_no", "imei2", "warranty_months", "group_discount_e4",
                "group_price_source",
                // Migration 0424: the shelf, named on the wire
                // now, appended where its siblings went. Named here
                // only, so reading it back cannot silently undo the report that
                // motivated it.
                "category_uid", "category_name", "brand_uid", "brand_name",
                // Migration 0444: the factor to base,
                // appended where its sibling sits, same rule as the four above.
                "unit_factor",
                // Migration 0473: the barcode the
                // product bore at the sale, appended where its siblings went.
                // Re-read by a peer or a sync import, the
                // receipt's second copy would print whatever the product bore
                // *now* -- the wrong code on the customer's record of the sale.
                "barcode",
                // Migration 0475: the promotion the line was
                // sold under, as it read at the moment of sale
                // (master-record data, re-read by a peer or a sync import, makes
                // the first copy the wrong copy), and what it took off (a
                // disjoint part of discount_e4), and promotion_floor_e4 the
                // minimum selling price it was held at (the rule,
                // extended: a line's own memories all travel on the line). NULL
                // / 0 on a line finalised before 0475.
                "promotion_uid", "promotion_name", "promotion_kind",
                "promotion_value_e4", "promotion_ends_day",
                "promotion_discount_e4", "promotion_floor_e4",
                // Migration 0477: the product's
                // warranty covers as they read at finalisation and the unit's
                // facts at the hand-over (the first
                // copy is the printed copy). Both added by the same migration,
                // so no later one touches sale_line. NULL on a line finalised
                // before 0477; a peer that predates them reads the row without
                // them.
                "warranty_json", "unit_facts_json",
                // Migration 0499: the maximum retail
                // price that governed the line, tax included and already
                // scaled to the line's unit, and what it gave the customer
                // against it. Written once at finalisation, appended after
                // unit_facts_json exactly as the migration applies it (0306's
                // rule), so the wire meets whichever column a peer names
                // first. The first copy of the sale is the printed
                // copy -- a peer recomputing the saving against a current
                // product definition could read a different price list than
                // the one the customer stood at the till looking at, so it
                // takes these rather than recomputing. NULL on a
                // line finalised before 0499 and on every line with no MRP; a
                // peer that predates them reads the row without them.
                "mrp_e4", "mrp_saving_e4"],
            "Child, REFERENCES sale(uid). Carries the line's own uid because "
            + "SYN-OFF-007 gives child rows identities too -- a line renumbered on "
            + "arrival would break every tax row hanging off it. serial_no/imei2 "
            + "(migration 0084, FEAT-POS-022) are INV-BAT-009's batch_no pattern "
            + "applied to a unit; warranty_months (migration 0086) is the same "
            + "pattern applied to a duration. All three appended, additive, no "
            + "FormatVersion change. category_uid/category_name/brand_uid/brand_name "
            + "(migration 0424, FEAT-RPT-008) are the shelf the line was sold from; "
            + "they travel so a peer's category report reads the origin's snapshot "
            + "rather than its own product row. Appended, additive, NULL on lines "
            + "finalised before 0424. unit_factor (migration 0444, FEAT-CAT-027) is "
            + "the factor to base of unit_name -- 1 for a piece line, 144 for a "
            + "carton -- so a peer reads the stock quantity as qty_e6 x unit_factor "
            + "without a copy of the origin's pack levels. Appended, additive, 1 on "
            + "lines finalised before 0444. barcode (migration 0473, HW-RCP-003) is "
            + "the barcode the product held when the line sold, so a peer's reprint "
            + "prints what the origin's first copy did. Appended, additive, '' on "
            + "lines finalised before 0473. The six promotion_* columns (migration "
            + "0475, FEAT-CAT-004) are the discount promotion the line was sold "
            + "under, as it read at the moment of sale, and what it took off (a "
            + "disjoint part of discount_e4), and promotion_floor_e4 the minimum "
            + "selling price it was held at, so a peer's reprint, return and "
            + "correction read the origin's snapshot and never its own promotion "
            + "table. Appended, additive, NULL / 0 on lines finalised before 0475. "
            + "warranty_json (migration 0477, FEAT-CAT-038, INV-SER-009) is the "
            + "product's warranty covers as they read at finalisation, so a peer's "
            + "receipt and device page print the origin's copy and never its own "
            + "product row (X-INT-02); unit_facts_json is the unit's facts at the "
            + "hand-over, added by the same migration so no later one touches "
            + "sale_line, and written by a later step. Both appended, additive, "
            + "NULL on lines finalised before 0477. mrp_e4 (migration 0499, "
            + "CAT-MRP-003, CAT-MRP-011) is the maximum retail price that governed "
            + "the line, tax included and already scaled to the line's unit, and "
            + "mrp_saving_e4 the saving it gave the customer against it (display "
            + "only, never booked), so a peer's reprint prints the origin's "
            + "figures and recomputes nothing (X-INT-02). Both appended, "
            + "additive, NULL on lines finalised before 0499 and on every line "
            + "with no MRP; a peer that predates them reads the row without "
            + "them."),
        new(DocumentTable.SaleLineTax, "sale_line_tax", ReplicationClass.A, "uid",
            ["uid", "sale_line_uid", "component_code", "component_name", "rate_e6",
                "base_e4", "amount_e4", "authority", "reporting_code", "ordinal"],
            "Child of a child, REFERENCES sale_line(uid). Written after its line "
            + "for that reason and no other."),
        new(DocumentTable.Payment, "payment", ReplicationClass.A, "uid",
            ["uid", "sale_uid", "line_no", "method_uid", "method_name", "method_class",
                "amount_e4", "tendered_e4", "change_e4", "surcharge_e4", "reference",
                "account_code", "device_ordinal", "user_uid", "approver_uid", "note",
                // Migration 0478: a foreign tender's currency
                // and the change the rounding booked,
                // appended where their siblings went, so a peer's receipt
                // prints what the origin's copy did and a till's day-end
                // total is the same whether or not the payment travels.
                // NULL / 0 on every tender before 0478.
                "currency_code", "change_round_off_e4",
                // Migration 0428: the payment's account, carried
                // where a server trigger and its mirror disagree,
                // appended where its sibling went. A peer reads
                // the origin's account and books its own copy of it, so the
                // shelf and the books keyed to it are the same. NULL
                // on a tender from a peer that predates it, which reads as
                // its code's default account exactly as the trigger does.
                "account_uid"],
            "Child, REFERENCES sale(uid) with UNIQUE (sale_uid, line_no). Its "
            + "user_uid and approver_uid use the all-zero uid for *none*, never "
            + "NULL (migration 0013). account_uid is last because "
            + "migration 0428 appended it, and it is NULLABLE: a tender from a "
            + "peer that predates it lands with none and reads as its code's "
            + "default account (ADR-0138 D5)."),
        new(DocumentTable.CreditApproval, "credit_approval", ReplicationClass.A, "uid",
            ["uid", "sale_uid", "customer_uid", "approver_uid", "requester_uid",
                "approved_amount_e4", "resulting_balance_e4", "limit_at_approval_e4",
                "reason", "branch_uid", "device_ordinal", "occurred_at_utc",
                "sys_clock_utc", "boot_session_id", "mono_ticks", "time_confidence"],
            "Child, conditional: one row per approved breach of a credit limit "
            + "(CUS-CRD-006). Absent on an ordinary sale, and absent is not empty."),
        new(DocumentTable.CreditInvoice, "credit_invoice", ReplicationClass.A, "sale_uid",
            ["sale_uid", "customer_uid", "due_date", "derived_from_period_days", "origin",
                "branch_uid", "user_uid", "device_ordinal", "occurred_at_utc",
                "sys_clock_utc", "boot_session_id", "mono_ticks", "time_confidence"],
            "Child, conditional. sale_uid IS the primary key, so two due dates for one "
            + "sale are unrepresentable (CUS-CRD-016) -- which is why this table's key "
            + "column is not uid."),
        new(DocumentTable.StockLedger, "stock_ledger", ReplicationClass.B, "uid",
            ["uid", "product_uid", "batch_uid", "serial_uid", "location_uid",
                "qty_delta_e6", "unit_cost_e4", "cost_effect_e4", "reason", "source_type",
                "source_uid", "user_uid", "register_uid", "business_day", "device_ordinal",
                "occurred_at_utc", "sys_clock_utc", "boot_session_id", "mono_ticks",
                "time_confidence", "cost_basis", "corrects_uid",
                // Migration 0445: which layer the line was
                // costed against, so a return or a void reinstates the cost
                // instead of manufacturing a new layer. Appended where its
                // sibling sits, reading back from the first column.
                "layer_uid", "layer_receipt_uid", "layer_remaining_e6"],
            "Signed-delta ledger, keyed by (source_type, source_uid) with no "
            + "foreign key to sale. Two offline tills each selling 3 converge to "
            + "-6 by addition (SYN-CFL-004)."),
        new(DocumentTable.PartyLedger, "party_ledger", ReplicationClass.B, "uid",
            ["uid", "party_kind", "party_uid", "entry_type", "document_type",
                "document_uid", "document_number", "description", "debit_e4", "credit_e4",
                "branch_uid", "user_uid", "device_ordinal", "occurred_at_utc",
                "sys_clock_utc", "boot_session_id", "mono_ticks", "time_confidence"],
            "Signed-delta ledger, keyed by (document_type, document_uid). The balance "
            + "is sum() and is never stored (O43), which is what makes SYN-CFL-003 "
            + "hold structurally."),
        new(DocumentTable.FinancialLedger, "financial_ledger", ReplicationClass.B, "uid",
            ["uid", "account_code", "debit_e4", "credit_e4", "source_type", "source_uid",
                "branch_uid", "description", "business_day", "device_ordinal",
                "occurred_at_utc", "sys_clock_utc", "boot_session_id", "mono_ticks",
                "time_confidence",
                // Migration 0428: the account identity, carried
                // where a server trigger and its mirror disagree.
                // account_code alone cannot keep a trial balance balanced during
                // a cross-site during-sync rename (the ledger cannot be an
                // origin for the chart file); the uid
                // is the identity a report is keyed by, and the code only
                // what the seller sees. Appended where its sibling went.
                // NULLABLE, unlike its siblings: a peer that
                // predates this column ships none, and a NULL here reads as
                // the account's current code.
                "account_uid"],
            "Signed-delta ledger, keyed by (source_type, source_uid) -- the SAME "
            + "key shape as stock_ledger, so a reconciliation joining the two "
            + "finds both halves of one sale. account_uid is last because "
            + "migration 0428 appended it; NULL on a line from a peer that "
            + "predates it, which reads as its code's default account "
            + "(ADR-0138 D5)."),
        new(DocumentTable.StoreCreditMovement, "store_credit_entry", ReplicationClass.A,
            "uid",
            ["uid", "customer_uid", "direction", "amount_e4", "document_uid",
                "document_number", "user_uid", "business_day", "device_ordinal",
                "occurred_at_utc",
                // Appended -- a reader reads back from the FIRST column. The
                // last three explain why an entry arrived without its document: a
                // redemption is an operation of its own, and can reach a peer
                // ahead of the issue it drew on (whose expires_at, reason, holder
                // and note it must not lose), and one operation may account a
                // store-credit holder's debt AND spend several refunds.
                "expires_at", "applies_to_uid", "operation_uid", "reason",
                "holder_uid", "note"],
            "Child, conditional: the store credit this sale redeemed, and the "
            + "credit its exchange's return issued (migration 0441). Keyed by "
            + "document_uid -- the sale's, or the return's through exchange_link "
            + "-- with no foreign key, so a redemption can arrive ahead of the "
            + "issue it consumed. Absent is not empty."),
        new(DocumentTable.SalesCommissionEntry, "sales_commission_entry", ReplicationClass.A,
            "uid",
            ["uid", "staff_uid", "kind", "sale_uid", "source_uid", "business_day",
                "base_e4", "rate_bp", "amount_e4", "rounding_e4", "rounding_mode",
                "device_ordinal", "occurred_at_utc", "sys_clock_utc", "boot_session_id",
                "mono_ticks", "time_confidence",
                // Appended -- a reader reads back from the FIRST column.
                // `basis` is what the amount was calculated on:
                // which part of the sale it leaned on and how
                // many pieces that was, and it is what a points programme
                // reading these rows relies on, so it travels like the amount
                // it explains. `deduct_on_return` is the rate's own
                // instruction, travelling with it (migration 0497);
                // the ABSENCE of a carried column is the
                // reversal rule, never a reader's own reading of whether the
                // documents happen to be linked.
                "basis", "deduct_on_return"],
            "Child, conditional: the commission a sale earned for its "
            + "salesperson, and - in a return's or a void's document - what the "
            + "return or the void gave back (migration 0491). Keyed by "
            + "source_uid, the document that wrote the row, with no foreign key, "
            + "so a reversal can arrive ahead of the sale it reverses; UNIQUE "
            + "(source_uid, staff_uid, kind) makes a second delivery a no-op. "
            + "Absent is not empty."),
        new(DocumentTable.TradeIn, "trade_in", ReplicationClass.A, "uid",
            ["uid", "sale_uid", "position", "serial_uid", "product_uid",
                "seller_customer_uid", "seller_supplier_uid", "bill_uid",
                "settlement_payment_uid", "payout_payment_uid", "value_e4",
                "applied_e4", "payout_e4", "payout_account_uid", "approved_by_uid",
                "created_at_utc", "unit_before_json"],
            "Child, conditional: one row per device the sale took in trade "
            + "(PAY-TRD-009). It names the purchase bill that bought the "
            + "device and the payments that settled it, which travel as "
            + "their own documents under the sale's operation, with no "
            + "foreign key. Absent is not empty.")
        {
            // Over REQUIRED_REFERENCES: the walk reads what
            // the receiver demands, and a soft reference never starves it
            // (the predicate which is this field's meaning). A
            // trade-in reaching a branch that never held its purchase bill is a
            // document arriving not-yet-checkable.
            RequiredReferences = [new("bill_uid", "purchase_bill", "uid"),
                new("settlement_payment_uid", "supplier_payment", "uid")]
        },
        new(DocumentTable.SalesCommissionCarry, "sales_commission_carry", ReplicationClass.A,
            "uid",
            ["uid", "sale_uid", "from_sale_uid", "staff_uid", "base_e4", "amount_e4",
                "rate_bp", "rounding_mode", "business_day", "device_ordinal",
                "occurred_at_utc", "sys_clock_utc", "boot_session_id", "mono_ticks",
                "time_confidence"],
            "Child, conditional: the value, and the commission it stands for, "
            + "that an exchange's original salesperson keeps on the "
            + "replacement sale (migration 0498). Keyed by sale_uid, the "
            + "replacement, with no foreign key, so it can arrive ahead of "
            + "the sale whose earning it was moved out of; UNIQUE "
            + "(sale_uid, from_sale_uid, staff_uid) makes a second delivery "
            + "a no-op. Absent is not empty.")
    ];

    /// <summary>
    /// All wraps the same Entries array without copying it, so its order and contents always match
    /// what Of, For and Carries search. Array.AsReadOnly blocks writes through the wrapper. Entries
    /// stays private, so nothing outside this class can change the array.
    /// </summary>
    public static IReadOnlyList<SaleDocumentTable> All { get; } =
        Array.AsReadOnly(Entries);

    /// <summary>The register's names -- one answer to what a sale carries.</summary>
    public static IReadOnlyList<string> Names { get; } =
        new List<string>(Entries.Select(entry => entry.Name)).AsReadOnly();

    /// <summary>
    /// The checks run once, the first time any member of this class is used, after Entries, All and
    /// Names are built. A throw here fails the type's initialisation, so every later use of
    /// SaleDocumentTables fails as well. A mismatch with the replication register therefore stops
    /// the process at startup instead of surfacing mid-sync.
    /// </summary>
    static SaleDocumentTables()
    {
        // The set lives only as long as this constructor and only serves the duplicate check
        // above.
        var seen = new HashSet<DocumentTable>();
        // The walk follows the array's order and stops at the first failing entry, so one startup
        // reports one fault at a time.
        foreach (var entry in Entries)
        {
            // HashSet.Add returns false on a repeat. Of and For return the first match, so a
            // second entry for the same table could never be reached. Only the DocumentTable value
            // is checked for duplicates; two entries that share a Name but differ in Table would
            // both pass this line.
            if (!seen.Add(entry.Table))
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"The Sale document register holds {entry.Table} twice, so one of the two would be silently unreachable."));

            // The lookup is by the entry's Name string, not by its DocumentTable value. A typo in
            // Name fails this check rather than quietly matching nothing at sync time.
            var registered = ReplicationCatalog.For(entry.Name);
            // A null result means the catalog has no entry under that exact name. It is reported
            // as an unclassified table, not skipped.
            if (registered is null)
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"The Sale document carries '{entry.Name}', which no ReplicationCatalog entry classifies (ADR-0075, SYN-LAN-019)."));
            // The catalog is compared first, so a table it calls something other than A or B fails
            // here before the class rule below is reached. The two checks together mean each
            // entry's Class must equal the register's class and must be A or B.
            if (registered.Class != entry.Class)
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"The Sale document calls '{entry.Name}' class {entry.Class} and the replication register calls it {registered.Class}. Two answers to how one table travels is how a product acquires a defect nobody can locate."));
            // This runs only once the register already agrees with the entry. Adding a class to
            // ReplicationClass does not widen what a document may carry; this line has to change
            // as well.
            if (entry.Class is not (ReplicationClass.A or ReplicationClass.B))
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"'{entry.Name}' is class {entry.Class}, and only an origin-owned document (A) or a signed-delta ledger (B) may travel inside a document (ADR-0075)."));
            // A table can be correctly classified and still be registered as never leaving its
            // site. Carrying it inside a document would contradict the register, so that case
            // fails too.
            if (registered.Travel == TravelDirection.None)
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"'{entry.Name}' is registered as travelling nowhere, and the Sale document carries it."));
        }
    }

    /// <summary>
    /// Of throws ArgumentOutOfRangeException when no entry has the value, so a caller never
    /// receives null. The search is linear over the entries, and the first match wins; the
    /// constructor's duplicate check keeps that match unique.
    /// </summary>
    public static SaleDocumentTable Of(DocumentTable table) =>
        Entries.FirstOrDefault(entry => entry.Table == table)
        ?? throw new ArgumentOutOfRangeException(nameof(table), table,
            "No Sale document table has that value.");

    /// <summary>
    /// For matches names ordinally and case-sensitively, so "Sale" or "sale " finds nothing. A miss
    /// returns null rather than throwing, unlike Of, so callers have to handle null.
    /// </summary>
    public static SaleDocumentTable? For(string name) =>
        Entries.FirstOrDefault(entry => string.Equals(entry.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Carries takes a raw byte and compares it with each entry's DocumentTable value cast to byte.
    /// A caller holding only the byte from the wire can ask without converting it to the enum
    /// first. A byte that no entry uses returns false, and nothing is thrown.
    /// </summary>
    public static bool Carries(byte table) =>
        Entries.Any(entry => (byte)entry.Table == table);
}

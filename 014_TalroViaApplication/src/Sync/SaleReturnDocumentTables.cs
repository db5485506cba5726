/*
 * Declares the Return document's five replicated tables: the return_document root and four
 * children tied to it. Entries fixes each table's column order, which is the cell order of a
 * documents wire body, and All hands the same entries out read-only. The static constructor
 * validates them on first use of the class. The codec accepts exactly one root row per body; child
 * rows may be absent or repeated. On encode, each row must supply exactly its table's column
 * count.
 */
using System.Collections.ObjectModel;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// The Return document's table set: the return root and its four children --
/// what was returned, how the refund was given back, the correction pairing and
/// the exchange link (<see cref="DocumentTable.ReturnDocument"/>).
/// </summary>
[EditionFeature(Feature.Replication)]
public static class SaleReturnDocumentTables
{
    /// <summary>
    /// New columns are appended, never inserted. The decoder puts cell c at index c and leaves any
    /// trailing columns a shorter body lacks as absent, so inserting mid-list would shift every
    /// later cell. Two children are not keyed by uid: return_correction uses replacement_return_uid
    /// and exchange_link uses return_uid. Each list must stay under 256 columns because the count
    /// travels as one byte.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    {
        new(
            DocumentTable.ReturnDocument, "return_document", ReplicationClass.A, "uid",
            ["uid", "branch_uid", "register_uid", "session_uid", "location_uid",
            "series_uid", "business_number", "series_number", "sale_uid", "sale_number",
            "customer_uid", "customer_name", "reason", "note",
            "goods_e4", "tax_e4", "total_e4", "settled_to_khata_e4", "refunded_e4",
            "refund_method",
            "user_uid", "approver_uid", "is_without_invoice", "business_day", "device_ordinal",
            "occurred_at_utc", "sys_clock_utc", "boot_session_id", "mono_ticks", "time_confidence",
            "operation_uid", "tax_treatment"],
            "The document root. Its own number from its own series, never the "
                     + "sale's (POS-249). operation_uid appended by migration 0450 and "
                     + "tax_treatment by migration 0495 (why a return without a receipt "
                     + "reversed no tax, POS-434). client_key (0495) is deliberately NOT here "
                     + "and stays local: it is the duplicate-press key of one till's Confirm, "
                     + "a fact about a press and not about the document (X-DUP-01)."),
        new(
            DocumentTable.ReturnLine, "return_line", ReplicationClass.A, "uid",
            ["uid", "return_uid", "line_no", "sale_line_uid", "product_uid",
            "product_name", "unit_name", "unit_precision", "qty_e6", "unit_price_e4",
            "discount_e4", "tax_e4", "net_e4", "gross_e4", "restocked", "disposition",
            "destination_location_uid", "reason", "unit_factor", "price_cap_e4",
            "tax_group_uid", "tax_rate_bp", "indicative_tax_e4", "batch_uid"],
            "Child, REFERENCES return_document(uid). What was returned, "
                     + "snapshotted at the sale's price (POS-242, X-INT-02). reason "
                     + "(migration 0403) and unit_factor (migration 0444) are appended, "
                     + "then the ceiling a return without a receipt was held under, its "
                     + "indicative tax snapshot and its lot (migration 0495, POS-432, "
                     + "POS-434, POS-436)."),
        new(
            DocumentTable.ReturnSettlement, "return_settlement", ReplicationClass.A, "uid",
            ["uid", "return_uid", "line_no", "method_uid", "method_name", "method_class", "amount_e4",
            "reference"],
            "Child, REFERENCES return_document(uid). How the refund was actually "
                     + "given back, method by method (PAY-RFD-007) -- the figure a peer's "
                     + "drawer and cash-refund totals are derived from."),
        new(
            DocumentTable.ReturnCorrection, "return_correction",
            ReplicationClass.A, "replacement_return_uid",
            ["replacement_return_uid", "replaces_return_uid", "user_uid", "reason",
            "replaces_number", "replaces_total_e4", "business_day", "device_ordinal",
            "occurred_at_utc"],
            "Child, conditional: the pairing of this return with the one it replaces "
                     + "(FEAT-POS-031). replaces_return_uid is UNIQUE, so two corrections of one "
                     + "return on two computers are a conflict the receiver refuses and reports."),
        new(
            DocumentTable.ExchangeLink, "exchange_link", ReplicationClass.A, "return_uid",
            ["return_uid", "sale_uid", "credit_e4", "business_day", "device_ordinal",
            "occurred_at_utc"],
            "Child, conditional: the pairing of an exchange's return with its replacement "
                     + "sale (POS-273). Written in the sale's own commit, carried here because the "
                     + "return is the half that has the link as its own key."),
    };

    /// <summary>
    /// ReadOnlyCollection wraps Entries rather than copying it. Since Entries is private, All is
    /// the only view callers get, and nothing can be changed through it.
    /// </summary>
    public static IReadOnlyList<SaleDocumentTable> All { get; } = new ReadOnlyCollection<SaleDocumentTable>(Entries);

    /// <summary>
    /// An explicit static constructor makes the class initialise at first access to any static
    /// member, so Validate has run before the first caller reads All.
    /// </summary>
    static SaleReturnDocumentTables()
    {
        DocumentTableRegistration.Validate("SaleReturn", Entries);
    }
}

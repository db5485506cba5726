/*
 * Sets down the Void document's replicated layout: a void_record root and an optional
 * sale_correction child. Each column order fixes cell positions in a documents wire body. All
 * exposes both entries read-only after the static constructor validates them.
 */
using System.Collections.ObjectModel;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// The Void document's table set: the document root and its one conditional
/// child, which pairs the void with its correction
/// (<see cref="DocumentTable.VoidRecord"/>). The one place
/// a void's schema order is set down.
/// </summary>
[EditionFeature(Feature.Replication)]
public static class SaleVoidDocumentTables
{
    /// <summary>
    /// void_record is keyed by uid, and sale_correction by replacement_sale_uid, its first column.
    /// Neither entry lists RequiredReferences, so no soft reference is declared for sale_uid,
    /// replaces_sale_uid or void_uid. Appended columns such as operation_uid stay at the end
    /// because cells match columns by position.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    {
        new(
            DocumentTable.VoidRecord, "void_record", ReplicationClass.A, "uid",
            ["uid", "branch_uid", "register_uid", "session_uid", "sale_uid", "sale_number",
            "reason", "user_uid", "approver_uid", "was_closed_session",
            "total_e4", "business_day", "device_ordinal", "occurred_at_utc", "sys_clock_utc",
            "boot_session_id", "mono_ticks", "time_confidence", "operation_uid"],
            "The document root. A sale is voided once (ux_void_record_sale), so "
                     + "two voids of one sale on two computers are a conflict the receiver "
                     + "refuses and reports rather than merges. operation_uid appended by "
                     + "migration 0450."),
        new(
            DocumentTable.SaleCorrection, "sale_correction", ReplicationClass.A,
            "replacement_sale_uid",
            ["replacement_sale_uid", "replaces_sale_uid", "void_uid", "user_uid",
            "business_day", "device_ordinal", "occurred_at_utc"],
            "Child, conditional: the pairing of this void with the sale that "
                     + "replaces the one it voided (FEAT-POS-030). Keyed by the replacement "
                     + "sale, with no foreign key, so it can arrive ahead of the sale it "
                     + "names. Absent is not empty."),
    };

    public static IReadOnlyList<SaleDocumentTable> All { get; } = new ReadOnlyCollection<SaleDocumentTable>(Entries);

    /// <summary>
    /// Validate receives the label SaleVoid together with the entries, once, when the class is
    /// first used.
    /// </summary>
    static SaleVoidDocumentTables()
    {
        DocumentTableRegistration.Validate("SaleVoid", Entries);
    }
}

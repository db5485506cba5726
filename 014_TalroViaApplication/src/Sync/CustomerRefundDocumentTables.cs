/*
 * Declares the customer refund document as a single replicated table. Its column list fixes where
 * each cell sits in a documents wire body. All exposes the entry read-only, and the static
 * constructor runs DocumentTableRegistration.Validate over it before All can be read.
 */
using System.Collections.ObjectModel;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// The customer refund's one table (<see cref="DocumentTable.CustomerRefund"/>:
/// one root, no children).
/// </summary>
[EditionFeature(Feature.Replication)]
public static class CustomerRefundDocumentTables
{
    /// <summary>
    /// Column order is wire order. The codec writes cell c at position c. A body carrying fewer
    /// columns decodes with the rest absent, so new columns go at the end, as operation_uid did.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    {
        new(
            DocumentTable.CustomerRefund, "customer_refund", ReplicationClass.A, "uid",
            ["uid", "document_number", "series_uid", "business_number", "customer_uid",
            "branch_uid", "register_uid", "session_uid", "amount_e4", "method_name", "account_code",
            "account_uid", "reference", "note", "ledger_entry_uid", "cash_movement_uid", "reverses_uid",
            "void_reason", "client_key", "user_uid", "approver_uid", "business_day", "device_ordinal",
            "occurred_at_utc", "sys_clock_utc", "boot_session_id", "mono_ticks", "time_confidence",
            "operation_uid"],
            "The document root: a refund of the credit a customer holds, or the void of "
                     + "one (reverses_uid). A refund is reversed once (ux_customer_refund_reverses), "
                     + "so two voids of one refund on two computers are a conflict the receiver "
                     + "refuses and reports. operation_uid is last because migration 0467 appended it.")
        {
            // Points reverses_uid at uid in this same table, because a void names the refund it
            // reverses.
            RequiredReferences = [new SoftReference("reverses_uid", "customer_refund", "uid")]
        }
    };

    public static IReadOnlyList<SaleDocumentTable> All { get; } = new ReadOnlyCollection<SaleDocumentTable>(Entries);

    static CustomerRefundDocumentTables()
    {
        DocumentTableRegistration.Validate("CustomerRefund", Entries);
    }
}

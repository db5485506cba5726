/*
 * Declares the khata entry document as one replicated table with no children. The column list
 * fixes each cell's position in a documents wire body, and All exposes it read-only once the
 * static constructor has validated it.
 */
using System.Collections.ObjectModel;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// The khata entry's one table (<see cref="DocumentTable.KhataDocument"/>).
/// A ledger row has no schema children.
/// </summary>
[EditionFeature(Feature.Replication)]
public static class KhataEntryDocumentTables
{
    /// <summary>
    /// uid is both the first column and the key column, so the codec checks this row's uid cell, a
    /// 16-byte blob, against the document uid it expects.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    {
        new(
            DocumentTable.KhataDocument, "khata_document", ReplicationClass.A, "uid",
            ["uid", "customer_uid", "entry_type", "reverses_uid", "document_number",
            "business_day", "device_ordinal", "occurred_at_utc", "operation_uid"],
            "The document root. Its uid is the party_ledger entry's uid and the "
                     + "source_uid of the financial_ledger legs it posted. reverses_uid is "
                     + "UNIQUE (migration 0450): a payment is reversed once, here and on "
                     + "every computer.")
    };

    public static IReadOnlyList<SaleDocumentTable> All { get; } = new ReadOnlyCollection<SaleDocumentTable>(Entries);

    static KhataEntryDocumentTables()
    {
        DocumentTableRegistration.Validate("KhataEntry", Entries);
    }
}

/*
 * Declares the return void document as a single replicated table whose column order fixes cell
 * positions in a documents wire body. The static constructor validates the entry before All can be
 * read.
 */
using System.Collections.ObjectModel;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// The return void's one table (<see cref="DocumentTable.ReturnVoid"/>).
/// There is no <c>sale_correction</c> sibling.
/// </summary>
[EditionFeature(Feature.Replication)]
public static class ReturnVoidDocumentTables
{
    /// <summary>
    /// return_uid is declared a required soft reference to return_document.uid, the root table of
    /// the separate Return document set.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    {
        new(
            DocumentTable.ReturnVoid, "return_void", ReplicationClass.A, "uid",
            ["uid", "branch_uid", "register_uid", "session_uid", "return_uid", "return_number",
            "reason", "user_uid", "approver_uid", "was_closed_session",
            "total_e4", "tax_e4", "business_day", "device_ordinal", "occurred_at_utc", "sys_clock_utc",
            "boot_session_id", "mono_ticks", "time_confidence", "operation_uid"],
            "The document root. A return is voided once (return_uid is UNIQUE), so "
                     + "two voids of one return on two computers are a conflict the receiver "
                     + "refuses and reports rather than merges; a return a correction replaced is "
                     + "not voided either (SalesDocumentEffects).") { RequiredReferences =
            [
                new SoftReference("return_uid", "return_document", "uid"),
            ] }
    };

    public static IReadOnlyList<SaleDocumentTable> All { get; } = new ReadOnlyCollection<SaleDocumentTable>(Entries);

    /// <summary>
    /// Field initializers run before this body, so Entries and All already exist when Validate sees
    /// them. Anything it throws surfaces as a TypeInitializationException at first use of the
    /// class.
    /// </summary>
    static ReturnVoidDocumentTables()
    {
        DocumentTableRegistration.Validate("ReturnVoid", Entries);
    }
}

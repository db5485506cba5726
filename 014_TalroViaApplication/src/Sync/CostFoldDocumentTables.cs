/*
 * Describes, in send order, the two tables a cost fold's document carries: the cost_fold_run root
 * row and the financial_ledger rows it posted. Each entry names its table, replication class, key
 * column and the exact column order, with its own note. All exposes the private array read-only,
 * so callers share one fixed ordering and cannot reorder or replace entries. The static
 * constructor passes the same array to DocumentTableRegistration.Validate under the name
 * "CostFold". Because of that, the entries are checked before any caller can read All.
 */
using System.Collections.ObjectModel;

using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// Where a cost fold's own rows ride the cost fold's operation -- both the run row the
/// receiver writes (<see cref="ApplyCostFold"/>) and the posting that receiver produces.
/// </summary>
[EditionFeature(Feature.MultiDeviceSync)]
public static class CostFoldDocumentTables
{
    // A list in the order the sending device's transaction inserted them, because
    // DocumentWire.Write refuses to guess that order (DocumentTableContractTests).
    private static readonly SaleDocumentTable[] Entries =
    [
        new SaleDocumentTable(
            DocumentTable.CostFoldRun,
            "cost_fold_run",
            ReplicationClass.A,
            "uid",
            [
                "uid",
                "business_day",
                "generation",
                "device_ordinal",
                "install_epoch",
                "outcome",
                "sale_count",
                "movement_count",
                "uncosted_count",
                "folded_cost_e4",
                "posted_delta_e4",
                "awaiting_terminals",
                "occurred_at_utc",
                "sys_clock_utc",
                "boot_session_id",
                "mono_ticks",
                "time_confidence",
                "operation_uid"
            ],
            "The document root. Its uid is what oplog.entity_uid names, and what every " +
                "financial_ledger row the fold wrote carries as its source_uid -- which is " +
                "also what keeps ADR-0078 decision 6's per-sale selector working, because a " +
                "posting naming the SALE would re-match it and kill the correction generation. " +
                "operation_uid is last because migration 0087 appended it."),
        new SaleDocumentTable(
            DocumentTable.FinancialLedger,
            "financial_ledger",
            ReplicationClass.B,
            "uid",
            [
                "uid",
                "account_code",
                "debit_e4",
                "credit_e4",
                "source_type",
                "source_uid",
                "branch_uid",
                "description",
                "business_day",
                "device_ordinal",
                "occurred_at_utc",
                "sys_clock_utc",
                "boot_session_id",
                "mono_ticks",
                "time_confidence",
                "account_uid"
            ],
            "What the generation posted: the balanced Dr 5100 / Cr 1300 pair, or nothing " +
                "where the fold found no delta and nothing where it refused. Selected by " +
                "source_uid = the run. The SAME columns in the SAME order as the Sale " +
                "document's own financial_ledger entry, because it is the same table and a " +
                "column's position is its identity on the wire.")
    ];

    /// <summary>The cost fold's document tables, in send order.</summary>
    public static IReadOnlyList<SaleDocumentTable> All { get; } = new ReadOnlyCollection<SaleDocumentTable>(Entries);

    /// <summary>
    /// C# runs this once per process, after the Entries and All initializers and before any caller
    /// reaches All. If Validate throws, the exception surfaces as a TypeInitializationException,
    /// and every later touch of this class fails the same way. A bad entry therefore stops
    /// cost-fold sending and receiving outright rather than letting a mis-described table go on the
    /// wire.
    /// </summary>
    static CostFoldDocumentTables() => DocumentTableRegistration.Validate("CostFold", Entries);
}

using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// What an account transfer document carries, and that the registry says so.
/// </summary>
[EditionFeature(Feature.MultiDeviceSales)]
public static class AccountTransferDocumentTables
{
    /// <summary>
    /// The column names must match the names the registry knows for this table, since Validate
    /// checks this set against it.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    [
        // The document root. A void is a row of this table too: it names the posting it
        // reverses, and the reversing lines travel with it, so every computer puts the
        // money back through the same rows it took it out through.
        new(
            DocumentTable.AccountTransfer,
            "account_transfer",
            ReplicationClass.A,
            "uid",
            [
                "uid", "document_number", "series_uid", "business_number", "request_key",
                "from_account_uid", "from_account_name", "to_account_uid", "to_account_name",
                "amount_e4", "fee_e4", "note", "reverses_uid", "void_reason", "user_uid",
                "branch_uid", "business_day", "device_ordinal", "occurred_at_utc",
                "sys_clock_utc", "boot_session_id", "mono_ticks", "time_confidence",
                "operation_uid",
            ],
            "The document root. A void is a row of this table naming the transfer it reverses (FIN-TRF-006, X-INT-01). The financial_ledger legs it posted travel with it, so the receiving computer's account balances move by the same amounts."),
    ];

    /// <summary>
    /// Callers get a read-only wrapper over Entries, so the validated set cannot be changed once
    /// the check has passed.
    /// </summary>
    public static IReadOnlyList<SaleDocumentTable> All { get; } = Array.AsReadOnly(Entries);

    /// <summary>
    /// The static constructor runs Validate before the first use of the class, so a table set the
    /// registry rejects fails at load rather than at replication time.
    /// </summary>
    static AccountTransferDocumentTables() => DocumentTableRegistration.Validate("AccountTransfer", Entries);
}

/// <summary>
/// The expense voiding document's table set, declared once and checked against the
/// registry at load.
/// </summary>
[EditionFeature(Feature.MultiDeviceSales)]
public static class ExpenseVoidDocumentTables
{
    private static readonly SaleDocumentTable[] Entries =
    [
        // The document root: the expense taken back, as its own row. The two
        // reversing financial_ledger legs it posted travel with it, so a void made on the
        // coordinator puts the money back in the account on every computer and not only on
        // its own.
        new(
            DocumentTable.ExpenseVoid,
            "expense_void",
            ReplicationClass.A,
            "uid",
            [
                "uid", "expense_uid", "expense_number", "account_uid", "account_name",
                "branch_uid", "reason", "amount_e4", "user_uid", "occurred_at_utc",
                "business_day", "sys_clock_utc", "time_confidence", "device_ordinal",
                "operation_uid",
            ],
            "The document root: the expense taken back, as its own row (X-INT-01). The two reversing financial_ledger legs travel with it, so a void made on the coordinator puts the money back in the account on every computer and not only on its own.")
    ];

    public static IReadOnlyList<SaleDocumentTable> All { get; } = Array.AsReadOnly(Entries);

    /// <summary>
    /// As with the other sets, the table list is validated against the registry the first time this
    /// class is touched.
    /// </summary>
    static ExpenseVoidDocumentTables() => DocumentTableRegistration.Validate("ExpenseVoid", Entries);
}

/// <summary>
/// The cash movements' table set, declared once and checked against the registry at load.
/// </summary>
[EditionFeature(Feature.MultiDeviceSales)]
public static class CashMovementDocumentTables
{
    /// <summary>
    /// Direction and amount_e4 travel together, so a receiver can rebuild drawer totals from the
    /// rows alone.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    [
        // A drawer movement the document committed with. Keyed by the document that points
        // at it (supplier_payment.cash_movement_uid).
        new(
            DocumentTable.CashMovement,
            "cash_movement",
            ReplicationClass.A,
            "uid",
            [
                "uid", "branch_uid", "register_uid", "session_uid", "direction",
                "amount_e4", "reason", "note", "user_uid", "approver_uid", "reverses_uid",
                "device_ordinal", "occurred_at_utc", "sys_clock_utc", "boot_session_id",
                "mono_ticks", "time_confidence",
            ],
            "A drawer movement the document committed with. Keyed by the document that points at it (supplier_payment.cash_movement_uid).")
    ];

    public static IReadOnlyList<SaleDocumentTable> All { get; } = Array.AsReadOnly(Entries);

    static CashMovementDocumentTables() => DocumentTableRegistration.Validate("CashMovement", Entries);
}

/// <summary>
/// The lot-edit document's table set, declared once and checked against the registry at
/// load.
/// </summary>
[EditionFeature(Feature.MultiDeviceSales)]
public static class BatchUpdateDocumentTables
{
    /// <summary>
    /// The uid must stay time-ordered, because receivers rely on uid order to pick the later of two
    /// edits to the same lot.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    [
        // The document root: one edit of a lot, immutable. Its uid is a
        // time-ordered <see cref="TalroVia.Core.Identifiers.Uuid7Generator"/> id, which is
        // how a receiver tells which of two edits is the later one on every computer. Days
        // are day numbers, money is scale 4.
        new(
            DocumentTable.BatchEvent,
            "batch_event",
            ReplicationClass.A,
            "uid",
            [
                "uid", "batch_uid", "manufactured_on", "expires_on", "received_cost_e4",
                "mrp_e4", "supplier_uid", "receipt_uid", "state", "device_ordinal",
                "occurred_at_utc", "operation_uid",
            ],
            "The document root: one edit of a lot, immutable (X-INT-01). Its uid is a time-ordered Uuid7Generator id, which is how a receiver tells which of two edits is the later one on every computer. Days are day numbers, money is scale 4.")
    ];

    public static IReadOnlyList<SaleDocumentTable> All { get; } = Array.AsReadOnly(Entries);

    static BatchUpdateDocumentTables() => DocumentTableRegistration.Validate("BatchUpdate", Entries);
}

/// <summary>The stock-transfer document's table set, declared once and checked against the registry at load.</summary>
[EditionFeature(Feature.MultiDeviceSales)]
public static class StockTransferDocumentTables
{
    /// <summary>
    /// Only the dispatch or receipt event is replicated; the stock quantities themselves move as
    /// stock_ledger rows, not as part of this root.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    [
        // The document root: one dispatch (event 1) or one receipt (event 2) of a transfer,
        // immutable. The worksheet it belongs to (transfer_document, class E) stays on the
        // computer that made it; the stock it moved travels as stock_ledger rows.
        new(
            DocumentTable.TransferEvent,
            "transfer_event",
            ReplicationClass.A,
            "uid",
            [
                "uid", "transfer_uid", "event", "document_number", "branch_uid", "user_uid",
                "occurred_at_utc", "business_day", "sys_clock_utc", "time_confidence",
                "device_ordinal", "operation_uid",
            ],
            "The document root: one dispatch (event 1) or one receipt (event 2) of a transfer, immutable. The worksheet it belongs to (transfer_document, class E) stays on the computer that made it; the stock it moved travels as stock_ledger rows.")
    ];

    public static IReadOnlyList<SaleDocumentTable> All { get; } = Array.AsReadOnly(Entries);

    static StockTransferDocumentTables() => DocumentTableRegistration.Validate("StockTransfer", Entries);
}

/// <summary>
/// One stock movement as it arrived: the ledger row it belongs to and the change it makes
/// to a product's position at a location.
/// </summary>
[EditionFeature(Feature.MultiDeviceSales)]
public readonly record struct StockDeltaOperation(
    Guid LedgerUid,
    Guid ProductUid,
    Guid LocationUid,
    long QuantityDeltaE6,
    long ValueDeltaE4,
    int OriginDeviceOrdinal,
    long OccurredAtUtc)
{
    public DocumentRow? Row { get; init; }

    /// <summary>
    /// The one way a stock_ledger row becomes an operation, so a caller holding the blob
    /// (the replay row apply, the single-document install) and a caller holding a document
    /// envelope are holding operations read the same way.
    /// </summary>
    public static StockDeltaOperation From(DocumentRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Any other table's row is refused here, before a single column is read, so a field that
        // merely shares a name cannot be taken for a stock column.
        if (row.Table != DocumentTable.StockLedger)
            throw new ArgumentException("Only a stock_ledger row is a stock movement.", nameof(row));
        return new StockDeltaOperation(
            Uid(row, "uid"),
            Uid(row, "product_uid"),
            Uid(row, "location_uid"),
            Number(row, "qty_delta_e6"),
            Number(row, "cost_effect_e4"),
            (int)Number(row, "device_ordinal"),
            Number(row, "occurred_at_utc")) { Row = row };
    }

    /// <summary>
    /// The column must be a 16-byte blob read big-endian, so the byte order here has to match the
    /// order the sending side wrote the Guid in; a missing column, a wrong kind or a different
    /// length throws rather than yielding an empty id.
    /// </summary>
    private static Guid Uid(DocumentRow row, string column) =>
        row.Field(column) is { Kind: DocumentValueKind.Blob, Bytes.Length: 16 } value
            ? new Guid(value.Bytes.Span, bigEndian: true)
            : throw new ArgumentException($"A stock_ledger row carries no {column}, so the movement cannot be attributed.", nameof(row));

    /// <summary>
    /// A missing column or a non-number kind throws instead of reading as zero, so a row without a
    /// quantity or value never silently moves a position by nothing.
    /// </summary>
    private static long Number(DocumentRow row, string column) =>
        row.Field(column) is { Kind: DocumentValueKind.Number } value
            ? value.Number
            : throw new ArgumentException($"A stock_ledger row carries no {column}, so the position cannot be moved.", nameof(row));
}

[EditionFeature(Feature.MultiDeviceSales)]
public readonly record struct StockDeltaBatchResult(int Applied, int AlreadyApplied)
{
    /// <summary>
    /// Considered counts every delta the batch handled; for example 3 applied and 2 already applied
    /// gives 5.
    /// </summary>
    public int Considered => Applied + AlreadyApplied;
}

/// <summary>
/// Applies stock movements that arrived with an apply envelope.
///
/// Idempotent by the ledger row's own <c>uid</c>: a second envelope carrying the same
/// delta is answered as already applied by the sink, never by a second change.
/// </summary>
[EditionFeature(Feature.MultiDeviceSales)]
public sealed class StockDeltaApplier
{
    private readonly IStockDeltaSink sink;

    public StockDeltaApplier(IStockDeltaSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        this.sink = sink;
    }

    public StockDeltaBatchResult Apply(IReadOnlyList<StockDeltaOperation> deltas)
    {
        ArgumentNullException.ThrowIfNull(deltas);
        var applied = 0;
        var alreadyApplied = 0;
        foreach (var delta in deltas)
        {
            // Each delta is checked just before it is applied, not all up front, so a bad delta
            // part-way through leaves the earlier ones applied and the later ones untouched.
            Validate(delta);
            // Idempotency lives in the sink: an AlreadyApplied answer is counted, not treated as
            // an error, so replaying the same envelope twice is harmless.
            switch (sink.Apply(delta))
            {
                case StockDeltaOutcome.Applied:
                    applied++;
                    break;
                case StockDeltaOutcome.AlreadyApplied:
                    alreadyApplied++;
                    break;
                // An outcome outside the two known ones stops the batch. Deltas earlier in the
                // list have already reached the sink, and nothing here takes them back.
                default:
                    throw new InvalidOperationException("The stock delta sink returned an outcome this build does not know.");
            }
        }

        return new StockDeltaBatchResult(applied, alreadyApplied);
    }

    private static void Validate(StockDeltaOperation delta)
    {
        // An empty ledger uid would make every such movement share one identity, so the sink could
        // treat a real second movement as already applied.
        if (delta.LedgerUid == Guid.Empty)
            throw new ArgumentOutOfRangeException(nameof(delta), "A stock movement with no ledger identity cannot be applied idempotently.");
        if (delta.ProductUid == Guid.Empty || delta.LocationUid == Guid.Empty)
            throw new ArgumentOutOfRangeException(nameof(delta), "A stock movement must name a product and a location.");
    }
}

/// <summary>
/// A stream — one device under one install — and the last sequence already held from it.
/// </summary>
/// <remarks>
/// <see cref="After"/> names the coordinate past which the stream is wanted; a sequence
/// below 1 names none, so the whole stream is wanted.
/// </remarks>
[EditionFeature(Feature.MultiDeviceSales)]
public readonly record struct StreamPosition(int DeviceOrdinal, long InstallEpoch, long AfterSeq)
{
    /// <summary>
    /// AfterSeq of 0 or less maps to None, meaning the whole stream is wanted; AfterSeq 5 means
    /// entries after sequence 5.
    /// </summary>
    public TalroVia.Core.Sync.OplogCoordinate After =>
        AfterSeq >= 1
            ? new TalroVia.Core.Sync.OplogCoordinate(DeviceOrdinal, InstallEpoch, AfterSeq)
            : TalroVia.Core.Sync.OplogCoordinate.None;

    /// <summary>
    /// A position is possible only when it names a device, an install epoch of at least 1,
    /// and a sequence that is not negative.
    /// </summary>
    public bool IsPossible =>
        DeviceOrdinal >= 1
        && InstallEpoch >= 1
        && AfterSeq >= 0;

    /// <summary>
    /// Whether two positions name the same stream — the same device AND the same install.
    /// A bare ordinal pin would let a push from an unrelated computer that reused an
    /// ordinal drop a legitimate batch before any proof existed, which is
    /// exactly what the headers' install epoch is carried for.
    /// </summary>
    public bool SameStreamAs(StreamPosition other) =>
        DeviceOrdinal == other.DeviceOrdinal && InstallEpoch == other.InstallEpoch;
}

/// <summary>
/// The streams a pull names, and the one we are.
/// </summary>
[EditionFeature(Feature.MultiDeviceSales)]
public sealed record StreamSetRequest(StreamPosition Self, IReadOnlyList<StreamPosition> Streams)
{
    /// <summary>
    /// A request built this way names no streams, so Count is 0 until Streams is filled.
    /// </summary>
    public static StreamSetRequest From(StreamPosition self) =>
        new(self, Array.Empty<StreamPosition>());

    public int Count => Streams.Count;

    /// <summary>
    /// The identity of the stream the request comes from.
    /// </summary>
    public StreamIdentity Own => new(Self.DeviceOrdinal, Self.InstallEpoch);
}

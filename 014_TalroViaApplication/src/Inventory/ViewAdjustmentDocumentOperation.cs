using TalroVia.Application.Security;
using TalroVia.Core;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// The header and lines of one adjustment — everything the read-only drilldown and its printed rendering show.
public sealed record AdjustmentDocumentLine(
    Guid ProductUid,
    string ProductName,
    string Sku,
    Quantity Change,
    string BatchNo,
    DateOnly? ExpiresOn,
    string SerialNo,
    Money? Value);

/// <param name="ReversesNumber">The `Number` of the reversed document, or `""` when this document is not a reversal — the footer prints "Reverses …" only when it is.</param>
/// <param name="ReversedByNumber">The `Number` of the correcting document, or `""` when this document was not reversed — the footer prints "Reversed by …" only when it was.</param>
public sealed record AdjustmentDocumentDetail(
    AdjustmentListRow Header,
    string LocationName,
    IReadOnlyList<AdjustmentDocumentLine> Lines,
    string ReversesNumber,
    string ReversedByNumber,
    bool ShowsCost);

/// <summary>
/// The read-only details for an adjustment — its header and lines. Under `Permissions.InventoryView` alone the header's
/// value and each line's cost effect are withheld; with `ProductViewCost` it attaches each line's cost effect — the same figure the
/// ledger already shows the same privileged reader.
/// </summary>
public sealed class ViewAdjustmentDocumentOperation(
    IAdjustmentListSource source,
    IStockLedgerQuery ledger,
    IStockNameDirectory names,
    IBatchStore batches,
    ISerialStore serials,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<Guid, AdjustmentDocumentDetail?>(audit, branchUid, registerUid)
{
    /// <summary>
    /// Dependencies are checked at construction, so a missing store fails when the operation is
    /// built rather than partway through a read.
    /// </summary>
    private readonly IAdjustmentListSource source = source ?? throw new ArgumentNullException(nameof(source));
    private readonly IStockLedgerQuery ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
    private readonly IStockNameDirectory names = names ?? throw new ArgumentNullException(nameof(names));
    private readonly IBatchStore batches = batches ?? throw new ArgumentNullException(nameof(batches));
    private readonly ISerialStore serials = serials ?? throw new ArgumentNullException(nameof(serials));

    protected override PermissionKey RequiredPermission => Permissions.InventoryView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockMovement;

    /// <summary>
    /// Returns null when no adjustment matches the id. Otherwise it returns one line per adjustment
    /// ledger row of the document, in ledger order.
    /// </summary>
    protected override Task<AdjustmentDocumentDetail?> ExecuteAsync(UserActor actor, Guid request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The header's single keyed-read source, and the gate location for its name/number lookups.
        var showsCost = actor.Permissions.Has(Permissions.ProductViewCost);
        // Without `ProductViewCost` the header's value is withheld here rather than by the adjustment source.
        var page = source.Page(new AdjustmentListRequest { DocumentUid = request, PageSize = 1 });

        // An unknown or out-of-scope document id yields null rather than an empty detail, so
        // callers can tell "not found" from "no lines".
        if (page.Rows.Count == 0)
        {
            return Task.FromResult<AdjustmentDocumentDetail?>(null);
        }

        // The header keeps its value only for cost viewers. Everyone else gets a copy with Value
        // cleared, and the source's row is not modified.
        var header = showsCost ? page.Rows[0] : page.Rows[0] with { Value = null };

        // THIS document's ledger rows by its own id — a bounded read.
        var entries = ledger.Read(new StockLedgerQuery(SourceUid: request))
            .Where(entry => entry.SourceType == StockSourceType.Adjustment)
            .ToList();

        // Duplicate product ids across lines are passed as they are. The directory answers per id,
        // and missing names are filled with empty strings below.
        var productNames = names.Products([.. entries.Select(entry => entry.ProductUid)]);
        var locationName = names.Locations([header.LocationUid]);
        var documentRefs = new List<StockDocumentRef>();

        // Only the reversal links that are present are looked up. A document with neither link
        // skips the directory call entirely.
        if (header.ReversesUid is { } reversesUid)
        {
            documentRefs.Add(new StockDocumentRef(StockSourceType.Adjustment, reversesUid));
        }

        if (header.ReversedByUid is { } reversedByUid)
        {
            documentRefs.Add(new StockDocumentRef(StockSourceType.Adjustment, reversedByUid));
        }

        // With no links, an empty map stands in, so the footer lookups below fall through to "".
        var referenced = documentRefs.Count == 0
            ? new Dictionary<Guid, StockDocumentFacts>()
            : names.Documents(documentRefs);

        // Per-line batch/serial facts — caching each distinct UID so a document carrying two lines of one batch fetches that batch once.
        var batchCache = new Dictionary<Guid, TalroVia.Domain.Inventory.Batch?>();
        var serialCache = new Dictionary<Guid, TalroVia.Domain.Inventory.Serial?>();

        var lines = new List<AdjustmentDocumentLine>(entries.Count);

        foreach (var entry in entries)
        {
            // Lines without a batch or serial get empty text and no expiry rather than a lookup.
            var batch = entry.BatchUid is { } batchUid ? Cached(batchCache, batchUid, batches.Find) : null;
            var serial = entry.SerialUid is { } serialUid ? Cached(serialCache, serialUid, serials.Find) : null;
            // A product missing from the directory still produces a line, with blank name and SKU,
            // so line count always matches ledger rows.
            var product = productNames.TryGetValue(entry.ProductUid, out var hit)
                ? hit
                : new StockProductName(string.Empty, string.Empty);

            lines.Add(new AdjustmentDocumentLine(
                entry.ProductUid,
                product.Name,
                product.Sku,
                entry.QuantityDelta,
                batch?.BatchNo ?? string.Empty,
                batch?.ExpiresOn,
                serial?.SerialNo ?? string.Empty,
                // The document renders the RAW cost effect — the same sign convention as the ledger.
                // A lower-permissioned caller is never handed the figure.
                showsCost ? entry.CostEffect : null));
        }

        // Each reversal number is "" unless its uid is set and the directory returned it, which
        // keeps the footer text conditional.
        return Task.FromResult<AdjustmentDocumentDetail?>(new AdjustmentDocumentDetail(
            header,
            locationName.TryGetValue(header.LocationUid, out var location) ? location : string.Empty,
            lines,
            header.ReversesUid is { } reverses && referenced.TryGetValue(reverses, out var reversed) ? reversed.Number : string.Empty,
            header.ReversedByUid is { } reversedBy && referenced.TryGetValue(reversedBy, out var reversingEntry) ? reversingEntry.Number : string.Empty,
            showsCost));
    }

    /// <summary>
    /// A null lookup result is cached too, so a missing batch or serial shared by several lines is
    /// also read only once.
    /// </summary>
    private static T? Cached<T>(Dictionary<Guid, T?> cache, Guid uid, Func<Guid, T?> read) where T : class
    {
        if (!cache.TryGetValue(uid, out var hit))
        {
            hit = read(uid);
            cache[uid] = hit;
        }

        return hit;
    }
}

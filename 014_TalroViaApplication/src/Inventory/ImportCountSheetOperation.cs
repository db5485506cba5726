/*
 * Turns an uploaded count sheet into readings for one open count. The file is parsed, and each row
 * is resolved to a product and batch that the count's own sheet already holds. The first row that
 * fails any check refuses the whole import before the store is called, so a partly bad file
 * records nothing. Rows that pass all checks are handed to the store in one batch, keyed by the
 * count and a hash of the exact text. An audit event records the store's verdict.
 */
using System.Security.Cryptography;
using System.Text;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>Reads a counted sheet back and records it as readings. Gated by
/// <c>inventory.count.enter</c>, blocked while locked, and <see cref="OriginationClass.None"/> — the
/// import records the COUNTER's readings, it never turns one into stock movement.
/// </summary>
[EditionFeature(Feature.StockCount)]
public sealed class ImportCountSheetOperation
    : GuardedOperation<CountImportRequest, CountImportOutcome>
{
    private readonly IStockCountStore counts;
    private readonly CountEntryRouter router;
    private readonly IStockedProductQuery stocked;
    private readonly IAuditWriter audit;
    /// <summary>
    /// Passed to the base and also kept here so the success audit event carries the same branch and
    /// register.
    /// </summary>
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public ImportCountSheetOperation(
        IStockCountStore counts,
        CountEntryRouter router,
        IStockedProductQuery stocked,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(router);
        ArgumentNullException.ThrowIfNull(stocked);
        ArgumentNullException.ThrowIfNull(audit);
        this.counts = counts;
        this.router = router;
        this.stocked = stocked;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission =>
        Permissions.InventoryCountEnter;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockCount;

    protected override async Task<CountImportOutcome> ExecuteAsync(
        UserActor actor,
        CountImportRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        StockCount? count = counts.Find(request.CountUid);
        if (count is null)
        {
            // Refusals that concern the whole count rather than a row report row 0 and an empty
            // code.
            return CountImportOutcome.Refused(CountImportVerdict.UnknownCount, 0, "");
        }

        // Checked before the file is parsed, so text sent to a closed count is never read.
        if (!count.AcceptsReadings)
        {
            return CountImportOutcome.Refused(CountImportVerdict.NotOpen, 0, "");
        }

        var read = CountSheetFile.Read(request.Text);
        if (!read.Ok)
        {
            // The parser's own row number and code are passed through, so the caller can point at
            // the offending row.
            return CountImportOutcome.Refused(
                FaultOf(read.Verdict), read.RowNumber, read.Code);
        }

        // Lines collect only rows that passed every check, and they reach the store only once the
        // loop has finished.
        var lines = new List<CountImportLine>(read.Lines.Count);
        foreach (var row in read.Lines)
        {
            // The actor is part of resolution, so the same code can resolve differently, or not at
            // all, for different users.
            Guid? productUid = router.Resolve(actor, row.Code);
            if (productUid is null)
            {
                return CountImportOutcome.Refused(
                    CountImportVerdict.UnknownCode, row.RowNumber, row.Code);
            }

            // The count owns the answer to "is this product in the sheet": an existing product the
            // count never included is not silently added, it is refused — the count is a frozen plan.
            var sheetLines = count.Sheet
                .Where(each => each.ProductUid == productUid.Value)
                .ToArray();
            if (sheetLines.Length == 0)
            {
                return CountImportOutcome.Refused(
                    CountImportVerdict.OutOfScope, row.RowNumber, row.Code);
            }

            // Match the (product, batch) the SHEET carries, case-insensitively. A batch label that
            // matches no line on the sheet is refused.
            StockCountLine? sheetLine = sheetLines.FirstOrDefault(
                each => string.Equals(each.BatchLabel, row.BatchLabel, StringComparison.OrdinalIgnoreCase));
            // An empty label in the file only matches a sheet line whose label is an empty string.
            // A null label on either side matches only a null on the other.
            if (sheetLine is null)
            {
                return CountImportOutcome.Refused(
                    CountImportVerdict.UnknownBatch, row.RowNumber, row.Code);
            }

            // The counted quantity is in the product's own base unit. A product whose base unit
            // cannot be read falls back to the expected unit the line already carries.
            var productUnit =
                stocked.Find(productUid.Value)?.BaseUnit ?? sheetLine.Expected.Unit;

            // The batch uid comes from the matched sheet line, not from the file, so the file can
            // only name a batch the sheet already has.
            lines.Add(new CountImportLine(
                productUid.Value,
                Quantity.FromDecimal(row.Counted, productUnit),
                sheetLine.BatchUid));
        }

        // The hash covers the UTF-8 bytes of the raw text. A second upload of byte-identical text
        // to the same count yields the same key, while any change, even whitespace, yields a new
        // key.
        string hash = HashOf(request.Text);
        var outcome = counts.ImportReadings(new CountSheetImport(
            request.CountUid, KeyOf(request.CountUid, hash), hash, lines, actor.UserUid));

        // Written after the store call whatever verdict it returned. Refusals returned earlier in
        // this method do not reach this write.
        await audit.WriteAsync(
            new AuditEvent
            {
                Action = AuditAction.DataImported,
                EntityType = AuditEntityType.StockCount,
                EntityUid = count.Uid,
                ActorUid = actor.UserUid,
                BranchUid = branchUid,
                RegisterUid = registerUid,
                AfterValue = AuditValue.FromText(FormattableString.Invariant(
                    $"import {count.DocumentNumber} {outcome.Verdict} rows={outcome.Rows} hash={hash}")),
            },
            cancellationToken).ConfigureAwait(false);

        return outcome;
    }

    /// <summary>
    /// Formats the uid with N, which gives 32 hex digits and no hyphens. With the 64-digit hash
    /// this makes a 97-character key, such as "&lt;32 hex&gt;:&lt;64 hex&gt;".
    /// </summary>
    private static string KeyOf(Guid countUid, string hash) =>
        FormattableString.Invariant($"{countUid:N}:{hash}");

    private static string HashOf(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Any file verdict not listed here falls back to Empty.
    /// </summary>
    private static CountImportVerdict FaultOf(CountFileVerdict verdict) =>
        verdict switch
        {
            CountFileVerdict.Empty => CountImportVerdict.Empty,
            CountFileVerdict.NoHeader => CountImportVerdict.NoHeader,
            CountFileVerdict.UnreadableQuantity => CountImportVerdict.UnreadableQuantity,
            CountFileVerdict.NegativeQuantity => CountImportVerdict.NegativeQuantity,
            CountFileVerdict.DuplicateCode => CountImportVerdict.DuplicateCode,
            CountFileVerdict.MissingCode => CountImportVerdict.MissingCode,
            _ => CountImportVerdict.Empty,
        };
}

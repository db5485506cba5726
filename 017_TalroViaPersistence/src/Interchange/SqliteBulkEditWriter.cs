/*
 * Validates, writes and reverses bulk edits of catalogue cells and stock. SaveCoreAsync is the
 * single path for saves and undos. It replays by client key, checks every change in a read, posts
 * one keyed stock adjustment per movement reason and voids any adjustments an undo names. Then,
 * inside a BEGIN IMMEDIATE transaction, it checks again, applies the catalogue changes, records
 * the edit and its adjustments, marks an undone edit and appends an audit event. Stock goes
 * through the adjustment writer ahead of that transaction, not within it. UndoAsync builds its
 * request from the stored edit's changes and adjustment links.
 */
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Inventory;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Stores;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Interchange;

/// <summary>
/// Saves a bulk edit and undoes one. A save checks every change against the stored value it was
/// made over (a cell changed since is a conflict) and against the shop's rules, posts the stock
/// changes as one adjustment per movement reason, then writes the catalogue changes, the edit's own
/// record (<c>bulk_edit</c>, <c>bulk_edit_change</c>) and the adjustments it posted
/// (<c>bulk_edit_adjustment</c>) in one transaction. An undo is the same save run backwards, with
/// its adjustments voided rather than reposted.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed class SqliteBulkEditWriter : IBulkEditWriter
{
    private readonly DatastoreWriter writer;
    private readonly SqliteProductStore products;
    private readonly SqliteGroupPriceStore groupPrices;
    private readonly SqliteReplenishmentStore levels;
    private readonly SqliteProductSupplierStore suppliers;
    private readonly IAdjustmentWriter adjustments;
    private readonly IStockedProductQuery stocked;
    private readonly InTransactionAudit audit;
    private readonly IBulkEditRuleCheck rules;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    private readonly SecurityRowStamp stamp;
    private readonly Currency currency;
    private readonly Guid branchUid;
    /// <summary>
    /// Optional; when null, Apply saves no pack levels.
    /// </summary>
    private readonly SqlitePackLevelStore? packs;

    public SqliteBulkEditWriter(
        DatastoreWriter writer,
        SqliteProductStore products,
        SqliteGroupPriceStore groupPrices,
        SqliteReplenishmentStore levels,
        SqliteProductSupplierStore suppliers,
        IAdjustmentWriter adjustments,
        IStockedProductQuery stocked,
        InTransactionAudit audit,
        IBulkEditRuleCheck rules,
        IIdGenerator ids,
        IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal,
        Currency currency,
        Guid branchUid,
        SqlitePackLevelStore? packs = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(groupPrices);
        ArgumentNullException.ThrowIfNull(levels);
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(adjustments);
        ArgumentNullException.ThrowIfNull(stocked);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        this.writer = writer;
        this.products = products;
        this.groupPrices = groupPrices;
        this.levels = levels;
        this.suppliers = suppliers;
        this.adjustments = adjustments;
        this.stocked = stocked;
        this.audit = audit;
        this.rules = rules;
        this.ids = ids;
        this.clock = clock;
        this.currency = currency;
        this.branchUid = branchUid;
        this.packs = packs;
        // Every write's timestamps come from this stamp, which combines the clock, its confidence
        // and the device ordinal.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public Task<SaveBulkEditOutcome> SaveAsync(Guid actorUid, Guid? registerUid, SaveBulkEditRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A plain save has nothing to void and never puts back over cells changed since they were
        // loaded.
        return SaveCoreAsync(actorUid, registerUid, request, voids: [], cancellationToken);
    }

    /// <inheritdoc />
    public async Task<SaveBulkEditOutcome> UndoAsync(Guid actorUid, Guid? registerUid, UndoBulkEditRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Checked first with the undo's own client key, so a repeated undo returns the earlier
        // outcome before the original edit is read again.
        if (Replay(request.ClientKey) is { } replayed)
        {
            return replayed;
        }

        // undone_at_utc is read only for whether it is non-null. A NULL summary becomes empty, and
        // a NULL location stays null.
        var original = writer.Read(connection => CatalogRead.One(connection, """
            SELECT undo_until_utc, undone_at_utc, source_summary, location_uid FROM bulk_edit WHERE uid = ?1;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, request.BulkEditUid),
            statement => ((long UndoUntil, bool Undone, string Summary, Guid? Location)?)(sqlite3_column_int64(statement, 0),
                sqlite3_column_type(statement, 1) != SQLITE_NULL,
                sqlite3_column_type(statement, 2) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, 2).utf8_to_string(),
                CatalogRead.NullableUid(statement, 3))));
        if (original is not { } edit)
        {
            return Refused([new BulkEditRefusal(Guid.Empty, null, BulkEditRefusalReason.NotFound)]);
        }

        if (edit.Undone)
        {
            return Refused([new BulkEditRefusal(Guid.Empty, null, BulkEditRefusalReason.AlreadyUndone)]);
        }

        // Compared in microseconds against the effective clock; an undo exactly at the deadline is
        // still allowed.
        if (SecurityRowStamp.ToMicroseconds(clock.Effective) > edit.UndoUntil)
        {
            return Refused([new BulkEditRefusal(Guid.Empty, null, BulkEditRefusalReason.TooLateToUndo)]);
        }

        // Every recorded change is put back: its after value is what the cell must still hold, its
        // before value what the cell gets again.
        var history = new SqliteBulkEditHistory(writer, currency);
        var recorded = history.ChangesOf(request.BulkEditUid);
        // OnHand changes are left out, because stock goes back by voiding the edit's adjustments
        // rather than through a reverse stock line.
        var reversed = recorded
            .Where(change => change.Key.Column != BulkEditColumn.OnHand)
            .Select(change => new BulkEditChange(change.ProductUid, change.Key, change.After, change.Before))
            .ToList();
        // The adjustments are voided newest number first, and each void request carries the edit's
        // summary.
        var voids = writer.Read(connection => CatalogRead.Many(connection, """
            SELECT d.uid, d.location_uid, d.reason FROM bulk_edit_adjustment a JOIN adjustment_document d ON d.uid = a.adjustment_uid
            WHERE a.bulk_edit_uid = ?1 ORDER BY d.business_number DESC, d.uid;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, request.BulkEditUid),
            statement => new AdjustmentVoidRequest(
                Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
                Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)),
                (MovementReason)sqlite3_column_int(statement, 2),
                edit.Summary,
                null)));
        // The undo is an ordinary save with no stock lines and an empty stock note, marked as
        // undoing the original. A stored edit without a location yields Guid.Empty.
        var undo = new SaveBulkEditRequest(
            request.ClientKey,
            edit.Location ?? Guid.Empty,
            edit.Summary,
            reversed,
            [],
            string.Empty,
            Undoes: request.BulkEditUid);
        return await SaveCoreAsync(actorUid, registerUid, undo, voids, cancellationToken,
            putBackChangedSince: request.PutBackChangedSince,
            acceptStockBelowZero: request.AcceptStockBelowZero).ConfigureAwait(false);
    }

    /// <summary>
    /// The numbers of the adjustment documents one bulk edit posted, in the order they were
    /// numbered; empty for an edit that moved no stock.
    /// </summary>
    internal static IReadOnlyList<string> AdjustmentNumbersOf(DatastoreConnection connection, Guid bulkEditUid)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Ascending number order, unlike the descending order UndoAsync uses for voiding; Replay
        // returns these numbers.
        return CatalogRead.Many(connection, """
            SELECT d.document_number FROM bulk_edit_adjustment a
            JOIN adjustment_document d ON d.uid = a.adjustment_uid
            WHERE a.bulk_edit_uid = ?1
            ORDER BY d.business_number, d.uid;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, bulkEditUid),
            statement => sqlite3_column_text(statement, 0).utf8_to_string());
    }

    /// <summary>
    /// The client key of the adjustment one save posts for one movement reason, derived from the
    /// save's own key so a retried save finds the adjustment it already posted.
    /// </summary>
    internal static Guid AdjustmentKeyOf(Guid clientKey, MovementReason reason)
    {
        // The seed is 20 bytes: the client key in big-endian order, then the reason as a
        // big-endian 32-bit integer.
        Span<byte> seed = stackalloc byte[20];
        clientKey.TryWriteBytes(seed[..16], bigEndian: true, out _);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(seed[16..], (int)reason);
        Span<byte> digest = stackalloc byte[32];
        // The key is a pure function of the save's key and the reason: the same pair always gives
        // the same key, so a retry finds its earlier adjustment.
        System.Security.Cryptography.SHA256.HashData(seed, digest);
        // Marks the result as a version-8 UUID with the standard variant. The first 16 digest
        // bytes become the Guid in big-endian order.
        digest[6] = (byte)((digest[6] & 0x0F) | 0x80);
        digest[8] = (byte)((digest[8] & 0x3F) | 0x80);
        return new Guid(digest[..16], bigEndian: true);
    }

    private async Task<SaveBulkEditOutcome> SaveCoreAsync(
        Guid actorUid,
        Guid? registerUid,
        SaveBulkEditRequest request,
        IReadOnlyList<AdjustmentVoidRequest> voids,
        CancellationToken cancellationToken,
        bool putBackChangedSince = false,
        bool acceptStockBelowZero = false)
    {
        // A save whose client key is already recorded returns that save's outcome without checking
        // or writing anything.
        if (Replay(request.ClientKey) is { } replayed)
        {
            return replayed;
        }

        var isUndo = request.Undoes is not null;
        // Every product touched by either catalogue or stock changes, each listed once.
        var productUids = request.Changes.Select(change => change.ProductUid)
            .Concat(request.StockChanges.Select(change => change.ProductUid)).Distinct().ToArray();
        // The base units are read before the write opens: a read queued behind the write would wait
        // on itself.
        var units = stocked.FindMany(productUids);
        var current = new BulkEditCurrent(products, groupPrices, currency, request.LocationUid, packs);

        // The first check runs in a read, so a refused save never posts stock or opens the write.
        var refusals = writer.Read(connection => Check(connection, current, request, units, isUndo, putBackChangedSince));
        if (refusals.Count > 0)
        {
            return Refused(refusals);
        }

        // Stock first: an adjustment refused leaves the catalogue as it was. Each posting is keyed,
        // so a retried save meets the adjustment it already posted rather than posting twice.
        var posted = new List<AdjustmentOutcome>();
        // Lines that share a reason become one adjustment. When one is refused, every line of that
        // group is reported as an OnHand refusal, and adjustments already posted for earlier
        // reasons are not voided here.
        foreach (var group in request.StockChanges.GroupBy(change => change.Reason))
        {
            var outcome = await adjustments.ApplyAsync(actorUid, registerUid, new NewAdjustment(
                request.LocationUid,
                group.Key,
                request.StockNote,
                [.. group.Select(change => new AdjustmentLineRequest(change.ProductUid, change.Delta, change.BatchUid))],
                request.ApprovedBy,
                null,
                AdjustmentKeyOf(request.ClientKey, group.Key)), cancellationToken).ConfigureAwait(false);
            if (!outcome.Applied)
            {
                return Refused([.. group.Select(change => new BulkEditRefusal(change.ProductUid,
                    new BulkEditColumnKey(BulkEditColumn.OnHand), StockReason(outcome.Verdict), StockReason: change.Reason))]);
            }

            posted.Add(outcome);
        }

        // Voids run only for an undo. An adjustment that is already reversed counts as done and is
        // added to posted like the others.
        foreach (var reversal in voids)
        {
            var outcome = await adjustments.VoidAsync(actorUid, registerUid, reversal, cancellationToken).ConfigureAwait(false);
            if (!outcome.Applied && outcome.Verdict != AdjustmentVerdict.RefusedAlreadyReversed)
            {
                // A void refused for short stock or a short batch reports
                // UndoWouldTakeStockBelowZero, unless acceptStockBelowZero is set; then the
                // general mapping gives StockWouldGoNegative. The undo is refused either way.
                var reason = outcome.Verdict is AdjustmentVerdict.RefusedStockShort or AdjustmentVerdict.RefusedBatchShort && !acceptStockBelowZero
                    ? BulkEditRefusalReason.UndoWouldTakeStockBelowZero
                    : StockReason(outcome.Verdict);
                return Refused([new BulkEditRefusal(Guid.Empty, new BulkEditColumnKey(BulkEditColumn.OnHand), reason)]);
            }

            posted.Add(outcome);
        }

        // The edit's uid, time and undo deadline are fixed before the write, so the stored record
        // and the returned outcome agree.
        var editUid = ids.NewId();
        var now = clock.Effective;
        var undoUntil = now + BulkEditPolicy.UndoWindow;
        var timestamps = stamp.Take();
        var written = await writer.Submit(connection =>
        {
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // Checked again inside the write: a cell changed between the check and now is
                // still a conflict, and nothing of the catalogue part is written.
                var late = Check(connection, current, request, units, isUndo, putBackChangedSince);
                if (late.Count > 0)
                {
                    SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                    // Only the catalogue transaction is rolled back; stock adjustments posted or
                    // voided above are not touched here.
                    return (Written: 0, Products: 0, Refusals: late);
                }

                var names = Apply(connection, current, request, units, timestamps);
                // Runs after Apply because the change rows store the product names Apply returns.
                Record(connection, editUid, actorUid, request, names, now, undoUntil, posted);
                if (request.Undoes is { } undone)
                {
                    // The original is marked undone only if it is not already, and undone_by_uid
                    // gets this undo's own edit uid.
                    SecurityRowStamp.Execute(connection,
                        "UPDATE bulk_edit SET undone_at_utc = ?2, undone_by_uid = ?3 WHERE uid = ?1 AND undone_at_utc IS NULL;",
                        statement =>
                        {
                            SecurityRowStamp.BindUid(statement, 1, undone);
                            sqlite3_bind_int64(statement, 2, SecurityRowStamp.ToMicroseconds(now));
                            SecurityRowStamp.BindUid(statement, 3, editUid);
                        });
                }

                // The audit text counts catalogue changes, products changed in the catalogue and
                // stock lines, and names the undone edit or none.
                audit.Append(connection, new AuditEvent
                {
                    Action = isUndo ? AuditAction.BulkEditUndone : AuditAction.BulkEditSaved,
                    EntityType = AuditEntityType.BulkEdit,
                    EntityUid = editUid,
                    ActorUid = actorUid,
                    ApproverUid = request.ApprovedBy,
                    BeforeValue = AuditValue.Absent,
                    AfterValue = AuditValue.FromText(FormattableString.Invariant(
                        $"changes={request.Changes.Count} products={names.Count} stock_lines={request.StockChanges.Count} undoes={request.Undoes?.ToString("D") ?? "none"}")),
                    Reason = request.SourceSummary,
                    BranchUid = branchUid,
                    RegisterUid = null,
                    OnlineState = AuditOnlineState.Unknown,
                }, timestamps);
                SqliteCall.Execute(connection.Handle, "COMMIT;");
                // Written counts catalogue changes only; stock lines are added after the commit.
                return (Written: request.Changes.Count, Products: names.Count, Refusals: (IReadOnlyList<BulkEditRefusal>)[]);
            }
            catch
            {
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }, cancellationToken).ConfigureAwait(false);

        if (written.Refusals.Count > 0)
        {
            return Refused(written.Refusals);
        }

        // The edited products' terms were rewritten with them; the search catalogue reads them again.
        products.TermsCommitted();
        // Adjustments without a document number are left out of the outcome's list.
        var numbers = posted.Where(outcome => outcome.DocumentNumber.Length > 0).Select(outcome => outcome.DocumentNumber).ToList();
        var stockProducts = request.StockChanges.Select(change => change.ProductUid);
        // These counts use the same formulas as the bulk_edit row, so a replay returns the same
        // numbers. Example: three catalogue changes on products A and B plus two stock lines on B
        // and C give 5 changes over 3 products.
        var productCount = request.Changes.Select(change => change.ProductUid).Concat(stockProducts).Distinct().Count();
        return new SaveBulkEditOutcome(true, editUid, written.Written + request.StockChanges.Count, productCount, numbers, undoUntil, []);
    }

    /// <summary>
    /// Every refusal the changes meet against what is stored now: a product gone, a cell changed
    /// since it was loaded (unless an undo puts back over it), and the shop's own rules.
    /// </summary>
    private List<BulkEditRefusal> Check(
        DatastoreConnection connection,
        BulkEditCurrent current,
        SaveBulkEditRequest request,
        IReadOnlyDictionary<Guid, StockedProduct> units,
        bool isUndo,
        bool putBackChangedSince)
    {
        var refusals = new List<BulkEditRefusal>();
        var stored = new Dictionary<Guid, BulkEditStoredProduct>();
        // Each product is loaded once, with its levels, supplier links or pack levels only when
        // one of its changes needs them.
        foreach (var group in request.Changes.GroupBy(change => change.ProductUid))
        {
            var state = current.Load(connection, group.Key,
                needsLevels: group.Any(change => IsLevel(change.Key.Column)),
                needsSupplier: group.Any(change => BulkEditCurrent.IsSupplierColumn(change.Key.Column)),
                needsPacks: group.Any(change => BulkEditCurrent.IsPackColumn(change.Key.Column)));
            if (state is null)
            {
                // A product that is missing refuses every change made on it.
                refusals.AddRange(group.Select(change => new BulkEditRefusal(change.ProductUid, change.Key, BulkEditRefusalReason.NotFound)));
                continue;
            }

            var baseUnit = units.TryGetValue(group.Key, out var facts) ? facts.BaseUnit : null;
            var values = new Dictionary<BulkEditColumnKey, BulkEditValue>();
            foreach (var change in group)
            {
                if (!IsWritable(change.Key.Column))
                {
                    refusals.Add(new BulkEditRefusal(change.ProductUid, change.Key, BulkEditRefusalReason.NotEditable));
                    continue;
                }

                // The stored value is read in the product's base unit when that unit is known, and
                // kept for the rule check.
                var now = current.Read(connection, state, change.Key, baseUnit);
                values[change.Key] = now;
                // A cell whose stored value differs from the one the change was made over is a
                // conflict, reported with the stored value and the wanted one. An undo asked to
                // put back over later changes skips this test.
                if (!Same(now, change.Before) && !(isUndo && putBackChangedSince))
                {
                    refusals.Add(new BulkEditRefusal(change.ProductUid, change.Key, BulkEditRefusalReason.Conflict, now, change.After));
                }
            }

            // The values map holds only writable columns, so changes refused as not editable are
            // absent from the rule input.
            stored[group.Key] = new BulkEditStoredProduct(state.Product, state.HasOptions, values, state.Preferred?.Uid);
        }

        // The shop's rules run only when every change passed the checks above, and they see all
        // the changes at once.
        if (refusals.Count == 0)
        {
            refusals.AddRange(rules.Check(connection, new BulkEditRuleInput(request.Changes, stored, request.LocationUid, isUndo)));
        }

        return refusals;
    }

    /// <summary>Writes the catalogue changes; returns each changed product's name, for the record.</summary>
    private Dictionary<Guid, string> Apply(
        DatastoreConnection connection,
        BulkEditCurrent current,
        SaveBulkEditRequest request,
        IReadOnlyDictionary<Guid, StockedProduct> units,
        DocumentTimestamps timestamps)
    {
        var names = new Dictionary<Guid, string>();
        // New categories are created before any product is written, so a category change can point
        // at the real uid.
        var categories = CreateCategories(connection, request.Changes, timestamps);
        foreach (var group in request.Changes.GroupBy(change => change.ProductUid))
        {
            // Loaded with every part so each column starts from its current state. Check ran in
            // this same transaction and refused missing products, so the load finds each product.
            var state = current.Load(connection, group.Key, needsLevels: true, needsSupplier: true, needsPacks: true)!;
            var product = state.Product;
            var rowChanged = false;
            var links = state.Links.ToList();
            var agreed = new List<(Guid LinkUid, Money Cost)>();
            var packLevels = (state.Packs ?? []).ToList();
            var packsChanged = false;
            var levelsNow = state.Levels;
            var levelsChanged = false;
            foreach (var change in group)
            {
                var column = change.Key.Column;
                var after = change.After;
                // A provisional category uid is swapped for the uid of the category just created.
                if (column == BulkEditColumn.Category && after.Reference is { } provisional && categories.TryGetValue(provisional, out var created))
                {
                    after = BulkEditValue.OfReference(created);
                }

                // Row columns are folded into one product value, which is written once after the
                // loop.
                if (BulkEditCurrent.IsProductRowColumn(column))
                {
                    product = BulkEditCurrent.Apply(product, column, after);
                    rowChanged = true;
                }
                else if (column == BulkEditColumn.GroupPrice && change.Key.Qualifier is { } groupUid)
                {
                    SqliteGroupPriceStore.WriteOn(connection, groupUid, product.Uid, after.Money, stamp, timestamps);
                }
                else if (IsLevel(column))
                {
                    // Levels are kept in base scaled units, and an empty quantity clears to 0. A
                    // product with no stored levels starts from three zeros. WarnAt sets the
                    // minimum, ReorderAt the reorder point, and ReorderQuantity the quantity.
                    var scaled = after.Quantity is { } quantity ? quantity.ToBase().ScaledUnits : 0L;
                    var held = levelsNow ?? (0L, 0L, 0L);
                    levelsNow = column switch
                    {
                        BulkEditColumn.WarnAt => held with { Minimum = scaled },
                        BulkEditColumn.ReorderAt => held with { ReorderPoint = scaled },
                        _ => held with { Quantity = scaled },
                    };
                    levelsChanged = true;
                }
                else if (column == BulkEditColumn.PreferredSupplier)
                {
                    links = Prefer(links, product.Uid, after.Reference);
                }
                else if (column == BulkEditColumn.SupplierCode)
                {
                    // Applies to whichever link is preferred at this point in the loop, so an
                    // earlier PreferredSupplier change in the same group redirects it. With no
                    // preferred link, nothing changes.
                    links = [.. links.Select(link => link.IsPreferred && !link.IsArchived ? link with { SupplierCode = after.Text ?? string.Empty } : link)];
                }
                else if (column == BulkEditColumn.AgreedCost && after.Money is { } cost
                    && links.FirstOrDefault(link => link.IsPreferred && !link.IsArchived) is { } preferred)
                {
                    agreed.Add((preferred.Uid, cost));
                }
                else if (column is BulkEditColumn.PackPrice or BulkEditColumn.PackSize
                    && BulkEditPackPriceKey.FindIn(packLevels, change.Key.Qualifier) is { } level)
                {
                    // A pack size that does not read as a count keeps the old factor.
                    var index = packLevels.IndexOf(level);
                    packLevels[index] = column == BulkEditColumn.PackPrice
                        ? level with { SellPrice = after.Money }
                        : level with { Factor = BulkEditPackStock.CountOf(after) ?? level.Factor };
                    packsChanged = true;
                }
                else if (column == BulkEditColumn.Barcode)
                {
                    ReplacePrimaryBarcode(connection, product.Uid, after.Text, timestamps);
                }
            }

            if (rowChanged)
            {
                products.UpdateOn(connection, product);
            }

            // Levels are written only when the product's base unit is known from the
            // stocked-product lookup.
            if (levelsChanged && levelsNow is { } chosen && units.TryGetValue(product.Uid, out var facts))
            {
                levels.Upsert(connection, new ReplenishmentLevels(product.Uid, request.LocationUid,
                    Quantity.FromScaledUnits(chosen.Minimum, facts.BaseUnit),
                    Quantity.FromScaledUnits(chosen.ReorderPoint, facts.BaseUnit),
                    Quantity.FromScaledUnits(chosen.Quantity, facts.BaseUnit)), timestamps);
            }

            // Links are rewritten only when the list differs element by element from the stored
            // one, or when an agreed cost was given. The cost's day is the UTC date of the edit.
            if (!links.SequenceEqual(state.Links) || agreed.Count > 0)
            {
                var day = DateOnly.FromDateTime(timestamps.OccurredAtUtc.UtcDateTime);
                SqliteProductSupplierStore.ApplyOn(connection, new Application.Procurement.ProductSupplierWrite(product.Uid, Guid.Empty, links,
                    [.. agreed.Select(entry => new Application.Procurement.AgreedCostWrite(ids.NewId(), entry.LinkUid, AgreedCost.FromBase(entry.Cost, day), day))]),
                    SecurityRowStamp.ToMicroseconds(timestamps.OccurredAtUtc));
            }

            if (packsChanged && packs is not null)
            {
                packs.SaveOn(connection, packLevels, timestamps);
            }

            // Search terms are rebuilt for every edited product, whatever column changed.
            SqliteProductStore.ReplaceTermsFor(connection, product.Uid, currency);
            names[product.Uid] = product.Name;
        }

        return names;
    }

    /// <summary>The new categories a change asks for, created once each; provisional uid to real uid.</summary>
    private Dictionary<Guid, Guid> CreateCategories(DatastoreConnection connection, IReadOnlyList<BulkEditChange> changes, DocumentTimestamps timestamps)
    {
        var created = new Dictionary<Guid, Guid>();
        // Without any provisional value, the category table is not read at all.
        if (!changes.Any(change => BulkEditNewCategories.HoldsProvisional(change.After)))
        {
            return created;
        }

        var shop = CatalogRead.Many(connection, "SELECT uid, name, parent_uid, is_archived FROM category;", null,
            statement => new BulkEditShopCategory(
                Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
                sqlite3_column_text(statement, 1).utf8_to_string(),
                CatalogRead.NullableUid(statement, 2),
                sqlite3_column_int(statement, 3) != 0));
        var plan = BulkEditNewCategories.Plan(changes, shop);
        // Names are matched without regard to case when a new child looks up a new parent.
        var byName = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        // Parents first: a category whose parent is another new one waits for it.
        foreach (var category in plan.Categories.OrderBy(category => category.ParentName is null || category.ExistingParentUid is not null ? 0 : 1))
        {
            var uid = ids.NewId();
            // An existing parent wins. Otherwise the parent is looked up among the categories made
            // earlier in this loop, and stays null when it is not found.
            Guid? parent = category.ExistingParentUid
                ?? (category.ParentName is { } parentName && byName.TryGetValue(parentName, out var madeParent) ? madeParent : null);
            SecurityRowStamp.Execute(connection, """
                INSERT INTO category (uid, name, name_urdu, parent_uid, colour, display_order, is_archived,
                  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                VALUES (?1, ?2, '', ?3, '', 0, 0, ?4, ?5, ?6, ?7, ?8, ?9);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, uid);
                    // With no name, the category's path is stored as its name.
                    sqlite3_bind_text(statement, 2, category.Name ?? category.Path);
                    CatalogRead.BindNullableUid(statement, 3, parent);
                    stamp.BindDeviceAndTime(statement, 4, timestamps);
                });
            created[category.ProvisionalUid] = uid;
            if (category.Name is { } name)
            {
                byName[name] = uid;
            }
        }

        return created;
    }

    private List<ProductSupplier> Prefer(List<ProductSupplier> links, Guid productUid, Guid? supplierUid)
    {
        // The chosen supplier's link becomes the one preferred link; a supplier not yet linked
        // gets a new link. No supplier leaves the product with none preferred.
        var result = links.Select(link => link with { IsPreferred = false }).ToList();
        if (supplierUid is not { } supplier)
        {
            return result;
        }

        // An archived link to the same supplier is not revived; a fresh link is added instead.
        var index = result.FindIndex(link => link.SupplierUid == supplier && !link.IsArchived);
        if (index >= 0)
        {
            result[index] = result[index] with { IsPreferred = true };
        }
        else
        {
            result.Add(new ProductSupplier(ids.NewId(), productUid, supplier, string.Empty, true, false));
        }

        return result;
    }

    private void ReplacePrimaryBarcode(DatastoreConnection connection, Guid productUid, string? value, DocumentTimestamps timestamps)
    {
        // The current primary barcode is removed first, so a blank value leaves the product
        // without one. Otherwise the trimmed value is inserted with a symbology worked out from
        // the code itself.
        if (BulkEditCurrent.PrimaryBarcodeOn(connection, productUid) is { } old)
        {
            SecurityRowStamp.Execute(connection, "DELETE FROM product_barcode WHERE value = ?1 AND product_uid = ?2;", statement =>
            {
                sqlite3_bind_text(statement, 1, old);
                SecurityRowStamp.BindUid(statement, 2, productUid);
            });
        }

        var code = (value ?? string.Empty).Trim();
        if (code.Length == 0)
        {
            return;
        }

        SqliteBarcodeStore.InsertOn(connection, new BarcodeAssignment(code, productUid, SqliteBarcodeStore.SymbologyOf(code)),
            stamp.DeviceOrdinal, SecurityRowStamp.ToMicroseconds(timestamps.OccurredAtUtc));
    }

    private void Record(
        DatastoreConnection connection,
        Guid editUid,
        Guid actorUid,
        SaveBulkEditRequest request,
        IReadOnlyDictionary<Guid, string> names,
        DateTimeOffset now,
        DateTimeOffset undoUntil,
        IReadOnlyList<AdjustmentOutcome> posted)
    {
        SecurityRowStamp.Execute(connection, """
            INSERT INTO bulk_edit (uid, change_count, client_key, made_by_uid, occurred_at_utc, product_count, source_summary,
              undo_until_utc, undoes_uid, undone_at_utc, undone_by_uid, location_uid)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, NULL, NULL, ?10);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, editUid);
                // change_count and product_count use the same formulas as the outcome, so Replay
                // reproduces it.
                sqlite3_bind_int(statement, 2, request.Changes.Count + request.StockChanges.Count);
                SecurityRowStamp.BindUid(statement, 3, request.ClientKey);
                SecurityRowStamp.BindUid(statement, 4, actorUid);
                sqlite3_bind_int64(statement, 5, SecurityRowStamp.ToMicroseconds(now));
                sqlite3_bind_int(statement, 6, request.Changes.Select(change => change.ProductUid)
                    .Concat(request.StockChanges.Select(change => change.ProductUid)).Distinct().Count());
                sqlite3_bind_text(statement, 7, request.SourceSummary ?? string.Empty);
                sqlite3_bind_int64(statement, 8, SecurityRowStamp.ToMicroseconds(undoUntil));
                CatalogRead.BindNullableUid(statement, 9, request.Undoes);
                SecurityRowStamp.BindUid(statement, 10, request.LocationUid);
            });

        // Ordinals run across both lists: three catalogue changes take 0 to 2, and two stock lines
        // then take 3 and 4.
        var ordinal = 0;
        foreach (var change in request.Changes)
        {
            var position = ordinal++;
            SecurityRowStamp.Execute(connection, """
                INSERT INTO bulk_edit_change (bulk_edit_uid, ordinal, after_value, before_value, column_id, product_name, product_uid,
                  qualifier, value_kind)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, editUid);
                    sqlite3_bind_int(statement, 2, position);
                    BindText(statement, 3, BulkEditValueCodec.Encode(change.After));
                    BindText(statement, 4, BulkEditValueCodec.Encode(change.Before));
                    sqlite3_bind_int(statement, 5, (int)change.Key.Column);
                    sqlite3_bind_text(statement, 6, names.GetValueOrDefault(change.ProductUid, string.Empty));
                    SecurityRowStamp.BindUid(statement, 7, change.ProductUid);
                    CatalogRead.BindNullableUid(statement, 8, change.Key.Qualifier);
                    sqlite3_bind_int(statement, 9, (int)change.After.Kind);
                });
        }

        foreach (var stock in request.StockChanges)
        {
            var position = ordinal++;
            SecurityRowStamp.Execute(connection, """
                INSERT INTO bulk_edit_change (bulk_edit_uid, ordinal, after_value, before_value, column_id, product_name, product_uid,
                  qualifier, value_kind)
                VALUES (?1, ?2, ?3, ?4, ?5, (SELECT name FROM product WHERE uid = ?6), ?6, NULL, ?7);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, editUid);
                    sqlite3_bind_int(statement, 2, position);
                    // Before is the on-hand quantity the edit was loaded with, and after adds the
                    // delta. Loaded at 10 with a delta of -3, the row records 10 then 7.
                    BindText(statement, 3, BulkEditValueCodec.Encode(BulkEditValue.OfQuantity(stock.LoadedOnHand + stock.Delta)));
                    BindText(statement, 4, BulkEditValueCodec.Encode(BulkEditValue.OfQuantity(stock.LoadedOnHand)));
                    sqlite3_bind_int(statement, 5, (int)BulkEditColumn.OnHand);
                    SecurityRowStamp.BindUid(statement, 6, stock.ProductUid);
                    sqlite3_bind_int(statement, 7, (int)BulkEditValueKind.Quantity);
                });
        }

        // Only outcomes with a document are linked, and INSERT OR IGNORE keeps one link when the
        // same document appears twice.
        foreach (var outcome in posted.Where(outcome => outcome.DocumentUid != Guid.Empty))
        {
            SecurityRowStamp.Execute(connection,
                "INSERT OR IGNORE INTO bulk_edit_adjustment (bulk_edit_uid, adjustment_uid) VALUES (?1, ?2);",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, editUid);
                    SecurityRowStamp.BindUid(statement, 2, outcome.DocumentUid);
                });
        }
    }

    /// <summary>A save already made under this client key, returned as it was made.</summary>
    private SaveBulkEditOutcome? Replay(Guid clientKey) => writer.Read(connection =>
    {
        // Matched on client_key alone, so saves and undos share one key space. The outcome is
        // rebuilt from the stored row, with adjustment numbers in numbering order and no refusals.
        var row = CatalogRead.One(connection,
            "SELECT uid, change_count, product_count, undo_until_utc FROM bulk_edit WHERE client_key = ?1 LIMIT 1;",
            statement => SecurityRowStamp.BindUid(statement, 1, clientKey),
            statement => ((Guid Uid, int Changes, int Products, DateTimeOffset UndoUntil)?)(Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
                sqlite3_column_int(statement, 1),
                sqlite3_column_int(statement, 2),
                SecurityRowStamp.FromMicroseconds(sqlite3_column_int64(statement, 3))));
        return row is { } done
            ? new SaveBulkEditOutcome(true, done.Uid, done.Changes, done.Products, AdjustmentNumbersOf(connection, done.Uid), done.UndoUntil, [])
            : null;
    });

    /// <summary>
    /// A refusal carries no edit uid, no counts, no numbers and no undo deadline.
    /// </summary>
    private static SaveBulkEditOutcome Refused(IReadOnlyList<BulkEditRefusal> refusals) =>
        new(false, null, 0, 0, [], null, refusals);

    /// <summary>
    /// Verdicts with no mapping of their own are reported as NotEditable.
    /// </summary>
    private static BulkEditRefusalReason StockReason(AdjustmentVerdict verdict) => verdict switch
    {
        AdjustmentVerdict.RefusedNoNumberingSeries => BulkEditRefusalReason.NoNumberingSeries,
        AdjustmentVerdict.RefusedSecondPersonRequired or AdjustmentVerdict.RefusedApproverNotEntitled => BulkEditRefusalReason.ApprovalNeeded,
        AdjustmentVerdict.RefusedStockShort or AdjustmentVerdict.RefusedBatchShort => BulkEditRefusalReason.StockWouldGoNegative,
        AdjustmentVerdict.RefusedUnknownProduct or AdjustmentVerdict.RefusedUnknownBatch or AdjustmentVerdict.RefusedUnknownDocument => BulkEditRefusalReason.NotFound,
        AdjustmentVerdict.RefusedStockMoved => BulkEditRefusalReason.Conflict,
        _ => BulkEditRefusalReason.NotEditable,
    };

    private static bool IsLevel(BulkEditColumn column) =>
        column is BulkEditColumn.WarnAt or BulkEditColumn.ReorderAt or BulkEditColumn.ReorderQuantity;

    private static bool IsWritable(BulkEditColumn column) =>
        BulkEditCurrent.IsProductRowColumn(column) || BulkEditCurrent.IsSupplierColumn(column) || BulkEditCurrent.IsPackColumn(column)
        || IsLevel(column) || column is BulkEditColumn.GroupPrice or BulkEditColumn.Barcode;

    /// <summary>
    /// Two empty values count as the same even when they are not equal as values, so clearing an
    /// already empty cell is not a conflict.
    /// </summary>
    private static bool Same(BulkEditValue left, BulkEditValue right) => left == right || (left.IsEmpty && right.IsEmpty);

    private static void BindText(sqlite3_stmt statement, int index, string? text)
    {
        // A null text is bound as SQL NULL rather than an empty string.
        if (text is null) sqlite3_bind_null(statement, index);
        else sqlite3_bind_text(statement, index, text);
    }
}

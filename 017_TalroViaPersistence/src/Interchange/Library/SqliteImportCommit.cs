using System.Globalization;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Inventory;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Interchange.Library;

/// <summary>
/// The one rulebook for bringing things into the library, in SQLite. Every
/// attempt is a record, and adding products, the stock they came with and
/// completing the record land together, so a crash leaves the add whole or
/// absent and never half-heard-of.
/// </summary>
/// <remarks>
/// <para>Two halves with a thing between them. The record's identity takes
/// effect on its own the moment it is written — before the file is read — so
/// an attempt that dies cannot leave a hole and the next add's number is safe
/// from the attempt that was abandoned. The add itself lands whole-or-nothing
/// afterwards, through <see cref="CompleteAsync"/>.</para>
/// </remarks>
[EditionFeature(Feature.Interchange)]
public sealed class SqliteImportCommit : IImportCommit, ILibraryMoves
{
    private readonly DatastoreWriter writer;
    private readonly SqliteLibraryStore library;
    private readonly StockAdjustmentService adjustments;
    private readonly InTransactionAudit audit;
    private readonly IIdGenerator ids;
    private readonly SecurityRowStamp stamp;
    private readonly Guid branchUid;
    private readonly SqliteReplenishmentStore? levels;

    /// <summary>Reorder levels come with the replenishment build; a build without them never sees a levels block.</summary>
    public SqliteImportCommit(
        DatastoreWriter writer,
        SqliteLibraryStore library,
        StockAdjustmentService adjustments,
        InTransactionAudit audit,
        IIdGenerator ids,
        IClock clock,
        Func<TalroVia.Core.Time.TimeConfidence> confidence,
        int deviceOrdinal,
        Guid branchUid,
        SqliteReplenishmentStore? levels = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(adjustments);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(ids);
        this.writer = writer;
        this.library = library;
        this.adjustments = adjustments;
        this.audit = audit;
        this.ids = ids;
        this.branchUid = branchUid;
        this.levels = levels;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>Writes the identity and, for a library add, the catalogue upsert behind it. Both take effect together or neither does.</summary>
    public async Task<BeganImportRecord> BeginAsync(BeginImportRecord request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (request.ClientKey is { } key)
        {
            // A client key seen before returns the record it already made, flagged as reheard,
            // without writing anything; this read sits outside the write, so two first attempts
            // racing with the same key both reach the insert.
            var existing = writer.Read<(Guid Uid, string Number)?>((connection) => RecordByKey(connection, key));
            if (existing is not null)
            {
                return new BeganImportRecord(existing.Value.Uid, existing.Value.Number, null, Replayed: true);
            }
        }

        // Taken once, outside the write, so a retried transaction keeps its
        // moments and its number instead of minting new ones.
        var timestamps = stamp.Take();
        var recordUid = ids.NewId();

        var result = await writer.Submit((connection) =>
        {
            // BEGIN IMMEDIATE takes the write lock before the catalogue upsert reads anything, so
            // the upsert, the maximum sequence and the insert all see one state.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                var now = SecurityRowStamp.ToMicroseconds(timestamps.OccurredAtUtc);
                CatalogueUpsertResult? synced = null;
                Guid? sourceUid = null;
                var upsert = request.Catalogue;
                if (upsert is not null)
                {
                    synced = LibraryUpsert.Run(connection, ids, upsert, now);
                    sourceUid = synced.SourceUid;
                    audit.Append(connection, new AuditEvent
                    {
                        Action = AuditAction.CatalogueLibraryUpdated,
                        EntityType = AuditEntityType.CatalogueLibrary,
                        EntityUid = synced.SourceUid,
                        ActorUid = request.ActorUid,
                        BranchUid = branchUid,
                        AfterValue = AuditValue.FromText(string.Create(
                            CultureInfo.InvariantCulture,
                            $"catalogue={upsert.Marker.Id} version={upsert.Marker.Version} update={synced.IsUpdate} added={synced.Added} updated={synced.Updated} discontinued={synced.Discontinued} unchanged={synced.Unchanged}")),
                    }, timestamps);
                }

                // The number follows the highest sequence held in the table, inside the immediate
                // write, so two begins cannot take the same sequence; an empty table gives 1,
                // which formats as IMP-0001.
                var sequence = SqliteCall.ScalarInteger(connection.Handle,
                    "SELECT COALESCE(MAX(seq), 0) + 1 FROM import_record;") ?? 1L;
                // Four digits is only a minimum width: sequence 7 gives IMP-0007, and 12345 gives
                // IMP-12345 rather than being cut short.
                var number = "IMP-" + sequence.ToString("0000", CultureInfo.InvariantCulture);

                SecurityRowStamp.Execute(connection,
                    "INSERT INTO import_record (uid, seq, number, kind, state, made_by_uid, source_label, source_uid,\n" +
                    "  added_count, to_library_count, skipped_count, failed_count, client_key, occurred_at_utc)\n" +
                    "VALUES (?1, ?2, ?3, ?4, 0, ?5, ?6, ?7, 0, ?8, 0, 0, ?9, ?10);",
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, recordUid);
                        sqlite3_bind_int64(statement, 2, sequence);
                        sqlite3_bind_text(statement, 3, number);
                        sqlite3_bind_int(statement, 4, (int)request.Kind);
                        SecurityRowStamp.BindUid(statement, 5, request.ActorUid);
                        sqlite3_bind_text(statement, 6, request.SourceLabel ?? string.Empty);
                        if (sourceUid is { } uid) SecurityRowStamp.BindUid(statement, 7, uid); else sqlite3_bind_null(statement, 7);
                        // The to-library count is the number of catalogue drafts, or zero when no
                        // catalogue comes with the add; added, skipped and failed start at zero
                        // and state at 0 until completion fills them in.
                        sqlite3_bind_int(statement, 8, request.Catalogue?.Drafts.Count ?? 0);
                        if (request.ClientKey is { } k) SecurityRowStamp.BindUid(statement, 9, k); else sqlite3_bind_null(statement, 9);
                        sqlite3_bind_int64(statement, 10, now);
                    });

                SqliteCall.Execute(connection.Handle, "COMMIT;");
                return new BeganImportRecord(recordUid, number, synced, Replayed: false);
            }
            catch
            {
                // Every failure rolls back the catalogue upsert and the record together, then
                // rethrows, so neither is left behind without the other.
                TryRollback(connection);
                throw;
            }
        }, cancellationToken).ConfigureAwait(false);

        // The identity is a library change before the product list is complete:
        // announce it now.
        library.Touch();
        return result;
    }

    /// <summary>
    /// Records the products an adding user chose to bring into their list, and
    /// nothing else. Re-asserting a product already listed is harmless.
    /// </summary>
    public async Task AppendProductsAsync(Guid recordUid,
        IReadOnlyList<Guid> productUids,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        if (productUids.Count == 0)
        {
            return;
        }

        await writer.Submit((connection) =>
        {
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                InsertProducts(connection, recordUid, productUids);
                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                TryRollback(connection);
                throw;
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The product list in one prepared insert, reused for every product.</summary>
    private static void InsertProducts(DatastoreConnection connection, Guid recordUid, IReadOnlyList<Guid> productUids)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle,
            "INSERT OR IGNORE INTO import_record_product (record_uid, product_uid) VALUES (?1, ?2);");
        try
        {
            foreach (var productUid in productUids)
            {
                sqlite3_reset(statement);
                SecurityRowStamp.BindUid(statement, 1, recordUid);
                SecurityRowStamp.BindUid(statement, 2, productUid);
                SqliteCall.Step(statement, connection.Handle);
            }
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Adjusts in the opening stock under the same rulebook as any adjustment,
    /// prepared in chunks of a thousand lines, and completes the record —
    /// linking library items, listing products and writing reorder levels —
    /// in the write that commits the stock, or on its own when no stock goes in.
    /// </summary>
    public async Task<CompletedImportRecord> CompleteAsync(CompleteImportRecord request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // An unknown record gives back a not-found result instead of throwing.
        var existing = writer.Read((connection) => SqliteLibraryStore.FindOn(connection, request.RecordUid, string.Empty));
        if (existing is null)
        {
            return new CompletedImportRecord(false, default, null);
        }

        // A record that is already completed is returned as it stands, so a repeated complete adds
        // no stock a second time.
        if (existing.State is ImportRecordState.Complete)
        {
            return new CompletedImportRecord(true, default, existing);
        }

        // Every chunk is prepared first; a refusal in any of them drops the
        // stock, and the record completes without it.
        var documents = new List<PreparedAdjustment>();
        var stockVerdict = default(AdjustmentVerdict);
        const int openingStockChunk = 1000;
        // Stock goes in chunks of a thousand lines: 2,500 lines make three documents of 1,000,
        // 1,000 and 500, each noted with the record's number.
        for (var offset = 0; offset < request.Stock.Count; offset += openingStockChunk)
        {
            var chunk = request.Stock.Skip(offset).Take(openingStockChunk).Select(line => new AdjustmentLineRequest(
                ProductUid: line.ProductUid,
                Delta: line.Quantity,
                BatchUid: line.BatchUid,
                SerialUids: null,
                ZeroOut: false)).ToArray();

            var prepared = adjustments.PrepareApply(new NewAdjustment(
                LocationUid: request.LocationUid,
                Reason: MovementReason.OpeningStock,
                Note: existing.Number,
                Lines: chunk,
                ApprovedBy: request.ApprovedBy));
            // One refused chunk drops every chunk prepared so far, so opening stock goes in whole
            // or not at all; the refusal's verdict is what the caller gets back.
            if (prepared.Prepared is not { } document)
            {
                stockVerdict = prepared.Refusal!.Value.Verdict;
                documents.Clear();
                break;
            }

            documents.Add(document);
        }

        // Taken once, before either write path, so the stock documents and the bookkeeping share
        // the same moments.
        var timestamps = stamp.Take();

        if (documents.Count > 0)
        {
            var instant = adjustments.TakeInstant();
            var committed = await adjustments.CommitManyAsync(request.ActorUid, request.RegisterUid, documents,
                before: null,
                after: (connection, committed) =>
                {
                    // Finish runs inside the write that commits the stock, so the stock and the
                    // completed record land together or not at all.
                    Finish(connection, request, existing, committed,
                        [.. documents.Select(each => each.Request)], timestamps);
                    return [];
                },
                instant, cancellationToken).ConfigureAwait(false);
            // A refusal at commit time drops the stock as well and falls through to the stock-free
            // completion below.
            if (committed.Refused is { } refusal)
            {
                stockVerdict = refusal;
                documents.Clear();
            }
        }

        // Reached when there was no stock, when a chunk was refused, or when the commit refused;
        // the record still completes, with no adjustments.
        if (documents.Count == 0)
        {
            await writer.Submit((connection) =>
            {
                SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
                try
                {
                    Finish(connection, request, existing, [], [], timestamps);
                    SqliteCall.Execute(connection.Handle, "COMMIT;");
                }
                catch
                {
                    TryRollback(connection);
                    throw;
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        // Announced once, after whichever path completed the record.
        library.Touch();
        return new CompletedImportRecord(true, stockVerdict,
            writer.Read((connection) => SqliteLibraryStore.FindOn(connection, request.RecordUid, string.Empty)));
    }

    /// <summary>Links items to the products made for them — after the add that opens with the products.</summary>
    public async Task LinkAsync(IReadOnlyList<LibraryLink> links, bool announce = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(links);
        if (links.Count == 0)
        {
            return;
        }

        await writer.Submit((connection) =>
        {
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                LinkItems(connection, links);
                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                TryRollback(connection);
                throw;
            }
        }, cancellationToken).ConfigureAwait(false);

        // A part the add will write over again stays silent — one announce is
        // for the writes that stand on their own.
        if (announce)
        {
            library.Touch();
        }
    }

    /// <summary>The linking used where the products are already in hand — one prepared statement for the lot.</summary>
    private static void LinkItems(DatastoreConnection connection, IReadOnlyList<LibraryLink> links)
    {
        // State 1 links the item; added_in_version is set from the catalogue version only when it
        // is empty, so an earlier first-added version is kept.
        var statement = SqliteCall.PrepareForRead(connection.Handle,
            "UPDATE library_item SET state = 1, product_uid = ?2, added_in_version = CASE WHEN added_in_version = '' THEN catalogue_version ELSE added_in_version END WHERE uid = ?1;");
        try
        {
            foreach (var link in links)
            {
                sqlite3_reset(statement);
                SecurityRowStamp.BindUid(statement, 1, link.ItemUid);
                SecurityRowStamp.BindUid(statement, 2, link.ProductUid);
                SqliteCall.Step(statement, connection.Handle);
            }
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// The one bookkeeping step every completion shares — the product list,
    /// adjustment detail, linking, reorder levels, counts and the audit trail.
    /// Stamped with the timestamps taken before the write began. Safe across a
    /// retry: the product list insert ignores what it already has, and the
    /// completed-state guard sits on the update.
    /// </summary>
    private void Finish(DatastoreConnection connection, CompleteImportRecord request,
        ImportRecordSummary existing, IReadOnlyList<AdjustmentCommitted> committed,
        IReadOnlyList<NewAdjustment> requests, DocumentTimestamps timestamps)
    {
        // The product list is written again on completion; INSERT OR IGNORE keeps products
        // appended earlier from being counted twice.
        InsertProducts(connection, request.RecordUid, request.ProductUids);

        for (var index = 0; index < committed.Count; index++)
        {
            var document = committed[index];
            // The adjusted event pairs each committed document with the request at the same
            // position, so committed and requests must stay in the same order.
            audit.Append(connection, CreateAdjustmentOperation.AdjustedEvent(request.ActorUid, requests[index],
                new AdjustmentOutcome(AdjustmentVerdict.Applied, document.DocumentUid,
                    document.DocumentNumber, document.MovedLines, -1, false), branchUid,
                request.RegisterUid), timestamps);
            SecurityRowStamp.Execute(connection,
                "INSERT INTO import_record_adjustment (record_uid, adjustment_uid, adjustment_number) VALUES (?1, ?2, ?3);",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, request.RecordUid);
                    SecurityRowStamp.BindUid(statement, 2, document.DocumentUid);
                    sqlite3_bind_text(statement, 3, document.DocumentNumber);
                });
        }

        if (request.Links.Count > 0)
        {
            LinkItems(connection, request.Links);
        }

        WriteLevels(connection, request, timestamps);

        // The added count is the number of distinct products listed for the record, which includes
        // any from AppendProductsAsync, not the length of this request's product list.
        var listed = CountProducts(connection, request.RecordUid);
        // The state = 0 guard makes a second run of this update change nothing, so a completed
        // record's counts are never overwritten.
        SecurityRowStamp.Execute(connection,
            "UPDATE import_record SET state = 1, added_count = ?2, skipped_count = ?3, failed_count = ?4 WHERE uid = ?1 AND state = 0;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, request.RecordUid);
                sqlite3_bind_int64(statement, 2, listed);
                sqlite3_bind_int(statement, 3, request.Skipped);
                sqlite3_bind_int(statement, 4, request.Failed);
            });

        audit.Append(connection, new AuditEvent
        {
            Action = AuditAction.ImportRecordCompleted,
            EntityType = AuditEntityType.ImportRecord,
            EntityUid = request.RecordUid,
            ActorUid = request.ActorUid,
            ApproverUid = request.ApprovedBy,
            BranchUid = branchUid,
            RegisterUid = request.RegisterUid,
            AfterValue = AuditValue.FromText(string.Create(CultureInfo.InvariantCulture,
                $"{existing.Number} source={existing.SourceLabel} added={listed} to_library={existing.ToLibrary} skipped={request.Skipped} failed={request.Failed} adjustments={string.Join(',', committed.Select(each => each.DocumentNumber))}")),
        }, timestamps);
    }

    /// <summary>
    /// Reorder levels written with the add, one adjusted event each on the
    /// products the add adjusted — the same trail a maintenance edit leaves.
    /// </summary>
    private void WriteLevels(DatastoreConnection connection, CompleteImportRecord request,
        DocumentTimestamps timestamps)
    {
        // Null or empty levels skip the step, so a build without the replenishment store still
        // completes adds that carry no levels.
        if (request.Levels is not { Count: > 0 } lines)
        {
            return;
        }

        // Levels given to a build without the store throw here, inside the transaction, so the
        // whole completion rolls back.
        var store = levels ?? throw new InvalidOperationException(
            "Reorder levels were given to an add in a build that has no reorder levels.");
        foreach (var line in lines)
        {
            var next = new ReplenishmentLevels(line.ProductUid, request.LocationUid,
                line.Minimum, line.ReorderPoint, line.ReorderQuantity);
            // The old levels are read before the upsert so the audit can show before and after; a
            // product with no levels yet is audited with an absent before value.
            var before = SqliteReplenishmentStore.ReadScaledOn(connection, line.ProductUid, request.LocationUid);
            store.Upsert(connection, next, timestamps);
            audit.Append(connection, new AuditEvent
            {
                Action = AuditAction.StockAdjusted,
                EntityType = AuditEntityType.Product,
                EntityUid = line.ProductUid,
                ActorUid = request.ActorUid,
                BranchUid = branchUid,
                RegisterUid = request.RegisterUid,
                BeforeValue = before is { } old
                    ? AuditValue.FromText(DescribeLevels(old.Item1, old.Item2, old.Item3))
                    : AuditValue.Absent,
                AfterValue = AuditValue.FromText(DescribeLevels(
                    next.Minimum.ToBase().ScaledUnits,
                    next.ReorderPoint.ToBase().ScaledUnits,
                    next.ReorderQuantity.ToBase().ScaledUnits)),
            }, timestamps);
        }
    }

    private static string DescribeLevels(long minimum, long reorderPoint, long reorderQuantity) =>
        FormattableString.Invariant($"min={minimum};reorder_at={reorderPoint};reorder_qty={reorderQuantity}");

    private static long CountProducts(DatastoreConnection connection, Guid recordUid)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT COUNT(*) FROM import_record_product WHERE record_uid = ?1;");
        try
        {
            SecurityRowStamp.BindUid(statement, 1, recordUid);
            // COUNT always returns a row; the zero is a fallback only.
            return SqliteCall.Step(statement, connection.Handle) ? sqlite3_column_int64(statement, 0) : 0L;
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>The shop products an import put away: each found again in the library it came from, else added to the moved-from-shop source.</summary>
    /// <remarks>The move-back for every product, the moved-from-shop source for the rest, the item rows and one audit event are one transaction.</remarks>
    public async Task<int> RecordMovedAsync(Guid actorUid,
        IReadOnlyList<MovedProductFacts> facts,
        int archivedOnly,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var timestamps = stamp.Take();
        var count = await writer.Submit((connection) =>
        {
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                var now = SecurityRowStamp.ToMicroseconds(timestamps.OccurredAtUtc);
                Guid? movedSource = null;
                var count = 0;
                foreach (var product in facts)
                {
                    // A product already held by a linked or moved-back library item is marked
                    // moved back in place, and no new item is made for it.
                    if (SetMovedBack(connection, product.ProductUid))
                    {
                        count++;
                        continue;
                    }

                    // The moved-from-shop source is looked up or created only when some product
                    // has no existing item, and at most once per call.
                    movedSource ??= EnsureMovedSource(connection, now);
                    InsertMoved(connection, movedSource.Value, product, now);
                    count++;
                }

                // One audit event covers the whole batch; when every product was found again, no
                // source was touched and the entity is Guid.Empty.
                audit.Append(connection, new AuditEvent
                {
                    Action = AuditAction.ProductsMovedToLibrary,
                    EntityType = AuditEntityType.CatalogueLibrary,
                    EntityUid = movedSource ?? Guid.Empty,
                    ActorUid = actorUid,
                    BranchUid = branchUid,
                    AfterValue = AuditValue.FromText(string.Create(CultureInfo.InvariantCulture,
                        $"moved={count} archived={archivedOnly}")),
                }, timestamps);

                SqliteCall.Execute(connection.Handle, "COMMIT;");
                return count;
            }
            catch
            {
                TryRollback(connection);
                throw;
            }
        }, cancellationToken).ConfigureAwait(false);

        // So the change reaches the other sides the way every library change does.
        library.Touch();
        return count;
    }

    /// <summary>Marks the library item already holding the product as moved back; false when there is none.</summary>
    private static bool SetMovedBack(DatastoreConnection connection, Guid productUid)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle,
            "UPDATE library_item SET state = 2 WHERE product_uid = ?1 AND state IN (1, 2);");
        try
        {
            SecurityRowStamp.BindUid(statement, 1, productUid);
            SqliteCall.Step(statement, connection.Handle);
            // sqlite3_changes reports the rows this UPDATE changed on the connection, which is
            // what tells found from not found.
            return sqlite3_changes(connection.Handle) > 0;
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>The source shop products are moved into — found if it exists, otherwise created once.</summary>
    private Guid EnsureMovedSource(DatastoreConnection connection, long now)
    {
        // The source is found by its fixed catalogue id, so repeated moves all land in the same
        // source.
        const string lookup = "SELECT uid FROM catalogue_source WHERE catalogue_id = 'moved-from-shop';";
        var statement = SqliteCall.PrepareForRead(connection.Handle, lookup);
        try
        {
            if (SqliteCall.Step(statement, connection.Handle))
            {
                return SqliteLibraryStore.Uid(statement, 0);
            }
        }
        finally
        {
            sqlite3_finalize(statement);
        }

        var uid = ids.NewId();
        SecurityRowStamp.Execute(connection,
            "INSERT INTO catalogue_source (uid, kind, catalogue_id, name, version, country, header_json, file_name, picture_folder, item_count,\n" +
            "  first_imported_utc, last_imported_utc)\n" +
            "VALUES (?1, 1, 'moved-from-shop', 'Moved from your products', '', '', '[]', '', '', 0, ?2, ?2);",
            s =>
            {
                SecurityRowStamp.BindUid(s, 1, uid);
                sqlite3_bind_int64(s, 2, now);
            });
        return uid;
    }

    private void InsertMoved(DatastoreConnection connection, Guid sourceUid, MovedProductFacts product, long now)
    {
        SecurityRowStamp.Execute(connection,
            "INSERT INTO library_item (uid, source_uid, item_key, parent_uid, is_family, state, discontinued, product_uid, name, category, brand,\n" +
            "  generic_name, salt_composition, strength, dosage_form, storage_conditions, unit_code, sku, barcode, tags, picture, pack_names,\n" +
            "  price_hint_e4, mrp_hint_e4, batch_tracked, expiry_tracked, serial_tracked, catalogue_version, price_hint_version, added_in_version,\n" +
            "  updated_utc, rows_json)\n" +
            "VALUES (?1, ?2, ?3, NULL, 0, 2, 0, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, '', '', ?17, ?18, ?19, ?20, ?21, '', '', '', ?22, NULL);",
            statement =>
            {
                // The item key is "p:" followed by the product uid as 32 hex digits with no
                // dashes, so each moved product gets a key of its own within the source.
                SecurityRowStamp.BindUid(statement, 1, ids.NewId());
                SecurityRowStamp.BindUid(statement, 2, sourceUid);
                sqlite3_bind_text(statement, 3, "p:" + product.ProductUid.ToString("N", CultureInfo.InvariantCulture));
                SecurityRowStamp.BindUid(statement, 4, product.ProductUid);
                sqlite3_bind_text(statement, 5, product.Name);
                sqlite3_bind_text(statement, 6, product.Category);
                sqlite3_bind_text(statement, 7, product.Brand);
                sqlite3_bind_text(statement, 8, product.GenericName);
                sqlite3_bind_text(statement, 9, product.SaltComposition);
                sqlite3_bind_text(statement, 10, product.Strength);
                sqlite3_bind_text(statement, 11, product.DosageForm);
                sqlite3_bind_text(statement, 12, product.StorageConditions);
                sqlite3_bind_text(statement, 13, product.UnitCode);
                sqlite3_bind_text(statement, 14, product.Sku);
                sqlite3_bind_text(statement, 15, product.Barcode);
                sqlite3_bind_text(statement, 16, product.Tags);
                LibraryUpsert.BindMoney(statement, 17, product.Price);
                LibraryUpsert.BindMoney(statement, 18, product.Mrp);
                sqlite3_bind_int(statement, 19, product.BatchTracked ? 1 : 0);
                sqlite3_bind_int(statement, 20, product.ExpiryTracked ? 1 : 0);
                sqlite3_bind_int(statement, 21, product.SerialTracked ? 1 : 0);
                sqlite3_bind_int64(statement, 22, now);
            });
    }

    private static (Guid Uid, string Number)? RecordByKey(DatastoreConnection connection, Guid key)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT uid, number FROM import_record WHERE client_key = ?1;");
        try
        {
            SecurityRowStamp.BindUid(statement, 1, key);
            return SqliteCall.Step(statement, connection.Handle)
                ? (SqliteLibraryStore.Uid(statement, 0), SqliteLibraryStore.Text(statement, 1))
                : null;
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    private static void TryRollback(DatastoreConnection connection)
    {
        try
        {
            // ROLLBACK fails when no transaction is open, for example when the failure came before
            // BEGIN took hold; that error is swallowed so the original exception is the one
            // rethrown.
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
        }
        catch (SqliteOperationException)
        {
            // Already no transaction in flight — nothing to roll back.
        }
    }
}

using TalroVia.Application.Security;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Tax;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// Create products in bulk from the Smart Catalog Creator — the coordinator.
///
/// It owns making the sales-tax groups a sheet needs, checking and recording the
/// purchase of bought quantities, and the at-most-one-in-flight guard. The executor
/// runs the chunked write and the import record is completed through the shared
/// finisher.
///
/// Registered in the edition matrix against the capability that gates row
/// creation. It is also <see cref="OriginationClass.CoordinatorOnly"/>: the guard
/// may not run it as a single point.
/// </summary>
[EditionFeature(Feature.MultipleBranches)]
public sealed class CreateProductsInBulkOperation : GuardedOperation<BulkCreateRequest, BulkCreateOutcome>
{
    private readonly IImportSnapshotSource snapshots;
    private readonly IProductImportExecutor executor;
    private readonly Func<ImportEditionView> edition;
    private readonly IImportCommit commit;
    private readonly BulkCreateShop shop;
    private readonly Currency currency;
    private readonly LibrarySearch? library;
    private readonly Func<decimal, Guid?>? findTaxGroup;
    private readonly EnsureSalesTaxGroupOperation? ensureTaxGroup;
    private readonly BulkCreatePurchaseRecorder? purchases;
    private readonly Func<bool>? medicineByDefault;
    private int running;

    /// <summary>
    /// Builds the operation. <paramref name="edition"/> reads the edition evidence
    /// fresh on every run.
    /// <paramref name="library"/> and <paramref name="findTaxGroup"/> are optional: a
    /// caller without them still creates rows.
    /// </summary>
    public CreateProductsInBulkOperation(
        IImportSnapshotSource snapshots,
        IProductImportExecutor executor,
        Func<ImportEditionView> edition,
        IImportCommit commit,
        BulkCreateShop shop,
        Currency currency,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        LibrarySearch? library = null,
        Func<decimal, Guid?>? findTaxGroup = null,
        BranchRoleSource? branchRole = null,
        EnsureSalesTaxGroupOperation? ensureTaxGroup = null,
        BulkCreatePurchaseRecorder? purchases = null,
        Func<bool>? medicineByDefault = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(snapshots);
        ArgumentNullException.ThrowIfNull(executor);
        ArgumentNullException.ThrowIfNull(edition);
        ArgumentNullException.ThrowIfNull(commit);
        ArgumentNullException.ThrowIfNull(shop);

        // These are null-allowed so existing callers and tests need no change.
        this.ensureTaxGroup = ensureTaxGroup;
        this.purchases = purchases;
        this.medicineByDefault = medicineByDefault;
        this.snapshots = snapshots;
        this.executor = executor;
        this.edition = edition;
        this.commit = commit;
        this.shop = shop;
        this.currency = currency;
        this.library = library;
        this.findTaxGroup = findTaxGroup;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductCreate;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    // The same entity type the finished run is audited under, distinct from a
    // plain product import so the attempts stay separable.
    protected override AuditEntityType RefusedEntityType => AuditEntityType.BulkCreateRun;

    protected override async Task<BulkCreateOutcome> ExecuteAsync(UserActor actor, BulkCreateRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Only one run may be in flight per instance: the swap sets the flag from 0 to 1 and a
        // second caller that finds 1 returns AlreadyRunning at once, without loading, planning or
        // writing anything.
        if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
        {
            return BulkCreateOutcome.Nothing(BulkCreateVerdict.AlreadyRunning);
        }

        try
        {
            return await RunAsync(actor, request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Cleared in finally so a throw or cancellation inside the run still frees the guard;
            // otherwise every later run would report AlreadyRunning.
            Volatile.Write(ref running, 0);
        }
    }

    /// <summary>
    /// Makes the shop's own sales-tax group for every distinct percentage the plan
    /// wants and could not resolve, then hands back the percentages that now have
    /// one.
    /// </summary>
    private async Task<Dictionary<decimal, Guid>?> MakeMissingTaxGroupsAsync(
        UserActor actor, BulkCreatePlanning planning, ImportSelection selection, CancellationToken cancellationToken)
    {
        if (ensureTaxGroup is null || !planning.ColumnIds.Contains("tax_group"))
        {
            return null;
        }

        // Only lines that pass 1 selected for writing count; a percentage asked for by a row that
        // will not be written makes no group.
        var read = new HashSet<int>();
        foreach (var unit in selection.WriteUnits)
        {
            read.Add(unit.Line);
        }

        // A sorted set removes duplicate percentages, so a rate used on many rows makes one group,
        // and groups are made in ascending rate order.
        var missing = new SortedSet<decimal>();
        for (var place = 0; place < planning.Entries.Count; place++)
        {
            if (!read.Contains(planning.Sheet.ProductLines[place]))
            {
                continue;
            }

            var raw = BulkCreateCellText.Normalise(BulkCreateCellKind.Percent, planning.Entries[place].Cell("tax_group"), currency);
            // A cell that does not read as a rate is passed over, as is a rate the finder already
            // resolves. With no finder, every readable rate counts as missing.
            if (BulkEditTaxRate.TryRead(raw, out var rate) && findTaxGroup?.Invoke(rate) is null)
            {
                missing.Add(rate);
            }
        }

        // Null, not an empty map, means "nothing made", so the caller skips the second planning
        // pass and the snapshot reload.
        if (missing.Count == 0)
        {
            return null;
        }

        var made = new Dictionary<decimal, Guid>();
        foreach (var rate in missing)
        {
            var outcome = await ensureTaxGroup.InvokeAsync(actor, rate, cancellationToken).ConfigureAwait(false);

            // Only an executed guard with Created or Found and a group id is kept. A
            // refused or failed rate is simply left out, so its rows stay unresolved in the
            // re-plan rather than stopping the run.
            if (outcome.Verdict == GuardVerdict.Executed
                && outcome.Result.Verdict is EnsureSalesTaxGroupVerdict.Created or EnsureSalesTaxGroupVerdict.Found
                && outcome.Result.GroupUid is { } uid)
            {
                made[rate] = uid;
            }
        }

        // May be empty when every attempt failed; the caller still re-plans in that case.
        return made;
    }

    /// <summary>
    /// An empty register id is passed on as null rather than as an all-empty Guid.
    /// </summary>
    private Guid? OwnRegisterOrNull() => OwnRegisterUid == Guid.Empty ? null : OwnRegisterUid;

    private async Task<BulkCreateOutcome> RunAsync(UserActor actor, BulkCreateRequest request, CancellationToken cancellationToken)
    {
        var progress = request.Progress;
        progress?.Report(new ProductImportProgress(ProductImportPhase.LoadingShop, 0, 0));

        var snapshot = snapshots.Load();
        var capabilities = ImportProductsOperation.CapabilitiesOf(actor);
        var view = edition();

        progress?.Report(new ProductImportProgress(ProductImportPhase.Planning, 0, 0));

        // Tax groups are made only when the actor holds settings.tax.
        var mayMakeTaxGroups = ensureTaxGroup is not null && actor.Permissions.Has(Permissions.SettingsTax);

        // Recording a purchase takes the bill permission, so it is decided here,
        // once, rather than discovered at commit time.
        var mayRecordPurchase = actor.Permissions.Has(Permissions.PurchaseBillCreate);

        // New products file as medicines when the shop says so. The flag is read
        // once, here, so the planning and the later re-plan agree on the rows they
        // describe.
        var newProductsAreMedicines = medicineByDefault?.Invoke() ?? false;

        var planning = BulkCreatePlanning.Make(
            request.Entries, request.ColumnIds, snapshot, capabilities, view, currency, findTaxGroup,
            mayMakeTaxGroups,
            mayRecordPurchase,
            newProductsAreMedicines);

        // Pass 1 produced what resolution could do with what already existed. The
        // tax groups it needed and could not have are made now and resolution runs
        // again over the re-read snapshot.
        if (mayMakeTaxGroups
            && planning.Selection is { } chosen
            && await MakeMissingTaxGroupsAsync(actor, planning, chosen, cancellationToken).ConfigureAwait(false) is { } made)
        {
            // The snapshot is re-read because the tax groups just made are not in the first one,
            // and the re-plan must resolve against state that includes them.
            snapshot = snapshots.Load();
            // The lookup tries the groups made in this run first and falls back to the shared
            // finder. canMakeTaxGroup is false so the second pass never asks for groups again;
            // the shop flags passed are the ones read once above, so both passes describe the same
            // rows.
            planning = BulkCreatePlanning.Make(
                request.Entries, request.ColumnIds, snapshot, capabilities, view, currency, tax => made.TryGetValue(tax, out var uid) ? uid : findTaxGroup?.Invoke(tax),
                canMakeTaxGroup: false,
                mayRecordPurchase,
                newProductsAreMedicines);
        }

        // Refused or empty: nothing is opened and nothing is written.
        if (planning.Plan.Refusal == ImportRefusal.NoRows)
        {
            return BulkCreateOutcome.Nothing(BulkCreateVerdict.NothingToCreate);
        }

        if (planning.Plan.Refusal != ImportRefusal.None)
        {
            return BulkCreateOutcome.Nothing(BulkCreateVerdict.Refused, planning.Plan.Refusal);
        }

        // Taken as a list so Finish can walk the rows by index for every exit path, including the
        // ones that write nothing.
        var allFilled = planning.Entries.ToList();

        // A write that finds nothing resolution would accept lands here rather than
        // being offered as something to retry.
        if (allFilled.Count == 0 || planning.Selection is not { WriteUnits.Count: > 0 })
        {
            return Finish(BulkCreateVerdict.NothingToCreate, ImportRefusal.None, allFilled, null, null, planning);
        }

        var selection = planning.Selection;

        // The opening-stock ceiling is an approval requirement, not silently dropped
        // data — over it, nothing is written.
        if (ImportRecordFinisher.StockExceedsCeiling(actor, selection))
        {
            return Finish(
                BulkCreateVerdict.OpeningStockNeedsApproval, ImportRefusal.None,
                allFilled, null, null, planning);
        }

        // Purchase terms are checked before anything is persisted, so no product is
        // written for a purchase that would be refused.
        var bought = BoughtRowsOf(planning, selection);

        if (bought.Count > 0)
        {
            // Without a recorder, bought quantities cannot be billed, so the attempt is treated as
            // missing terms instead of writing products whose purchase can never be recorded.
            var attempt = purchases is null
                ? new BulkCreatePurchaseOutcome(
                    BulkCreatePurchaseVerdict.TermsMissing, request.Purchase?.RunKey ?? Guid.Empty,
                    Array.Empty<BulkCreatePurchaseLine>(), Array.Empty<BulkCreateUnbilledLine>())
                : purchases.Precheck(
                    actor, request.Purchase,
                    BulkCreatePurchaseRecorder.TotalOf(
                        bought.Select(each => new BulkCreatePurchaseLine(each.RowKey, Guid.Empty, each.Quantity, each.Cost)).ToList(),
                        currency));

            var refusal = attempt;
            if (refusal is not null)
            {
                if (refusal.RefusedPermission.Length > 0)
                {
                    // The refused permission is audited against the supplier bill, with no entity
                    // id since no bill exists.
                    await AuditAsync(actor, AuditAction.BillEntered, AuditEntityType.Bill, null,
                        AuditValue.Absent, AuditValue.FromText(refusal.RefusedPermission), CancellationToken.None)
                        .ConfigureAwait(false);
                }

                return Finish(BulkCreateVerdict.PurchaseRefused, ImportRefusal.None, allFilled, null, null, planning, refusal);
            }
        }

        // The import record is opened before the write.
        var began = await commit.BeginAsync(
            new BeginImportRecord(actor.UserUid, ImportRecordKind.ImportFile, SourceLabel: "bulk-create", Catalogue: null, ClientKey: request.ClientKey),
            CancellationToken.None).ConfigureAwait(false);
        // The library is refreshed before and after the write so searches see the state on each
        // side of it.
        library?.Refresh();

        // It commits per chunk through the same executor every import uses, and
        // each written batch is appended to the record.
        var run = await executor.ExecuteWithOptionsAsync(
            actor, selection, snapshot, progress,
            new ProductImportExecutionOptions(
                true,
                batch => commit.AppendProductsAsync(began.RecordUid, batch, CancellationToken.None),
                true,
                true),
            cancellationToken).ConfigureAwait(false);

        // Completed with the run's outcome whether or not it was cancelled, so a partial write
        // still closes its record.
        var (record, result) = await ImportRecordFinisher.CompleteRecordAsync(
            commit, actor, OwnRegisterOrNull(), snapshot,
            began, run).ConfigureAwait(false);
        library?.Refresh();

        // The shop's cached answers are stale after the write.
        shop.Forget();

        // The completed record's result replaces the run's own before the
        // summary is composed.
        run = run with { Result = result };

        // The purchase chains AFTER the product write: a product that did not exist
        // cannot be billed, and a chunk the database refused must not be paid for.
        // A run whose commit was cancelled bills only what it wrote — the outcome
        // says which lines were billed and which were left out, so the attempt can
        // be re-sent for exactly those.
        var purchase = bought.Count == 0
            ? null
            : await RecordPurchaseAsync(actor, request.Purchase, bought, run).ConfigureAwait(false);

        // The entity is the BULK-CREATE RUN, not the product file, so an operator
        // reading the timeline can tell it apart from an ordinary file import.
        await AuditAsync(
            actor, AuditAction.DataImported, AuditEntityType.BulkCreateRun, Guid.Empty,
            AuditValue.Absent, AuditValue.FromText(Describe(record, run, purchase)), CancellationToken.None)
            .ConfigureAwait(false);

        return Finish(
            run.Cancelled ? BulkCreateVerdict.Stopped : BulkCreateVerdict.Done,
            ImportRefusal.None, allFilled, run, record, planning, purchase);
    }

    /// <summary>
    /// Every write unit that read purchase cells, paired with what it read. Both the
    /// line and the row key are kept: the line keys the executor's per-product
    /// results, the row key keys the bill lines.
    /// </summary>
    private List<BoughtRow> BoughtRowsOf(BulkCreatePlanning planning, ImportSelection selection)
    {
        // Keyed by write-unit line; a sheet row whose line is absent was not selected for writing
        // and is never billed.
        var costOf = new Dictionary<int, decimal?>();
        foreach (var unit in selection.WriteUnits)
        {
            costOf[unit.Line] = unit.Product.Cost;
        }

        var rows = new List<BoughtRow>();
        for (var place = 0; place < planning.Entries.Count; place++)
        {
            var line = planning.Sheet.ProductLines[place];
            // Rows with no purchase cells read are skipped, so bought can be empty even when
            // products are written.
            if (!costOf.TryGetValue(line, out var writtenCost) || planning.BoughtOf(place) is not { } read)
            {
                continue;
            }

            rows.Add(new BoughtRow(place, line, planning.Entries[place].RowKey, read.Quantity,
                Money.FromDecimal(writtenCost ?? read.Cost, currency)));
        }

        return rows;
    }

    /// <summary>
    /// Records the purchase over the products the write created. A product the
    /// executor did not create is left off the lines — billing a product that is
    /// not there would point the bill at nothing.
    /// </summary>
    private async Task<BulkCreatePurchaseOutcome?> RecordPurchaseAsync(
        UserActor actor, BulkCreatePurchaseTerms? terms, IReadOnlyList<BoughtRow> bought,
        ProductImportExecution run)
    {
        // A run with no written map bills nothing and returns NoLines.
        var written = run.Written ?? new Dictionary<int, Guid>();

        // Example: five bought rows where the executor wrote lines 3 and 7 give two bill lines,
        // each pointing at the product id written for its line.
        var lines = bought
            .Where(each => written.ContainsKey(each.Line))
            .Select(each => new BulkCreatePurchaseLine(each.RowKey, written[each.Line], each.Quantity, each.Cost))
            .ToList();

        if (lines.Count == 0)
        {
            return new BulkCreatePurchaseOutcome(
                BulkCreatePurchaseVerdict.NoLines, terms.RunKey,
                Array.Empty<BulkCreatePurchaseLine>(), Array.Empty<BulkCreateUnbilledLine>());
        }

        try
        {
            // The recorder is not null here: bought rows reach this point only after the precheck,
            // which ran against the recorder.
            return await purchases!
                .RecordAsync(actor, terms, lines, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception caught) when (caught is not OperationCanceledException and not OutOfMemoryException)
        {
            // The products are already written — a purchase that failed must say
            // so rather than leaving an unstated half-saved state.
            return new BulkCreatePurchaseOutcome(
                BulkCreatePurchaseVerdict.Failed, terms.RunKey, lines, Array.Empty<BulkCreateUnbilledLine>())
            {
                Failure = caught,
            };
        }
    }

    private static BulkCreateOutcome Finish(
        BulkCreateVerdict verdict,
        ImportRefusal refusal,
        List<BulkCreateEntry> allFilled,
        ProductImportExecution? run,
        Library.ImportRecordSummary? record,
        BulkCreatePlanning planning,
        BulkCreatePurchaseOutcome? purchase = null)
    {
        // With no entries the check is the empty one, so the lookup is built from nothing rather
        // than asking planning to check zero rows.
        var byKey = (planning.Entries.Count == 0 ? BulkCreateCheck.Empty : planning.ToCheck()).Rows
            .ToDictionary(row => row.RowKey);
        var written = run?.Written ?? new Dictionary<int, Guid>();
        // Several failures can share one line, so they are grouped; a line with none yields an
        // empty group, not a missing key.
        var failures = (run?.Result.Failures ?? Array.Empty<ImportWriteFailure>()).ToLookup(failure => failure.Line);

        // Failures are keyed by write-unit line, so each row's sheet place is
        // found first and its line read from the sheet.
        var placeOf = new Dictionary<int, int>();
        for (var place = 0; place < planning.Entries.Count; place++)
        {
            placeOf[planning.Entries[place].RowKey] = place;
        }

        var rows = new List<BulkCreateRowOutcome>();
        var created = 0;

        for (var index = 0; index < allFilled.Count; index++)
        {
            var entry = allFilled[index];
            var verdictRow = byKey[entry.RowKey];
            var place = placeOf[entry.RowKey];
            var line = planning.Sheet.ProductLines[place];
            var faults = failures[line].ToList();

            // A product written with faults on its line counts as created but partly so.
            if (written.TryGetValue(line, out var productUid))
            {
                var from = faults.Count > 0;
                rows.Add(new BulkCreateRowOutcome(
                    entry.RowKey, from ? BulkCreateRowResult.MadeWithSomethingMissing : BulkCreateRowResult.Made,
                    productUid, faults.Select(failure => failure.ProblemKey).ToList(), verdictRow.Cells));
                created++;
            }
            else if (faults.Count > 0)
            {
                // With no product id, a row still counts as created when any failure says part of
                // it was created.
                var partly = faults.Exists(failure => failure.PartlyCreated);
                rows.Add(new BulkCreateRowOutcome(
                    entry.RowKey, partly ? BulkCreateRowResult.MadeWithSomethingMissing : BulkCreateRowResult.Failed, null,
                    faults.Select(failure => failure.ProblemKey).ToList(), verdictRow.Cells));
                created += partly ? 1 : 0;
            }
            else
            {
                // No failure on the line and no product row. NeedsAttention for
                // resolution's reasons, Duplicate for a product the shop already had.
                // Any other row the run never reached is left unwritten; one the run
                // did reach without a product is an unexpected write failure.
                rows.Add(verdictRow.Class switch
                {
                    BulkCreateRowClass.NeedsAttention => new BulkCreateRowOutcome(entry.RowKey, BulkCreateRowResult.LeftOut, null, Array.Empty<string>(), verdictRow.Cells),
                    BulkCreateRowClass.Duplicate => new BulkCreateRowOutcome(entry.RowKey, BulkCreateRowResult.Duplicate, null, Array.Empty<string>(), verdictRow.Cells),
                    _ => new BulkCreateRowOutcome(
                        entry.RowKey,
                        run is null || run.Cancelled ? BulkCreateRowResult.NotReached : BulkCreateRowResult.Failed,
                        null,
                        run is null || run.Cancelled ? Array.Empty<string>() : new[] { "import.write.unexpected" },
                        verdictRow.Cells),
                });
            }
        }

        var result = run?.Result;

        // The concrete values this commit added, in the writer's order.
        var newValues = new List<BulkCreateNewValue>();
        if (result is not null && result.NewAttributeValues > 0 && planning.Selection is { } commitSelection)
        {
            // Take trusts the writer to have added values in taxonomy order, so the first N
            // planned values are the ones this commit made; example: 5 planned, result says 3, the
            // first 3 are reported.
            newValues = commitSelection.Taxonomy.NewAttributeValues
                .Take(result.NewAttributeValues)
                .Select(each => new BulkCreateNewValue(each.Attribute, each.Value, each.RowCount))
                .ToList();
        }

        return new BulkCreateOutcome(
            verdict, refusal, rows, created, result?.PackLevelsCreated ?? 0,
            result?.OpeningStockRows ?? 0, result?.NewCategories ?? 0, result?.NewBrands ?? 0, record)
        {
            FamiliesMade = result?.FamiliesCreated ?? 0,
            OptionsMade = result?.OptionsCreated ?? 0,
            BarcodesIssued = result?.OptionBarcodesIssued ?? 0,
            NewValuesMade = newValues,
            Purchase = purchase,
        };
    }

    /// <summary>
    /// The audit detail. Interpolation would follow the host culture into the audit
    /// log, so the same attempt would read differently on every machine.
    /// </summary>
    private static string Describe(
        Library.ImportRecordSummary? record,
        ProductImportExecution run,
        BulkCreatePurchaseOutcome? purchase)
    {
        var result = run.Result;
        var summary = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"class={DataClass.Products} source=bulk_create record={record?.Number ?? "none"} "
            + $"created={result.Created} skipped={result.Duplicates} left_out={result.LeftOut} "
            + $"new_categories={result.NewCategories} new_brands={result.NewBrands} "
            + $"packs={result.PackLevelsCreated} families={result.FamiliesCreated} options={result.OptionsCreated} "
            + $"option_barcodes={result.OptionBarcodesIssued} new_values={result.NewAttributeValues} "
            + $"opening_stock_rows={result.OpeningStockRows} failed={result.Failures.Count} cancelled={run.Cancelled}");

        if (purchase is null)
        {
            return summary;
        }

        // The billed products are listed so the run key can be traced to what was
        // actually purchased.
        var billed = purchase.Lines.Take(200).ToList();
        var detail = string.Create(System.Globalization.CultureInfo.InvariantCulture, $" purchase={(purchase.Recorded ? "recorded" : "not_recorded")} purchase_verdict={purchase.Verdict} run_key={purchase.RunKey:N} bought_products={purchase.Lines.Count} "
            + $"unbilled={purchase.Unbilled.Count} bill={(purchase.BillNumber.Length > 0 ? purchase.BillNumber : "none")}");
        var uids = string.Join(',', billed.Select(each => each.ProductUid.ToString("N", System.Globalization.CultureInfo.InvariantCulture)));
        var more = purchase.Lines.Count > 200 ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $" more={purchase.Lines.Count - 200}") : string.Empty;

        // The id list goes on its own line after the fixed key=value summary.
        return $"{summary}{detail}\nbought_product_uids={uids}{more}";
    }

    private readonly record struct BoughtRow(int Place, int Line, int RowKey, decimal Quantity, Money Cost);
}

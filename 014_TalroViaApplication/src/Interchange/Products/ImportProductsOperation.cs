using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>Imports the shop's products — one undoable record.</summary>
[EditionFeature(Feature.DataInterchange)]
public sealed class ImportProductsOperation : GuardedOperation<ProductImportRequest, ProductImportOutcome>
{
    private readonly IImportSnapshotSource snapshots;
    private readonly IProductImportExecutor executor;
    private readonly Func<ImportEditionView> edition;
    private readonly IProductPictureImporter? pictures;
    private readonly BranchRoleSource? branchRole;
    private readonly IImportCommit? commit;
    private readonly LibrarySearch? library;
    private int running;

    public ImportProductsOperation(
        IImportSnapshotSource snapshots, IProductImportExecutor executor,
        Func<ImportEditionView> edition, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid,
        IProductPictureImporter? pictures = null, BranchRoleSource? branchRole = null,
        IImportCommit? commit = null, LibrarySearch? library = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(snapshots);
        ArgumentNullException.ThrowIfNull(executor);
        ArgumentNullException.ThrowIfNull(edition);
        this.snapshots = snapshots;
        this.executor = executor;
        this.edition = edition;
        this.pictures = pictures;
        this.branchRole = branchRole;
        this.commit = commit;
        this.library = library;
    }

    /// <summary>
    /// The record is given no register when the own register id is the empty Guid.
    /// </summary>
    private Guid? OwnRegisterOrNull() => OwnRegisterUid == Guid.Empty ? null : OwnRegisterUid;

    protected override PermissionKey RequiredPermission => Permissions.ProductImport;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.ImportRecord;

    /// <summary>The facts a file chooser dialog needs, without doing the import.</summary>
    /// <remarks>
    /// A read — no record to keep, no rows to write. It runs the printer's own
    /// assessment on the clerk's file, so the number is the number the import would act on.
    /// </remarks>
    public async Task<GuardedOutcome<ImportFileSummary>> SummariseAsync(
        UserActor actor, IReadOnlyList<IReadOnlyList<string>> sheetRows,
        IReadOnlySet<int>? excludedLines, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(sheetRows);
        // Summarising goes through the guarded path, so permission, edition and lock refusals
        // apply as they would to a real import. Because it is flagged SummaryOnly, RunAsync
        // returns before routing, planning or writing.
        var outcome = await InvokeAsync(
            actor,
            new ProductImportRequest(sheetRows, ProductImportMode.AllOrNothing, true, true, null, excludedLines)
            {
                SummaryOnly = true
            },
            cancellationToken).ConfigureAwait(false);
        return new GuardedOutcome<ImportFileSummary>(
            outcome.Verdict, outcome.Result?.Summary, outcome.Permission,
            outcome.Limit, outcome.RequestedScaledUnits);
    }

    /// <summary>Whether the local file's copy of an attached picture is honest here.</summary>
    /// <remarks>
    /// True only on a server or a standalone shop, where the client-only refusal does not
    /// apply. Local file, no database, no turn to take — so the file's picture control is live
    /// before any import has run.
    /// </remarks>
    public async Task<bool> PicturesAttachHereAsync(CancellationToken cancellationToken = default)
        => pictures is not null && (branchRole is null ||
           await branchRole(cancellationToken).ConfigureAwait(false) != BranchRole.Client);

    protected override async Task<ProductImportOutcome> ExecuteAsync(
        UserActor actor, ProductImportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // A preview does not take the turn: planning a file just to draw it must not refuse the
        // button that opens it.
        var takesTurn = !request.PreviewOnly;
        // Only one non-preview run at a time: the flag flips 0→1 atomically, and a second caller
        // who finds it already at 1 gets AlreadyRunning straight away instead of waiting. A
        // preview or summary neither checks nor sets it.
        if (takesTurn && Interlocked.CompareExchange(ref running, 1, 0) != 0)
            return new ProductImportOutcome(ProductImportVerdict.AlreadyRunning, null, null, null);
        try
        {
            return await RunAsync(actor, request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Releases the turn only when this call took it. A preview that found the flag set
            // must not clear a turn another run still holds.
            if (takesTurn) Volatile.Write(ref running, 0);
        }
    }

    private async Task<ProductImportOutcome> RunAsync(
        UserActor actor, ProductImportRequest request, CancellationToken cancellationToken)
    {
        var progress = request.Progress;
            progress?.Report(new ProductImportProgress(ProductImportPhase.LoadingShop, 0, 0));
            var snapshot = snapshots.Load();
            // The printer's own assessment of the clerk's file, serving the file picker.
            // Nothing between a chosen file and this figure — merged cells and number formats are
            // where the old mirror drifted from the printer.
            if (request.SummaryOnly)
                return new ProductImportOutcome(ProductImportVerdict.SummaryReady, null, null,
                    null, ImportFileSummariser.Summarise(
                        request.SheetRows, snapshot, edition(), request.ExcludedLines));

            // The library needs somewhere to record the file, and a client writes nothing to it.
            var libraryAllowed = commit is not null &&
                (branchRole is null || await branchRole(cancellationToken).ConfigureAwait(false) != BranchRole.Client);

            // One workbook, two destinations. In any other mode `Catalogue` is null and every row
            // goes over exactly as today; here the library-shaped rows are diverted into the
            // library and the rest take this screen.
            var routableLibrary = libraryAllowed && request.Catalogue is not null;
            // Routing happens only when the library may be written and a catalogue was named.
            // Otherwise CatalogueRouting.None leaves LibraryLines empty and ToLibrary zero, so
            // every later library branch stays off.
            var routing = routableLibrary
                ? CatalogueRouter.Route(request.SheetRows, edition(), request.ExcludedLines)
                : CatalogueRouting.None;
            CatalogueRoutingSummary? routed = routableLibrary
                ? new CatalogueRoutingSummary(request.Catalogue!, routing.ToProducts,
                    routing.WithStock, routing.ToLibrary, null)
                {
                    LibraryVariants = routing.Drafts.Count(draft => draft.ParentKey.Length > 0)
                } : null;
            // Nothing written and nothing chosen yet: what the planner does with a shop file.
            progress?.Report(new ProductImportProgress(ProductImportPhase.Planning, 0, 0));
            // A library part belongs to no shop; the shop planner must not read it as a fault.
            IReadOnlySet<int>? excludedForShop = request.ExcludedLines;
            if (routing.LibraryLines.Count > 0)
            {
                // Merges the clerk's exclusions with the library lines without mutating either
                // set. When the clerk excluded nothing, the library set is used as is. For
                // example, excluded {3} plus library {5,7} gives {3,5,7}.
                excludedForShop = request.ExcludedLines is null || request.ExcludedLines.Count == 0
                    ? routing.LibraryLines
                    : new HashSet<int>(request.ExcludedLines.Concat(routing.LibraryLines));
            }
            var planned = ImportPlanner.Plan(
                request.SheetRows, snapshot, CapabilitiesOf(actor), edition(),
                excludedForShop, false);
            // A file whose every shop row was diverted to the library comes back from the planner
            // as "nothing chosen". That refusal alone is excused, and only when at least one row
            // went to the library. Any other refusal still rejects the whole file.
            var empty = planned.Refusal == ImportRefusal.NothingChosen && routing.ToLibrary > 0;
            if ((planned.Refusal != ImportRefusal.None && !empty))
                return new ProductImportOutcome(ProductImportVerdict.RefusedFile, planned, null,
                    null) { Routing = routed };

            // Nothing on the shop's side means an empty plan rather than None: the library-only file
            // must clear the fixed layout and the column rules above, so a clerk never saves the
            // wrong file for the wrong place. Only "nothing chosen" is forgiven — every
            // other row-level refusal still stands. The taxonomy flag rides through unchanged.
            ImportSelection? selection;
            if (empty)
            {
                planned = planned.AsEmptyForLibrary();
                selection = planned.Select(request.Mode, request.CreateNewTaxonomy);
            }
            else
            {
                planned = planned.WithNewTaxonomy(request.CreateNewTaxonomy);
                selection = planned.Select(request.Mode, request.CreateNewTaxonomy);
            }
            if (request.PreviewOnly)
                return new ProductImportOutcome(ProductImportVerdict.PreviewReady, planned, selection,
                    null) { Routing = routed };

            // An all-or-nothing import with any refusal writes nothing — the preview's reasons,
            // again, so the dialog can name what stopped the file.
            if (selection is not null && selection.IsRefused)
                return new ProductImportOutcome(ProductImportVerdict.RefusedRowsNotReady, planned, selection,
                    null) { Routing = routed };

            // Picture work only where honesty allows it: a clerk without
            // product edit, or on a client, is told the law rather than offered a picker; a
            // pictureless file offers nothing.
            var hasPictureWork = selection is not null &&
                (selection.AlreadyHerePictures.Count > 0 ||
                 selection.WriteUnits.Any(unit => unit.Product.Picture.Length > 0));
            var canPictures = pictures is not null &&
                actor.Permissions.Has(Permissions.ProductEdit);
            // The branch role is asked only when there is picture work to place. When no role
            // source is given, the branch is treated as not a client.
            var onClient = canPictures && hasPictureWork && branchRole is not null &&
                await branchRole(cancellationToken).ConfigureAwait(false) == BranchRole.Client;
            var picturesHere = canPictures && !onClient;
            // A launch is prepared up front only when pictures cannot be attached here, either
            // because the permission is missing or because this is a client. StartPictures then
            // returns it unchanged instead of starting a picker.
            ImportPictureLaunch? pictureAttach = pictures is null || !hasPictureWork || picturesHere
                ? null
                : new ImportPictureLaunch(0, false, !onClient, false, onClient);

            // Pictures attached to products already in the library are part of the
            // act that imported them, so they are gathered under this turn's own consent rather than
            // waiting for the clerk to rediscover a control. The gathering reuses
            // the picture pass that already skips an automatic image.
            IReadOnlyList<ImportPictureItem> librarySupplements = !picturesHere || selection is null
                ? Array.Empty<ImportPictureItem>()
                : new List<ImportPictureItem>(
                    ImportPictureAssessor.BuildItems(selection, EmptyWritten, request.PictureFolder)
                        .Where(item => item.ToExistingProduct));

            // This branch falls through when rows went to the library, because those are recorded
            // by BeginAsync below. The empty execution result further down then stands in for the
            // shop side.
            if (selection is null || selection.WriteUnits.Count == 0 && selection.Completions.Count == 0
                && librarySupplements.Count == 0)
            {
                // The library rows were already written when the shop's plan turned out empty — say
                // so rather than reporting that nothing was imported.
                if (routing.ToLibrary == 0)
                    return new ProductImportOutcome(ProductImportVerdict.NothingToImport, planned, selection,
                        null, null, pictureAttach) { Routing = routed };
            }

            // Opening stock needs the ceiling an adjustment would.
            if (libraryAllowed && selection is not null && ImportRecordFinisher.StockExceedsCeiling(actor, selection))
                return new ProductImportOutcome(ProductImportVerdict.OpeningStockNeedsApproval, planned, selection,
                    null) { Routing = routed };

            BeganImportRecord? began = null;
            if (libraryAllowed)
            {
                // Written only once the rows are committed on this shop's turn: a refused
                // decision or a refused import leaves the library holding nothing.
                var upsert = routableLibrary && routing.ToLibrary > 0
                    ? new CatalogueUpsert(request.Catalogue!, request.FileName ?? string.Empty,
                        request.PictureFolder ?? string.Empty,
                        (request.SheetRows[0] ?? Array.Empty<string>()).ToArray(), routing.Drafts)
                    : null;
                // Begins the record before any shop row is written, so the executor can append
                // each committed product id to it. The upsert rides along only when library rows
                // exist.
                began = await commit!.BeginAsync(
                    new BeginImportRecord(actor.UserUid, ImportRecordKind.ImportFile,
                        request.FileName ?? string.Empty, upsert, request.ClientKey)).ConfigureAwait(false);
                library?.Refresh();
            }

            ProductImportExecution run;
            // When the shop side has no write units and no completions, the executor is not called
            // at all. An empty result keeps the left-out and duplicate counts from the selection
            // so the record and audit still report them.
            if (selection is null || selection.WriteUnits.Count == 0 && selection.Completions.Count == 0)
            {
                run = new ProductImportExecution(
                    new ProductImportResult(0, 0, 0, 0, 0, 0, 0,
                        selection?.LeftOutRowCount ?? 0, 0, selection?.DuplicateCount ?? 0, Array.Empty<ImportWriteFailure>()),
                    false, new Dictionary<int, Guid>());
            }
            else
            {
                run = await executor.ExecuteWithOptionsAsync(
                    actor, selection, snapshot, progress,
                    new ProductImportExecutionOptions(
                        libraryAllowed,
                        began is null ? null : ids =>
                            commit!.AppendProductsAsync(began.RecordUid, ids, CancellationToken.None)),
                    cancellationToken).ConfigureAwait(false);
            }

            // Nothing committed and nothing to keep: answer honestly rather than writing an empty
            // record or reporting "created 0" as though the file had been imported.
            if (selection is not null && selection.WriteUnits.Count == 0 && !run.Cancelled
                && run.Result.Completed == 0 && run.Result.Failures.Count == 0
                && librarySupplements.Count == 0 && routing.ToLibrary == 0)
                return new ProductImportOutcome(ProductImportVerdict.NothingToImport, planned, selection,
                    null, null, pictureAttach) { Routing = routed };

            ImportRecordSummary? recordSummary = null;
            var result = run.Result;
            // Completing the record may rewrite the result, and the rewritten result replaces the
            // executor's one in what is audited and returned.
            if (began is not null)
            {
                (recordSummary, result) = await ImportRecordFinisher.CompleteRecordAsync(
                    commit!, actor, OwnRegisterOrNull(), snapshot, began, run).ConfigureAwait(false);
                library?.Refresh();
            }
            run = run with { Result = result };
            // Reports the upsert as the commit actually wrote it, rather than as it was requested.
            if (routed is not null && began?.Upsert is { } written)
                routed = routed with { Upsert = written };
            await AuditAsync(actor, AuditAction.DataImported, AuditEntityType.ImportRecord, Guid.Empty,
                AuditValue.Absent, AuditValue.FromText(Describe(request.Mode, selection, run, recordSummary, routing.ToLibrary)),
                CancellationToken.None).ConfigureAwait(false);

            ImportPictureLaunch? attach = run.Cancelled || selection is null
                ? ImportPictureLaunch.NoPictures
                : StartPictures(actor, request, selection, run, pictureAttach);

            return new ProductImportOutcome(
                run.Cancelled ? ProductImportVerdict.Cancelled : ProductImportVerdict.Done,
                planned, selection, run.Result, null, attach) { Routing = routed, Record = recordSummary };
    }

    private ImportPictureLaunch? StartPictures(
        UserActor actor, ProductImportRequest request, ImportSelection selection,
        ProductImportExecution run, ImportPictureLaunch? ignored)
    {
        // A launch already decided before the import means pictures are not attached on this turn,
        // and that launch is returned as is.
        if (ignored is not null) return ignored;
        var hasPictureWork = selection.AlreadyHerePictures.Count > 0 ||
            selection.WriteUnits.Any(unit => unit.Product.Picture.Length > 0);
        if (pictures is null || !hasPictureWork) return ImportPictureLaunch.NoPictures;
        var items = ImportPictureAssessor.BuildItems(
            selection, run.Written ?? EmptyWritten, request.PictureFolder);
        if (items.Count != 0) return pictures.Start(actor, items); // carries its own refusal
        return ImportPictureLaunch.NoPictures;
    }

    internal static ImportCapabilities CapabilitiesOf(UserActor actor)
    {
        var permissions = actor.Permissions;
        var edit = permissions.Has(Permissions.ProductEdit);
        // The executor honours the actor's own permissions on the chosen edition, so the
        // plan's notes and the written rows cannot disagree about what this clerk's account allows:
        // `product.view_cost` remains a consent to SHOW purchase price, while a sanctioned
        // `InternalOnly` adjustment may import without it.
        return new ImportCapabilities(
            permissions.Has(Permissions.ProductCreate),
            permissions.Has(Permissions.ProductViewCost),
            permissions.Has(Permissions.InventoryAdjust), edit, edit, edit);
    }

    private static string Describe(
        ProductImportMode mode,
        ImportSelection? selection,
        ProductImportExecution run,
        ImportRecordSummary? record,
        int toLibrary)
    {
        var r = run.Result;
        // Invariant formatting keeps the audit text the same under any culture. "skipped" carries
        // the duplicate count.
        return FormattableString.Invariant(
            $"class={DataClass.Products} record={record?.Number ?? "none"} to_library={toLibrary} mode={mode} created={r.Created} skipped={r.Duplicates} left_out={r.LeftOut} defaulted_rows={r.Defaulted} defaulted_cells={selection?.SubstitutedCellCount ?? 0} new_categories={r.NewCategories} new_brands={r.NewBrands} new_attributes={r.NewAttributes} new_values={r.NewAttributeValues} packs={r.PackLevelsCreated} opening_stock_rows={r.OpeningStockRows} failed={r.Failures.Count} completed={r.Completed} cancelled={run.Cancelled}");
    }

    /// <summary>
    /// Shared and never written, so one instance can serve every call.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, Guid> EmptyWritten = new Dictionary<int, Guid>();
}

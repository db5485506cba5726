using Avalonia.Controls;
using TalroVia.Application;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Interchange;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Inventory;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Updates;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Licensing;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Tax;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Interchange;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Security;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Features.Labels;
using TalroVia.Presentation.Features.Promotions;
using TalroVia.Presentation.Features.Interchange;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace TalroVia.Composition;

/// <summary>
/// Composes the application from the composition root only. The adapter, application
/// and data layers are wired here and nowhere else; the presentation layer receives its
/// dependencies and never constructs an adapter or a repository.
/// </summary>
public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>The library items' cells; empty where the read cannot run here.</summary>
    private async Task<IReadOnlyDictionary<Guid, LibraryItemCells>> ReadLibraryCellsAsync(
        IReadOnlyList<Guid> itemUids, bool withOptions, CancellationToken cancellationToken)
    {
        // An empty list returns at once without taking a permission or starting a thread-pool
        // task.
        if (itemUids.Count == 0)
        {
            return new Dictionary<Guid, LibraryItemCells>();
        }
        GuardedOutcome<IReadOnlyDictionary<Guid, LibraryItemCells>> outcome = await Task.Run(() =>
            ReadLibraryItem.InvokeAsync(
                Permissions.BeginActionAs(),
                new ReadLibraryItemRequest(itemUids, withOptions),
                cancellationToken),
            cancellationToken);
        // Refused and null results both become an empty dictionary, so callers cannot tell a
        // refusal from items that have no cells.
        return outcome.Verdict == GuardVerdict.Executed && outcome.Result != null
            ? outcome.Result
            : new Dictionary<Guid, LibraryItemCells>();
    }

    /// <summary>The price changes of one library source, or of every source.</summary>
    private async Task<IReadOnlyList<LibraryPriceChange>> ReadLibraryPriceChangesAsync(
        Guid? sourceUid, CancellationToken cancellationToken)
    {
        // One actor is taken for the whole loop so every source is read under the same
        // permissions.
        UserActor actor = Permissions.BeginActionAs();
        List<LibraryPriceChange> changes = [];
        // With no source given, every source is read, and the boolean passed to the sources query
        // is part of that choice; a refused or null sources answer leaves the list empty.
        IEnumerable<Guid> sources = sourceUid.HasValue
            ? new[] { sourceUid.Value }
            : ((await LibrarySources.InvokeAsync(actor, true, cancellationToken)).Result
                ?.Select(source => source.Uid) ?? Array.Empty<Guid>());
        foreach (Guid source in sources)
        {
            GuardedOutcome<IReadOnlyList<LibraryPriceChange>> outcome =
                await LibraryPriceChanges.InvokeAsync(actor, source, cancellationToken);
            // A refused source is skipped and the remaining sources are still read, so the result
            // can be partial.
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result != null)
            {
                changes.AddRange(outcome.Result);
            }
        }
        return changes;
    }

    /// <summary>
    /// The Print action's label route, present only where the label printing tab can
    /// run here, so its presence is the route's presence. It opens or refreshes the
    /// Barcode labels page at the Printing tab, with the chosen products(record) as
    /// the filter.
    /// </summary>
    private void ImportRecordLabelsRoute(ref Func<IReadOnlyList<Guid>, bool>? route)
    {
        // The route stays null when the shell cannot reach Barcode labels, and callers test for
        // null to decide whether Print is offered.
        if (!ComposeShell().CanNavigateTo(NavigationDestination.ProductsBarcodeLabels))
        {
            return;
        }
        route = productUids => RouteToBarcodeLabels(
            BarcodeLabelsIntent.Products(productUids));
    }

    /// <summary>
    /// The recorded imports surface's behaviours, each present only where its own
    /// surface is: the correction needs the bulk-edit surface, and Print needs the
    /// label tab.
    /// </summary>
    private ImportRecordActions NewImportRecordActions()
    {
        Func<IReadOnlyList<Guid>, bool>? labels = null;
        ImportRecordLabelsRoute(ref labels);
        // The correction opens the record's errors file in bulk edit and is null when bulk edit
        // cannot open here.
        Func<Guid, bool>? correction = CanOpenBulkEdit()
            ? recordUid => RouteToBulkEdit(BulkEditIntent.Document(
                BulkEditDocumentKind.ImportRecord, recordUid))
            : null;
        // The label filter exists only when the label route exists, so a null labels means Print
        // is offered nowhere on the surface.
        Func<Guid, CancellationToken, Task<bool>>? filter = labels != null
            ? async (recordUid, cancellationToken) =>
            {
                // The paging read runs on the thread pool so the UI thread does not carry its
                // awaits.
                ProductImportFilter? import = await Task.Run(
                    () => ReadImportFilterAsync(recordUid, cancellationToken), cancellationToken);
                // Print routes only when the import added at least one product; an unreadable
                // record or an empty one returns false and opens nothing.
                return import?.ProductUids is { Count: > 0 } chosen
                    && labels(chosen.ToArray());
            }
            : null;
        return new ImportRecordActions(
            recordUid => RouteToProductsPage(ProductsIntent.AddedByImport(recordUid)),
            correction, filter);
    }

    /// <summary>
    /// A page of recorded runs; null where the read cannot run here.
    /// </summary>
    private async Task<ImportRecordsPage?> ListImportRecordsAsync(
        int skip, int take, CancellationToken cancellationToken)
    {
        GuardedOutcome<ImportRecordsPage> outcome =
            await ImportRecords.InvokeAsync(
                Permissions.BeginActionAs(),
                new ImportRecordsRequest(skip, take),
                cancellationToken).ConfigureAwait(false);
        return outcome.Verdict == GuardVerdict.Executed ? outcome.Result : null;
    }

    /// <summary>
    /// Opens a recorded run: its first page of the rows that entered the
    /// catalogue (to name them) and the total (to say how many there are), and
    /// nothing of the file. Null where it cannot run here.
    /// </summary>
    private async Task<ImportRecordDetail?> ReadImportRecordFirstAsync(
        Guid recordUid, int take, CancellationToken cancellationToken)
    {
        GuardedOutcome<ImportRecordDetail> outcome =
            await ImportRecord.InvokeAsync(
                Permissions.BeginActionAs(),
                new ImportRecordReadRequest(recordUid, string.Empty, 0, take),
                cancellationToken).ConfigureAwait(false);
        return outcome.Verdict == GuardVerdict.Executed ? outcome.Result : null;
    }

    /// <summary>
    /// The names of the added products, in the order the import finished them;
    /// uids the catalogue cannot answer for are dropped rather than shown as
    /// empty strings.
    /// </summary>
    private IReadOnlyList<string> FirstNamesOfProducts(IReadOnlyList<Guid> productUids)
    {
        // ToDictionary throws if the lookup returns one uid twice.
        Dictionary<Guid, string> byUid = Products.FindMany(productUids)
            .ToDictionary(product => product.Uid, product => product.Name);
        List<string> names = [];
        // The order of the input uids is kept, and uids not found are skipped, not given an empty
        // name. A uid repeated in the input appears twice in the output.
        names.AddRange(productUids.Where(byUid.ContainsKey).Select(uid => byUid[uid]));
        return names;
    }

    /// <summary>
    /// The free space on the drive that holds the picture store, found from the
    /// nearest folder that exists; null where it cannot be read.
    /// </summary>
    private long? PictureRoomBytes()
    {
        try
        {
            string? folder = Path.GetDirectoryName(ProductPictures.Path);
            // Walks up the path until a folder exists, so free space can be read before the
            // picture store's own folder has been created.
            while (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                folder = Path.GetDirectoryName(folder);
            }
            return string.IsNullOrEmpty(folder)
                ? null
                : new DriveInfo(Path.GetPathRoot(folder) ?? folder).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The import edition view the products screen reads.</summary>
    private static ImportEditionView ProductImportScreenEditionView() =>
        ImportEditionView.FromEdition(feature => EditionFeatures.Has(feature));

    private void ConstructProductsImportRuns()
    {
        // The library stores are built first because the library operations constructed below use
        // them.
        ConstructCatalogueLibraryStores();
        // Guid.Empty stands for there being no sellable location.
        importSnapshots = new SqliteImportSnapshotReader(
            writer, Units, Categories, Brands, Variants, TaxGroups,
            () => SellableLocationOrNone() ?? Guid.Empty,
            BaseCurrency.DecimalPlaces);
        IProductFamilyWriter familyWriter = new ProductFamilyWriterAdapter(ProductFamilies);
        ProductImportExecutor executor = new(
            Catalog, CatalogGroups, VariantAttributes, VariantAttributeValues,
            VariantGeneration, Inventory.SetLevels, () => Adjustments,
            Products, Variants, Units, BaseCurrency, Barcodes, PackLevels,
            ReorderLevels, StockMovementHistory, familyWriter);
        SqliteProductPictureBatchWriter pictureWriter = new(
            writer, ProductPictures, (SqliteProductStore)Products,
            WithinAudit(Ids), Clock, clockConfidence, DeviceOrdinal, BranchUid);
        // Taken from this writer, so the flag reflects the same store the import writes to.
        PictureOtherComputers = pictureWriter.OtherComputersRegistered;
        PictureImport = new ProductPictureImportService(pictureWriter, () => PictureRenderer,
            new DiskPictureFileProbe(), () => RegisterUid, originatesHere: () => WriteOwnership.Read().ThisTerminalOriginates);
        ImportProducts = new ImportProductsOperation(
            importSnapshots, executor, CurrentImportEditionView, audit,
            BranchUid, () => RegisterUid, PictureImport,
            new BranchRoleSource(cancellationToken => BranchRole.CurrentAsync(cancellationToken)),
            importCommit, Library);
        // These two steps receive the same executor as the product import.
        ConstructCatalogueLibraryOperations(executor);
        // Bulk create is built last, after the library operations.
        ConstructBulkCreateOperations(executor);
    }

    /// <summary>The operation behind the products window's import action.</summary>
    public ImportProductsOperation ImportProducts { get; private set; } = null!;

    /// <summary>The picture import: one per process, its own admission.</summary>
    public ProductPictureImportService PictureImport { get; private set; } = null!;

    /// <summary>Whether another computer has written the picture store.</summary>
    public Func<bool> PictureOtherComputers { get; private set; } = null!;

    /// <summary>
    /// The workbook the template action offers the user to save,
    /// and an export audit record with the class and its row count (zero, it
    /// holds no products).
    /// </summary>
    internal async Task<byte[]?> BuildProductsWorkbookAsync(CancellationToken cancellationToken)
    {
        UserActor? actor = TemplateActor();
        if (actor is null)
        {
            return null;
        }
        ImportEditionView view = CurrentImportEditionView();
        Func<string, string> words = ImportWorkbookWords;
        byte[] workbook = await Task.Run(() =>
            ImportWorkbookBuilder.Build(new ImportWorkbookInputs(
                importSnapshots.Load(), view, words)), cancellationToken)
            .ConfigureAwait(true);
        // The audit is written only after the workbook has been built, so a build that fails or is
        // cancelled leaves no export record.
        await audit.WriteAsync(TemplateAuditEvent(actor), cancellationToken)
            .ConfigureAwait(true);
        return workbook;
    }

    /// <summary>
    /// The CSV template text the template action offers the user to save (step
    /// 182): the same layout as the workbook, a text file to fill in, with no
    /// highlighting and no guidance.
    /// </summary>
    internal string BuildProductsCsvTemplate()
    {
        UserActor? actor = TemplateActor();
        if (actor is null)
        {
            // A refusal returns an empty string, so callers must treat empty text as nothing to
            // save.
            return string.Empty;
        }
        string template = ImportWorkbookBuilder.BuildCsvTemplate(
            CurrentImportEditionView());
        // The CSV path queues the audit record rather than awaiting it, because this method is
        // synchronous.
        audit.Enqueue(TemplateAuditEvent(actor));
        return template;
    }

    /// <summary>
    /// The problem-rows export's workbook: a local save, no
    /// audited event.
    /// </summary>
    internal byte[] BuildProblemRowsWorkbook(ProblemRowsTable table) =>
        ImportWorkbookBuilder.BuildProblemRows(table, ImportWorkbookWords);

    /// <summary>
    /// The substitution report's workbook: one row per
    /// substitution; no audited event, a local save.
    /// </summary>
    internal byte[] BuildSubstitutionsWorkbook(ImportSelection selection) =>
        ImportWorkbookBuilder.BuildSubstitutionReport(selection, ImportWorkbookWords);

    /// <summary>The current import edition view: the gate
    /// states the edition's feature flags read.</summary>
    private static ImportEditionView CurrentImportEditionView() =>
        ImportEditionView.FromEdition(EditionFeatures.Has);

    /// <summary>A label's wording, read from the current language at save time:
    /// the workbook is a local saved file, not a screen.</summary>
    private string ImportWorkbookWords(string key) =>
        InterfaceLanguages.Text(ResourceKey.For(key));

    /// <summary>
    /// The actor a template is the export of, when there may be one here: export
    /// is permitted, not refused, and a user is signed in. Refusals leave the
    /// surface's own wording in view rather than stacking a message on it.
    /// </summary>
    private UserActor? TemplateActor()
    {
        // No signed-in user means no actor; the check comes before BeginActionAs.
        if (Permissions.UserUid is not { } userUid)
        {
            return null;
        }
        UserActor actor = Permissions.BeginActionAs();
        // The export permission for products gates the template, and an entitlement lock that
        // refuses the action also blocks it.
        if (!actor.Permissions.Has(DataClasses.ExportPermissionOf(DataClass.Products)) ||
            actor.EntitlementLock.RefusesBlockedAction())
        {
            return null;
        }
        return actor;
    }

    /// <summary>The template's audit event: the class and a row count of zero.</summary>
    private AuditEvent TemplateAuditEvent(UserActor actor) => new()
    {
        Action = AuditAction.DataExported,
        EntityType = AuditEntityType.ImportRecord,
        EntityUid = Guid.Empty,
        ActorUid = actor.UserUid,
        BranchUid = BranchUid,
        RegisterUid = RegisterUid,
        AfterValue = AuditValue.FromText(FormattableString.Invariant(
            $"class={DataClass.Products} rows=0 template=True")),
    };

    /// <summary>The products read per page of an import record, the same cap the record's own reads use.</summary>
    private const int ImportFilterPage = 200;

    private async Task<ProductImportFilter?> ReadImportFilterAsync(
        Guid recordUid, CancellationToken cancellationToken)
    {
        UserActor actor = Permissions.BeginActionAs();
        HashSet<Guid> products = [];
        int skip = 0;
        while (true)
        {
            GuardedOutcome<ImportRecordDetail> outcome =
                await ImportRecord.InvokeAsync(
                    actor,
                    new ImportRecordReadRequest(
                        recordUid, string.Empty, skip, ImportFilterPage),
                    cancellationToken).ConfigureAwait(false);
            if (outcome.Verdict != GuardVerdict.Executed
                || outcome.Result is not { } detail)
            {
                // A refusal on any page drops the whole filter rather than returning a partial
                // list of products.
                return null;
            }
            // The number is taken from the last page read; every page reads the same record.
            string number = detail.Record.Number;
            // A set, so a product returned on two pages is counted once in the filter.
            products.UnionWith(detail.ProductUids);
            // The offset advances by the rows this page returned, not by the page size asked for,
            // so a short page is never skipped past.
            skip += detail.ProductUids.Count;
            // The loop ends on an empty page as well as on reaching the total, so a record whose
            // count is larger than the rows it actually returns cannot loop for ever.
            if (detail.ProductUids.Count == 0 || skip >= detail.ProductCount)
            {
                return new ProductImportFilter(recordUid, number, products);
            }
        }
    }

    /// <summary>
    /// The move-to-library preview: what the block-move would do to
    /// the products, each with its protection refusal. Null where the read-
    /// only question cannot run here.
    /// </summary>
    private async Task<ProductTidyPreview?> PreviewTidyAsync(
        IReadOnlyList<Guid> productUids, CancellationToken cancellationToken)
    {
        GuardedOutcome<MoveToLibraryPreview> outcome =
            await PreviewMoveToLibrary.InvokeAsync(
                Permissions.BeginActionAs(),
                new MoveToLibraryRequest(productUids),
                cancellationToken).ConfigureAwait(false);
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } preview)
        {
            return null;
        }
        // The counts are copied as they are and the decisions are mapped one by one, in the
        // preview's order.
        int moving = preview.Moving;
        int archiving = preview.Archiving;
        int leftAlone = preview.LeftAlone;
        bool notMain = preview.NotMainComputer;
        List<ProductTidyDecision> decisions = [];
        decisions.AddRange(preview.Decisions.Select(MapTidyDecision));
        return new ProductTidyPreview(
            moving, archiving, leftAlone, notMain,
            new List<ProductTidyDecision>(decisions));
    }

    /// <summary>One preview decision in the page's terms; the two sets of enums share their numbers.</summary>
    private static ProductTidyDecision MapTidyDecision(MoveToLibraryDecision decision) =>
        new(decision.ProductUid, (ProductTidyAction)decision.Action, (ProductTidyWhy)decision.Why,
            (ProductTidyUse)decision.Uses);

    /// <summary>
    /// The block-move; see <see cref="MoveToLibrary"/>. A result of
    /// zeros, not applied, where the action cannot run here.
    /// </summary>
    private async Task<ProductTidyResult?> ApplyTidyAsync(
        IReadOnlyList<Guid> productUids, CancellationToken cancellationToken)
    {
        GuardedOutcome<MoveToLibraryOutcome> outcome =
            await MoveToLibrary.InvokeAsync(
                Permissions.BeginActionAs(),
                new MoveToLibraryRequest(productUids),
                cancellationToken).ConfigureAwait(false);
        // A refusal returns zeros with applied set to false, which lets callers tell a refused
        // move from a move that touched nothing.
        return outcome.Verdict == GuardVerdict.Executed && outcome.Result is { } result
            ? new ProductTidyResult(
                result.Moved, result.Archived, result.LeftAlone, result.Refused,
                result.NotMainComputer, true)
            : new ProductTidyResult(0, 0, 0, 0, false, false);
    }

    /// <summary>The page-local history surface's exact read.</summary>
    private InterchangeHistory NewInterchangeHistory() =>
        // A fresh reader per request over the datastore file.
        new(new InterchangeHistoryReader(() => DatastoreReader.Open(
            Location.DatastorePath, DatastoreRole.UiReader, Monotonic)));

    /// <summary>
    /// The per-class export: an unavailable permission refuses before any
    /// read or file; otherwise the class's rows go to the table exporter in the chosen
    /// format.
    /// </summary>
    private async Task<RecordExportOutcome> ExportListAsync(
        DataClass dataClass, TableExportFormat format,
        Func<byte[], CancellationToken, Task<bool>> save, bool acceptUnrepresentable,
        CancellationToken cancellationToken)
    {
        PermissionKey permission = DataClasses.ExportPermissionOf(dataClass);
        // The permission is checked before reading, so a refused export reads no rows and writes
        // no file.
        if (!Permissions.Has(permission))
        {
            return new RecordExportOutcome(RecordExportKind.Refused, 0, 0);
        }
        IReadOnlyList<string> columns = DataClasses.ColumnsOf(dataClass);
        IReadOnlyList<IReadOnlyList<string>> rows = ExportSource.Read(dataClass);
        return await TableExporter(permission).Invoke(
            format,
            new RecordExportData(
                dataClass switch { DataClass.Products => InterfaceLanguages.Text(InterchangeStringKeys.ClassProducts), DataClass.Customers => InterfaceLanguages.Text(InterchangeStringKeys.ClassCustomers), _ => InterfaceLanguages.Text(InterchangeStringKeys.ClassSuppliers) },
                string.Empty,
                new List<RecordExportColumn>(columns.Select(header => RecordColumn(dataClass, header))),
                new List<IReadOnlyList<RecordExportCell>>(rows.Select(cells => RecordRow(dataClass, columns, cells)))),
            save,
            acceptUnrepresentable,
            cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Redraws the status strip when the picture import's status, or its progress
    /// in steps of five percent, has changed since the strip was last drawn.
    /// </summary>
    private void OnPictureImportChangedForStrip(object? sender, EventArgs e)
    {
        PictureImportSnapshot snapshot = PictureImport.Current;
        // The key packs the status and the progress bucket into one int: status 2 at 47 percent
        // gives 2 * 1000 + 9 = 2009. Progress counts only while the import is active, so a
        // finished run at any percent draws once per status. Percent / 5 stays below 1000 for
        // percents up to 100, so buckets never spill into the next status.
        int drawn = (int)snapshot.Status * 1000 + (snapshot.IsActive ? snapshot.Percent / 5 : 0);
        // Interlocked.Exchange stores the new key and returns the old one in a single step, so two
        // handlers firing together on different threads cannot both skip a change or both redraw
        // for the same one.
        if (Interlocked.Exchange(ref pictureStripDrawn, drawn) != drawn)
        {
            RefreshStatusStripAsync();
        }
    }

    /// <summary>The Barcode labels page's Printing tab, for a signed-in user.</summary>
    private void ComposeBarcodeLabelsPrintTab(BarcodeLabelsIntent intent, ref Control? tab)
    {
        if (!Permissions.UserUid.HasValue)
        {
            return;
        }
        BarcodeLabelsPrintTabViewModel viewModel = new(NewBarcodeLabelsPrintServices());
        tab = new BarcodeLabelsPrintTabView(viewModel);
        // The view is built before loading starts, and the load is not awaited, so the tab appears
        // at once and fills in afterwards.
        viewModel.LoadAsync(intent);
    }

    /// <summary>
    /// What the Printing tab works through: this shop's label composer, designs, sources, printer and
    /// the signed-in user, each read when the tab asks.
    /// </summary>
    private BarcodeLabelsPrintServices NewBarcodeLabelsPrintServices() => new()
    {
        Localiser = InterfaceLanguages,
        Formatter = FormatterNow(),
        NewComposer = NewDesignedLabelComposer,
        NewFactory = chosenDesign => NewLabelRunRequestFactory(chosenDesign),
        Sender = LabelRunSender,
        Actor = () => Permissions.BeginActionAs(),
        NewRunUid = () => Ids.NewId(),
        RollDotsPerInch = LabelDotsPerInch,
        Printer = BarcodeLabelsPrinter,
        FindProducts = FindLabelRunProductsAsync,
        Picking = ProductPicking,
        FindBarcode = text => FindLabelRunBarcode(text)!,
        FindProduct = uid => Products.Find(uid),
        FindBatch = uid => BatchRecords.Find(uid),
        BatchesOf = OpenStockLotChoices,
        GoodsReceived = ReceiptSearchSource,
        Counts = CountSearchSource,
        LinesOfGoodsReceived = LabelRunLinesOfGoodsReceived,
        LinesOfCount = LabelRunLinesOfCount,
        LinesOfPromotion = uid => LabelRunLinesOfPromotion(uid)!,
        LinesOfDevices = LabelRunLinesOfDevices,
        DevicesOf = uid => LabelRunDevicesOf(uid)!,
        LinesOfProducts = LabelRunLinesOfProductsWithDevices,
        Categories = ProductCategoryChoices,
        Suppliers = ProductSupplierChoices,
        LinesOfCategory = LabelRunLinesOfCategory,
        LinesOfSupplier = LabelRunLinesOfSupplier,
        Notifier = Notifier,
        ReadStockSource = NewLabelStockSource,
        OpenDesign = OpenBarcodeLabelDesign,
        BusinessDay = () => BusinessCalendar().DayOf(Clock.Effective),
    };

    /// <summary>
    /// A label request factory over the current designs: <paramref name="chosenDesign"/> is the design
    /// the person picked, or null for each product's assigned one.
    /// </summary>
    private LabelRunRequestFactory NewLabelRunRequestFactory(Guid? chosenDesign = null) => new(
        NewLabelSubjectBuilder(),
        new LabelDesignResolver(LabelDesigns, LabelCustomStocks, LabelDesignAssignments, LabelTemplates,
            LabelTemplateAssignments).Snapshot(chosenDesign),
        uid => Products.Find(uid),
        uid => BatchRecords.Find(uid));

    /// <summary>
    /// The Barcode labels page's Designs tab, for a signed-in user who may manage
    /// label templates.
    /// </summary>
    private void ComposeBarcodeLabelsDesignsTab(BarcodeLabelsIntent intent, ref Control? tab)
    {
        // The Designs tab also needs the label template permission; without it the tab stays null.
        if (!Permissions.UserUid.HasValue
            || !Permissions.Has(TalroVia.Application.Security.Permissions.LabelTemplateManage))
        {
            return;
        }
        DesignsTabView view = new(new DesignsPageViewModel(NewDesignsServices()));
        // The tab is returned before its start completes.
        view.StartAsync(intent);
        tab = view;
    }
}

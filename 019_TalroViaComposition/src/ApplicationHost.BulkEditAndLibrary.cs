/*
 * Wires the bulk-edit and catalogue-library parts of the host. ComposeBulkEdit builds one SQLite
 * bulk-edit writer, and the save and undo operations both use it. The library store, import commit
 * and deletion are created first, then the operations that depend on them, so
 * ConstructCatalogueLibraryStores must run before ConstructCatalogueLibraryOperations. A bulk-edit
 * request reaches its screen through one pending-intent field: RouteToBulkEdit sets it and
 * TakeBulkEditIntent hands it over once to the screen being composed. Helpers here also describe
 * refused imports, merge dated-lot results into seed outcomes, tie table exports to a permission
 * and read library pack facts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Adapters.Cloud;
using TalroVia.Adapters.Hardware;
using TalroVia.Adapters.Lan;
using TalroVia.Adapters.Updates;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Interchange;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Inventory;
using TalroVia.Application.Licensing;
using TalroVia.Application.Network;
using TalroVia.Application.Printing;
using TalroVia.Application.Procurement;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Sync;
using TalroVia.Application.Updates;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Security;
using TalroVia.Persistence;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Customers;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Interchange;
using TalroVia.Persistence.Interchange.Library;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Licensing;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Recovery;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Sync;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Features.Interchange.Library;
using TalroVia.Presentation.Features.Interchange;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.Navigation;
using TalroVia.Reporting;
using TalroVia.Sync;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Controls;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition
{
    public sealed partial class ApplicationHost : IDisposable
    {
        private void ComposeBulkEdit()
        {
            // Save and undo get this same writer instance, so both act through one set of stores.
            // The direct casts throw InvalidCastException if a store is not the SQLite type named.
            var editWriter = new SqliteBulkEditWriter(
                writer,
                (SqliteProductStore)Products,
                (SqliteGroupPriceStore)GroupPriceStore,
                (SqliteReplenishmentStore)ReorderLevels,
                (SqliteProductSupplierStore)ProductSuppliers.Store,
                AdjustmentWriter,
                StockedProducts,
                WithinAudit(Ids),
                new BulkEditRuleCheck(TaxRatesFor),
                Ids,
                Clock,
                clockConfidence,
                DeviceOrdinal,
                BaseCurrency,
                BranchUid,
                (SqlitePackLevelStore)PackLevels);
            SaveBulkEdit = new SaveBulkEditOperation(
                editWriter,
                StockedProducts,
                StockPositions,
                approverChecks,
                audit,
                BaseCurrency,
                BranchUid,
                () => RegisterUid,
                token => BranchRole.CurrentAsync(token));
            // The history uses the same writer as the edits, and undo reads earlier edits from it.
            BulkEditHistory = new SqliteBulkEditHistory(writer, BaseCurrency);
            UndoBulkEdit = new UndoBulkEditOperation(
                editWriter,
                BulkEditHistory,
                audit,
                BranchUid,
                () => RegisterUid,
                token => BranchRole.CurrentAsync(token));
        }

        private bool CanOpenBulkEdit() =>
            ComposeShell().CanNavigateTo(NavigationDestination.ProductsBulkEdit);

        /// <summary>
        /// Returns true when the bulk-edit screen was shown or navigation to it was accepted. The
        /// intent is stored before any navigation so that the screen composed during navigation can
        /// claim it through TakeBulkEditIntent. Each refusal path clears it, so a later, unrelated
        /// visit cannot pick up a stale intent.
        /// </summary>
        internal bool RouteToBulkEdit(BulkEditIntent intent)
        {
            ArgumentNullException.ThrowIfNull(intent);
            pendingBulkEditIntent = intent;
            ShellViewModel shell = ComposeShell();
            // When bulk edit is already the selected destination and a showScreen callback exists,
            // the screen is composed again and shown directly rather than through NavigateTo. This
            // happens only if the shell's navigation guard, when set, agrees.
            if (shell.Selected?.Destination == NavigationDestination.ProductsBulkEdit && showScreen is { } screens)
            {
                if (shell.NavigationGuard is { } guard && !guard(NavigationDestination.ProductsBulkEdit))
                {
                    pendingBulkEditIntent = null;
                    return false;
                }
                screens(ComposeDestination(NavigationDestination.ProductsBulkEdit));
                return true;
            }
            if (shell.NavigateTo(NavigationDestination.ProductsBulkEdit))
            {
                return true;
            }
            pendingBulkEditIntent = null;
            return false;
        }

        /// <summary>
        /// Hands the pending intent over once: a match clears the field, so a second call returns
        /// null. A call for any other destination returns null and leaves the intent pending for
        /// the bulk-edit screen.
        /// </summary>
        internal BulkEditIntent? TakeBulkEditIntent(NavigationDestination destination)
        {
            BulkEditIntent? intent = pendingBulkEditIntent;
            if (intent is null || destination != NavigationDestination.ProductsBulkEdit)
            {
                return null;
            }
            pendingBulkEditIntent = null;
            return intent;
        }

        internal void ToggleMenuOverlay() => ComposeShell().ToggleMenuOverlay();

        /// <summary>
        /// Each of these stays null until the construct methods below assign it; the null!
        /// initialiser only quiets nullability checks.
        /// </summary>
        public LibrarySearch Library { get; private set; } = null!;
        public SearchLibraryOperation SearchLibrary { get; private set; } = null!;
        public ReadLibraryItemOperation ReadLibraryItem { get; private set; } = null!;
        public ListLibrarySourcesOperation LibrarySources { get; private set; } = null!;
        public LibraryPriceChangesOperation LibraryPriceChanges { get; private set; } = null!;
        public AddFromLibraryOperation AddFromLibrary { get; private set; } = null!;
        public AddAllFromLibraryOperation AddAllFromLibrary { get; private set; } = null!;
        public SelectLibraryMatchesOperation SelectLibraryMatches { get; private set; } = null!;
        public DeleteLibraryItemsOperation DeleteLibraryItems { get; private set; } = null!;
        public MakeLibraryProductOperation MakeLibraryProduct { get; private set; } = null!;
        public MoveToLibraryOperation MoveToLibrary { get; private set; } = null!;
        public PreviewMoveToLibraryOperation PreviewMoveToLibrary { get; private set; } = null!;
        public ListImportRecordsOperation ImportRecords { get; private set; } = null!;
        public ReadImportRecordOperation ImportRecord { get; private set; } = null!;

        /// <summary>
        /// Must run before ConstructCatalogueLibraryOperations, which reads libraryStore,
        /// importCommit, libraryDeletion and Library. The commit and the deletion share this
        /// library store and the same writer.
        /// </summary>
        private void ConstructCatalogueLibraryStores()
        {
            libraryStore = new SqliteLibraryStore(writer);
            // The as cast passes null rather than throwing when ReorderLevels is not a
            // SqliteReplenishmentStore.
            importCommit = new SqliteImportCommit(writer, libraryStore, AdjustmentWriter, WithinAudit(Ids), Ids, Clock, clockConfidence, DeviceOrdinal, BranchUid, ReorderLevels as SqliteReplenishmentStore);
            libraryDeletion = new SqliteLibraryDeletion(writer, libraryStore, WithinAudit(Ids), Clock, clockConfidence, DeviceOrdinal, BranchUid);
            Library = new LibrarySearch(libraryStore!, libraryStore!.ShopCodes);
        }

        /// <summary>
        /// One LibraryAdder is shared by the add, add-all and make-product operations. One
        /// BranchRoleSource is shared by every operation here that takes a role source.
        /// importSnapshots must already be set, since the null-forgiving operator hides a null.
        /// </summary>
        private void ConstructCatalogueLibraryOperations(IProductImportExecutor executor)
        {
            var roleSource = new BranchRoleSource(token => BranchRole.CurrentAsync(token));
            var adder = new LibraryAdder(
                Library, libraryStore!, importSnapshots!, executor, importCommit!,
                Catalog, Products, BatchWriter, Units, approverChecks,
                CurrentImportEditionView, PictureImport, Ids,
                BaseCurrency, () => RegisterUid);
            SearchLibrary = new SearchLibraryOperation(Library, audit, BranchUid, () => RegisterUid);
            ReadLibraryItem = new ReadLibraryItemOperation(Library, libraryStore!, audit, BranchUid, () => RegisterUid);
            SelectLibraryMatches = new SelectLibraryMatchesOperation(Library, audit, BranchUid, () => RegisterUid);
            DeleteLibraryItems = new DeleteLibraryItemsOperation(libraryDeletion!, Library, audit, BranchUid, () => RegisterUid, roleSource);
            LibrarySources = new ListLibrarySourcesOperation(libraryStore!, audit, BranchUid, () => RegisterUid);
            LibraryPriceChanges = new LibraryPriceChangesOperation(libraryStore!, audit, BranchUid, () => RegisterUid);
            AddFromLibrary = new AddFromLibraryOperation(adder, audit, BranchUid, () => RegisterUid, roleSource);
            AddAllFromLibrary = new AddAllFromLibraryOperation(adder, Library, audit, BranchUid, () => RegisterUid, roleSource);
            MakeLibraryProduct = new MakeLibraryProductOperation(adder, Library, audit, BranchUid, () => RegisterUid, roleSource);
            ImportRecords = new ListImportRecordsOperation(libraryStore!, audit, BranchUid, () => RegisterUid);
            ImportRecord = new ReadImportRecordOperation(libraryStore!, audit, BranchUid, () => RegisterUid);
            PreviewMoveToLibrary = new PreviewMoveToLibraryOperation(libraryStore!, Products, audit, BranchUid, () => RegisterUid, roleSource);
            MoveToLibrary = new MoveToLibraryOperation(
                libraryStore!, importCommit!, Catalog, Products, importSnapshots!, Barcodes, Library,
                audit, BranchUid, () => RegisterUid, roleSource);
        }

        private static string DescribeRefusal(ProductImportOutcome outcome)
        {
            ImportPlan? plan = outcome.Plan;
            string detail = plan is null
                ? string.Empty
                : string.Create(CultureInfo.InvariantCulture, $" plan: {plan.Ready} ready, {plan.Fixable} fixable, {plan.Invalid} invalid, {plan.Duplicate} duplicate; first problems: {string.Join("; ", plan.Rows.Where(row => row.Issues.Count > 0).Take(5).Select(row => string.Create(CultureInfo.InvariantCulture, $"line {row.Line} {string.Join(",", row.Issues.Select(issue => issue.Column + ":" + issue.ProblemKey))}")))}");
            return FormattableString.Invariant($"The import ended as {outcome.Verdict}.{detail}");
        }

        /// <summary>
        /// The same catalogue and sku always give the same Guid, because the Guid is the first 16
        /// bytes of the SHA-256 of the UTF-8 text. A colon inside either value can make two
        /// different pairs produce the same text and so the same Guid, for example "a:b" with "c"
        /// and "a" with "b:c".
        /// </summary>
        private static Guid LotsKeyOf(string catalogue, string sku) =>
            new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"dev-catalogue-lots:{catalogue}:{sku}"))).AsSpan(0, 16));

        /// <summary>
        /// Checks run in this order: failure, skipped, nothing written, written. A failure discards
        /// the import verdict and any skip note. A skip note keeps the import's verdict and leaves
        /// out the batch counts. Example: an Applied import with detail D and Skipped "x" returns
        /// Applied with "D Note: x.".
        /// </summary>
        private static DevSeedOutcome WithLots(
            DevSeedOutcome import,
            DevLotsPass lots)
        {
            if (lots.Failure.Length > 0)
            {
                return new DevSeedOutcome(
                    DevSeedVerdict.Refused,
                    FormattableString.Invariant($"{import.Detail} The dated lots stopped: {lots.Failure}."));
            }
            if (lots.Skipped.Length > 0)
            {
                return import with
                {
                    Detail = FormattableString.Invariant($"{import.Detail} Note: {lots.Skipped}."),
                };
            }
            if (!lots.Wrote)
            {
                return import;
            }
            // A refused import stays refused even after lots were written. Any other verdict
            // becomes Applied.
            return new DevSeedOutcome(
                import.Verdict == DevSeedVerdict.Refused ? DevSeedVerdict.Refused : DevSeedVerdict.Applied,
                string.Create(CultureInfo.InvariantCulture, $"{import.Detail} Dated lots: created {lots.BatchesCreated} consignments, stocked {lots.LinesStocked}."));
        }

        /// <summary>
        /// Attaches nothing when the shell does not allow the bulk-edit destination at the moment
        /// of attaching. The label goes in as a delegate, so the text is looked up when the link
        /// calls it rather than now. Each document uid given to the link becomes a Document intent
        /// of this kind, routed through RouteToBulkEdit.
        /// </summary>
        private void AttachDocumentBulkEdit(
            DocumentBulkEditLink link,
            BulkEditDocumentKind kind)
        {
            if (!CanOpenBulkEdit())
            {
                return;
            }
            link.Attach(() => InterfaceLanguages.Text(BulkEditEntryStringKeys.Document), documentUid => RouteToBulkEdit(BulkEditIntent.Document(kind, documentUid)));
        }

        /// <summary>
        /// Sales history exports are checked against the sales history view model's export
        /// permission.
        /// </summary>
        private Func<TableExportFormat, RecordExportData, Func<byte[], CancellationToken, Task<bool>>, bool, CancellationToken, Task<RecordExportOutcome>> HistoryExporter()
        {
            return TableExporter(SalesHistoryViewModel.ExportPermission);
        }

        /// <summary>
        /// ExportTable is called once here, so every export made through the returned delegate
        /// reuses the operation built for this permission.
        /// </summary>
        private Func<TableExportFormat, RecordExportData, Func<byte[], CancellationToken, Task<bool>>, bool, CancellationToken, Task<RecordExportOutcome>> TableExporter(PermissionKey permission)
        {
            ExportTableOperation operation = ExportTable(permission);
            return (format, data, saveFile, acceptUnrepresentable, cancellationToken) =>
                ExportRecordsAsync(operation, format, data, saveFile, acceptUnrepresentable, cancellationToken);
        }

        /// <summary>
        /// These export and import members stay null until assigned, as the null! initialisers only
        /// quiet nullability checks.
        /// </summary>
        public IExportSource ExportSource { get; private set; } = null!;
        public IReadOnlyDictionary<DataClass, ExportDataOperation> ExportData { get; private set; } = null!;
        public IReadOnlyList<ITableExportRenderer> TableExportRenderers { get; private set; } = null!;
        public Func<PermissionKey, ExportTableOperation> ExportTable { get; private set; } = null!;
        public IImportSink ImportSink { get; private set; } = null!;
        public IReadOnlyDictionary<DataClass, ImportDataOperation> ImportData { get; private set; } = null!;

        /// <summary>
        /// Returns an empty dictionary, never null, when the read is not executed or has no result.
        /// Items with no packs are left out, so a missing key means no packs. ConfigureAwait(false)
        /// lets the rest of the method run without returning to the caller's context.
        /// </summary>
        private async Task<IReadOnlyDictionary<Guid, IReadOnlyList<LibraryPackFacts>>> ReadLibraryPacksAsync(
            IReadOnlyList<Guid> itemUids)
        {
            var result = await ReadLibraryItem
                .InvokeAsync(Permissions.BeginActionAs(), new ReadLibraryItemRequest(itemUids, false))
                .ConfigureAwait(false);
            var packs = new Dictionary<Guid, IReadOnlyList<LibraryPackFacts>>();
            if (result.Verdict != GuardVerdict.Executed || result.Result is null)
            {
                return packs;
            }
            foreach (var (itemUid, cells) in result.Result)
            {
                // Only lists with at least one pack are stored, which keeps items without packs
                // out of the dictionary.
                var list = LibraryCellReader.PacksOf(cells.Rows, true);
                if (list.Count > 0)
                {
                    packs[itemUid] = list;
                }
            }
            return packs;
        }

        /// <summary>
        /// The bulk-create members, like those above, are null until assigned.
        /// </summary>
        public CheckBulkCreateOperation CheckBulkCreate { get; private set; } = null!;
        public CreateProductsInBulkOperation CreateProductsInBulk { get; private set; } = null!;
        public BulkCreatePurchaseRecorder BulkCreatePurchase { get; private set; } = null!;
        public SuggestBulkCreateFromLibraryOperation SuggestBulkCreateFromLibrary { get; private set; } = null!;
    }
}

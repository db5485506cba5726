using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Application.Interchange;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Formatting;
using TalroVia.Core.Interchange;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
/// The guided single-screen flow for importing products from a file - modes,
/// columns, taxonomy, brands, names, a check report and the import.
/// </summary>
[EditionFeature(Feature.ProductInterchange)]
public sealed partial class ProductImportFlowViewModel : LocalisedViewModel
{
    private ModeChoice? selectedChoice;
    private bool hasOutcome;
    private ProductImportResult? outcomeResult;
    private bool outcomeNeedsCheck;
    private ResultTone outcomeTone;
    private int outcomeDefaulted;
    private readonly ProductImportFlowServices services;
    private readonly ResourceKey leaveKey;
    private readonly ResourceKey leaveNameKey;
    private IImportExportFiles? files;
    private int calls;
    private bool isRunning;
    private bool isCancelling;
    private Action? cancelRun;
    private ImportPlan? lastPlan;
    private ImportSelection? lastSelection;

    private CatalogueMarker? catalogue;
    private CatalogueRoutingSummary? routing;
    private ImportRecordSummary? importRecord;
    private int namesToLibrary;

    /// <summary>The file is in the banner saying that the library will get the categories.</summary>
    public bool HasCatalogue => catalogue != null;

    public string CatalogueHeading => catalogue == null ? string.Empty
        : Localiser.Text(CatalogueLibraryStringKeys.ImportRecognised, Args(("name", catalogue.Title)));

    /// <summary>Nothing in the banner is said before the check has a result.</summary>
    public bool HasCatalogueRouting => routing != null && HasCheckResult;

    public string CatalogueRoutingText => routing == null ? string.Empty
        : Localiser.Text(CatalogueLibraryStringKeys.ImportRouting,
            Args(("products", services.Formatter.Count(routing.ToProducts)), ("library", services.Formatter.Count(routing.ToLibrary))));

    public string CatalogueProductsLabel => Text(CatalogueLibraryStringKeys.ImportTileProducts);
    public string CatalogueProductsText => services.Formatter.Count(routing?.ToProducts ?? 0);
    public string CatalogueProductsDescription => Text(CatalogueLibraryStringKeys.ImportTileProductsDesc);
    public string CatalogueLibraryLabel => Text(CatalogueLibraryStringKeys.ImportTileLibrary);
    public string CatalogueLibraryText => services.Formatter.Count(routing?.ToLibrary ?? 0);
    public string CatalogueLibraryDescription => Text(CatalogueLibraryStringKeys.ImportTileLibraryDesc);

    /// <summary>Zero is the counter that says nothing; a file of the library's own rows keeps its single line.</summary>
    public bool ShowProductCounters => !HasCatalogueRouting || routing is not { ToProducts: 0 };

    /// <summary>
    /// A negative namesToProducts means the names file has not been matched to rows yet, so no
    /// routing is shown. ForgetCatalogue resets it to −1.
    /// </summary>
    public bool HasNamesRouting => HasNames && catalogue != null && namesToProducts >= 0;
    /// <summary>Where the saved names go, once the file is read: the ones that belong to its rows are put to work, the rest are kept.</summary>
    public string NamesRoutingText => namesToProducts < 0 ? string.Empty
        : namesToProducts == 0
            ? Localiser.Text(CatalogueLibraryStringKeys.ImportNamesAllLibrary, Args(("library", services.Formatter.Count(namesToLibrary))))
            : Localiser.Text(CatalogueLibraryStringKeys.ImportNamesNote,
                Args(("products", services.Formatter.Count(namesToProducts)), ("library", services.Formatter.Count(namesToLibrary))));

    /// <summary>
    /// The "no names" line is suppressed when the count is exactly zero, because NamesRoutingText
    /// already says that every name went to the library.
    /// </summary>
    public bool ShowNamesNone => HasNoNames && namesToProducts != 0;

    /// <summary>The one line a library import always says, under the counters: its rows bring no prices, so a new product goes in unpriced.</summary>
    public string CataloguePricesWarning => Text(CatalogueLibraryStringKeys.ImportPricesWarning);

    /// <summary>
    /// The prices warning appears only once the check has a result and at least one catalogue row
    /// becomes a product.
    /// </summary>
    public bool HasCataloguePricesWarning => routing is { ToProducts: > 0 } && HasCheckResult;

    /// <summary>The Done screen's actions on the record they opened - the products still
    /// inside it, which an import that brought no new product does not have.</summary>
    public bool HasRecordActions => hasOutcome && importRecord is { Added: > 0 } && services.RecordActions != null;
    public bool CanEditRecordInBulk => HasRecordActions && services.RecordActions!.EditInBulk != null;
    public bool CanPrintRecordLabels => HasRecordActions && services.RecordActions!.PrintLabels != null;
    public string RecordShowText => Text(ImportHistoryStringKeys.ShowProducts);
    public string RecordEditText => Text(ImportHistoryStringKeys.EditInBulk);
    public string RecordPrintText => Text(ImportHistoryStringKeys.PrintLabels);

    /// <summary>Asks the host to show the products the record brought in, by its journal entry.</summary>
    public bool ShowRecordProducts() => importRecord is { } record && (services.RecordActions?.ShowProducts(record.Uid) ?? false);

    /// <summary>Asks the host to open the editor over those products, one record at a time.</summary>
    public bool EditRecordInBulk()
    {
        if (importRecord is not { } record || services.RecordActions?.EditInBulk is not { } edit) return false;
        return edit(record.Uid);
    }

    /// <summary>Asks the host to print labels for the record's products.</summary>
    public async Task<bool> PrintRecordLabelsAsync(CancellationToken cancellationToken = default)
    {
        if (importRecord is not { } record || services.RecordActions?.PrintLabels is not { } print) return false;
        // ConfigureAwait(true) brings the result back to the UI context that the caller's bindings
        // run on.
        return await print(record.Uid, cancellationToken).ConfigureAwait(true);
    }

    private void ReadCatalogue(TabularFileResult result) => catalogue = CatalogueMarkerReader.TryRead(result.Sheets);
    /// <summary>
    /// Everything learned from the previous file is cleared together, so a new file never shows the
    /// old banner, routing or record.
    /// </summary>
    private void ForgetCatalogue()
    {
        catalogue = null;
        routing = null;
        importRecord = null;
        namesToProducts = -1;
        namesToLibrary = 0;
    }

    /// <summary>What the catalogue lines add to the one count the check saw: the library's number, beside the products'.</summary>
    private void ShowCatalogueOutcome(ProductImportOutcome? result)
    {
        importRecord = result?.Record;
        // The library headline replaces the check's one-count headline only when some rows went to
        // the library and a product result exists; otherwise the headline and tiles stay as the
        // check set them.
        if (result?.Routing is { ToLibrary: > 0 } summary && outcomeResult is { } imported)
        {
            var library = services.Formatter.Count(summary.ToLibrary);
            // With products created the heading names both counts; with none it speaks of the
            // library alone, pluralised on the library count.
            outcomeHeadline = imported.Created > 0
                ? Localiser.Text(CatalogueLibraryStringKeys.ImportDoneHeadlineBoth,
                    Args(("products", services.Formatter.Count(imported.Created)), ("library", library)))
                : Localiser.Plural(CatalogueLibraryStringKeys.ImportDoneHeadlineLibrary, summary.ToLibrary, Args(("count", library)));
            // The library sentence is appended after the existing outcome parts, so the
            // per-product wording still reads first.
            outcomeMessage = string.Join(" ", [.. outcomeParts, Text(CatalogueLibraryStringKeys.ImportDoneMessageLibrary)]);
            // The two cards move with the heading: the library's before the per-product ones.
            var before = OutcomeTiles.ToArray();
            // The rebuild assumes exactly four tiles: a products tile followed by left-out,
            // defaulted and duplicate tiles in that order. Any other layout is left untouched.
            if (before.Length == 4)
            {
                var counts = new[] { imported.LeftOut, imported.Defaulted, imported.Duplicates };
                // Up to two of the three problem counts are kept, preferring those above zero in
                // left-out, defaulted, duplicate order.
                var shown = Enumerable.Range(0, 3).Where(index => counts[index] > 0).Take(2).ToList();
                // If fewer than two counts were non-zero, the remaining slots are filled in the
                // order left-out, duplicate, defaulted. For example, with only defaulted at 3, the
                // shown indexes become 1 and then 0.
                foreach (var index in new[] { 0, 2, 1 })
                {
                    if (shown.Count < 2 && !shown.Contains(index)) shown.Add(index);
                }
                // Sorting restores the original tile order, so the cards keep their usual
                // left-to-right sequence whichever were picked.
                shown.Sort();
                var tiles = new List<ResultTile>
                {
                    new(Text(CatalogueLibraryStringKeys.ImportDoneTileProducts), services.Formatter.Count(imported.Created),
                        null, imported.Created > 0 ? StatTone.Positive : StatTone.Neutral),
                    new(Text(CatalogueLibraryStringKeys.ImportDoneTileLibrary), library,
                        Text(CatalogueLibraryStringKeys.ImportTileLibraryDesc), StatTone.Positive),
                };
                // Indexes are shifted by one because the old first tile (products) is replaced by
                // the two new lead tiles. The result is always four tiles.
                tiles.AddRange(shown.Select(index => before[index + 1]));
                OutcomeTiles = new ObservableCollection<ResultTile>(tiles);
            }
        }
        // The record line is added whether or not anything reached the library, as long as the
        // outcome carried a record.
        if (importRecord is { } record) OutcomeDetails.Add(new ResultDetailLine(Text(CatalogueLibraryStringKeys.ImportDoneRecord), record.Number));
    }

    private void NotifyCatalogue()
    {
        Notify(nameof(HasRecordActions));
        Notify(nameof(CanEditRecordInBulk));
        Notify(nameof(CanPrintRecordLabels));
        Notify(nameof(HasCatalogue));
        Notify(nameof(CatalogueHeading));
        Notify(nameof(HasCatalogueRouting));
        Notify(nameof(CatalogueRoutingText));
        Notify(nameof(HasCataloguePricesWarning));
        Notify(nameof(CatalogueProductsText));
        Notify(nameof(CatalogueLibraryText));
        Notify(nameof(ShowProductCounters));
        Notify(nameof(HasNamesRouting));
        Notify(nameof(NamesRoutingText));
    }

    // Which rows go ahead and what change is made for the file.
    private CheckState checkState;
    private CheckData? checkData;
    private int checkGeneration;
    /// <summary>The categories the file would create, found once per file.</summary>
    private NewTaxonomy? proposedTaxonomy;
    private bool isReading;
    private TabularSheet? sheet;
    private IReadOnlyList<RowOrigin>? origins;
    /// <summary>The column heading the picture is looked for under.</summary>
    private const string PictureColumn = "picture";

    private (bool ok, bool hasPicture, bool withCategories) pictureRunState;

    /// <summary>The folder the file's picture names are looked in, worded for what it is.</summary>
    private string pictureFolder;

    private ImportPictureLaunch? pictureLaunch;
    /// <summary>The room actually on offer; null says it was not fetched.</summary>
    private long? pictureFreeBytes;
    /// <summary>How old the file says a folder picture is; null says it was not asked.</summary>
    private TimeSpan? pictureTime;
    private const int BytesInAMegabyte = 1048576;
    private const double BytesInAGigabyte = 1073741824;

    private bool pictureOthers;
    private bool pictureClient;
    private StepRead productsRead;
    private int productsGeneration;
    private ImportFileSummary? productsSummary;
    /// <summary>What the ticked categories are expected to carry; zero until the flow has been told.</summary>
    private int chosenProducts;
    private int chosenVariants;
    private int leftProducts;
    private int leftVariants;
    private int tickedCategories;
    private int tickedBrands;
    private ListSelection? categorySelection;
    private ListSelection? brandSelection;
    private HashSet<int>? excludedCache;
    private bool excludedKnown;
    #region Column examples
    // The matching step shows, under each file column, a real value from the file.
    /// <summary>How much of the file the read looks at for the examples.</summary>
    private const int ExampleRows = 50;
    private const int ExampleCount = 3;
    private const int ExampleLength = 30;
    private const int FirstShownRows = 30;
    private const int ShownRowsPerBatch = 30;

    private bool matchBuilt;
    private ProductImportMap? effectiveMap;
    private ProductImportMap? automaticMap;
    private int namedColumns;
    private string[] examples = [];
    #endregion

    #region Bringing in the names from a file
    private StepRead namesRead;
    private int namesGeneration;
    private ImportFileSummary? namesSummary;
    #endregion

    #region Check report
    private const string ChooseStep = "choose";
    private const string MatchStep = "match";
    private const string ProductsStep = "products";
    private const string NamesStep = "names";
    private const string CheckStep = "check";
    private const string ImportStep = "import";
    /// <summary>How many problem rows the step keeps to itself, in order.</summary>
    private const int ProblemCap = 1000;
    /// <summary>How many rows *each reporting list* keeps to itself.</summary>
    private const int FailureCap = 100;
    private const int PreviewRows = 6;
    private const int PreviewColumns = 6;

    public bool IsChecking => checkState == CheckState.Running;
    public bool HasCheckResult => checkData != null && checkMessage.Length == 0;
    /// <summary>A fresh check that did not finish: the file could not be read, or the report
    /// itself failed.</summary>
    public bool HasCheckMessage => checkMessage.Length > 0;
    public string CheckMessage => checkMessage;
    public bool CheckPassed => HasCheckResult && checkState == CheckState.Finished
        && CurrentPlan is { } plan && plan.Ready + plan.Fixable + (routing?.ToLibrary ?? 0) > 0 && !PictureRoomShort;

    private ImportPlan? CurrentPlan => checkData?.Plan;

    public string ReadyText => services.Formatter.Count(CurrentPlan?.Ready ?? 0);
    public string FixedText => services.Formatter.Count(CurrentPlan?.Fixable ?? 0);
    public string InvalidText => services.Formatter.Count(CurrentPlan?.Invalid ?? 0);
    public string DuplicateText => services.Formatter.Count(CurrentPlan?.Duplicate ?? 0);

    public string ReadySplit => SplitOf(RowClass.Ready);
    public string FixedSplit => SplitOf(RowClass.Fixable);
    public string InvalidSplit => SplitOf(RowClass.Invalid);
    public string DuplicateSplit => SplitOf(RowClass.Duplicate);

    public string NotChosenNote => CurrentPlan is { } plan ? NotChosenText(plan) : string.Empty;
    public bool HasNotChosenNote => NotChosenNote.Length > 0;

    public string DuplicateBreakdown => checkData is { } check ? BreakdownOf(check.DuplicateReasons) : string.Empty;
    public bool HasDuplicateBreakdown => DuplicateBreakdown.Length > 0;

    private string SplitOf(RowClass rowClass)
    {
        var plan = CurrentPlan;
        if (plan == null || plan.ProductsIn(rowClass) + plan.VariantsIn(rowClass) <= 0) return string.Empty;
        return CountsText(plan.ProductsIn(rowClass), plan.VariantsIn(rowClass));
    }

    private string NotChosenText(ImportPlan plan)
    {
        var leftVariants = routing?.LibraryVariants ?? 0;
        // Library rows count as not chosen in the plan, so they are subtracted here. Library
        // variants are taken from both sides, which leaves library products as ToLibrary minus
        // LibraryVariants. For example, 10 not-chosen products with 7 to the library, 2 of them
        // variants, gives 10 − 5 = 5.
        var products = Math.Max(plan.NotChosenProducts - ((routing?.ToLibrary ?? 0) - leftVariants), 0);
        // Both results are clamped at zero, so a routing count larger than the plan's never
        // produces a negative amount.
        var variants = Math.Max(plan.NotChosenVariants - leftVariants, 0);
        if (products + variants <= 0) return string.Empty;
        return Localiser.Text(ProductsImportV2StringKeys.CheckNotChosen, Args(("amount", Amount(products, variants))));
    }

    private string BreakdownOf(IReadOnlyDictionary<DuplicateReason, int> reasons)
    {
        var parts = new List<string>();
        // Two reasons share each line: a clash within the file and a clash with an existing
        // product are reported as one "same name" count. The same holds for variants below.
        AddPart(parts, ProductsImportV2StringKeys.CheckDupSameName, Of(reasons, DuplicateReason.NameInFile) + Of(reasons, DuplicateReason.NameInShop));
        AddPart(parts, ProductsImportV2StringKeys.CheckDupSameSku, Of(reasons, DuplicateReason.SkuInShop));
        AddPart(parts, ProductsImportV2StringKeys.CheckDupSameBarcode, Of(reasons, DuplicateReason.BarcodeInShop));
        AddPart(parts, ProductsImportV2StringKeys.CheckDupParentHere, Of(reasons, DuplicateReason.ParentAlreadyHere));
        AddPart(parts, ProductsImportV2StringKeys.CheckDupSameVariant, Of(reasons, DuplicateReason.VariantInFile) + Of(reasons, DuplicateReason.VariantInShop));
        // Reasons with a zero count add no part; if every count is zero the result is empty and
        // the breakdown is hidden.
        return string.Join(" · ", parts);
    }

    private static int Of(IReadOnlyDictionary<DuplicateReason, int> reasons, DuplicateReason reason) => reasons.GetValueOrDefault(reason);

    private void AddPart(List<string> parts, ResourceKey key, int count)
    {
        if (count > 0) parts.Add(Localiser.Text(key, Args(("count", services.Formatter.Count(count)))));
    }

    public StatTone FixedTone => (CurrentPlan?.Fixable ?? 0) > 0 ? StatTone.Warn : StatTone.Neutral;
    public StatTone InvalidTone => (CurrentPlan?.Invalid ?? 0) > 0 ? StatTone.Danger : StatTone.Neutral;

    /// <summary>How many of the file's rows were continuation lines under their parent.</summary>
    public string PackRowsNote
    {
        get
        {
            var plan = CurrentPlan;
            return plan == null || plan.ContinuationRows <= 0 ? string.Empty
                : Counted(ProductsImportV2StringKeys.CheckPackRows, plan.ContinuationRows);
        }
    }

    public bool HasPackRowsNote => PackRowsNote.Length > 0;
    public bool HasNothingImportable => HasCheckResult && CurrentPlan is { } plan && plan.Ready + plan.Fixable == 0 && plan.Invalid > 0;
    public string NothingImportableText => Text(ProductsImportV2StringKeys.NothingImportable);
    public bool AllSkipped => HasCheckResult && CurrentPlan is { } plan && plan.Ready + plan.Fixable + plan.Invalid == 0 && plan.Duplicate > 0;
    public string AllSkippedText => Text(SetupImportStringKeys.CheckAllSkipped);

    public bool HasNewTaxonomy => proposedTaxonomy is { IsEmpty: false };

    public bool CreateNewTaxonomy
    {
        get => createNewTaxonomy;
        set
        {
            // Toggling is ignored while a check runs or before any check exists; each accepted
            // change starts a fresh check.
            if (createNewTaxonomy == value || checkState == CheckState.Running || checkData == null) return;
            createNewTaxonomy = value;
            Notify(nameof(CreateNewTaxonomy));
            Notify(nameof(ShowsCreatedOffNote));
            Notify(nameof(CanFlipCreate));
            RunCheckAsync();
        }
    }

    public bool CanFlipCreate => checkState != CheckState.Running;
    public bool ShowsCreatedOffNote => HasNewTaxonomy && !createNewTaxonomy;

    public ObservableCollection<TaxonomyLine> TaxonomyLines { get; }

    public bool HasUnknownUnits => UnitLines.Count > 0;
    public ObservableCollection<UnknownUnitLine> UnitLines { get; }
    public PagedRows<ProblemLine> Problems { get; }
    public string ProblemsHeading => Counted(ProductsImportV2StringKeys.ProblemsHeading, checkData?.ProblemTotal ?? 0);
    public bool HasProblems => HasCheckResult && checkData is { ProblemTotal: > 0 };
    public string ProblemsMore
    {
        get
        {
            var check = checkData;
            // Only problems beyond those kept in the list are counted as "more"; when the total
            // fits, the line is empty.
            if (check == null || check.ProblemTotal <= check.Problems.Count) return string.Empty;
            return Counted(ProductsImportV2StringKeys.ProblemsMore, check.ProblemTotal - check.Problems.Count);
        }
    }
    public bool HasProblemsMore => ProblemsMore.Length > 0;
    public bool HasWarnings => HasCheckResult && WarningLines.Count > 0;
    public ObservableCollection<WarningLine> WarningLines { get; }

    private bool showWarnings;
    public bool ShowWarnings => showWarnings && HasWarnings;
    public string WarningsToggleText => showWarnings ? Text(ProductsImportV2StringKeys.WarningsHide) : Counted(ProductsImportV2StringKeys.WarningsShow, CurrentPlan?.Warnings ?? 0);

    public void ToggleWarnings()
    {
        showWarnings = !showWarnings;
        Notify(nameof(ShowWarnings));
        Notify(nameof(WarningsToggleText));
    }

    public bool CanDownloadProblemRows
    {
        get
        {
            if (!HasCheckResult || checkData is not { } check) return false;
            // Problem rows are always taken from the fix-with-defaults selection, whatever mode is
            // chosen. A missing selection disables the download.
            var selection = check.Selections[ProductImportMode.FixWithDefaults];
            return selection != null && (selection.LeftOut.Count > 0 || selection.DefaultedProductCount > 0);
        }
    }

    public Task DownloadProblemRowsAsync(CancellationToken cancellationToken = default)
    {
        if (checkData is not { } check) return Task.CompletedTask;
        const ProductImportMode mode = ProductImportMode.FixWithDefaults;
        return SaveProblemRowsAsync(check.Plan, mode, check.Selections[mode], cancellationToken);
    }

    private async Task SaveProblemRowsAsync(ImportPlan forPlan, ProductImportMode mode, ImportSelection selection, CancellationToken cancellationToken)
    {
        // calls is held above zero for the whole build and save, and the finally releases it even
        // when the save is cancelled or throws.
        calls++;
        try
        {
            // The report is built off the UI thread. Cancelling before it starts skips the build,
            // and the cancellation surfaces as an exception.
            var bytes = await Task.Run(() => services.BuildProblemRows(ProblemRowsReport.Build(forPlan, mode, selection)), cancellationToken).ConfigureAwait(true);
            await SaveAndSayAsync(TableExportFormat.Xlsx, Text(ProductsImportV2StringKeys.FileNameProblemRows),
                bytes, ProductsImportV2StringKeys.FileSaved, ProductsImportV2StringKeys.FileSaveFailed, cancellationToken).ConfigureAwait(true);
        }
        finally { calls--; }
    }
    #endregion
}

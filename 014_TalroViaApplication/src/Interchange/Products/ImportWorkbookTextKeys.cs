using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// The keys the downloadable product template's own self-documenting sheets are written in — the Rules
/// about each column, the Lists of values a column accepts, the samples, and the report that puts a
/// problem's line, its column, what was written and why beside them. They live in the application tree
/// and are addressed by anyone who holds them, so the writer and a test of the workbook share ONE set
/// and cannot drift apart.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
public static class ImportWorkbookTextKeys
{
    /// <summary>
    /// Every key below begins with this prefix, so the text for this workbook stays in one
    /// namespace.
    /// </summary>
    public const string Prefix = "import.workbook.";

    /// <summary>
    /// The four sheets that were empty and carried no instructions at all have stayed empty since the
    /// import was built — only the product sheet had its cells, even though the workbook already carries their
    /// headers and sample rows. These give them the sheets the team planned: where a value comes from,
    /// whether a column may be left out, and what has to be true of another column.
    /// </summary>
    public const string TabProducts = Prefix + "tab.products";
    /// <summary>
    /// The sheet that explains each column.
    /// </summary>
    public const string TabRules = Prefix + "tab.rules";
    public const string TabSupermart = Prefix + "tab.sample-supermart";
    public const string TabElectronics = Prefix + "tab.sample-electronics";
    public const string TabPharmacy = Prefix + "tab.sample-pharmacy";
    public const string TabGarments = Prefix + "tab.sample-garments";
    /// <summary>
    /// The sheet of values each column accepts.
    /// </summary>
    public const string TabLists = Prefix + "tab.lists";
    /// <summary>
    /// The sheet that reports rows with problems.
    /// </summary>
    public const string TabProblemRows = Prefix + "tab.problem-rows";

    /// <summary>
    /// The sheet a fixed value is written to, beside the one written as typed — the value a blank cell,
    /// or a <c>use default</c>, was given instead. Written with its sheet, so an editor who opens the
    /// saved file sees the value a blank cell would have become, and can choose it rather than discover
    /// it. Named apart from respelling, which leaves a value as it was typed: a default replaced what
    /// was there.
    /// </summary>
    public const string TabReplacedValues = Prefix + "tab.replaced-values";

    /// <summary>What a sample row writes in a column it leaves out while its category runs a stock system the edition cannot operate.</summary>
    public const string SampleUnitsMissing = Prefix + "sample.units-missing";

    /// <summary>
    /// Title and section text for the Rules sheet.
    /// </summary>
    public const string RulesTitle = Prefix + "rules.title";
    public const string RulesHowTitle = Prefix + "rules.how.title";
    public const string HowCategories = Prefix + "rules.how.categories";
    public const string HowUnits = Prefix + "rules.how.units";
    public const string HowRequired = Prefix + "rules.how.required";
    public const string HowEmptyUnit = Prefix + "rules.how.empty-unit";
    public const string HowDuplicates = Prefix + "rules.how.duplicates";
    public const string HowModes = Prefix + "rules.how.modes";
    public const string HowPacks = Prefix + "rules.how.packs";
    public const string HowVariants = Prefix + "rules.how.variants";
    public const string HowHeaders = Prefix + "rules.how.headers";
    public const string HowCells = Prefix + "rules.how.cells";
    public const string HowSamples = Prefix + "rules.how.samples";
    /// <summary>
    /// Notes for features this edition cannot use.
    /// </summary>
    public const string EditionNoPacks = Prefix + "rules.edition.no-packs";
    public const string EditionNoBatches = Prefix + "rules.edition.no-batches";
    public const string EditionNoSerials = Prefix + "rules.edition.no-serials";
    public const string EditionNoVariants = Prefix + "rules.edition.no-variants";

    /// <summary>
    /// Column headers of the Rules sheet's own table.
    /// </summary>
    public const string ColumnColumn = Prefix + "rules.column.column";
    public const string ColumnRequired = Prefix + "rules.column.required";
    public const string ColumnType = Prefix + "rules.column.type";
    public const string ColumnAccepted = Prefix + "rules.column.accepted";
    public const string ColumnDefault = Prefix + "rules.column.default";
    public const string ColumnExample = Prefix + "rules.column.example";
    public const string ColumnGroup = Prefix + "rules.column.group";

    /// <summary>
    /// Words used inside Rules cells.
    /// </summary>
    public const string WordYes = Prefix + "rules.word.yes";
    public const string WordNo = Prefix + "rules.word.no";
    public const string RequiredWithPack = Prefix + "rules.required.with-pack";

    /// <summary>
    /// A key's variant row names the parent it counts under, when that parent is not yet in the file
    /// — the column pair is one declared dependency rather than one restated sixteen times.
    /// </summary>
    public const string RequiredWithParent = Prefix + "rules.required.with-parent";
    /// <summary>
    /// Default texts shown when a cell is left out.
    /// </summary>
    public const string DefaultRowCannotImport = Prefix + "rules.default.row-cannot-import";
    public const string DefaultLeftEmpty = Prefix + "rules.default.left-empty";
    /// <summary>An omitted pack on a sample row that runs no such category.</summary>
    public const string DefaultPackSkipped = Prefix + "rules.default.pack-skipped";
    public const string DefaultPlainProduct = Prefix + "rules.default.plain-product";

    /// <summary>
    /// Kind labels, one for each kind of value a column takes.
    /// </summary>
    public const string TypeText = Prefix + "rules.type.text";
    public const string TypeAmount = Prefix + "rules.type.amount";
    public const string TypeQuantity = Prefix + "rules.type.quantity";
    public const string TypeWhole = Prefix + "rules.type.whole";
    public const string TypePercent = Prefix + "rules.type.percent";
    public const string TypeYesNo = Prefix + "rules.type.yes-no";
    public const string TypeChoice = Prefix + "rules.type.choice";
    public const string TypeUnit = Prefix + "rules.type.unit";
    public const string TypeCategory = Prefix + "rules.type.category";
    public const string TypeBrand = Prefix + "rules.type.brand";
    public const string TypeTaxGroup = Prefix + "rules.type.tax-group";
    public const string TypeList = Prefix + "rules.type.list";
    public const string TypeBarcode = Prefix + "rules.type.barcode";

    /// <summary>
    /// Texts describing what each column accepts.
    /// </summary>
    public const string AcceptText = Prefix + "rules.accept.text";
    public const string AcceptPicture = Prefix + "rules.accept.picture";
    public const string AcceptSku = Prefix + "rules.accept.sku";
    public const string AcceptParentSku = Prefix + "rules.accept.parent-sku";
    public const string AcceptBarcode = Prefix + "rules.accept.barcode";
    public const string AcceptAmount = Prefix + "rules.accept.amount";
    public const string AcceptQuantity = Prefix + "rules.accept.quantity";
    public const string AcceptWhole = Prefix + "rules.accept.whole";
    public const string AcceptPackFactor = Prefix + "rules.accept.pack-factor";
    public const string AcceptPercent = Prefix + "rules.accept.percent";
    public const string AcceptYesNo = Prefix + "rules.accept.yes-no";
    public const string AcceptChoice = Prefix + "rules.accept.choice";
    /// <summary>Joined to AcceptChoice, which ends already.</summary>
    public const string AcceptChoiceAlso = Prefix + "rules.accept.choice-also";
    public const string AcceptUnit = Prefix + "rules.accept.unit";
    /// <summary>Read through pack_factor, which stands beside it.</summary>
    public const string AcceptPackUnit = Prefix + "rules.accept.pack-unit";

    public const string AcceptCategory = Prefix + "rules.accept.category";
    public const string AcceptBrand = Prefix + "rules.accept.brand";
    public const string AcceptTaxGroup = Prefix + "rules.accept.tax-group";
    public const string AcceptTags = Prefix + "rules.accept.tags";
    public const string AcceptExtraBarcodes = Prefix + "rules.accept.extra-barcodes";
    public const string AcceptColour = Prefix + "rules.accept.colour";
    public const string AcceptVariantKey = Prefix + "rules.accept.variant-key";

    public const string ListNone = Prefix + "rules.list.none";
    /// <summary>The note that a list runs on: the rest are on the lists sheet.</summary>
    public const string ListMore = Prefix + "rules.list.more";

    /// <summary>
    /// Group labels, matching ProductImportColumnGroup.
    /// </summary>
    public const string GroupCore = Prefix + "rules.group.core";
    public const string GroupClassification = Prefix + "rules.group.classification";
    public const string GroupCounter = Prefix + "rules.group.counter";
    public const string GroupStock = Prefix + "rules.group.stock";
    public const string GroupBatches = Prefix + "rules.group.batches";
    public const string GroupSerials = Prefix + "rules.group.serials";
    public const string GroupPharmacy = Prefix + "rules.group.pharmacy";
    public const string GroupPacks = Prefix + "rules.group.packs";
    public const string GroupVariants = Prefix + "rules.group.variants";

    /// <summary>
    /// Which edition a column needs.
    /// </summary>
    public const string EditionProfessional = Prefix + "rules.edition.professional";
    public const string EditionBasicUp = Prefix + "rules.edition.basic-up";

    /// <summary>
    /// Column headers of the problem-rows report.
    /// </summary>
    public const string ReportLine = Prefix + "report.line";
    public const string ReportColumn = Prefix + "report.column";
    public const string ReportTyped = Prefix + "report.typed";
    public const string ReportUsed = Prefix + "report.used";
    public const string ReportWhy = Prefix + "report.why";

    /// <summary>
    /// Summary lines of the problem-rows report.
    /// </summary>
    public const string ReportProducts = Prefix + "report.summary.products";
    public const string ReportCells = Prefix + "report.summary.cells";
    public const string ReportUnits = Prefix + "report.summary.units";
}

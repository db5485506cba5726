using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// An incoming brand that planning found absent: its name, the number of rows
/// that name it and the lines of those rows.
/// </summary>
[EditionFeature(Feature.ProductsImport)]
public sealed record NewBrand(string Name, int RowCount, IReadOnlyList<int> Lines);

/// <summary>An incoming attribute: as for brands.</summary>
[EditionFeature(Feature.ProductsImport)]
public sealed record NewAttribute(string Name, int RowCount, IReadOnlyList<int> Lines);

/// <summary>
/// An incoming attribute value: the value under its attribute, with the number
/// of rows that name it and the lines of those rows.
/// </summary>
[EditionFeature(Feature.ProductsImport)]
public sealed record NewAttributeValue(
    string Attribute, string Value, int RowCount, IReadOnlyList<int> Lines);

/// <summary>
/// Everything taxonomy that planning found absent: new categories, brands,
/// attributes and attribute values.
/// </summary>
[EditionFeature(Feature.ProductsImport)]
public sealed record NewTaxonomy(
    IReadOnlyList<NewCategory> NewCategories,
    IReadOnlyList<NewBrand> NewBrands,
    IReadOnlyList<NewAttribute> NewAttributes,
    IReadOnlyList<NewAttributeValue> NewAttributeValues)
{
    public static NewTaxonomy None { get; } = new([], [], [], []);

    public bool IsEmpty => NewCategories.Count == 0 && NewBrands.Count == 0
        && NewAttributes.Count == 0 && NewAttributeValues.Count == 0;

    public int Total => NewCategories.Count + NewBrands.Count
        + NewAttributes.Count + NewAttributeValues.Count;
}

[EditionFeature(Feature.ProductsImport)]
public sealed class ImportPlan
{
    // The row classes, for the tallies tables.
    private const int ClassSlots = 6;

    private readonly IReadOnlyList<IReadOnlyList<string>> sheetRows;
    private readonly ImportSnapshot snapshot;
    private readonly ImportCapabilities capabilities;
    private readonly ImportEditionView view;
    private readonly Dictionary<int, List<PlannedRow>> continuations;

    private readonly IReadOnlySet<int>? excludedLines;
    private readonly int[] productsByClass = new int[ClassSlots];
    private readonly int[] variantsByClass = new int[ClassSlots];
    private readonly IReadOnlyDictionary<int, int>? continuationOwners;
    private readonly bool requireDeviceType;

    // Stated families of owner rows, carried into the selection as-is.
    private readonly IReadOnlyDictionary<int, StatedOption>? familyOwners;

    internal ImportPlan(IReadOnlyList<IReadOnlyList<string>> sheetRows,
        ImportSnapshot snapshot, ImportCapabilities capabilities, ImportEditionView view,
        bool createNewTaxonomy, ImportRefusal refusal, IReadOnlyList<string> refusalColumns,
        ProductImportMap map, IReadOnlyList<PlannedRow> rows, NewTaxonomy newTaxonomy,
        IReadOnlyList<ImportUnknownUnit> unknownUnits,
        IReadOnlySet<int>? excludedLines = null, int notChosenProducts = 0, int notChosenVariants = 0,
        IReadOnlyDictionary<int, int>? continuationOwners = null, bool requireDeviceType = false,
        CategoryVocabulary? categoryVocabulary = null, IReadOnlyDictionary<int, StatedOption>? familyOwners = null)
    {
        this.continuationOwners = continuationOwners;
        this.requireDeviceType = requireDeviceType;
        this.familyOwners = familyOwners;
        CategoryVocabulary = categoryVocabulary;
        this.sheetRows = sheetRows;
        this.snapshot = snapshot;
        this.capabilities = capabilities;
        this.view = view;
        CreateNewTaxonomy = createNewTaxonomy;
        Refusal = refusal;
        RefusalColumns = refusalColumns;
        Map = map;
        Rows = rows;
        NewTaxonomy = newTaxonomy;
        UnknownUnits = unknownUnits;
        this.excludedLines = excludedLines;
        NotChosenProducts = notChosenProducts;
        NotChosenVariants = notChosenVariants;
        continuations = new Dictionary<int, List<PlannedRow>>();

        // Index follow-on rows by the product line they join, in row order; an owner line of zero
        // marks a row that joins nothing, so it gets no list.
        foreach (var row in rows)
        {
            if (row.OwnerLine == 0)
                continue;

            if (!continuations.TryGetValue(row.OwnerLine, out var belongs))
            {
                belongs = [];
                continuations[row.OwnerLine] = belongs;
            }

            belongs.Add(row);
        }

        // One pass sets every tally; the counters are get-only and are only ever written here, so
        // a plan never changes after construction.
        foreach (var row in rows)
        {
            // Follow-on rows count only as continuations and stay out of the class tallies, so
            // ProductRows counts each product once however many lines it spans.
            if (row.IsContinuation)
            {
                ContinuationRows++;
            }
            else
            {
                // The row's class indexes the tallies arrays directly, so a class whose number is
                // ClassSlots or more would throw here.
                if (row.IsVariant) variantsByClass[(int)row.Class]++;
                else productsByClass[(int)row.Class]++;

                // Only the four counted classes have a public total; any other class still reaches
                // the per-class arrays.
                switch (row.Class)
                {
                    case RowClass.Ready: Ready++; break;
                    case RowClass.Fixable: Fixable++; break;
                    case RowClass.Duplicate: Duplicate++; break;
                    case RowClass.Invalid: Invalid++; break;
                }
            }

            foreach (var issue in row.Issues)
            {
                if (issue.Severity == CellIssueSeverity.Warning)
                {
                    Warnings++;
                    // The opening-without-cost tally is a subset of Warnings, so the one warning
                    // is counted under both.
                    if (issue.ProblemKey == "import.warn.opening-without-cost")
                        OpeningWithoutCost++;
                }
                else if (issue.Fixable && row.CountsAs == RowClass.Fixable)
                {
                    SubstitutionCount++;
                }
            }

            // Opening stock counts only product rows that will be written with a positive
            // quantity; a null or zero quantity, and invalid or duplicate rows, are left out.
            if (!row.IsContinuation && row.Class is RowClass.Ready or RowClass.Fixable
                && row.Fixed.OpeningQuantity is > 0m)
                OpeningStockRows++;
        }
    }

    /// <summary>
    /// The category vocabulary the plan resolved category paths against, when the
    /// sheet had the category columns; bulk writing forms missing nodes through it
    /// so the written paths resolve exactly as planning saw them.
    /// </summary>
    internal CategoryVocabulary? CategoryVocabulary { get; }

    /// <summary>
    /// The snapshot planning matched the sheet against — not the latest: the next
    /// writer's check compares it with the live snapshot to decide whether the
    /// catalogue moved since, the test a later plan has to pass to be confirmable.
    /// </summary>
    internal ImportSnapshot Snapshot => snapshot;

    public ImportRefusal Refusal { get; }
    public IReadOnlyList<string> RefusalColumns { get; }
    public ProductImportMap Map { get; }

    /// <summary>
    /// Whether planning admitted unknown categories, brands and attribute values
    /// — to be created by the write, together with the chain above them. Chosen
    /// at planning because they decide which rows are ready rather than which
    /// survive: the preview the administrator confirms is the preview that runs.
    /// </summary>
    public bool CreateNewTaxonomy { get; }
    public ImportEditionView View => view;
    public IReadOnlyList<PlannedRow> Rows { get; }
    public NewTaxonomy NewTaxonomy { get; }
    public IReadOnlyList<ImportUnknownUnit> UnknownUnits { get; }

    public int Ready { get; }
    public int Fixable { get; }
    public int Invalid { get; }
    public int Duplicate { get; }
    public int ContinuationRows { get; }
    public int Warnings { get; }
    public int SubstitutionCount { get; }
    public int OpeningStockRows { get; }
    public int OpeningWithoutCost { get; }

    /// <summary>Product rows, variants counted with their product.</summary>
    public int ProductRows => Ready + Fixable + Invalid + Duplicate;

    /// <summary>Products the administrator did not choose, as counted when the plan was made.</summary>
    public int NotChosenProducts { get; }

    /// <summary>Variants the administrator did not choose, as counted when the plan was made.</summary>
    public int NotChosenVariants { get; }

    /// <summary>Products (not counting variants) of one class, for the summary tables.</summary>
    public int ProductsIn(RowClass rowClass)
        => (int)rowClass is >= 0 and < ClassSlots ? productsByClass[(int)rowClass] : 0;

    /// <summary>Variants of one class, for the summary tables.</summary>
    public int VariantsIn(RowClass rowClass)
        => (int)rowClass is >= 0 and < ClassSlots ? variantsByClass[(int)rowClass] : 0;

    /// <summary>
    /// An owner with no follow-on rows gets an empty list, never null.
    /// </summary>
    public IReadOnlyList<PlannedRow> ContinuationsOf(int ownerLine)
        => continuations.TryGetValue(ownerLine, out var belongs) ? belongs : [];

    /// <summary>
    /// The same plan with no rows, no refusal, no new taxonomy and no unknown
    /// units, keeping its inputs, exclusions and not-chosen counts.
    /// </summary>
    internal ImportPlan AsEmptyForLibrary()
        => new(sheetRows, snapshot, capabilities, view, CreateNewTaxonomy,
            ImportRefusal.None, [], Map, [], NewTaxonomy.None, [],
            excludedLines, NotChosenProducts, NotChosenVariants, continuationOwners, requireDeviceType, CategoryVocabulary, familyOwners);

    /// <summary>
    /// The same matched sheet planned again with the unknown taxonomy admitted
    /// or refused. Planning is deterministic over this sheet, snapshot,
    /// capabilities, edition view and reviewer overrides, so recomputing from
    /// the retained inputs is exactly the plan a fresh upload would build — and
    /// the one the preview has to show whichever toggle state shipped it.
    /// </summary>
    public ImportPlan WithNewTaxonomy(bool createNewTaxonomy)
        => createNewTaxonomy == CreateNewTaxonomy
            ? this
            : ImportPlanner.Run(sheetRows, snapshot, capabilities, view, createNewTaxonomy, excludedLines, continuationOwners, requireDeviceType, CategoryVocabulary is not null, familyOwners);

    /// <summary>
    /// Selects rows to write from this plan, planned again first when the
    /// taxonomy choice differs from the one it was made with.
    /// </summary>
    public ImportSelection Select(ProductImportMode mode, bool createNewTaxonomy)
    {
        // Re-plan first so the selection is built from rows classed under the requested taxonomy
        // choice, never the stale ones.
        var withTaxonomy = WithNewTaxonomy(createNewTaxonomy);
        // The plan's own snapshot is passed, not the live one, so selection matches what planning
        // saw.
        return ImportSelectionBuilder.Build(withTaxonomy, mode, snapshot);
    }
}

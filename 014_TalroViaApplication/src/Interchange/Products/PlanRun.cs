namespace TalroVia.Application.Interchange.Products;

using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

/// <summary>
/// Builds an import plan. Reads every row once, in order, and holds what the file has
/// claimed so far. A row is final when it has been read.
/// Nothing here refuses the file because of one bad cell. A row with a problem becomes an
/// invalid or fixable line, and a file is refused whole only for its columns, the user's
/// rights, or having nothing creatable in it.
/// </summary>
[EditionFeature(Feature.ProductImport)]
internal sealed class PlanRun(
    IReadOnlyList<IReadOnlyList<string>> sheetRows,
    ImportSnapshot snapshot,
    ImportCapabilities capabilities,
    ImportEditionView view,
    bool createNew,
    IReadOnlySet<int> excludedLines,
    IReadOnlyDictionary<int, int>? continuationOwners = null,
    bool requireDeviceType = false,
    bool sheetCategories = false,
    IReadOnlyDictionary<int, StatedOption>? familyOwners = null)
{
    /// <summary>
    /// The rows as read, header line included at 0.
    /// </summary>
    private readonly IReadOnlyList<IReadOnlyList<string>> rows = sheetRows;
    private readonly ImportSnapshot snapshot = snapshot;
    private readonly ImportCapabilities capabilities = capabilities;
    private readonly ImportEditionView view = view;
    private readonly bool createNew = createNew;
    private readonly IReadOnlySet<int> excludedLines = excludedLines;
    private readonly bool requireDeviceType = requireDeviceType;
    private readonly bool sheetCategories = sheetCategories;
    private readonly IReadOnlyDictionary<int, StatedOption>? familyOwners = familyOwners;
    /// <summary>
    /// Replaced in Execute when the file carries its own category list; otherwise it resolves only
    /// against the snapshot.
    /// </summary>
    private TaxonomyRegistry registry = new(snapshot, null);
    private readonly List<RowBuilder> builders = [];
    private readonly HashSet<string> nameClaims = new(StringComparer.Ordinal);
    private readonly HashSet<string> skuClaims = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> barcodeClaims = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> variantClaims = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RowBuilder> productsBySku = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RowBuilder> productsByBarcode = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, RowBuilder> productsByLine = [];
    private readonly Dictionary<string, int> unknownUnits = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> unknownUnitSpelling = new(StringComparer.OrdinalIgnoreCase);
    private readonly IReadOnlyDictionary<int, int>? continuationOwners = continuationOwners;
    private readonly ImportLineChoice choice = new(excludedLines);
    private readonly IReadOnlyDictionary<int, StatedOption>? families =
        view.Variants && familyOwners is { Count: > 0 } ? familyOwners : null;
    private readonly Dictionary<int, int> optionCountOfHead = [];
    private readonly Dictionary<int, List<RowBuilder>> optionsOfHead = [];
    private int notChosenProducts;
    private int notChosenVariants;
    private CategoryVocabulary? categoryVocabulary;

    /// <summary>Reads the file into a plan, or refuses it.</summary>
    internal ImportPlan Execute()
    {
        if (this.rows.Count is 0)
        {
            return this.Refused(ImportRefusal.NoRows, [], null);
        }

        // A null header row is read as an empty one, so the map reports the required columns as
        // missing rather than throwing.
        var map = ProductImportMapping.Map(this.rows[0] ?? [], this.view);
        if (!map.IsUsable)
        {
            return this.Refused(ImportRefusal.MissingRequiredColumn, map.Missing, map);
        }

        if (!this.capabilities.CanCreateProducts)
        {
            return this.Refused(ImportRefusal.CannotCreateProducts, [], map);
        }

        // In sheet mode the registry is rebuilt over the file's own category list before any row
        // is planned, so every category check sees the same vocabulary.
        if (this.sheetCategories)
        {
            this.categoryVocabulary = ReadCategoryVocabulary(map);
            this.registry = new TaxonomyRegistry(this.snapshot, this.categoryVocabulary);
        }

        //enough before the row loop that a family's head can be planned as it is read,
        // as a child already is.
        if (this.families is not null)
        {
            foreach (var option in this.families.Values)
            {
                // Option counts per head are taken before any row is read. That way PlanProduct
                // can mark a head as a family head when it meets it, even if its options come
                // later in the file. For example, options on lines 5, 6 and 7 that all name head
                // line 4 give optionCountOfHead[4] = 3.
                this.optionCountOfHead[option.HeadLine] =
                    this.optionCountOfHead.TryGetValue(option.HeadLine, out var count) ? count + 1 : 1;
            }
        }

        // A row is a file row, where its product line in the signal is blank
        // and what it says is in the cells.
        for (var index = 1; index < this.rows.Count; index++)
        {
            var cells = this.rows[index] ?? [];
            StatedOption? stated = null;
            // Sheet lines are counted from 1 with the header as line 1, so row index i is line i +
            // 1. A blank row still goes on when the family list states an option for its line,
            // because the option's values come from the owner rather than from the cells.
            var hasStatedOption = this.families is not null && this.families.TryGetValue(index + 1, out stated);
            if (IsBlank(cells) && !hasStatedOption)
            {
                continue;
            }

            var parsed = CellParser.Parse(map, cells, index + 1, this.view);
            // A stated option is applied only to an ordinary row. A continuation keeps its parsed
            // cells, and the stated value is dropped below.
            if (hasStatedOption && stated is not null && !parsed.Row.IsContinuation)
            {
                // what the owner said for this line, following the same two steps a
                // chained row's pack comes from, and no more than that.
                parsed = parsed with { Row = this.StateOption(parsed.Row, stated) };
            }
            else
            {
                // A chain line carries no stated option of its own, whatever its owner turned out to be.
                stated = null;
            }

            // Line choice is checked on the parsed row, so a skipped line is counted as a product
            // or a variant from its own parent SKU. It never reaches the claim sets, so it cannot
            // block a later row.
            if (this.choice.Skips(parsed.Row))
            {
                this.CountNotChosen(parsed.Row);
                continue;
            }

            var parseIssues = new List<CellIssue>(parsed.Issues);
            // A continuation becomes its own builder without running any of the product checks.
            // Only its pack cells are planned, against an owner read earlier.
            if (parsed.Row.IsContinuation)
            {
                this.PlanContinuation(parsed.Row, parseIssues);
                continue;
            }

            this.PlanProduct(parsed.Row, parseIssues, stated);
        }

        // An empty plan is refused whole. NothingChosen is reported when the line choice left
        // something out, even if the file also had rows that could not be planned; otherwise
        // NoRows is reported.
        if (this.builders.Count is 0)
        {
            return this.Refused(
                this.choice.SkippedAny ? ImportRefusal.NothingChosen : ImportRefusal.NoRows,
                [],
                map);
        }

        // Finalise runs only after every row is read, because axis agreement, parent packs, owner
        // classes and family hold-backs all depend on rows that come later.
        this.Finalise();

        var planned = this.builders.Select(this.ToPlannedRow).ToList();
        // The taxonomy is built from the fixed values of ready and fixable product rows only.
        // Invalid, duplicate and continuation rows create no category, brand or attribute.
        var taxonomy = ImportSelectionBuilder.TaxonomyOf(
            this.snapshot,
            // continuations and orphans carry nothing but their pack, which would
            // keep a brand alive with no product under it beside the product it
            // annotates, which carries the same text already.
            planned.Where(row => row is { IsContinuation: false, Class: RowClass.Ready or RowClass.Fixable })
                .Select(row => (row, row.Fixed)),
            this.categoryVocabulary);
        // Unknown units are listed most-used first, with ties in ordinal key order. The spelling
        // shown is the first one the file used, because lookups ignore case. For example, "Bx" on
        // three rows and "bx" on one count as four under "Bx".
        var unknownUnits = this.unknownUnits
            .OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new ImportUnknownUnit(this.unknownUnitSpelling[pair.Key], pair.Value))
            .ToList();

        return new ImportPlan(
            this.rows,
            this.snapshot,
            this.capabilities,
            this.view,
            this.createNew,
            ImportRefusal.None,
            [],
            map,
            planned,
            taxonomy,
            unknownUnits,
            this.excludedLines,
            this.notChosenProducts,
            this.notChosenVariants,
            this.continuationOwners,
            this.requireDeviceType,
            this.categoryVocabulary,
            this.familyOwners);
    }

    /// <summary>
    /// The file's own category list, from the column the map points at. Only ever called
    /// in sheet mode. A failure inside names no structured category, so the ordinary
    /// refusal mapping covers it, and the supply path cannot reach the file's strings.
    /// </summary>
    private CategoryVocabulary ReadCategoryVocabulary(ProductImportMap map)
    {
        var texts = new List<string>();
        for (var index = 1; index < this.rows.Count; index++)
        {
            var cells = this.rows[index] ?? [];
            if (IsBlank(cells))
            {
                continue;
            }

            // This pre-pass reads every non-blank row, including lines the choice later skips and
            // continuation rows, so the vocabulary does not depend on the selection.
            texts.Add(CellParser.Parse(map, cells, index + 1, this.view).Row.Category);
        }

        return CategoryVocabulary.FromTexts(texts);
    }

    /// <summary>Counts one skipped line as a product or a variant left out.</summary>
    private void CountNotChosen(ProductImportRow row)
    {
        if (row.IsContinuation)
        {
            // what the file says here is a chain line, and a chain line is never on the
            // list, so the list is not short on it.
            return;
        }

        (row.ParentSku.Length is 0 ? ref this.notChosenProducts : ref this.notChosenVariants)++;
    }

    /// <summary>A row with nothing in it, which the file carries a tidy number of.</summary>
    internal static bool IsBlank(IReadOnlyList<string> cells)
    {
        foreach (var cell in cells)
        {
            if (!string.IsNullOrWhiteSpace(cell))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The text under a column, read the way the parser reads a cell.</summary>
    private static string Text(ProductImportRow row, string column)
    {
        var ordinal = ProductImportColumns.Find(column).Ordinal;
        // A row shorter than the column's ordinal reads as empty text rather than going out of
        // range. Scientific notation is kept as typed, so the issue shows the cell as the owner
        // wrote it.
        return row.RawCells.Count <= ordinal
            ? string.Empty
            : CellParser.Clean(row.RawCells[ordinal], multiline: false);
    }

    /// <summary>A problem the owner fixes before the file imports.</summary>
    private static CellIssue Error(
        string column,
        string typed,
        string key,
        string? substitute = null,
        bool? fixable = null,
        IReadOnlyList<string>? detail = null) =>
        new(column, typed, key, fixable ?? ProductImportColumns.Find(column).Fixable,
            substitute ?? ProductImportColumns.Find(column).DefaultToken, CellIssueSeverity.Error)
        { Detail = detail ?? [] };

    /// <summary>
    /// A notice about a fact the row builds anyway. Always fixable, because a warning with
    /// nothing in the way of it has no business refusing the file.
    /// </summary>
    private static CellIssue Warning(string column, string typed, string key) =>
        new(column, typed, key, true, string.Empty, CellIssueSeverity.Warning);

    /// <summary>
    /// What the errors leave the row as. Any unfixable error sends the whole line, warnings
    /// cannot change that, and otherwise a fixable error is what the cells lacked and the
    /// defaults cover.
    /// </summary>
    private static RowClass Classify(List<CellIssue> issues)
    {
        // The first unfixable error decides Invalid straight away. Warnings are skipped entirely,
        // so a row with only warnings stays Ready.
        var fixable = false;
        foreach (var issue in issues)
        {
            if (issue.Severity is not CellIssueSeverity.Error)
            {
                continue;
            }

            if (!issue.Fixable)
            {
                return RowClass.Invalid;
            }

            fixable = true;
        }

        return fixable ? RowClass.Fixable : RowClass.Ready;
    }

    private ImportPlan Refused(
        ImportRefusal refusal,
        IReadOnlyList<string> missingOrDenied,
        ProductImportMap? map) =>
        new(this.rows, this.snapshot, this.capabilities, this.view, this.createNew, refusal,
            missingOrDenied, map, [], NewTaxonomy.None, [], this.excludedLines,
            this.notChosenProducts, this.notChosenVariants, this.continuationOwners,
            this.requireDeviceType, this.categoryVocabulary, this.familyOwners);

    private void PlanProduct(ProductImportRow row, List<CellIssue> issues, StatedOption? stated = null)
    {
        // A row is a family head only if some stated option names its line. A stated option on its
        // own line never counts as a head here.
        var builder = new RowBuilder(row, issues)
        {
            Stated = stated,
            // symmetric, because a head a later option names checks as the head, so can a head no
            // option names. A head nothing names is carried unchecked.
            IsFamilyHead = this.optionCountOfHead.ContainsKey(row.Line),
        };
        this.builders.Add(builder);
        // Lines are indexed before the duplicate check, so continuations and stated options can
        // still find a row that turns out to be a duplicate.
        this.productsByLine[row.Line] = builder;
        if (stated is not null)
        {
            if (!row.Price.HasValue)
            {
                // its own when the cell is missing, rather than the generic message a product
                // meets when it has neither a price nor a line to buy from. Only where the
                // shared rule flagged its absence, as nothing else reads it.
                if (issues.RemoveAll(issue => issue.ProblemKey is "import.cell.price-missing") > 0)
                {
                    issues.Add(Error("price", string.Empty, "import.cell.option-price-missing", string.Empty, fixable: false));
                }
            }

            if (!this.optionsOfHead.TryGetValue(stated.HeadLine, out var options))
            {
                options = [];
                this.optionsOfHead[stated.HeadLine] = options;
            }

            options.Add(builder);
        }
        else if (builder.IsFamilyHead)
        {
            // its own price says nothing a single product's does not say, so uniform prices
            // cannot force the owner to pick one price per option, but the head carries none.
            issues.RemoveAll(issue => issue.ProblemKey is "import.cell.price-missing");
        }

        // Variant resolution runs before the SKU and barcode indexes and the duplicate check,
        // because DuplicateOf reads IsVariant, ParentToken and ParentIsDuplicate.
        this.ResolveVariant(builder);

        if (row.Sku.Length is not 0)
        {
            // the first claims the SKU, and the names and barcodes a file may not repeat.
            this.productsBySku.TryAdd(row.Sku, builder);
        }

        if (row.Barcode.Length is not 0)
        {
            this.productsByBarcode.TryAdd(row.Barcode, builder);
        }

        // A duplicate row drops every issue and returns before the field checks and before Claim.
        // It therefore claims nothing, and later rows are never judged against it.
        var reason = this.DuplicateOf(builder);
        if (reason is not null)
        {
            // A product already in the shop is complete, and this file does not change
            // what it is: the row becomes a lookup into the shop, and the first claim
            // everything else here depends on keeps it.
            builder.Issues.Clear();
            builder.Duplicate = reason;
            builder.Class = RowClass.Duplicate;
            builder.PictureTargetUid = PictureTargetOf(builder, reason.Value);
            if (reason is DuplicateReason.NameInShop && !builder.IsVariant)
            {
                // Only a plain product gets a shop lookup by name. A variant named in the shop is
                // left with no existing product.
                builder.ExistingProductUid = this.snapshot.FindProductUidByName(row.Name);
            }
            else if (reason is DuplicateReason.SkuInShop && !builder.IsVariant &&
                     this.snapshot.FindProductBySku(row.Sku) is { IsVariant: false } existing)
            {
                // A shared SKU names neither type, and an existing variant's name
                // backstop does not exist, so the file's request is refused rather
                // than turned into a mismatched lookup.
                builder.ExistingProductUid = existing.Uid;
            }

            return;
        }

        var unit = this.ResolveUnit(builder);
        this.CheckMoneyPlaces(builder);
        CheckPlaces(builder, "opening_qty", row.OpeningQuantity, unit);
        CheckPlaces(builder, "reorder_minimum", row.ReorderMinimum, unit);
        CheckPlaces(builder, "reorder_point", row.ReorderPoint, unit);
        CheckPlaces(builder, "reorder_quantity", row.ReorderQuantity, unit);
        this.CheckCategory(builder);
        this.CheckBrand(builder);
        this.CheckTaxGroup(builder);
        this.CheckSku(builder);
        this.CheckCost(builder);
        CheckPrices(builder);
        CheckExpiry(builder);
        // A family head takes the head rules instead of the opening-stock rules, so an opening
        // count on a head is unfixable rather than a permission or tracking problem.
        if (builder.IsFamilyHead)
        {
            this.CheckFamilyHead(builder);
        }
        else
        {
            this.CheckOpening(builder);
        }

        this.CheckSerial(builder);
        CheckMedicine(builder);
        // A row's own pack cells are checked with the row as its own owner. Its factor, unit and
        // defaults are recorded before any continuation of it is read.
        if (this.view.Packs && row.HasPackData)
        {
            CheckPackLevel(builder, builder);
        }

        // The pack barcode is checked together with the unit barcodes, so the same number in both
        // columns of one row is reported as repeated.
        this.CheckBarcodes(builder, includePackBarcode: this.view.Packs && row.HasPackData);
        builder.Class = Classify(builder.Issues);
        if (builder.Class is not RowClass.Invalid)
        {
            // Only a committed row may claim what it wanted. A declined row that
            // opens no product holds no name, SKU, barcode or choice, so a later
            // row wanting the same thing is judged alone rather than against a
            // claim that leads nowhere.
            this.Claim(builder);
        }
    }

    /// <summary>
    /// What a family's head carries, which is what the shop calls that shape elsewhere: a
    /// product that never takes stock and carries no picture, in a family a cashier picks
    /// from. A count or a picture would say what the file never meant to, and the shop
    /// changes neither afterwards, so it is refused rather than carried and ignored.
    /// </summary>
    private void CheckFamilyHead(RowBuilder head)
    {
        var row = head.Typed;
        if (row.OpeningQuantity is > 0)
        {
            head.Issues.Add(Error(
                "opening_qty",
                Text(row, "opening_qty"),
                "import.cell.opening-on-main-product", string.Empty, fixable: false));
        }

        // A head with more than 200 stated options is refused as a whole. The count comes from the
        // family list, not from how many options survived planning.
        if (this.optionCountOfHead.TryGetValue(row.Line, out var options) && options > 200)
        {
            head.Issues.Add(Error(
                "name",
                row.Name,
                "import.cell.too-many-options",
                string.Empty,
                fixable: false));
        }
    }

    /// <summary>
    /// Where a row that opens nothing is heading, kept only where the choice of line is the
    /// only reason it does not: what the file's own SKU names only when the owner has not
    /// accepted the row. A barcode is checked whatever else is wrong with the row, and what
    /// a file's repeated SKU names changes underneath it. The reason disposes of the picture
    /// rather than turning into a product.
    /// </summary>
    private Guid? PictureTargetOf(RowBuilder builder, DuplicateReason reason) =>
        reason switch
        {
            DuplicateReason.NameInShop => this.snapshot.FindProductUidByName(builder.Typed.Name),
            DuplicateReason.SkuInShop => this.snapshot.FindProductBySku(builder.Typed.Sku)?.Uid,
            DuplicateReason.BarcodeInShop => this.snapshot.FindBarcodeOwner(builder.Typed.Barcode),
            // what the file names is a variant, not the family, so the gallery it reaches is the
            // variant's own.
            DuplicateReason.VariantInShop when builder.VariantParentUid is { } parent =>
                this.snapshot.FindVariantUid(parent, ImportVariantKeys.Canonical(builder.Typed.VariantPairs)),
            _ => null,
        };

    /// <summary>
    /// Resolves which product a row is a variant of, and the tokens its axes carry, or
    /// files the problem. The two halves of the parent sticker decide it together.
    /// </summary>
    private void ResolveVariant(RowBuilder builder)
    {
        // An earlier parse error on the variant key means nothing here is reliable, so the row is
        // left as whatever the parser made it.
        if (!this.view.Variants || builder.HasKey("import.cell.variant-bad-key"))
        {
            // not Variants, or the sticker was malformed, and either way there is
            // nothing here to decide.
            return;
        }

        if (builder.Stated is { } stated)
        {
            this.ResolveStatedOption(builder, stated);
            return;
        }

        var parentSku = builder.Typed.ParentSku;
        var key = builder.Typed.VariantKey;
        if (parentSku.Length is 0 && key.Length is 0)
        {
            return;
        }

        // Exactly one of the two halves present is an error. Both absent means a plain product,
        // which returned above.
        if ((parentSku.Length is not 0) != (key.Length is not 0))
        {
            builder.Issues.Add(Error(
                parentSku.Length is 0 ? "variant_key" : "parent_sku",
                parentSku.Length is 0 ? key : parentSku,
                "import.cell.variant-incomplete",
                "(plain product)"));
            return;
        }

        RowBuilder? ownerInFile = null;
        RowBuilder? doomedOwner = null;
        // what the shop holds under the same SKU rules first, a row opening a product under
        // an existing one never gets that far, and what the file holds under one its
        // earlier row would have resolved.
        if (this.productsBySku.TryGetValue(parentSku, out var inFile))
        {
            // Only a committed parent in the file can take variants. An Invalid parent falls
            // through to the shop lookup, so a shop product with the same SKU can still be found.
            if (inFile.Class is RowClass.Ready or RowClass.Fixable)
            {
                ownerInFile = inFile;
            }
            else if (inFile.Class is RowClass.Duplicate)
            {
                // a lookup into a product the shop already has, which a variant row of
                // its own may still stand under when the shop's variant yet to come is
                // this one. The reason the parent row never opens a line is the reason
                // its variants neither fail as variant-incomplete nor open a parent of
                // their own, so the FIRST variant to name it doubles as the parent row
                // it stands for, and the others of the same choice find it already
                // made.
                doomedOwner = inFile;
            }
        }

        if (ownerInFile is not null)
        {
            if (ownerInFile.IsVariant)
            {
                builder.Issues.Add(Error(
                    "parent_sku", parentSku,
                    "import.cell.variant-parent-is-variant",
                    "(plain product)"));
                return;
            }

            // File parents are tokened "L" plus their line and shop parents "U" plus their id, so
            // the two kinds can never collide in the variant claim keys.
            builder.ParentToken = "L" + ownerInFile.Typed.Line.ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            // The shop is consulted only when no committed parent with this SKU has been read
            // earlier in the file.
            var existing = this.snapshot.FindProductBySku(parentSku);
            if (existing is not null)
            {
                if (existing.IsVariant)
                {
                    // "(plain product)" holds a column's place, where every other
                    // substitute names a value the file could have carried.
                    builder.Issues.Add(Error(
                        "parent_sku", parentSku,
                        "import.cell.variant-parent-is-variant",
                        "(plain product)"));
                    return;
                }

                builder.VariantParentUid = existing.Uid;
                builder.ParentToken = "U" + existing.Uid.ToString("N", CultureInfo.InvariantCulture);
            }
            else if (doomedOwner is not null)
            {
                // This returns before the axes are resolved, so nothing is pending for creation.
                // DuplicateOf then reports ParentAlreadyHere.
                builder.IsVariant = true;
                builder.VariantParent = doomedOwner;
                builder.ParentIsDuplicate = true;
                return;
            }
            else
            {
                // sole message shape that names a row the owner fixes before the file is
                // submitted rather than a row the rules built. A substitute that is not a
                // composed row, which is the only shape a text can be in.
                builder.Issues.Add(Error(
                    "parent_sku", parentSku,
                    "import.cell.variant-parent-unknown",
                    "(plain product)"));
                return;
            }
        }

        // the registry is the one that reads the spelling and decides the axis kinds, and
        // a row that would open an axis it cannot open says so alongside everything else
        // the row gets wrong rather than alone, while what the row does say carries over
        // to a second pass that sees what this pass created instead.
        var resolutions = new List<CoordinateResolution>(builder.Typed.VariantPairs.Count);
        var anyNew = false;
        // Every pair is resolved before any refusal, so anyNew reflects the whole key and not just
        // its first new axis.
        foreach (var pair in builder.Typed.VariantPairs)
        {
            var resolution = this.registry.ResolveCoordinate(pair.Attribute, pair.Value);
            resolutions.Add(resolution);
            anyNew |= resolution.NeedsCreation;
        }

        if (anyNew)
        {
            if (!this.capabilities.CanCreateAttributes)
            {
                // can create attributes, and an axis of a new name is a new attribute
                // behind the row, the same as any other field the product would create.
                // the axes this row reads as existing are exact matches, full stop, so
                // what it writes against one is not its to say, and a row choosing two
                // spellings a product's axis can be spelled one way between cannot
                // import alone, as however right the row is, variant creation never
                // reconciles against a spelling the axis already has.
                builder.Issues.Add(Error(
                    "variant_key",
                    builder.Typed.VariantKey,
                    "import.cell.attribute-denied",
                    "(plain product)"));
                return;
            }

            if (!this.createNew)
            {
                // an axis that does not load when the variant is then refused as
                // missing, which says why neither could, rather than offering the
                // product the shop does not have as the reason the axis is not there.
                builder.Issues.Add(Error(
                    "variant_key",
                    builder.Typed.VariantKey,
                    "import.cell.variant-not-created",
                    "(plain product)"));
                return;
            }

            // and the variant reads through it, since an axis this file creates is
            // still in its cart within this file, and its own row is what runs
            // create-if-absent.
            builder.PendingCoordinates.AddRange(resolutions);
        }

        builder.IsVariant = true;
        builder.VariantParent = ownerInFile;
        if (ownerInFile is not null)
        {
            ownerInFile.IsParent = true;
        }

        // The axes key ignores values and order. For example, Size=M;Colour=Red and
        // Colour=Blue;Size=L give the same key: the folded attribute names, sorted ordinally and
        // joined with ';'. CheckAxes compares these keys per parent.
        builder.AxesKey =
            string.Join(';', builder.Typed.VariantPairs.Select(pair => ImportText.Fold(pair.Attribute)).Order(StringComparer.Ordinal));

        // a product line a file uses only to anchor variants may leave its name blank.
        // the variant's own invents one below, and holding this flag to being a
        // product's own name is what lets the variant's row use the one for it
        // instead; the line this clears was written because the file named nothing in
        // a column a product's row reads, which is the not-importable shape the
        // builder above still reports for a line nothing variant-shaped points at.
        if (builder.Typed.Name.Length is 0)
        {
            // A variant may come with a blank name, so the missing-name error the parser raised is
            // withdrawn here. CheckAxes adds it back if the row stops being a variant.
            builder.Issues.RemoveAll(issue => issue.ProblemKey is "import.cell.name-missing");
        }
    }

    private ProductImportRow StateOption(ProductImportRow row, StatedOption option) =>
        row with
        {
            ParentSku = this.productsByLine.TryGetValue(option.HeadLine, out var owner) && owner.Typed.Sku.Length > 0
                ? owner.Typed.Sku
                : "L" + option.HeadLine.ToString(CultureInfo.InvariantCulture),
            VariantKey = CellParser.RenderVariantKey(option.Pairs),
            VariantPairs = option.Pairs,
        };

    private void ResolveStatedOption(RowBuilder builder, StatedOption stated)
    {
        var row = builder.Typed;
        // an option's own name is the head's plus its own word for it, written here rather
        // than stated by the file, which is what the blank name was waiting for.
        builder.Issues.RemoveAll(issue => issue.ProblemKey is "import.cell.name-missing");
        // A head that is skipped, blank-and-unplanned or later in the file is not in
        // productsByLine yet. Its options are refused as having an unknown parent.
        if (!this.productsByLine.TryGetValue(stated.HeadLine, out var head))
        {
            // an option whose head the user left out of the list leads to a product the
            // shop does not have, which is what the statement was the only compiled
            // statement of a shape for, so it is refused for that shape to hold.
            builder.Issues.Add(Error(
                "variant_key",
                row.VariantKey,
                "import.cell.variant-parent-unknown",
                "(plain product)"));
            return;
        }

        if (head.Stated is not null)
        {
            // family variants do not nest, and a head the user stated its own values of
            // is one of the family's variants rather than where its new ones belong.
            builder.Issues.Add(Error(
                "variant_key",
                row.VariantKey,
                "import.cell.variant-parent-is-variant",
                "(plain product)"));
            return;
        }

        builder.ParentToken = "L" + head.Typed.Line.ToString(CultureInfo.InvariantCulture);
        // A duplicate head behaves like a duplicate parent SKU. The option returns early, and
        // DuplicateOf answers ParentAlreadyHere.
        if (head.Class is RowClass.Duplicate)
        {
            // a row doubling as its parent line the same way a child row does, and twice
            // over when the same value is named, which the next option is what catches.
            builder.IsVariant = true;
            builder.VariantParent = head;
            builder.ParentIsDuplicate = true;
            return;
        }

        var pairs = row.VariantPairs;
        var axes = new HashSet<string>(StringComparer.Ordinal);
        var resolutions = new List<CoordinateResolution>(pairs.Count);
        var anyNew = false;
        // A stated option must carry between 1 and 8 pairs. Outside that range, none of its pairs
        // is resolved.
        var problem = pairs.Count is 0 || pairs.Count > 8;
        foreach (var pair in pairs)
        {
            if (problem)
            {
                break;
            }

            var resolution = this.registry.ResolveCoordinate(pair.Attribute, pair.Value);
            // An option may not introduce a new attribute, leave a value empty, or give the same
            // folded axis twice. A new value on an existing attribute is still allowed and shows
            // up through NeedsCreation.
            if (resolution.AttributeIsNew || pair.Value.Length is 0 || !axes.Add(ImportText.Fold(pair.Attribute)))
            {
                // a value that does not fit its axis the one way a stated value can be wrong
                // once its axis is the family's own, an emptiness the tokeniser does not mean,
                // and the axis per value a keyed variant is allowed that a family's options
                // are not.
                problem = true;
            }
            else
            {
                resolutions.Add(resolution);
                anyNew |= resolution.NeedsCreation;
            }
        }

        if (problem)
        {
            // a key the tokeniser passed that a stated value is not entitled to present, carrying
            // the cell the owner wrote.
            builder.Issues.Add(Error(
                "variant_key",
                row.VariantKey,
                "import.cell.variant-bad-key",
                "(plain product)"));
            return;
        }

        if (anyNew)
        {
            if (!this.capabilities.CanCreateAttributes)
            {
                builder.Issues.Add(Error(
                    "variant_key",
                    row.VariantKey,
                    "import.cell.attribute-denied",
                    "(plain product)"));
                return;
            }

            if (!this.createNew)
            {
                builder.Issues.Add(Error(
                    "variant_key",
                    row.VariantKey,
                    "import.cell.variant-not-created",
                    "(plain product)"));
                return;
            }

            // and the variant reads through it, since an axis this file creates is
            // still in its cart within this file, and its own row is what runs
            // create-if-absent.
            builder.PendingCoordinates.AddRange(resolutions);
        }

        builder.IsVariant = true;
        builder.VariantParent = head;
        // The head becomes a parent only once an option resolves against it. CheckParentsWithPacks
        // relies on this flag.
        head.IsParent = true;
        builder.AxesKey =
            string.Join(';', pairs.Select(pair => ImportText.Fold(pair.Attribute)).Order(StringComparer.Ordinal));
    }

    /// <summary>Why a row's product is already here, or where its file claimed it first.</summary>
    private DuplicateReason? DuplicateOf(RowBuilder builder)
    {
        var row = builder.Typed;

        if (builder.IsVariant)
        {
            // the exact match UploadVariants's own row() makes, SKU, barcode and name
            // turned off, so this cannot refuse what the save accepts.
            if (builder.ParentIsDuplicate)
            {
                // the parent row does not import, so the variant cannot, and saying so
                // once at the source is what the answer that beat this is for.
                return DuplicateReason.ParentAlreadyHere;
            }

            var canonical = ImportVariantKeys.Canonical(row.VariantPairs);
            // A shop variant can be matched only when the parent is a shop product. A file parent
            // has no id yet.
            if (builder.VariantParentUid is { } parentUid &&
                this.snapshot.HasVariant(parentUid, canonical))
            {
                return DuplicateReason.VariantInShop;
            }

            // The U+0001 separator keeps the parent token and the canonical key apart, so no token
            // and key pair can be rebuilt from a different split. Claims come only from committed
            // variant rows.
            if (this.variantClaims.Contains(builder.ParentToken + '\u0001' + canonical))
            {
                return DuplicateReason.VariantInFile;
            }

            // A variant's own SKU matters only against the shop here. A SKU repeated within the
            // file is left to CheckSku.
            return row.Sku.Length is not 0 && this.snapshot.ProductSkus.Contains(row.Sku)
                ? DuplicateReason.SkuInShop
                : null;
        }

        // A nameless plain product is never a duplicate; its missing name stays an error of its
        // own.
        if (row.Name.Length is 0)
        {
            return null;
        }

        // The order is: shop name, file name, shop SKU, shop barcode. The first hit gives the
        // reason, and a file SKU or barcode repeat is reported by its own check instead.
        if (this.snapshot.HasProductNamed(row.Name))
        {
            return DuplicateReason.NameInShop;
        }

        if (this.nameClaims.Contains(ImportText.Fold(row.Name)))
        {
            return DuplicateReason.NameInFile;
        }

        if (row.Sku.Length is not 0 && this.snapshot.ProductSkus.Contains(row.Sku))
        {
            return DuplicateReason.SkuInShop;
        }

        return row.Barcode.Length is not 0 && this.snapshot.HoldsBarcode(row.Barcode)
            ? DuplicateReason.BarcodeInShop
            : null;
    }

    /// <summary>
    /// What the row's sell unit is, falling back to the shop's piece.
    /// </summary>
    private ImportUnit? ResolveUnit(RowBuilder builder)
    {
        var typed = builder.Typed.UnitCode;
        // "piece" is looked up once. It serves both as the default when the cell is empty and as
        // the fallback when the typed unit is unknown.
        var piece = this.snapshot.FindUnit("piece");

        if (typed.Length is 0)
        {
            if (piece is null)
            {
                builder.Issues.Add(Error(
                    "unit", string.Empty, "import.cell.no-default-unit", string.Empty, fixable: false));
                return null;
            }

            // An empty unit is filled from the shop's piece code, so later checks and OwnerUnit
            // see a real code.
            builder.UnitCode = piece.Code;
            return piece;
        }

        var resolved = this.snapshot.FindUnit(typed);
        if (resolved is not null)
        {
            // written as the shop's code, so the product's row and its first stock
            // movement refer to the one the apply step finds.
            builder.UnitCode = resolved.Code;
            return resolved;
        }

        // An unknown unit is fixable only when the shop has a piece to substitute. Without one,
        // the row is Invalid.
        builder.Issues.Add(Error(
            "unit",
            typed,
            "import.cell.unknown-unit",
            // "piece" when the shop has one, because most products are counted that
            // way and a row that falls to it says so in its substitute column.
            piece is null ? string.Empty : "piece",
            fixable: piece is not null));
        this.Tally(builder, typed);
        // The piece, or null, is returned, so the decimal checks run against the unit the row will
        // actually get. With no piece they are skipped.
        return piece;
    }

    /// <summary>Counts a spelling of a unit the shop's units are not.</summary>
    private void Tally(RowBuilder builder, string typed)
    {
        // UnknownUnitsSeen is per row. A pack unit is tallied on the owner, so a continuation and
        // its owner naming the same unknown unit count once.
        if (!builder.UnknownUnitsSeen.Add(typed))
        {
            // one row naming the same unit in every column counts once, the way
            // every other spelling here counts its rows rather than its mentions.
            return;
        }

        if (this.unknownUnits.TryGetValue(typed, out var rows))
        {
            this.unknownUnits[typed] = rows + 1;
        }
        else
        {
            this.unknownUnits[typed] = 1;
            // The spelling is set only when a key first appears, so the report shows the first
            // spelling met.
            this.unknownUnitSpelling[typed] = typed;
        }
    }
    /// <summary>
    /// One decimal too many in a money cell, a problem of its own since a product
    /// stores no decimal finer than the shop does.
    /// </summary>
    private void CheckMoneyPlaces(RowBuilder builder)
    {
        var places = this.snapshot.MoneyDecimalPlaces;
        // Money is checked for extra places only when the shop keeps fewer than 4. At 4 or more,
        // nothing here is rejected.
        if (places >= 4)
        {
            return;
        }

        var row = builder.Typed;
        TooFine(builder, "price", row.Price, "import.cell.price-bad", places);
        TooFine(builder, "cost", row.Cost, "import.cell.bad-money", places);
        TooFine(builder, "min_selling_price", row.MinSellingPrice, "import.cell.bad-money", places);
        TooFine(builder, "mrp", row.Mrp, "import.cell.bad-money", places);
    }

    private static void TooFine(
        RowBuilder builder,
        string column,
        decimal? value,
        string key,
        int places)
    {
        // decimal.Round is compared with the value itself. For example, with 2 places, 12.345
        // rounds to 12.34 or 12.35, which differs from 12.345, so the cell gets an issue; 12.30
        // passes.
        if (value is { } amount && decimal.Round(amount, places) != amount)
        {
            builder.Issues.Add(Error(
                column,
                Text(builder.Typed, column),
                key,
                substitute: null));
        }
    }

    /// <summary>
    /// A quantity or a count with more decimals than its unit allows, which is the cell
    /// being wrong rather than the unit, so the key is the cell's.
    /// </summary>
    private static void CheckPlaces(
        RowBuilder builder,
        string column,
        decimal? value,
        ImportUnit? unit)
    {
        // Without a resolved unit there is no place count to check against, and the unit error
        // already stands on the row.
        if (value is not { } cellValue || unit is null)
        {
            return;
        }

        // The count of places comes from the resolved unit. For example, a unit with 0 places
        // rejects 1.5 in opening_qty, while one with 3 places accepts it.
        if (decimal.Round(cellValue, unit.DecimalPlaces) != cellValue)
        {
            builder.Issues.Add(Error(
                column,
                Text(builder.Typed, column),
                "import.cell.too-many-decimals",
                string.Empty));
        }
    }

    /// <summary>
    /// Where the category cell is worth opening, refused for not by the rows already open:
    /// what the file's own category list made changes nothing about which route leads here.
    /// </summary>
    private void CheckCategory(RowBuilder builder)
    {
        var path = builder.Typed.Category;
        if (path.Length is 0)
        {
            return;
        }

        var resolution = this.registry.ResolveCategory(path);
        switch (resolution.Outcome)
        {
            // A new category is held as pending and committed only in Claim. A rejected row
            // therefore leaves the path unresolved for the next row that names it.
            case ResolutionOutcome.New:
                if (!this.capabilities.CanCreateCategories)
                {
                    builder.Issues.Add(Error(
                        "category",
                        path,
                        "import.cell.category-denied",
                        substitute: null));
                }
                else if (!this.createNew)
                {
                    builder.Issues.Add(Error(
                        "category",
                        path,
                        "import.cell.category-not-created",
                        substitute: null));
                }
                else
                {
                    builder.PendingCategory = resolution;
                }

                break;
            case ResolutionOutcome.Ambiguous:
                // each candidate where the owner can see it.
                builder.Issues.Add(Error(
                    "category", path,
                    "import.cell.ambiguous-category", substitute: null,
                    detail: resolution.AmbiguousPaths));
                break;
            case ResolutionOutcome.Archived:
                builder.Issues.Add(Error(
                    "category",
                    path,
                    "import.cell.category-archived",
                    substitute: null));
                break;
            case ResolutionOutcome.NameTaken:
                builder.Issues.Add(Error(
                    "category",
                    path,
                    "import.cell.category-name-taken",
                    substitute: null));
                break;
        }
    }

    private void CheckBrand(RowBuilder builder)
    {
        var name = builder.Typed.Brand;
        if (name.Length is 0)
        {
            return;
        }

        var resolution = this.registry.ResolveBrand(name);
        switch (resolution.Outcome)
        {
            case ResolutionOutcome.New:
                if (!this.capabilities.CanCreateBrands)
                {
                    builder.Issues.Add(Error(
                        "brand",
                        name,
                        "import.cell.brand-denied",
                        substitute: null));
                }
                else if (!this.createNew)
                {
                    builder.Issues.Add(Error(
                        "brand",
                        name,
                        "import.cell.brand-not-created",
                        substitute: null));
                }
                else
                {
                    builder.PendingBrand = resolution;
                }

                break;
            case ResolutionOutcome.Archived:
                builder.Issues.Add(Error(
                    "brand",
                    name,
                    "import.cell.brand-archived",
                    substitute: null));
                break;
        }
    }

    /// <summary>
    /// A tax group the shop has not adopted is refused: the adopted rows are what the
    /// apply step writes against.
    /// </summary>
    private void CheckTaxGroup(RowBuilder builder)
    {
        var name = builder.Typed.TaxGroup;
        if (name.Length is not 0 && this.snapshot.AdoptedTaxGroup(name) is null)
        {
            builder.Issues.Add(Error(
                "tax_group",
                name,
                "import.cell.unknown-tax-group",
                substitute: null));
        }
    }

    /// <summary>
    /// Where the SKU is worth using, refused for not by the first product to take it,
    /// which is what makes two products reached in one import a defined outcome.
    /// </summary>
    private void CheckSku(RowBuilder builder)
    {
        var sku = builder.Typed.Sku;
        // An existing sku issue from the parser stops this check, so one cell does not report two
        // SKU problems.
        if (sku.Length is 0 || builder.HasIssue("sku"))
        {
            return;
        }

        if (this.snapshot.ProductSkus.Contains(sku))
        {
            builder.Issues.Add(Error(
                "sku",
                sku,
                "import.cell.sku-taken",
                substitute: null));
            return;
        }

        // skuClaims holds only committed rows. An earlier Invalid row with the same SKU does not
        // make this one repeated.
        if (this.skuClaims.Contains(sku))
        {
            builder.Issues.Add(Error(
                "sku",
                sku,
                "import.cell.sku-repeated",
                substitute: null));
            return;
        }

        // Held as pending until Claim, which runs only for rows that are not Invalid.
        builder.PendingSku = sku;
    }

    /// <summary>
    /// Cost written for a cashier is not failed, since the shop knows it's not theirs
    /// to set, but it must not be implied as having landed.
    /// </summary>
    private void CheckCost(RowBuilder builder)
    {
        // Cost cells raise warnings only when the user cannot see cost. They never raise errors,
        // so a row stays Ready on their account.
        if (this.capabilities.CanSeeAndSetCost)
        {
            return;
        }

        var row = builder.Typed;
        if (row.Cost.HasValue)
        {
            builder.Issues.Add(Warning("cost", Text(row, "cost"), "import.warn.cost-ignored"));
        }

        if (row.MarkupBasisPoints.HasValue)
        {
            builder.Issues.Add(Warning("markup_percent", Text(row, "markup_percent"), "import.warn.cost-ignored"));
        }

        if (this.view.Packs && row.PackCost.HasValue)
        {
            builder.Issues.Add(Warning("pack_cost", Text(row, "pack_cost"), "import.warn.cost-ignored"));
        }
    }

    /// <summary>
    /// An ordering the product cannot have, which would otherwise fail only when the shop
    /// finally says no, with a total behind it that does not know the file existed.
    /// </summary>
    private void CheckPrices(RowBuilder builder)
    {
        var row = builder.Typed;
        if (row.MinSellingPrice is { } floor && row.Price is { } price && floor > price)
        {
            builder.Issues.Add(Error(
                "min_selling_price",
                Text(row, "min_selling_price"),
                "import.cell.min-price-above-price"));
        }

        // A price above the MRP is always unfixable, whatever the column's default says.
        if (row.Mrp is { } mrp && row.Price is { } sellPrice && sellPrice > mrp)
        {
            builder.Issues.Add(Error(
                "mrp",
                Text(row, "mrp"),
                "import.cell.price-above-mrp",
                fixable: false));
        }

        // The markup comparison needs cost, so without that right it is skipped rather than
        // checked against a cost that will not land.
        if (!this.capabilities.CanSeeAndSetCost)
        {
            return;
        }

        if (row.MarkupBasisPoints is not { } written ||
            row.Cost is not { } cost ||
            cost <= decimal.Zero ||
            row.Price is not { } markedUpPrice)
        {
            return;
        }

        // a basis point either way is the extra decimal a markup can be carried at
        // while no price may be, so the rounded forms agreeing is not the disagreement
        // this warns, a written mark-up that does not get that far from its own cost.
        if (Math.Abs(((markedUpPrice - cost) / cost * 10000m) - written) > 1m)
        {
            builder.Issues.Add(Warning(
                "markup_percent",
                Text(row, "markup_percent"),
                "import.warn.markup-mismatch"));
        }
    }

    /// <summary>
    /// An expiry model written on a product not tracked by expiry is a warning rather
    /// than an error, since the shop gives the cells no power to act and the row itself
    /// is the file's best content.
    /// </summary>
    private static void CheckExpiry(RowBuilder builder)
    {
        var row = builder.Typed;
        // Only an explicit true counts as tracked, so an empty expiry cell warns about any day
        // counts like false does.
        if (row.ExpiryTracked is true)
        {
            return;
        }

        if (row.ExpiryReturnDays is not null)
        {
            builder.Issues.Add(Warning(
                "expiry_return_days",
                Text(row, "expiry_return_days"),
                "import.warn.expiry-days-ignored"));
        }

        if (row.ExpiryDiscountDays is not null)
        {
            builder.Issues.Add(Warning(
                "expiry_discount_days",
                Text(row, "expiry_discount_days"),
                "import.warn.expiry-days-ignored"));
        }
    }

    /// <summary>
    /// Refused without the serial path: the medicine fields are set only inside the per-unit
    /// save, which the import never takes, so a medicine product would be left wrong with the
    /// cells still there. The check reads the cells as written and names neither value as
    /// their own source, since the order in which it is reached is no part of the file's
    /// meaning and the aspect, a unit's number and its expiry, is the default's to name.
    /// </summary>
    private static void CheckMedicine(RowBuilder builder)
    {
        var row = builder.Typed;
        // Only an explicit false with medicine details is refused. An empty medicine cell with
        // details passes this check.
        if (row.Medicine is false && row.CarriesMedicineDetails)
        {
            builder.Issues.Add(Error(
                "medicine",
                Text(row, "medicine"),
                "import.cell.medicine-with-details",
                string.Empty,
                fixable: false));
        }

        CheckMedicineAndSerial(builder);
    }

    /// <summary>
    /// Together with the medicine columns, which each read axes the other's view nominates, so
    /// each column sees the cell it has the only right to and no other.
    /// </summary>
    private static void CheckMedicineAndSerial(RowBuilder builder)
    {
        var row = builder.Typed;
        // the child line's parent marker stands in for a column only when a child line carries
        // one. A row closed by the earlier child of the same choice has no owner to read, so a
        // medicine parent's own marker is what the variant is asked against, rather than being
        // read as the no-owner case and declined for a resolution the registry made after the
        // apply step skipped the row.
        var parent = builder.ParentIsDuplicate ? null : builder.VariantParent?.Typed;
        if ((row.SerialCapture ?? parent?.SerialCapture ?? SerialCaptureMode.Off) is SerialCaptureMode.Off)
        {
            return;
        }

        if (row.Medicine is true ||
            row.CarriesMedicineDetails ||
            parent is { CarriesMedicineDetails: true } ||
            (!row.Medicine.HasValue && parent?.Medicine is true))
        {
            builder.Issues.Add(Error(
                "serial_capture",
                Text(row, "serial_capture"),
                "import.cell.medicine-and-serial",
                string.Empty,
                fixable: false));
        }
    }

    /// <summary>
    /// What the serial behaviour cells need around them, and nothing of a chain line's own:
    /// the owner reads the product's side, which a chain line does not carry, so what a cashier
    /// does at the till with a file's stock figure is the owner's own setting to act on.
    /// </summary>
    private void CheckSerial(RowBuilder builder)
    {
        var row = builder.Typed;
        if (row.SerialCapture is null or SerialCaptureMode.Off)
        {
            return;
        }

        // An empty type is read as a stocked product, so serial capture is refused only for a type
        // that is explicitly something else.
        if ((row.Type ?? ProductType.Stocked) is not ProductType.Stocked)
        {
            builder.Issues.Add(Error(
                "serial_capture",
                Text(row, "serial_capture"),
                "import.cell.serial-not-stocked",
                string.Empty));
            return;
        }

        // Only rows with no parent SKU need a device type. Variants, including stated options, are
        // exempt. An empty cell and the enum's default value count alike as missing.
        if (this.requireDeviceType && row.ParentSku.Length is 0)
        {
            if (row.DeviceType.GetValueOrDefault() == default(DeviceType))
            {
                builder.Issues.Add(Error(
                    "device_type",
                    Text(row, "device_type"),
                    "import.cell.device-type-missing",
                    string.Empty,
                    fixable: false));
            }
        }
    }

    /// <summary>
    /// Opening stock belongs outside the import, and the reasons owe nothing to one another:
    /// each is why routing the cell through the row would be wrong, and naming the others
    /// is what left an owner deciding the product could not be imported at all.
    /// </summary>
    private void CheckOpening(RowBuilder builder)
    {
        var row = builder.Typed;
        // A zero or negative count is ignored, not refused.
        if (row.OpeningQuantity is not { } opening || opening <= decimal.Zero)
        {
            return;
        }

        var cell = Text(row, "opening_qty");
        // The issue count is taken first, so the closing warning can tell whether any refusal
        // below was added.
        var before = builder.Issues.Count;
        // counting is stock adjustment within the shop's sync guard, the same right the
        // counting service holds, and a product import already requires that guard.
        if (!this.capabilities.CanAdjustStock)
        {
            builder.Issues.Add(Error(
                "opening_qty",
                cell,
                "import.cell.opening-needs-permission",
                string.Empty));
        }

        if (row.BatchTracked is true || row.ExpiryTracked is true)
        {
            builder.Issues.Add(Error(
                "opening_qty",
                cell,
                "import.cell.opening-tracked-product",
                string.Empty));
        }

        if (row.SerialCapture is { } mode and not SerialCaptureMode.Off)
        {
            builder.Issues.Add(Error(
                "opening_qty",
                cell,
                "import.cell.opening-serial-product",
                string.Empty));
        }

        if ((row.Type ?? ProductType.Stocked) is not ProductType.Stocked)
        {
            builder.Issues.Add(Error(
                "opening_qty",
                cell,
                "import.cell.opening-not-stocked",
                string.Empty));
        }

        // a count with no cost the user may see, on a row nothing else refused, is noted
        // rather than refused.
        if (builder.Issues.Count == before && (this.capabilities.CanSeeAndSetCost ? row.Cost : null) is null)
        {
            builder.Issues.Add(Warning("opening_qty", cell, "import.warn.opening-without-cost"));
        }
    }

    private void CheckBarcodes(RowBuilder builder, bool includePackBarcode)
    {
        var row = builder.Typed;
        var rowSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var accepted = new List<string>();
        var repeats = new List<(string Value, string ProblemKey)>();

        // The main barcode goes through the shared check first, so a number repeated in the extra
        // column is reported against the extra column.
        this.CheckOneBarcode(builder, "barcode", row.Barcode, rowSeen, builder.PendingBarcodes);
        foreach (var extra in row.BarcodesExtra)
        {
            // accepted unit barcodes count into "added" and the identified-without-
            // barcode refusal's "n of m" without being named in the substitute, so
            // a repeated one is noted where the owner can see it rather than
            // quietly shortening the list.
            var problem = this.BarcodeProblem(extra, rowSeen);
            if (problem.Length is 0)
            {
                // rowSeen holds the canonical form, so the same number written two ways in one row
                // is caught as repeated.
                rowSeen.Add(ClaimKey(extra));
                accepted.Add(extra);
                builder.PendingBarcodes.Add(extra);
            }
            else
            {
                repeats.Add((extra, problem));
            }
        }

        // The substitute offered for a repeated extra barcode is the accepted list joined with
        // '|'. For example, "111|222" when a third value repeats one of them.
        var accepteds = string.Join('|', accepted);
        foreach (var repeat in repeats)
        {
            builder.Issues.Add(Error(
                "barcodes_extra",
                repeat.Value,
                repeat.ProblemKey,
                accepteds));
        }

        if (includePackBarcode && row.PackBarcode.Length is not 0)
        {
            var packAccepted = new List<string>();
            this.CheckOneBarcode(builder, "pack_barcode", row.PackBarcode, rowSeen, packAccepted);
            if (packAccepted.Count > 0)
            {
                // Only the first accepted value is kept. The list ever holds at most the one pack
                // barcode.
                builder.PendingPackBarcode = packAccepted[0];
            }
        }
    }

    /// <summary>
    /// A continuation's own pack barcode, and nothing of the product's: a variant-reading
    /// continuation is exempt from the product rules above (the shop's saving path models
    /// a variant's row as read in full, a gap in that reading path this work does nothing
    /// about), but its pack barcode is the same field for the same column and checked the
    /// same way.
    /// </summary>
    private void CheckPackBarcodeOnly(RowBuilder builder)
    {
        var row = builder.Typed;
        if (row.PackBarcode.Length is 0)
        {
            return;
        }

        var accepted = new List<string>();
        // A continuation starts with an empty row set. Its pack barcode is matched only against
        // the shop and the committed claims of earlier rows.
        this.CheckOneBarcode(builder, "pack_barcode", row.PackBarcode, new HashSet<string>(StringComparer.OrdinalIgnoreCase), accepted);
        if (accepted.Count > 0)
        {
            builder.PendingPackBarcode = accepted[0];
        }
    }

    private void CheckOneBarcode(RowBuilder builder, string column, string value, HashSet<string> rowSeen, List<string> claims)
    {
        if (value.Length is 0)
        {
            return;
        }

        var problem = this.BarcodeProblem(value, rowSeen);
        if (problem.Length > 0)
        {
            builder.Issues.Add(Error(column, value, problem, string.Empty));
            return;
        }

        rowSeen.Add(ClaimKey(value));
        claims.Add(value);
    }

    /// <summary>
    /// Matched on the number the barcode is, not its text: an EAN-13 filed as one
    /// written as a UPC-A is one barcode as the scanner reads it, and the stock
    /// list holds the scan.
    /// </summary>
    private string BarcodeProblem(string value, HashSet<string> rowSeen)
    {
        // The shop is checked before the file, so a number in both is reported as taken rather
        // than repeated.
        if (this.snapshot.HoldsBarcode(value))
        {
            return "import.cell.barcode-taken";
        }

        if (this.barcodeClaims.Contains(ClaimKey(value)) || rowSeen.Contains(ClaimKey(value)))
        {
            return "import.cell.barcode-repeated";
        }

        return string.Empty;
    }

    /// <summary>The scanner's own number, shared with the row's barcode check and the snapshot.</summary>
    private static string ClaimKey(string value) =>
        GtinForms.Canonical(value.Trim()) ?? value;

    /// <summary>A row annotating a product line instead of opening one of its own.</summary>
    private void PlanContinuation(ProductImportRow row, List<CellIssue> parseIssues)
    {
        // Only the pack, which is the whole reason a continuation is accepted, and
        // which the owner's structure signal says where to find: the line that opened
        // the family, because the opener's own line at its start is still an
        // ordinary blank the planner skips, closed by the owner row that came before
        // it.
        var packIssues = parseIssues
            .Where(issue => ProductImportColumns.Find(issue.Column).Group is ProductImportColumnGroup.Packs)
            .ToList();
        var builder = new RowBuilder(row, packIssues);
        this.builders.Add(builder);

        RowBuilder? owner = null;
        // The owner is found by, in order: the line the structure names, then the SKU, then the
        // barcode. The SKU and barcode maps hold only earlier rows with the first use winning, so
        // a continuation above its product is orphaned.
        if (this.continuationOwners is not null && this.continuationOwners.TryGetValue(row.Line, out var ownerLine))
        {
            this.productsByLine.TryGetValue(ownerLine, out owner);
        }
        else if (row.Sku.Length is not 0)
        {
            this.productsBySku.TryGetValue(row.Sku, out owner);
        }
        else if (row.Barcode.Length is not 0)
        {
            this.productsByBarcode.TryGetValue(row.Barcode, out owner);
        }

        if (owner is null)
        {
            // a pack with nothing to go in.
            builder.IsOrphan = true;
            // An orphan is Invalid and keeps that class in Finalise and ToPlannedRow. Its issue
            // names the SKU column when it has a SKU, otherwise the barcode column.
            builder.Class = RowClass.Invalid;
            var reference = row.Sku.Length is not 0
                ? "sku"
                : "barcode";
            builder.Issues.Add(Error(
                reference,
                row.Sku.Length is not 0 ? row.Sku : row.Barcode,
                "import.cell.pack-orphan",
                string.Empty,
                fixable: false));
            return;
        }

        builder.Owner = owner;
        // Continuations are attached even when the owner is a duplicate, so later parent checks
        // can walk them.
        owner.Continuations.Add(builder);
        if (owner.Class is RowClass.Duplicate)
        {
            // with nothing in, a warning must not decide the class, and the owner's own
            // existing product is with the shop rather than in this file, so this pack
            // belongs to neither side of the comparison anyway.
            builder.Issues.Clear();
            builder.Class = RowClass.Duplicate;
            return;
        }

        // Checked against the owner's recorded pack state, so factors, units and defaults used by
        // earlier levels of the same owner count.
        CheckPackLevel(builder, owner);
        CheckPackBarcodeOnly(builder);
        builder.Class = Classify(builder.Issues);
        // Claimed here, because continuations never go through Claim. A pack-skipped level claims
        // nothing, so a later row may still use the number.
        if (builder.Class is not RowClass.Invalid && builder.PendingPackBarcode.Length > 0 &&
            !builder.Issues.Any(issue => issue.SubstituteText == "(pack skipped)"))
        {
            // only a committed pack barcode may claim the number, and not one the
            // apply step's variant guard will not let through, which is what the
            // committed-row rule above asks of a product.
            this.barcodeClaims.Add(ClaimKey(builder.PendingPackBarcode));
        }
    }

    /// <summary>
    /// What one pack level needs to be buyable and sellable beside its owner. What
    /// the product itself would let through is checked again here rather than
    /// trusted, because the import applies the row's stock through the one path
    /// that does not check.
    /// </summary>
    private void CheckPackLevel(RowBuilder level, RowBuilder owner)
    {
        var row = level.Typed;
        var seenBefore = level.Issues.Count;

        // A non-stocked or serial-captured owner accepts no pack. The level returns before
        // recording anything in the owner's pack state.
        if (!AllowsPacks(owner.Typed))
        {
            // where it would be checked is skipped rather than failed, because the
            // shop gives that product no pack panel to set any of this on, which
            // the product's own rows say rather than this one.
            var reference = FirstPackColumn(row);
            level.Issues.Add(Error(
                reference,
                Text(row, reference),
                "import.cell.pack-not-allowed",
                "(pack skipped)"));
            return;
        }

        // Empty sold and bought cells mean true, so an empty level is expected to carry a sell
        // price.
        var sold = row.PackIsSold ?? true;
        var bought = row.PackIsBought ?? true;

        if (row.PackUnit.Length is 0)
        {
            level.Issues.Add(Error(
                "pack_unit", string.Empty, "import.cell.pack-incomplete"));
        }

        // A factor cell the parser already refused is not reported again as incomplete.
        if (row.PackFactor is null && !level.HasIssue("pack_factor"))
        {
            level.Issues.Add(Error(
                "pack_factor", string.Empty, "import.cell.pack-incomplete"));
        }

        if (sold && row.PackSellPrice is null && !level.HasIssue("pack_sell_price"))
        {
            level.Issues.Add(Error(
                "pack_sell_price", string.Empty, "import.cell.pack-incomplete"));
        }

        var unit = row.PackUnit.Length is 0 ? null : this.snapshot.FindUnit(row.PackUnit);
        if (row.PackUnit.Length is not 0 && unit is null)
        {
            level.Issues.Add(Error(
                "pack_unit",
                row.PackUnit,
                "import.cell.unknown-unit"));
            // Tallied on the owner, so the owner's row-level de-duplication of unknown units
            // covers its packs too.
            this.Tally(owner, row.PackUnit);
        }
        else if (unit is not null && string.Equals(unit.Code, this.OwnerUnit(owner), StringComparison.OrdinalIgnoreCase))
        {
            level.Issues.Add(Error(
                "pack_unit",
                row.PackUnit,
                "import.cell.pack-unit-same"));
        }

        // Factors and units recorded by earlier error-free levels of this owner cannot be used
        // again.
        if (row.PackFactor is { } factor && owner.Packs.Factors.Contains(factor))
        {
            level.Issues.Add(Error(
                "pack_factor",
                Text(row, "pack_factor"),
                "import.cell.pack-duplicate-factor"));
        }

        if (unit is not null && owner.Packs.Units.Contains(ImportText.Fold(unit.Code)))
        {
            level.Issues.Add(Error(
                "pack_unit",
                row.PackUnit,
                "import.cell.pack-duplicate-unit"));
        }

        if (row.PackDefaultSell is true)
        {
            if (!sold)
            {
                level.Issues.Add(Error(
                    "pack_default_sell",
                    Text(row, "pack_default_sell"),
                    "import.cell.pack-default-unavailable",
                    "(pack skipped)"));
            }
            else if (owner.Packs.DefaultSells >= 1)
            {
                level.Issues.Add(Error(
                    "pack_default_sell",
                    Text(row, "pack_default_sell"),
                    "import.cell.pack-two-defaults",
                    "(pack skipped)"));
            }
        }

        if (row.PackDefaultBuy is true)
        {
            if (!bought)
            {
                level.Issues.Add(Error(
                    "pack_default_buy",
                    Text(row, "pack_default_buy"),
                    "import.cell.pack-default-unavailable",
                    "(pack skipped)"));
            }
            else if (owner.Packs.DefaultBuys >= 1)
            {
                level.Issues.Add(Error(
                    "pack_default_buy",
                    Text(row, "pack_default_buy"),
                    "import.cell.pack-two-defaults",
                    "(pack skipped)"));
            }
        }

        if (!this.capabilities.CanSeeAndSetCost && row.PackCost is not null &&
            !level.HasKey("import.warn.cost-ignored") && !ReferenceEquals(level, owner))
        {
            // The product's own notice above speaks for the product's own price; a
            // second one here repeats for every continuation of the product.
            level.Issues.Add(Warning(
                "pack_cost",
                Text(row, "pack_cost"),
                "import.warn.cost-ignored"));
        }

        // decimal places before anything of money is started on: a cell more precise
        // than the shop's own field carries would otherwise go further.
        if (this.snapshot.MoneyDecimalPlaces < 4)
        {
            TooFine(level, "pack_sell_price", row.PackSellPrice, "import.cell.bad-money", this.snapshot.MoneyDecimalPlaces);
            TooFine(level, "pack_cost", row.PackCost, "import.cell.bad-money", this.snapshot.MoneyDecimalPlaces);
        }

        // a bulk pack priced below its share of the owner's minimum, beaten before
        // anything consistent is recorded rather than apologised for afterwards.
        if (row.PackSellPrice is { } packSellPrice && row.PackFactor is { } packFactor && packFactor > 0
            && owner.Typed.MinSellingPrice is { } ownerMinimum
            && packSellPrice < ownerMinimum * packFactor)
        {
            level.Issues.Add(Error(
                "pack_sell_price",
                Text(row, "pack_sell_price"),
                "import.cell.pack-price-below-minimum",
                string.Empty,
                fixable: false));
        }

        // only a level that can have no refusal of its own, since a level that
        // can has already consumed every check a later level of this owner
        // runs, and a level the apply step would not write at all must not
        // consume one for a later, valid level of the same owner.
        if (!level.Issues.Skip(seenBefore).Any(issue => issue.Severity is CellIssueSeverity.Error) &&
            unit is not null && row.PackFactor is { } factorValue)
        {
            owner.Packs.Factors.Add(factorValue);
            owner.Packs.Units.Add(ImportText.Fold(unit.Code));
            if (row.PackDefaultSell is true)
            {
                owner.Packs.DefaultSells++;
            }

            if (row.PackDefaultBuy is true)
            {
                owner.Packs.DefaultBuys++;
            }
        }
    }

    /// <summary>
    /// Where a level's own refusals stand, or the owner's row when the line alone has
    /// none, kept to the stocked products the shop's save sets packs on as well.
    /// </summary>
    private static bool AllowsPacks(ProductImportRow owner)
    {
        // An empty type counts as a stocked product, and an empty serial cell counts as none.
        if ((owner.Type ?? ProductType.Stocked) is not ProductType.Stocked)
        {
            return false;
        }

        return (owner.SerialCapture ?? SerialCaptureMode.Off) is SerialCaptureMode.Off;
    }

    /// <summary>the stocked unit a level's own factor counts.</summary>
    private string OwnerUnit(RowBuilder owner) =>
        owner.UnitCode.Length > 0 ? owner.UnitCode : owner.Typed.UnitCode.Length > 0 ? owner.Typed.UnitCode : this.snapshot.FindUnit("piece")?.Code ?? "piece";

    /// <summary>the first pack cell the line carries, where there is one at all.</summary>
    private static string FirstPackColumn(ProductImportRow row)
    {
        foreach (var column in PackColumns)
        {
            if (Text(row, column).Length > 0)
            {
                return column;
            }
        }

        // When no pack cell has text, the issue points at pack_unit.
        return "pack_unit";
    }

    /// <summary>Remembers what a committed row has claimed, for the rows after it.</summary>
    private void Claim(RowBuilder builder)
    {
        var row = builder.Typed;
        // Names are claimed folded, and only by plain products, because variants share their
        // parent's naming.
        if (row.Name.Length is not 0 && !builder.IsVariant)
        {
            this.nameClaims.Add(ImportText.Fold(row.Name));
        }

        if (builder.PendingSku.Length is not 0)
        {
            this.skuClaims.Add(builder.PendingSku);
        }

        foreach (var barcode in builder.PendingBarcodes)
        {
            // Barcodes are claimed in canonical form, matching how BarcodeProblem looks them up.
            this.barcodeClaims.Add(ClaimKey(barcode));
        }

        if (builder.PendingPackBarcode.Length is not 0 &&
            !builder.Issues.Any(issue => issue.SubstituteText == "(pack skipped)"))
        {
            // off where a skipped pack dropped the number, for the reason the barcode
            // rules anywhere else give a removed number: the row that held it has no
            // product, so no later file row is matched with it.
            this.barcodeClaims.Add(ClaimKey(builder.PendingPackBarcode));
        }

        if (builder.IsVariant)
        {
            this.variantClaims.Add(builder.ParentToken + '\u0001' + ImportVariantKeys.Canonical(row.VariantPairs));
        }

        // Taxonomy is committed to the registry only here, so only a row that is not Invalid makes
        // a new category, brand or axis visible to later rows.
        if (builder.PendingCategory is { } category)
        {
            this.registry.Commit(category, row.Line);
        }

        if (builder.PendingBrand is { } brand)
        {
            this.registry.Commit(brand, row.Brand, row.Line);
        }

        foreach (var coordinate in builder.PendingCoordinates)
        {
            this.registry.Commit(coordinate, row.Line);
        }
    }

    /// <summary>
    /// What the planned rows mean to one another and the snapshot, once all of them are
    /// read: a variant whose product is itself new stays made exactly where its own row
    /// is made, an invalid continuation invalidates its owner, a row whose class is only
    /// the union of its own checks and its continuations' becomes it, and one whose axes
    /// its parent does not agree with is refused for them.
    /// </summary>
    private void Finalise()
    {
        // Axes are checked before the parent packs and reclassification, because a row demoted
        // from variant picks up errors that must count in its class.
        this.CheckAxes();
        this.CheckParentsWithPacks();

        foreach (var builder in this.builders)
        {
            // Every other row is reclassified from its issues, since CheckAxes and
            // CheckParentsWithPacks add errors after the first classification. Duplicates and
            // orphans keep their class.
            if (builder.Class is not RowClass.Duplicate && !builder.IsOrphan)
            {
                builder.Class = Classify(builder.Issues);
            }
        }

        foreach (var builder in this.builders)
        {
            // Only a Ready owner is downgraded by its continuations. A Fixable owner stays Fixable
            // even when a continuation is Invalid.
            if (builder.Owner is not { } owner || owner.Class is not RowClass.Ready)
            {
                continue;
            }

            if (builder.Class is RowClass.Fixable)
            {
                owner.Class = RowClass.Fixable;
            }
            else if (builder.Class is RowClass.Invalid)
            {
                owner.Class = RowClass.Invalid;
            }
        }

        // Families are held back last, after every other class change, so the decision sees final
        // classes.
        this.HoldBackFamilies();
    }

    /// <summary>
    /// Holds a family's head and any of its options back from importing when the family
    /// has not been taken whole: the head opens no product but a family, and only the
    /// family of it is importable, so a head left behind holds the family's name, and a
    /// child left behind without its head names a product that is never opened. A family
    /// already in the shop, any member of which makes this file a repeat of it, is left
    /// to its duplicate reason rather than reported twice.
    /// </summary>
    private void HoldBackFamilies()
    {
        if (this.families is null)
        {
            return;
        }

        foreach (var (head, options) in this.optionsOfHead)
        {
            // A head that is not in the plan, for example one left out by the choice, holds
            // nothing back, and neither does a duplicate head. Otherwise one member that is not
            // Ready holds back the head and every option.
            if (this.productsByLine.TryGetValue(head, out var headBuilder) &&
                headBuilder.Class is not RowClass.Duplicate &&
                (headBuilder.Class is not RowClass.Ready || !options.TrueForAll(option => option.Class is RowClass.Ready)))
            {
                HoldBack(headBuilder);
                foreach (var option in options)
                {
                    HoldBack(option);
                }
            }
        }
    }

    private static void HoldBack(RowBuilder member)
    {
        // Only Ready members are turned Invalid. Members already Fixable or Invalid keep their
        // class and their own reasons.
        if (member.Class is not RowClass.Ready)
        {
            // a member already invalid says its own why, and a member only warned about is
            // not held for a family that needs it.
            return;
        }

        member.Issues.Add(Error(
            "name", string.Empty, "import.cell.family-held-back", string.Empty, fixable: false));
        member.Class = RowClass.Invalid;
    }

    /// <summary>
    /// The file's first say on each parent's axes, and the rows whose own differ from it,
    /// since the shop would otherwise invent an axis only those rows carry and the
    /// parent's own rows would mean a different set. Axes are the file's to say: the
    /// variant guard below any of these would estimate them from the product's existing
    /// variants, which an import never changes.
    /// </summary>
    private void CheckAxes()
    {
        var axesOf = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var builder in this.builders)
        {
            // Only committed variants set or test a parent's axes. Rows are in file order, so the
            // earliest committed variant under a parent token defines them.
            if (!builder.IsVariant || builder.Class is not RowClass.Ready and not RowClass.Fixable)
            {
                continue;
            }

            if (!axesOf.TryGetValue(builder.ParentToken, out var first))
            {
                axesOf[builder.ParentToken] = builder.AxesKey;
                continue;
            }

            if (first != builder.AxesKey)
            {
                builder.Issues.Add(Error(
                    "variant_key",
                    builder.Typed.VariantKey,
                    "import.cell.variant-axes-differ",
                    "(plain product)"));
                // The row stops being a variant, so it is planned as a plain product, and no
                // parent line or axes go with it.
                builder.IsVariant = false;
                builder.VariantParent = null;
                builder.VariantParentUid = null;
                // its name said variant, so the product it would have carried it to is gone.
                if (builder.Typed.Name.Length is 0)
                {
                    // The missing-name error withdrawn for variants comes back, because a plain
                    // product must be named.
                    builder.Issues.Add(Error(
                        "name", string.Empty, "import.cell.name-missing"));
                }
            }
        }
    }

    /// <summary>
    /// A row that became a product's parent may not then wear its own packs, warned once
    /// per pack rather than set here, so each continuation's own closing is re-run rather
    /// than only the product's own refusals being considered to the exclusion of every
    /// continuation's own.
    /// </summary>
    private void CheckParentsWithPacks()
    {
        foreach (var builder in this.builders)
        {
            // Only rows that really became parents, meaning some variant resolved to them, are
            // checked. Duplicate parents are skipped.
            if (!builder.IsParent || builder.Class is RowClass.Duplicate)
            {
                continue;
            }

            // The row's own pack, plus every continuation that is not a duplicate, gets one
            // pack-not-allowed each, unless one is already there.
            if (this.view.Packs && builder.Typed.HasPackData &&
                !builder.HasKey("import.cell.pack-not-allowed"))
            {
                var column = FirstPackColumn(builder.Typed);
                builder.Issues.Add(Error(
                    column,
                    Text(builder.Typed, column),
                    "import.cell.pack-not-allowed",
                    "(pack skipped)"));
            }

            foreach (var continuation in builder.Continuations)
            {
                if (continuation.Class is not RowClass.Duplicate &&
                    !continuation.HasKey("import.cell.pack-not-allowed"))
                {
                    var column = FirstPackColumn(continuation.Typed);
                    continuation.Issues.Add(Error(
                        column,
                        Text(continuation.Typed, column),
                        "import.cell.pack-not-allowed",
                        "(pack skipped)"));
                }
            }
        }
    }

    private PlannedRow ToPlannedRow(RowBuilder builder)
    {
        // Issues are ordered by column position so that substitution and display follow the
        // sheet's layout.
        var effective = builder.Issues
            .OrderBy(issue => ProductImportColumns.Find(issue.Column).Ordinal)
            .ToList();
        // A continuation counts as its owner's class and an orphan counts as Invalid, so a pack
        // line is only counted with the product it belongs to.
        var ownerClass = builder.IsOrphan
            ? RowClass.Invalid
            : builder.Owner?.Class ?? builder.Class;

        var countsAs = ownerClass;
        return new PlannedRow
        {
            Line = builder.Typed.Line,
            Class = builder.IsContinuation ? RowClass.Continuation : builder.Class,
            CountsAs = countsAs,
            OwnerLine = builder.Owner?.Typed.Line ?? 0,
            DuplicateReason = builder.Duplicate,
            ExistingProductUid = builder.ExistingProductUid,
            PictureTargetUid = builder.PictureTargetUid,
            Typed = builder.Typed,
            AsTyped = RowSubstitution.Apply(builder.Typed, effective, includeErrors: false),
            Fixed = RowSubstitution.Apply(builder.Typed, effective, includeErrors: true),
            Issues = effective,
            VariantParentLine = builder.VariantParent?.Typed.Line ?? 0,
            VariantParentUid = builder.VariantParentUid,
            IsVariant = builder.IsVariant,
            IssueBarcode = builder.Stated?.IssueBarcode ?? false,
        };
    }

    /// <summary>
    /// The pack cells a continuation may carry. Factor leads the issue a pack-less
    /// continuation reports where no specific cell was blank, so it is here rather
    /// than leaving that fallback pointing at a column no other pack check reads.
    /// </summary>
    private static readonly string[] PackColumns =
    [
        "pack_unit",
        "pack_factor",
        "pack_sell_price",
        "pack_cost",
        "pack_is_sold",
        "pack_is_bought",
        "pack_default_sell",
        "pack_default_buy",
        "pack_barcode",
    ];
}

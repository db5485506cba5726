/*
 * Turns the rows of an import sheet into the summary the user reviews before importing. The
 * summary covers the product families, a category tree, brand groups, and lists of sheet names the
 * shop does not know yet. Build runs the steps in a fixed order. The shop's attributes are indexed
 * first, because the row pass checks variant pairs against them. The row pass fills the row list
 * and the tallies; families are grouped from that row list. The category and brand builders then
 * stamp each family with its group path and name before the families are turned into records.
 * Tallies count only rows that are not excluded, while the family tree and the totals include
 * every non-blank row.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// The categorisation pass: the sheet's categories / brands / units / tax groups /
/// attribute values folded into tallies, matched against the shop's taxonomy, and
/// the families regrouped and built into the tree the user reviews.
/// </summary>
[EditionFeature(Feature.ImportExportAdvanced)]
internal sealed class SummaryRun(
    IReadOnlyList<IReadOnlyList<string>> sheetRows,
    ImportSnapshot snapshot,
    ImportEditionView view,
    ProductImportMap map,
    IReadOnlySet<int> excludedLines)
{
    /// <summary>
    /// Decides per parsed row whether the user's excluded lines skip it, so skipped rows still
    /// shape families but add nothing to the tallies.
    /// </summary>
    private readonly ImportLineChoice choice = new(excludedLines);
    private readonly TaxonomyRegistry registry = new(snapshot, null);
    private readonly List<RowInfo> rows = [];
    /// <summary>
    /// Units are keyed by their trimmed text, ignoring case, so "kg" and "KG" share one tally that
    /// is shown with the first spelling met.
    /// </summary>
    private readonly Dictionary<string, Tally> unitTallies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by CategoryPaths.KeyOf of the segments, the same key Ensure uses for tree nodes.
    /// </summary>
    private readonly Dictionary<string, Tally> categoryTallies = new(StringComparer.Ordinal);
    /// <summary>
    /// Brand, tax, attribute and value tallies are keyed by ImportText.Fold output, so they compare
    /// ordinally on the already folded text.
    /// </summary>
    private readonly Dictionary<string, Tally> brandTallies = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Tally> taxTallies = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Tally> attributeTallies = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ValueTally> valueTallies = new(StringComparer.Ordinal);
    /// <summary>
    /// Folded shop attribute name to its folded value set and shop spellings; filled once by
    /// IndexShopAttributes before any row is read.
    /// </summary>
    private readonly Dictionary<string, ShopAttribute> shopAttributes = new(StringComparer.Ordinal);

    /// <summary>
    /// Every non-blank main or variant row is counted here, excluded or not; continuation rows are
    /// never counted.
    /// </summary>
    private int products;
    private int variants;
    /// <summary>
    /// The same counts restricted to rows the choice does not skip.
    /// </summary>
    private int chosenProducts;
    private int chosenVariants;

    internal ImportFileSummary Build()
    {
        // Must run before ReadRows, since TallyVariantPairs looks attributes up in shopAttributes.
        IndexShopAttributes();
        ReadRows();
        // Uses the rows list ReadRows just filled, so it cannot run earlier.
        var families = GroupFamilies();
        // Both group builders write CategoryGroupPath and BrandGroupName onto the families, which
        // family.ToRecord reads further down.
        var categoryGroups = BuildCategoryGroups(families);
        var brandGroups = BuildBrandGroups(families);
        var shopCategoryPaths = ShopCategoryPathsOf();
        var shopBrands = ShopBrandsOf();
        var shopTaxGroups = ShopTaxGroupsOf();

        var newCategories = new List<ImportNameToMatch>();
        var ambiguousCategories = new List<ImportAmbiguousCategory>();
        // Most-used names come first, and ties fall back to ordinal display order so the list is
        // stable. Only new and ambiguous paths are reported; any other outcome appears in neither
        // list.
        foreach (var tally in categoryTallies.Values.OrderByDescending(item => item.Rows).ThenBy(item => item.Display, StringComparer.Ordinal))
        {
            var resolution = registry.ResolveCategory(tally.Display);
            if (resolution.Outcome == ResolutionOutcome.New)
            {
                // Each new name carries a suggested shop path to match it to.
                newCategories.Add(new ImportNameToMatch(tally.Display, tally.Rows, ImportNameSuggester.Suggest(tally.Display, shopCategoryPaths)));
            }
            else if (resolution.Outcome == ResolutionOutcome.Ambiguous)
            {
                // Keeps the candidate shop paths the registry found so the user can pick one.
                ambiguousCategories.Add(new ImportAmbiguousCategory(tally.Display, tally.Rows, resolution.AmbiguousPaths));
            }
        }

        var newBrands = new List<ImportNameToMatch>();
        foreach (var tally in brandTallies.Values.OrderByDescending(item => item.Rows).ThenBy(item => item.Display, StringComparer.Ordinal))
        {
            // Unlike categories, only the New outcome is reported for brands.
            if (registry.ResolveBrand(tally.Display).Outcome == ResolutionOutcome.New)
            {
                newBrands.Add(new ImportNameToMatch(tally.Display, tally.Rows, ImportNameSuggester.Suggest(tally.Display, shopBrands)));
            }
        }

        var unknownUnits = new List<ImportNameToMatch>();
        // Every unit tally is already unknown, because TallyUnit only bumps units the snapshot
        // cannot find, so no resolution is needed here.
        foreach (var tally in unitTallies.Values.OrderByDescending(item => item.Rows).ThenBy(item => item.Display, StringComparer.Ordinal))
        {
            unknownUnits.Add(new ImportNameToMatch(tally.Display, tally.Rows, ImportNameSuggester.SuggestUnit(tally.Display, snapshot.Units)));
        }

        var unknownTaxGroups = new List<ImportNameToMatch>();
        // The suggester scores against both names and codes, and the map turns a winning code back
        // into its group's name.
        var taxCandidates = TaxCandidates(shopTaxGroups);
        foreach (var tally in taxTallies.Values.OrderByDescending(item => item.Rows).ThenBy(item => item.Display, StringComparer.Ordinal))
        {
            var guess = ImportNameSuggester.Suggest(tally.Display, taxCandidates.Keys);
            // With no guess, or a guess missing from the map, the row is reported with no
            // suggestion.
            unknownTaxGroups.Add(new ImportNameToMatch(tally.Display, tally.Rows, guess is not null && taxCandidates.TryGetValue(guess, out var canonical) ? canonical : null));
        }

        var newValues = new List<ImportValueToMatch>();
        // Sorted by rows, then by attribute, then by value, so one attribute's values stay
        // together when their counts tie.
        foreach (var tally in valueTallies.Values
            .OrderByDescending(item => item.Rows).ThenBy(item => item.Attribute, StringComparer.Ordinal).ThenBy(item => item.Display, StringComparer.Ordinal))
        {
            // Suggestions come only from the values of the same shop attribute.
            newValues.Add(new ImportValueToMatch(tally.Attribute, tally.Display, tally.Rows,
                ImportNameSuggester.Suggest(tally.Display, tally.ShopValues)));
        }

        // Attributes the shop lacks entirely are reported for creation with no suggestion.
        var newAttributes = attributeTallies.Values
            .OrderByDescending(item => item.Rows).ThenBy(item => item.Display, StringComparer.Ordinal)
            .Select(item => new ImportAttributeToCreate(item.Display, item.Rows)).ToList();

        var summary = new ImportFileSummary
        {
            IsUsable = true,
            Families = [..families.Select(family => family.ToRecord())],
            CategoryGroups = categoryGroups,
            BrandGroups = brandGroups,
            UnknownUnits = unknownUnits,
            NewCategories = newCategories,
            AmbiguousCategories = ambiguousCategories,
            NewBrands = newBrands,
            NewAttributeValues = newValues,
            NewAttributes = newAttributes,
            UnknownTaxGroups = unknownTaxGroups,
            ShopUnits = [..snapshot.Units.Where(unit => !unit.IsArchived).Select(unit => new ImportShopUnit(unit.Code, unit.Name, unit.Abbreviation))],
            ShopCategoryPaths = shopCategoryPaths,
            ShopBrands = shopBrands,
            ShopAttributeValues = ShopAttributeValuesOf(),
            ShopTaxGroups = shopTaxGroups,
            Products = products,
            Variants = variants,
            ChosenProducts = chosenProducts,
            ChosenVariants = chosenVariants,
        };
        return summary;
    }

    /// <summary>
    /// The shop's own attribute names and value names, folded for the lookups the
    /// tallying does, plus the names as the shop spells them for the suggester to
    /// score a guess against.
    /// </summary>
    private void IndexShopAttributes()
    {
        // When two shop attributes fold to the same name, the first one met is indexed and the
        // later one is ignored.
        foreach (var attribute in snapshot.Attributes)
        {
            var foldedName = ImportText.Fold(attribute.Name);
            if (shopAttributes.ContainsKey(foldedName))
            {
                continue;
            }

            // Folded values serve membership checks, while the list keeps the shop's spelling for
            // suggestions.
            var foldedValues = new HashSet<string>(StringComparer.Ordinal);
            var shopValues = new List<string>(attribute.Values.Count);
            foreach (var value in attribute.Values)
            {
                foldedValues.Add(ImportText.Fold(value.Name));
                shopValues.Add(value.Name);
            }

            shopAttributes[foldedName] = new ShopAttribute(attribute.Name, foldedValues, shopValues);
        }
    }

    /// <summary>
    /// Counts every product and variant row, records each row's kind, SKU, parent
    /// SKU, category path and brand for the family grouping, and tallies the work
    /// the chosen rows would create.
    /// </summary>
    private void ReadRows()
    {
        // Column ordinal of the category cell, read raw because the parsed row does not carry the
        // split path.
        var categoryColumn = ProductImportColumns.Find("category").Ordinal;

        for (var index = 1; index < sheetRows.Count; index++)
        {
            // A null row is treated as an empty one, which IsBlank then skips without counting it.
            var raw = sheetRows[index] ?? Array.Empty<string>();
            if (PlanRun.IsBlank(raw))
            {
                continue;
            }

            var row = CellParser.Parse(map, raw, index + 1, view).Row;
            var skipped = choice.Skips(row);
            // A variant is a non-continuation row with a parent SKU; a continuation never counts
            // as a variant even if it carries one.
            var isVariant = !row.IsContinuation && row.ParentSku.Length > 0;
            // Continuation rows carry no category, so their segment list is empty.
            var segments = row.IsContinuation
                ? []
                : CategoryPaths.Split(CellParser.Clean(row.RawCells[categoryColumn], multiline: false));

            // Every non-blank row is recorded, including skipped ones, so families and their line
            // lists cover the whole sheet.
            rows.Add(new RowInfo(row.Line,
                row.IsContinuation ? RowKind.Continuation :
                isVariant ? RowKind.Variant : RowKind.Main,
                row.Sku, row.ParentSku, segments, row.Brand));

            if (!row.IsContinuation)
            {
                if (isVariant) variants++;
                else products++;
            }

            // Skipped rows stop here: they are counted as products or variants above but add to no
            // tally.
            if (skipped)
            {
                continue;
            }

            if (!row.IsContinuation)
            {
                if (isVariant) chosenVariants++;
                else chosenProducts++;

                TallyUnit(row.UnitCode, row.PackUnit);
                TallyCategory(segments);
                TallyBrand(row.Brand);
                TallyTaxGroup(row.TaxGroup);
                TallyVariantPairs(row.VariantPairs);
            }
            else
            {
                // A chosen continuation row contributes only its pack unit; the empty unit makes
                // the pack check compare against an empty string.
                TallyUnit(string.Empty, row.PackUnit);
            }
        }
    }

    private void TallyUnit(string unit, string packUnit)
    {
        // Each unit is trimmed before both the lookup and the tally key.
        var trimmed = unit.Trim();
        if (trimmed.Length > 0 && snapshot.FindUnit(trimmed) is null)
        {
            Bump(unitTallies, trimmed, trimmed);
        }

        var trimmedPack = packUnit.Trim();
        // A pack unit equal to the row's unit, ignoring case, is not counted twice. For example,
        // unit "box" with pack "Box" bumps the tally once.
        if (trimmedPack.Length > 0 && !string.Equals(trimmed, trimmedPack, StringComparison.OrdinalIgnoreCase) && snapshot.FindUnit(trimmedPack) is null)
        {
            Bump(unitTallies, trimmedPack, trimmedPack);
        }
    }

    private void TallyCategory(List<string> segments)
    {
        if (segments.Count > 0)
        {
            // The key groups spellings that KeyOf treats as the same path, and the joined text of
            // the first spelling becomes the display.
            Bump(categoryTallies, KeyOf(segments), CategoryPaths.Join(segments));
        }
    }

    private void TallyBrand(string brand)
    {
        if (brand.Length > 0)
        {
            // Folding merges spellings such as "Acme" and "ACME" into one tally, shown as the
            // first one met.
            Bump(brandTallies, ImportText.Fold(brand), brand);
        }
    }

    private void TallyTaxGroup(string typed)
    {
        // An un-adopted group is not resolved, so it is tallied here like any other
        // unmatched name.
        if (typed.Length > 0 && snapshot.AdoptedTaxGroup(typed) is null)
        {
            // The typed text is kept as the display, and the fold is used only as the key.
            Bump(taxTallies, ImportText.Fold(typed), typed);
        }
    }

    private void TallyVariantPairs(IReadOnlyList<ImportVariantPair> pairs)
    {
        foreach (var pair in pairs)
        {
            var foldedAttribute = ImportText.Fold(pair.Attribute);
            // An unknown attribute is tallied once per pair; its values are not tallied at all.
            if (!shopAttributes.TryGetValue(foldedAttribute, out var attribute))
            {
                Bump(attributeTallies, foldedAttribute, pair.Attribute);
            }
            else if (!attribute.FoldedValues.Contains(ImportText.Fold(pair.Value)))
            {
                // The U+0001 separator keeps distinct attribute and value pairs from joining into
                // the same key unless a name itself contains that character.
                var key = foldedAttribute + "\u0001" + ImportText.Fold(pair.Value);
                if (valueTallies.TryGetValue(key, out var existing))
                {
                    existing.Rows++;
                }
                else
                {
                    // The display uses the shop's attribute name and the first value spelling met.
                    // The shop's value list is the same list object held by ShopAttribute.
                    valueTallies[key] = new ValueTally(attribute.Name, pair.Value, attribute.Values) { Rows = 1 };
                }
            }
        }
    }

    private static void Bump(Dictionary<string, Tally> into, string key, string display)
    {
        // The first display spelling stays; later rows only add to the count.
        if (into.TryGetValue(key, out var existing))
        {
            existing.Rows++;
            return;
        }

        into[key] = new Tally(display) { Rows = 1 };
    }

    /// <summary>
    /// Regroups the sheet's rows into families: each main row starts one, a variant
    /// joins the family of its parent SKU or starts its own when the parent is not
    /// on the sheet, and a continuation row joins the family before it.
    /// </summary>
    private List<FamilyBuilder> GroupFamilies()
    {
        // First pass: one family per main row, so variants can find a parent that appears later on
        // the sheet.
        var families = new List<FamilyBuilder>();
        var mainByLine = new Dictionary<int, FamilyBuilder>();
        var byParentSku = new Dictionary<string, FamilyBuilder>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in rows)
        {
            if (row.Kind != RowKind.Main)
            {
                continue;
            }

            // Main-row families start with one product; families opened by orphan variants start
            // with none.
            var family = new FamilyBuilder(row.Line, row.CategorySegments, row.Brand) { Products = 1 };
            family.Lines.Add(row.Line);
            families.Add(family);
            mainByLine[row.Line] = family;
            if (row.Sku.Length > 0)
            {
                // Parent SKUs match ignoring case, and when SKUs repeat the first main row holds
                // the SKU.
                byParentSku.TryAdd(row.Sku, family);
            }
        }

        // The second pass walks the rows in sheet order and tracks the last family touched, which
        // continuation rows attach to.
        FamilyBuilder? current = null;
        var result = new List<FamilyBuilder>(families.Count);

        foreach (var row in rows)
        {
            switch (row.Kind)
            {
                case RowKind.Main:
                    current = mainByLine[row.Line];
                    break;

                case RowKind.Variant:
                    if (byParentSku.TryGetValue(row.ParentSku, out var parent))
                    {
                        current = parent;
                    }
                    else
                    {
                        // Orphan variants are not added to byParentSku, so two orphans naming the
                        // same missing parent make two separate families.
                        current = new FamilyBuilder(row.Line, row.CategorySegments, row.Brand);
                        families.Add(current);
                    }

                    current.Variants++;
                    current.Lines.Add(row.Line);
                    break;

                default:
                    // A continuation follows whichever family the previous main or variant row
                    // went to; one before any such row is dropped.
                    current?.Lines.Add(row.Line);
                    break;
            }
        }

        foreach (var family in families)
        {
            // Lines are sorted because variants can be added after later main lines were seen.
            family.Lines.Sort();
            result.Add(family);
        }

        // Order families by their first line on the sheet.
        result.Sort((left, right) => left.Lines[0].CompareTo(right.Lines[0]));
        return result;
    }

    /// <summary>
    /// Builds the category tree the families file under, each node with its own
    /// product and variant counts and the totals of its descendants, plus an
    /// uncategorized group when any family has no category.
    /// </summary>
    private List<ImportCategoryGroup> BuildCategoryGroups(List<FamilyBuilder> families)
    {
        // Tree nodes keyed by CategoryPaths.KeyOf, including ancestor nodes that no family files
        // under directly.
        var groups = new Dictionary<string, CategoryNode>(StringComparer.Ordinal);
        // The families with no category at all.
        var uncategorized = new CategoryNode([], null);

        foreach (var family in families)
        {
            // Counts go onto the family's own node only, and ancestors created by Ensure start at
            // zero.
            var node = family.CategorySegments.Count == 0
                ? uncategorized
                : Ensure(groups, family.CategorySegments);

            node.Products += family.Products;
            node.Variants += family.Variants;
            family.CategoryNode = node;
        }

        foreach (var node in groups.Values)
        {
            // Resolve handles parents first, so nodes reached through several children are
            // resolved once.
            Resolve(node);
        }

        // Merging happens after resolution because it compares resolved paths.
        MergeSamePath(groups);

        foreach (var family in families)
        {
            // Final follows the merge chain, so a family whose node was merged away reports the
            // keeper's path.
            family.CategoryGroupPath = family.CategoryNode!.Final.Path;
        }

        // Runs after the merge, so removed nodes are not counted, and the keepers, which already
        // absorbed their counts, are walked along the rewired parents.
        foreach (var node in groups.Values)
        {
            // A parent's totals include its own products and those of all its
            // descendant categories.
            for (var ancestor = node; ancestor is not null; ancestor = ancestor.Parent)
            {
                ancestor.TotalProducts += node.Products;
                ancestor.TotalVariants += node.Variants;
            }
        }

        // Children are keyed by parent node reference; nodes with no parent are the roots.
        var childrenByPath = new Dictionary<CategoryNode, List<CategoryNode>>();
        var roots = new List<CategoryNode>();
        foreach (var node in groups.Values)
        {
            if (node.Parent is null)
            {
                roots.Add(node);
                continue;
            }

            if (!childrenByPath.TryGetValue(node.Parent, out var siblings))
            {
                siblings = [];
                childrenByPath[node.Parent] = siblings;
            }

            siblings.Add(node);
        }

        var result = new List<ImportCategoryGroup>(groups.Count + 1);
        void Walk(IEnumerable<CategoryNode> level)
        {
            // Depth-first, so each parent precedes its children. Siblings sort by name ignoring
            // case, with the resolved path breaking ties.
            foreach (var node in level.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.Path, StringComparer.Ordinal))
            {
                result.Add(node.ToRecord());
                if (childrenByPath.TryGetValue(node, out var children))
                {
                    Walk(children);
                }
            }
        }
        Walk(roots);

        // The uncategorized group is added last, and only when some family landed in it. It is
        // marked as existing, with empty segments and no parent.
        if (uncategorized.Products + uncategorized.Variants > 0)
        {
            uncategorized.Exists = true;
            uncategorized.TotalProducts = uncategorized.Products;
            uncategorized.TotalVariants = uncategorized.Variants;
            result.Add(uncategorized.ToRecord());
        }

        return result;
    }

    /// <summary>
    /// Folds every node that resolved to a path already held by another into one
    /// node: the kept node takes the other's counts and children, and the other is
    /// marked as merged into it and removed. A root gives way to a nested node.
    /// </summary>
    private static void MergeSamePath(Dictionary<string, CategoryNode> groups)
    {
        var byPath = new Dictionary<string, CategoryNode>(StringComparer.Ordinal);
        // Iterates a copy, because entries are removed from groups inside the loop.
        foreach (var entry in groups.ToList())
        {
            var node = entry.Value;
            if (!byPath.TryGetValue(node.Path, out var kept))
            {
                byPath[node.Path] = node;
                continue;
            }

            // A nested node wins over a root. Otherwise the node met first is kept. For example, a
            // root "Shoes" and a nested "Clothing > Shoes" that both resolve to the same shop path
            // keep the nested node.
            var keeper = kept.Parent is null && node.Parent is not null ? node : kept;
            var gone = ReferenceEquals(keeper, kept) ? node : kept;
            keeper.Products += gone.Products;
            keeper.Variants += gone.Variants;
            // Recorded so Final can redirect families that pointed at the removed node.
            gone.MergedInto = keeper;
            byPath[node.Path] = keeper;
            groups.Remove(groups.First(each => ReferenceEquals(each.Value, gone)).Key);
            // Children of the removed node are re-parented so the totals and the tree walk reach
            // them through the keeper.
            foreach (var child in groups.Values.Where(each => ReferenceEquals(each.Parent, gone)))
            {
                child.Parent = keeper;
            }
        }
    }

    /// <summary>
    /// Finds or creates the node for a category path, creating its ancestors as
    /// needed. The node is keyed by <see cref="KeyOf"/>.
    /// </summary>
    private static CategoryNode Ensure(Dictionary<string, CategoryNode> groups, List<string> segments)
    {
        var key = KeyOf(segments);
        if (groups.TryGetValue(key, out var existing))
        {
            return existing;
        }

        // Recursion on the prefix creates each missing ancestor. For example, ["A","B","C"]
        // ensures ["A","B"], which ensures ["A"].
        var parent = segments.Count > 1 ? Ensure(groups, segments.GetRange(0, segments.Count - 1)) : null;
        var node = new CategoryNode(segments, parent);
        groups[key] = node;
        return node;
    }

    /// <summary>
    /// Where a node files: the shop's category path when the path resolves to an
    /// existing one, otherwise its own name under its parent's path.
    /// </summary>
    private void Resolve(CategoryNode node)
    {
        // Guards against resolving a node again when several children reach the same parent.
        if (node.Resolved)
        {
            return;
        }

        if (node.Parent is not null)
        {
            // The parent's resolved path must be known first, because a new child is placed under
            // it.
            Resolve(node.Parent);
        }

        node.Resolved = true;
        var resolution = registry.ResolveCategory(CategoryPaths.Join(node.Segments));
        node.Exists = resolution.Outcome == ResolutionOutcome.Existing;
        node.Ambiguous = resolution.Outcome == ResolutionOutcome.Ambiguous;
        // Archived or name-taken outcomes mark a node the import cannot file under.
        node.Unusable = resolution.Outcome is ResolutionOutcome.Archived or ResolutionOutcome.NameTaken;
        var own = node.Segments[^1];
        // An existing node takes the shop's path, and a new one hangs its own last segment under
        // the parent's resolved path. For example, if "home" resolves to the shop's "Home" but
        // "home > lamps" is new, the child's path is the join of "Home" and "lamps".
        node.Path = node.Exists ? resolution.Path
            : node.Parent is null ? own
            : CategoryPaths.Join([node.Parent.Path, own]);
        var pathSegments = CategoryPaths.Split(node.Path);
        // The name is read back from the final path, so existing nodes show the shop's spelling.
        node.Name = pathSegments.Count > 0 ? pathSegments[^1] : string.Empty;
    }

    /// <summary>
    /// Keyed the way the taxonomy keys a brand — folded — but named for the first
    /// spelling met, or for the shop's brand when it resolves to one.
    /// </summary>
    private List<ImportBrandGroup> BuildBrandGroups(List<FamilyBuilder> families)
    {
        var byFolded = new Dictionary<string, BrandNode>(StringComparer.Ordinal);
        // Families with an empty brand share one node that is never resolved.
        var blank = new BrandNode(string.Empty);

        foreach (var family in families)
        {
            if (family.Brand.Length == 0)
            {
                blank.Products += family.Products;
                blank.Variants += family.Variants;
                family.BrandNode = blank;
                continue;
            }

            var folded = ImportText.Fold(family.Brand);
            if (!byFolded.TryGetValue(folded, out var node))
            {
                // The first family's spelling names the node; later spellings with the same fold
                // only add counts.
                node = new BrandNode(family.Brand);
                byFolded[folded] = node;
            }

            node.Products += family.Products;
            node.Variants += family.Variants;
            family.BrandNode = node;
        }

        var result = new List<ImportBrandGroup>(byFolded.Count + 1);
        // The ordinal tie-break keeps the order fixed for names that differ only in case.
        foreach (var node in byFolded.Values.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.Name, StringComparer.Ordinal))
        {
            var resolution = registry.ResolveBrand(node.Name);
            // Archived brands are also shown under the shop's name, while the archived flag goes
            // separately into the record.
            node.GroupName = resolution.Outcome is ResolutionOutcome.Existing or ResolutionOutcome.Archived
                ? resolution.Name : node.Name;
            result.Add(new ImportBrandGroup(node.GroupName, resolution.Outcome == ResolutionOutcome.Existing, node.Products, node.Variants, resolution.Outcome == ResolutionOutcome.Archived));
        }

        // The families with no brand of their own, under an empty name.
        if (blank.Products + blank.Variants > 0)
        {
            // The blank group passes true for the existence flag and false for archived, and comes
            // after every named group.
            result.Add(new ImportBrandGroup(string.Empty, true, blank.Products, blank.Variants, false));
        }

        foreach (var family in families)
        {
            // Every family was given a node in the first loop, so the null-forgiving access holds.
            family.BrandGroupName = family.BrandNode!.GroupName;
        }

        return result;
    }

    /// <summary>
    /// The shop's full category paths, leaving out archived categories and those
    /// whose parent is archived, sorted ignoring case.
    /// </summary>
    private List<string> ShopCategoryPathsOf()
    {
        var paths = new List<string>();
        foreach (var category in snapshot.Categories)
        {
            if (category.IsArchived)
            {
                continue;
            }

            // Only the direct parent's archived flag is checked here.
            if (category.ParentUid is { } parentUid && snapshot.CategoryByUid(parentUid) is { IsArchived: true })
            {
                continue;
            }

            // PathOf gives the shop's full path string for the category.
            paths.Add(snapshot.PathOf(category));
        }

        paths.Sort(StringComparer.OrdinalIgnoreCase);
        return paths;
    }

    /// <summary>
    /// The shop's brand names, archived ones left out, sorted ignoring case.
    /// </summary>
    private List<string> ShopBrandsOf()
    {
        // Archived brands are excluded, so suggestions never point at them.
        var brands = snapshot.Brands.Where(brand => !brand.IsArchived).Select(brand => brand.Name).ToList();
        brands.Sort(StringComparer.OrdinalIgnoreCase);
        return brands;
    }

    private List<ImportShopTaxGroup> ShopTaxGroupsOf() =>
        [.. snapshot.TaxGroups.Where(group => group.IsAdopted).Select(group => new ImportShopTaxGroup(group.Code, group.Name))];

    private Dictionary<string, IReadOnlyList<string>> ShopAttributeValuesOf()
    {
        var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var attribute in snapshot.Attributes)
        {
            // Keyed by the shop's spelling rather than the fold; when names repeat, the first
            // attribute's values are kept.
            result.TryAdd(attribute.Name, [.. attribute.Values.Select(value => value.Name)]);
        }

        return result;
    }

    /// <summary>
    /// Maps each tax group's name and code to its name, so a suggestion made against
    /// either spelling is reported as the group's name.
    /// </summary>
    private static Dictionary<string, string> TaxCandidates(List<ImportShopTaxGroup> groups)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var group in groups)
        {
            // Names are added before codes, and TryAdd keeps the first entry. A code that equals
            // an earlier group's name maps to that name. For example, Code "STD" and Name
            // "Standard" map both "Standard" and "STD" to "Standard".
            result.TryAdd(group.Name, group.Name);
            result.TryAdd(group.Code, group.Name);
        }

        return result;
    }

    /// <summary>
    /// Shared by TallyCategory and Ensure, so category tallies and tree nodes key paths the same
    /// way.
    /// </summary>
    private static string KeyOf(List<string> segments) => CategoryPaths.KeyOf(segments);

    private enum RowKind { Main, Variant, Continuation }

    /// <summary>
    /// Keeps only what family grouping needs. Segments are empty for continuations and for rows
    /// with no category.
    /// </summary>
    private sealed record RowInfo(int Line, RowKind Kind, string Sku, string ParentSku, List<string> CategorySegments, string Brand);

    /// <summary>
    /// FoldedValues answers membership checks, and Values keeps the shop's spellings for the
    /// suggester.
    /// </summary>
    private sealed record ShopAttribute(string Name, HashSet<string> FoldedValues, List<string> Values);

    /// <summary>
    /// Rows counts contributing rows, and Display is the first spelling met for the key.
    /// </summary>
    private sealed class Tally(string display)
    {
        internal string Display { get; } = display;
        internal int Rows { get; set; }
    }

    /// <summary>
    /// Attribute is the shop's name, and ShopValues are that attribute's values, used to suggest a
    /// match.
    /// </summary>
    private sealed class ValueTally(string attribute, string display, List<string> shopValues)
    {
        internal string Attribute { get; } = attribute;
        internal string Display { get; } = display;
        internal List<string> ShopValues { get; } = shopValues;
        internal int Rows { get; set; }
    }

    /// <summary>
    /// Products is 1 for a family opened by a main row and 0 for one opened by an orphan variant.
    /// </summary>
    private sealed class FamilyBuilder(int mainLine, List<string> categorySegments, string brand)
    {
        internal int MainLine { get; } = mainLine;
        internal List<string> CategorySegments { get; } = categorySegments;
        internal string Brand { get; } = brand;
        internal List<int> Lines { get; } = [];
        internal int Products { get; set; }
        internal int Variants { get; set; }
        /// <summary>
        /// Set by BuildCategoryGroups and BuildBrandGroups; the path and name below are copied from
        /// them once all merges are done.
        /// </summary>
        internal CategoryNode? CategoryNode { get; set; }
        internal BrandNode? BrandNode { get; set; }
        internal string CategoryGroupPath { get; set; } = string.Empty;
        internal string BrandGroupName { get; set; } = string.Empty;

        /// <summary>
        /// A family with no category reports an empty path instead of joining an empty list.
        /// </summary>
        internal ImportFamily ToRecord() =>
            new(MainLine, Lines, CategorySegments.Count == 0 ? string.Empty : CategoryPaths.Join(CategorySegments),
                Brand, Products, Variants, CategoryGroupPath, BrandGroupName);
    }

    private sealed class CategoryNode(List<string> segments, CategoryNode? parent)
    {
        internal List<string> Segments { get; } = segments;
        /// <summary>
        /// Settable because MergeSamePath moves children from a removed node to its keeper.
        /// </summary>
        internal CategoryNode? Parent { get; set; } = parent;

        /// <summary>
        /// The node this one was folded into by <see cref="MergeSamePath"/> when
        /// both resolved to the same path.
        /// </summary>
        internal CategoryNode? MergedInto { get; set; }
        /// <summary>
        /// Follows merges transitively, so a chain of merged nodes ends at the last keeper.
        /// </summary>
        internal CategoryNode Final => MergedInto?.Final ?? this;
        internal bool Resolved { get; set; }
        internal string Path { get; set; } = string.Empty;
        internal string Name { get; set; } = string.Empty;
        internal bool Exists { get; set; }
        internal bool Ambiguous { get; set; }
        internal bool Unusable { get; set; }
        internal int Products { get; set; }
        internal int Variants { get; set; }
        /// <summary>
        /// Own counts plus those of every descendant, filled after merging.
        /// </summary>
        internal int TotalProducts { get; set; }
        internal int TotalVariants { get; set; }

        internal ImportCategoryGroup ToRecord() =>
            new(Path, Name, Parent?.Path, Exists, Ambiguous, Products, Variants, TotalProducts, TotalVariants, Unusable);
    }

    /// <summary>
    /// Name is the first spelling among the families, and GroupName is the shop's name when the
    /// brand resolves to an existing or archived one.
    /// </summary>
    private sealed class BrandNode(string name)
    {
        internal string Name { get; } = name;
        internal string GroupName { get; set; } = string.Empty;
        internal int Products { get; set; }
        internal int Variants { get; set; }
    }
}

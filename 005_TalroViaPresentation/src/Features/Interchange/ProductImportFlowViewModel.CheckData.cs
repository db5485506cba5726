using Avalonia.Threading;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Security;
using TalroVia.Core.Interchange;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
/// The guided product import.
/// </summary>
public sealed partial class ProductImportFlowViewModel : LocalisedViewModel
{
    #region Choices

    private void ApplyCategoryFilter()
    {
        // Rows carry an already folded Search text, so the typed text is folded the same way
        // before the ordinal Contains compare.
        var needle = ImportText.Fold(categorySearch);
        // An empty needle shows every row unchanged, and the prefix array is never built.
        if (needle.Length == 0)
        {
            CategoryRows.ReplaceAll(categoryRows);
            return;
        }
        var count = categoryRows.Count;
        // prefix[i] counts matching rows before i, so the matches in any index range [a, b) are
        // prefix[b] - prefix[a] with no second scan. For 3 rows where only row 1 matches, prefix
        // is [0, 0, 1, 1].
        var prefix = new int[count + 1];                       // matches strictly before each position
        for (var i = 0; i < count; i++)
        {
            prefix[i + 1] = prefix[i] + (categoryRows[i].Search.Contains(needle, StringComparison.Ordinal) ? 1 : 0);
        }
        // A row is kept when its own name matches, or when anything beneath it does.
        var kept = new List<PickRow>();
        for (var i = 0; i < count; i++)
        {
            // familyIndex.End[i] is one past row i's last descendant, so the range from i + 1 to
            // End[i] covers exactly its subtree. This relies on categoryRows sharing familyIndex's
            // order and length.
            bool ownName = prefix[i + 1] - prefix[i] > 0, beneath = prefix[familyIndex.End[i]] - prefix[i + 1] > 0;
            if (ownName || beneath)
            {
                kept.Add(categoryRows[i]);
            }
        }
        CategoryRows.ReplaceAll(kept);
    }

    private void ApplyBrandFilter()
    {
        var needle = ImportText.Fold(brandSearch);
        BrandRows.ReplaceAll(needle.Length == 0
            ? brandRows
            : brandRows.Where(row => row.Search.Contains(needle, StringComparison.Ordinal)));
    }

    private void ForgetProducts()
    {
        // Bumping the generation lets a read still in flight see that its results belong to a
        // cleared file.
        productsGeneration++;
        productsRead = StepRead.NotRun;
        productsMessage = string.Empty;
        productsSummary = null;
        // The index is reset together with the row lists, so the End lookup in ApplyCategoryFilter
        // never reads a stale outline.
        familyIndex = FamilyIndex.Empty;
        categoryRows = [];
        brandRows = [];
        categoryTick = [];
        brandTick = [];
        categorySearch = string.Empty;
        brandSearch = string.Empty;
        chosenProducts = 0;
        chosenVariants = 0;
        leftProducts = 0;
        leftVariants = 0;
        excludedCache = null;
        excludedKnown = false;
        // The bound collections are emptied directly because ApplyCategoryFilter and
        // ApplyBrandFilter are not run here.
        CategoryRows.ReplaceAll([]);
        BrandRows.ReplaceAll([]);
        ForgetNames();
        // This comes last, so every notified property reads the cleared state.
        NotifyProducts();
    }

    private void NotifyProducts()
    {
        Notify(nameof(ShowProducts));
        Notify(nameof(IsReadingProducts));
        Notify(nameof(HasProductLists));
        Notify(nameof(ProductsMessage));
        Notify(nameof(HasProductsMessage));
        Notify(nameof(ProductsReady));
        Notify(nameof(ChosenProductCount));
        Notify(nameof(ChosenVariantCount));
        Notify(nameof(LeftOutProductCount));
        Notify(nameof(LeftOutVariantCount));
        Notify(nameof(ProductsSummaryText));
        Notify(nameof(CategorySearch));
        Notify(nameof(BrandSearch));
        // NextDisabledReason depends on the product state, so it is raised here along with the
        // rest.
        Notify(nameof(NextDisabledReason));
    }
    #endregion

    /// <summary>
    /// Everything the one file read depends on, taken together.
    /// </summary>
    private readonly record struct RequestInput(
        IReadOnlyList<IReadOnlyList<string>> Rows, ImportNameMap Names, IReadOnlySet<int> Excluded);

    private readonly record struct ProblemEntry(int Line, CellIssue Issue);

    /// <summary>One distinct warning key in a check and how many issues carry it.</summary>
    private readonly record struct WarningCount(string Key, int Rows);

    /// <summary>Everything a finished check builds from the plan, none of it needing the UI thread.</summary>
    private sealed class CheckData
    {
        private CheckData(ImportPlan plan, IReadOnlyDictionary<ProductImportMode, ImportSelection> selections,
            IReadOnlyList<ProblemEntry> problems, int problemTotal, IReadOnlyList<WarningCount> warnings,
            IReadOnlyDictionary<DuplicateReason, int> duplicateReasons, IReadOnlyDictionary<ProductImportMode,
            ImportPictureAssessment>? pictures)
        {
            Pictures = pictures; Plan = plan; Selections = selections; Problems = problems;
            ProblemTotal = problemTotal;
            Warnings = warnings; DuplicateReasons = duplicateReasons;
        }

        internal ImportPlan Plan { get; }

        internal IReadOnlyDictionary<ProductImportMode, ImportSelection> Selections { get; }

        internal IReadOnlyDictionary<ProductImportMode, ImportPictureAssessment>? Pictures { get; }

        /// <summary>At most <see cref="ProblemCap"/> entries.</summary>
        internal IReadOnlyList<ProblemEntry> Problems { get; }

        /// <summary>Every problem, whether kept in <see cref="Problems"/> or not.</summary>
        internal int ProblemTotal { get; }

        internal IReadOnlyList<WarningCount> Warnings { get; }

        /// <summary>
        /// How many rows each duplicate reason would stop, computed once beside the plan.
        /// </summary>
        internal IReadOnlyDictionary<DuplicateReason, int> DuplicateReasons { get; }

        /// <summary>
        /// Selects the plan for each of the three modes, then walks the plan's rows once: problems are kept
        /// up to <see cref="ProblemCap"/> and counted in full, warnings are restated as one count per distinct
        /// key, and duplicate reasons are counted on each group's first row.
        /// </summary>
        internal static ProductImportFlowViewModel.CheckData Build(ImportPlan plan,
            Func<ImportSelection, ImportPictureAssessment>? assessPictures = null)
        {
            var createNew = plan.CreateNewTaxonomy;
            // All three modes are selected up front, so switching mode later needs no new pass
            // over the plan.
            var selections = new Dictionary<ProductImportMode, ImportSelection>
            {
                [ProductImportMode.AllOrNothing] = plan.Select(ProductImportMode.AllOrNothing, createNew),
                [ProductImportMode.ValidRowsOnly] = plan.Select(ProductImportMode.ValidRowsOnly, createNew),
                [ProductImportMode.FixWithDefaults] = plan.Select(ProductImportMode.FixWithDefaults, createNew),
            };
            var problems = new List<ProblemEntry>();
            var warningTotals = new Dictionary<string, int>(StringComparer.Ordinal);
            var duplicateReasons = new Dictionary<DuplicateReason, int>();
            var problemTotal = 0;
            foreach (var row in plan.Rows)
            {
                // Duplicate rows add nothing to the problems or warnings. Their own issues are
                // skipped entirely.
                if (row.Class == RowClass.Duplicate)
                {
                    // Counted on the parent only.
                    if (!row.IsContinuation && row.DuplicateReason is { } given)
                    {
                        duplicateReasons[given] = duplicateReasons.GetValueOrDefault(given) + 1;
                    }
                    continue;
                }
                foreach (var issue in row.Issues)
                {
                    // Any severity other than Warning is treated as a problem.
                    if (issue.Severity == CellIssueSeverity.Warning)
                    {
                        warningTotals[issue.ProblemKey] = warningTotals.GetValueOrDefault(issue.ProblemKey) + 1;
                    }
                    else
                    {
                        problemTotal++;
                        // Problems past the cap are still counted in problemTotal, so the UI can
                        // show how many were left out.
                        if (problems.Count < ProblemCap)
                        {
                            problems.Add(new ProblemEntry(row.Line, issue));
                        }
                    }
                }
            }
            // Sorting by key ordinally gives a stable warning order from one check to the next.
            IReadOnlyList<WarningCount> warnings = [.. warningTotals.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new WarningCount(pair.Key, pair.Value))];
            // Pictures is null only when no assessor is passed. Otherwise it holds one assessment
            // per mode.
            return new CheckData(plan, selections, problems, problemTotal, warnings, duplicateReasons,
                assessPictures == null ? null
                    : selections.ToDictionary(pair => pair.Key, pair => assessPictures(pair.Value)));
        }
    }

    /// <summary>
    /// The navigation outline decoded once per loaded summary: for each category its depth, the index
    /// just past its subtree and its name folded for the search line; for each brand its folded name;
    /// and for each family its category and brand resolved against those arrays.
    /// </summary>
    private sealed class FamilyIndex
    {
        private FamilyIndex(int[] category, int[] brand, int[] depth, int[] end, string[] categorySearch,
            string[] brandSearch)
        {
            Category = category; Brand = brand; Depth = depth; End = end; CategorySearch = categorySearch; BrandSearch = brandSearch;
        }

        internal int[] Category { get; }      // the category a family belongs to, or -1

        internal int[] Brand { get; }         // the brand a family belongs to, or -1

        internal int[] Depth { get; }

        /// <summary>One past the last category under each category; its own index plus one when it has none.</summary>
        internal int[] End { get; }

        internal string[] CategorySearch { get; }

        internal string[] BrandSearch { get; }

        internal static readonly FamilyIndex Empty = new([], [], [], [], [], []);

        /// <summary>Builds everything the selection boxes search with, once per loaded summary.</summary>
        internal static FamilyIndex Build(ImportFileSummary summary)
        {
            var groups = summary.CategoryGroups;
            var depth = new int[groups.Count];
            var end = new int[groups.Count];
            var categorySearch = new string[groups.Count];
            var byPath = new Dictionary<string, int>(groups.Count, StringComparer.Ordinal);
            var open = new Stack<int>();
            for (var i = 0; i < groups.Count; i++)
            {
                var group = groups[i];
                // A group whose parent path is null or not seen earlier becomes a root at depth 0.
                // Its parent has to come before it in the list to count.
                depth[i] = group.ParentPath is not null && byPath.TryGetValue(group.ParentPath, out var parent)
                    ? depth[parent] + 1 : 0;
                // Two groups can carry one path; the first wins.
                byPath.TryAdd(group.Path, i);
                categorySearch[i] = ImportText.Fold(group.Name);
                // Groups arrive in outline order, so any open group at this depth or deeper closes
                // at i. Its subtree therefore ends just before i.
                while (open.Count > 0 && depth[open.Peek()] >= depth[i])
                {
                    end[open.Pop()] = i;
                }
                open.Push(i);
            }
            // Groups still open at the end run to the close of the list.
            while (open.Count > 0)
            {
                end[open.Pop()] = groups.Count;
            }
            var brandGroups = summary.BrandGroups;
            var brandSearch = new string[brandGroups.Count];
            var brandByName = new Dictionary<string, int>(brandGroups.Count, StringComparer.Ordinal);
            for (var i = 0; i < brandGroups.Count; i++)
            {
                brandSearch[i] = ImportText.Fold(brandGroups[i].Name);
                // When two brands share a name, families resolve to the first brand.
                brandByName.TryAdd(brandGroups[i].Name, i);
            }
            var families = summary.Families;
            var category = new int[families.Count];
            var brand = new int[families.Count];
            for (var i = 0; i < families.Count; i++)
            {
                var family = families[i];
                // A family whose category path or brand name matches no group gets -1, so readers
                // must check for it before indexing.
                category[i] = byPath.TryGetValue(family.CategoryGroupPath, out var cat) ? cat : -1;
                brand[i] = brandByName.TryGetValue(family.BrandGroupName, out var bra) ? bra : -1;
            }
            return new FamilyIndex(category, brand, depth, end, categorySearch, brandSearch);
        }
    }
}

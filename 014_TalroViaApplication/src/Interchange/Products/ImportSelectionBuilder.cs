using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Turns a checked plan into what gets written, resolving taxonomy and packing each row's prices.
///
/// The two modes differ here, not in the planner: in fixing mode a repairable row is written with
/// its suggested values and its substitutions are recorded; otherwise a repairable row is left
/// out, and in all-or-nothing mode any row that still has a problem takes the whole import off
/// the table.
/// </summary>
[EditionFeature(Feature.Interchange)]
internal static class ImportSelectionBuilder
{
    /// <summary>
    /// Builds the selection. A refused plan has no writable rows and lists nothing as left out;
    /// the refusal carries the reason.
    /// </summary>
    internal static ImportSelection Build(ImportPlan plan, ProductImportMode mode, ImportSnapshot snapshot)
    {
        // A refused plan stops here, before any duplicate is reported or anything is listed as
        // left out, so the refusal alone explains the outcome.
        if (plan.Refusal != ImportRefusal.None)
        {
            return new ImportSelection(mode, plan.CreateNewTaxonomy, plan.Refusal, true, [],
                NewTaxonomy.None, [], [], [], []);
        }

        var leavenOut = new List<ImportLeftOut>();
        var duplicatesFound = new List<ImportDuplicate>();
        var pictureTargets = new List<ImportPictureTarget>();
        var repeatedPictures = new List<ImportPictureTarget>();
        var imageUidsSeen = new HashSet<Guid>();

        // Duplicates are reported in either mode; each carries its own picture, and only the first
        // row to name a product is offered as its picture target.
        foreach (var row in plan.Rows)
        {
            // Continuations are skipped because only the row that names a product is reported as
            // its duplicate.
            if (row.IsContinuation || row.Class != RowClass.Duplicate) continue;
            var duplicate = DuplicateOf(row);
            duplicatesFound.Add(duplicate);
            if (row.Typed.Picture.Length == 0 || !row.PictureTargetUid.HasValue) continue;
            var targetUid = row.PictureTargetUid.Value;
            var target = new ImportPictureTarget(row.Line, duplicate.Subject, row.Typed.Picture, targetUid,
                snapshot.HasPicture(targetUid));
            // The first row to point at a product becomes its picture target. A later row is kept
            // as a repeat only when the product has no picture yet, so a picture the shop already
            // holds is never reported twice.
            if (imageUidsSeen.Add(targetUid))
                pictureTargets.Add(target);
            else if (!target.HasPicture)
                repeatedPictures.Add(target);
        }

        // All-or-nothing is decided before any taxonomy is resolved, so a blocked import plans no
        // new categories or brands. Duplicates still reach the report.
        if (mode == ProductImportMode.AllOrNothing
            && plan.Rows.Any(row => row.CountsAs is RowClass.Fixable or RowClass.Invalid))
        {
            // The classification this row counts as is used here, not its own class, so
            // continuations are listed under the same verdict as their base row.
            foreach (var row in plan.Rows.Where(row => row.CountsAs is RowClass.Fixable or RowClass.Invalid))
                leavenOut.Add(LeftOutOf(row, row.CountsAs, Keys(row)));
            return new ImportSelection(mode, plan.CreateNewTaxonomy, ImportRefusal.None, true, [],
                NewTaxonomy.None, leavenOut, duplicatesFound, [], []);
        }

        var registry = new TaxonomyRegistry(snapshot, plan.CategoryVocabulary);
        var writeUnits = new List<ImportWriteUnit>();
        var substitutions = new List<ImportSubstitution>();
        var incompleteRows = new List<int>();
        var writtenLines = new HashSet<int>();
        var completions = new List<ImportCompletion>();   // existing products whose packs come out missing

        foreach (var row in plan.Rows)
        {
            // Continuations never become write units themselves. An owned continuation is picked
            // up again through ContinuationsOf when its base row is written.
            if (row.IsContinuation)
            {
                // A continuation is written with its base row; an orphan continuation is left out.
                if (row.OwnerLine == 0) leavenOut.Add(LeftOutOf(row, RowClass.Invalid, Keys(row)));
                continue;
            }

            if (row.Class == RowClass.Duplicate)
            {
                // Never written, but a unit missing from an existing product's ladder is still a
                // gap the shop can fill now; the continuation definitions apply or not on their
                // own, which the applying layer decides.
                if (row.ExistingProductUid is { } existingUid && !row.IsVariant)
                {
                    // Completions are read as typed, even in fixing mode, because a duplicate row
                    // is never repaired.
                    var completion = CompletionOf(plan, row, existingUid, snapshot);
                    if (completion is not null && completion.HasAnything) completions.Add(completion);
                }
                continue;
            }

            var repairable = row.Class == RowClass.Fixable;
            // Outside fixing mode a repairable row is treated like an invalid one and left out
            // together with its continuations.
            if (row.Class == RowClass.Invalid || (repairable && mode != ProductImportMode.FixWithDefaults))
            {
                LeaveOut(plan, row, leavenOut, Keys(row));
                continue;
            }

            // In fixing mode the row is written with its suggested values, so every later step,
            // including taxonomy resolution, sees the repaired text.
            var version = repairable ? row.Fixed : row.AsTyped;
            // A variant whose parent row was not written is left out too.
            if (row.IsVariant && version.VariantPairs.Count > 0
                                && row.VariantParentLine != 0
                                && !writtenLines.Contains(row.VariantParentLine))
            {
                LeaveOut(plan, row, leavenOut, ["import.cell.variant-parent-left-out"]);
                continue;
            }

            // The line is recorded before its continuations are processed, which lets later
            // variant rows find it as their parent.
            writtenLines.Add(row.Line);
            var incomplete = false;
            var continuationLines = new List<int>();
            // The incomplete flag collects substitutions from both the row and its continuations;
            // the with-expression then stamps the final value over the false that ToWriteUnit
            // passes in.
            if (repairable) incomplete |= CollectSubstitutions(row, substitutions);
            writeUnits.Add(ToWriteUnit(plan, row, version, repairable, registry, snapshot,
                continuationLines, substitutions, ref incomplete) with { IsIncomplete = incomplete });
            if (incomplete) incompleteRows.Add(row.Line);
        }

        return new ImportSelection(mode, plan.CreateNewTaxonomy, ImportRefusal.None, false, writeUnits,
            registry.ToTaxonomy(), leavenOut, duplicatesFound, substitutions, incompleteRows, completions,
            pictureTargets)
        {
            RepeatedPictures = repeatedPictures,
        };
    }

    /// <summary>
    /// What a duplicate row offers an existing product: the pack levels of the row and of its
    /// continuations, read as typed.
    /// </summary>
    private static ImportCompletion CompletionOf(ImportPlan plan, PlannedRow row, Guid productUid,
        ImportSnapshot snapshot)
    {
        // The row is read as typed rather than fixed, consistent with duplicates never being
        // repaired.
        var version = row.AsTyped;
        var levels = new List<ImportPackLevel>();
        var lines = new List<int>();
        if (version.HasPackData)
        {
            var level = BuildPack(version, snapshot);
            if (level is not null) levels.Add(level);
        }
        foreach (var continuation in plan.ContinuationsOf(row.Line))
        {
            lines.Add(continuation.Line);
            if (!continuation.AsTyped.HasPackData) continue;
            var level = BuildPack(continuation.AsTyped, snapshot);
            if (level is not null) levels.Add(level);
        }
        // The continuation lines are listed even when one of them yields no pack level, so every
        // line is accounted for.
        return new ImportCompletion(row.Line, lines, productUid, version, levels);
    }

    /// <summary>
    /// The taxonomy the import would add, with no rows behind it, so a caller can show the shop
    /// exactly what it would get before any row is written. Built by the same registry the
    /// builder uses, for the rows actually chosen: two rows asking for one missing name share its
    /// single addition.
    /// </summary>
    /// <param name="chosen">The rows that will actually be written.</param>
    /// <param name="vocabulary">
    /// The category decomposition to resolve paths with, when the caller decomposed first.
    /// </param>
    internal static NewTaxonomy TaxonomyOf(ImportSnapshot snapshot,
        IEnumerable<(PlannedRow Row, ProductImportRow Version)> chosen,
        CategoryVocabulary? vocabulary = null)
    {
        var registry = new TaxonomyRegistry(snapshot, vocabulary);
        foreach (var (row, version) in chosen)
        {
            // Resolve commits new names into this throwaway registry. That is what makes two
            // chosen rows asking for the same missing name add it only once.
            Resolve(registry, version, row.Line, out _, out _, out _);
        }
        return registry.ToTaxonomy();
    }

    /// <summary>
    /// Resolves the row's names against the registry and assembles its write unit, with the
    /// row's own pack level first and every continuation's level after it in file order.
    /// </summary>
    private static ImportWriteUnit ToWriteUnit(ImportPlan plan, PlannedRow row, ProductImportRow version,
        bool fixing, TaxonomyRegistry registry, ImportSnapshot snapshot, List<int> continuationLines,
        List<ImportSubstitution> substitutions, ref bool incomplete)
    {
        Resolve(registry, version, row.Line, out var category, out var brand, out var coordinates);

        // An empty unit code falls back to "piece", and so does a code the snapshot does not know.
        // If "piece" itself is missing, the typed code is passed through unchanged.
        var unit = snapshot.FindUnit("piece");
        var packUnit = version.UnitCode.Length == 0 ? unit
            : snapshot.FindUnit(version.UnitCode) ?? unit;

        ImportVariantRef? variantRef = null;
        if (row.IsVariant && version.VariantPairs.Count > 0)
        {
            var variationCoordinates = new List<ImportVariantCoordinate>(version.VariantPairs.Count);
            // This relies on Resolve returning exactly one coordinate per variant pair, in the
            // same order.
            for (var index = 0; index < version.VariantPairs.Count; index++)
            {
                var resolution = coordinates[index];
                variationCoordinates.Add(new ImportVariantCoordinate(resolution.Attribute, resolution.Value,
                    resolution.AttributeUid, resolution.ValueUid));
            }
            variantRef = new ImportVariantRef(version.ParentSku, row.VariantParentLine, row.VariantParentUid,
                variationCoordinates, row.IssueBarcode);
        }

        var levels = new List<ImportPackLevel>();
        if (version.HasPackData)
        {
            var level = BuildPack(version, snapshot);
            if (level is not null) levels.Add(level);
        }

        foreach (var continuation in plan.ContinuationsOf(row.Line))
        {
            continuationLines.Add(continuation.Line);
            // Continuations get the same fixing treatment as their base row, so one unit is never
            // half repaired.
            if (fixing) incomplete |= CollectSubstitutions(continuation, substitutions);
            var continuationVersion = fixing ? continuation.Fixed : continuation.AsTyped;
            if (!continuationVersion.HasPackData) continue;
            var level = BuildPack(continuationVersion, snapshot);
            if (level is not null) levels.Add(level);
        }

        var group = version.TaxGroup.Length == 0 ? null
            : snapshot.AdoptedTaxGroup(version.TaxGroup);

        return new ImportWriteUnit(row.Line, continuationLines, version, packUnit?.Code ?? version.UnitCode,
            category?.Outcome == ResolutionOutcome.Existing ? category.Uid : null,
            category?.Outcome is ResolutionOutcome.New ? category.Path : string.Empty,
            brand?.Outcome == ResolutionOutcome.Existing ? brand.Uid : null,
            brand?.Outcome is ResolutionOutcome.New ? brand.Name : string.Empty,
            group?.Uid, variantRef, levels, false);
    }

    /// <summary>
    /// Finds or plans each name the row carries, recording a missing one so no two rows plan it
    /// twice, and pairs every variation coordinate with its resolution in file order.
    /// </summary>
    private static void Resolve(TaxonomyRegistry registry, ProductImportRow version, int line,
        out CategoryResolution? category, out BrandResolution? brand,
        out List<CoordinateResolution> coordinates)
    {
        category = null;
        brand = null;
        coordinates = [];

        if (version.Category.Length > 0)
        {
            category = registry.ResolveCategory(version.Category);
            // Only a New outcome is committed. The registry keys planned names by their fold, so a
            // later row asking for the same name resolves to the same plan and is counted against
            // it instead of planning it a second time.
            if (category.Outcome == ResolutionOutcome.New) registry.Commit(category, line);
        }
        if (version.Brand.Length > 0)
        {
            brand = registry.ResolveBrand(version.Brand);
            if (brand.Outcome == ResolutionOutcome.New) registry.Commit(brand, version.Brand, line);
        }
        foreach (var pair in version.VariantPairs)
        {
            var resolution = registry.ResolveCoordinate(pair.Attribute, pair.Value);
            // Coordinates are committed whatever their outcome, unlike categories and brands; the
            // registry decides what each commit records.
            registry.Commit(resolution, line);
            coordinates.Add(resolution);
        }
    }

    /// <summary>
    /// One pack level from a row's pack columns; null when its unit is unknown, its factor is
    /// missing, or it is sold without a sell price.
    /// </summary>
    private static ImportPackLevel? BuildPack(ProductImportRow row, ImportSnapshot snapshot)
    {
        // An empty pack unit counts as unknown. A row with no factor or no known unit yields no
        // level rather than a guessed one.
        var unit = row.PackUnit.Length == 0 ? null : snapshot.FindUnit(row.PackUnit);
        var sold = row.PackIsSold ?? true;
        if (unit is null || row.PackFactor is not { } factor) return null;

        // A level that is sold must carry a sell price; one not sold may have none. For example, a
        // sold flag of null with no price gives no level.
        if (sold && row.PackSellPrice is null) return null;
        // An unstated sold or bought flag means yes; an unstated default flag means no.
        var cost = row.PackCost;
        var defaultSell = row.PackDefaultSell ?? false;
        return new ImportPackLevel(row.Line, unit.Code, factor, row.PackSellPrice, cost, sold,
            row.PackIsBought ?? true, defaultSell, row.PackDefaultBuy ?? false, row.PackBarcode);
    }

    /// <summary>
    /// Copies the row's fixable errors into the selection's substitutions; true when there was any.
    /// </summary>
    private static bool CollectSubstitutions(PlannedRow row, List<ImportSubstitution> into)
    {
        var any = false;
        foreach (var issue in row.Issues)
        {
            // Only fixable errors are substitutions. Warnings and unfixable errors are left for
            // the left-out report.
            if (issue.Severity != CellIssueSeverity.Error || !issue.Fixable) continue;
            into.Add(new ImportSubstitution(row.Line, issue.Column, issue.Typed, issue.SubstituteText,
                issue.ProblemKey));
            any = true;
        }
        return any;
    }

    /// <summary>
    /// Leaves the row and its whole unit out, listing the problem keys that put it there. A
    /// continuation's entry says why by its own issues.
    /// </summary>
    private static void LeaveOut(ImportPlan plan, PlannedRow row, List<ImportLeftOut> into,
        IReadOnlyList<string> keys)
    {
        // The continuations inherit the base row's class, while their keys come from their own
        // issues. A continuation with no errors of its own therefore lists no keys.
        into.Add(LeftOutOf(row, row.Class, keys));
        foreach (var continuation in plan.ContinuationsOf(row.Line))
            into.Add(LeftOutOf(continuation, row.Class, Keys(continuation)));
    }

    private static ImportLeftOut LeftOutOf(PlannedRow row, RowClass countsAs, IReadOnlyList<string> keys) =>
        new(row.Line, row.IsContinuation, countsAs, keys);

    private static string[] Keys(PlannedRow row) =>
        row.Issues.Where(issue => issue.Severity == CellIssueSeverity.Error)
            .Select(issue => issue.ProblemKey).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// The report line for a row that names a product the shop already holds: its name, or its
    /// code when it has no name, and why it counts as a duplicate.
    /// </summary>
    private static ImportDuplicate DuplicateOf(PlannedRow row) =>
        new(row.Line, row.Typed.Name.Length > 0 ? row.Typed.Name : row.Typed.Sku,
            row.DuplicateReason ?? DuplicateReason.NameInShop);
}

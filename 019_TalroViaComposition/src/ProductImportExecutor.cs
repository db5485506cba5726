/*
 * Writes a previewed product import batch through guarded catalog and inventory operations as the
 * acting user, in three phases. First it creates new categories, brands, attributes and values.
 * Then it writes each unit in file order, as a plain product, a variant, or a whole option family.
 * Last it fills gaps on existing products through completions. One Run object per call carries the
 * shared state: maps from folded names to uids, a map from line to created product, reserved typed
 * SKUs and barcodes, counters and failures. Each unit is wrapped so an unexpected exception
 * becomes a per-line failure, and cancellation is checked only between units and completions.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Composition;

/// <summary>Writes an import's committed batch through the same guarded operations a keyed form
/// uses, as the acting user. The file is read and classified during preview; this writer reads and
/// parses nothing, it only writes what the selection hands over.</summary>
[EditionFeature(Feature.ProductsBulkImport)]
public sealed partial class ProductImportExecutor(
    CatalogAdministration catalog,
    CatalogGroupAdministration groups,
    SaveAttributeOperation saveAttribute,
    SaveAttributeValueOperation saveValue,
    GenerateVariantsOperation generate,
    SetReplenishmentLevelsOperation setLevels,
    Func<CreateAdjustmentOperation> adjustments,
    IProductStore products,
    IVariantStore variants,
    IUnitStore units,
    Currency currency,
    IBarcodeStore barcodes,
    IPackLevelStore packLevels,
    IReplenishmentStore replenishment,
    IProductMovementHistory movements,
    IProductFamilyWriter? families = null) : IProductImportExecutor
{
    /// <summary>
    /// Every collaborator except the currency and the optional family writer is null-checked here,
    /// so a missing dependency fails when the executor is built rather than partway through a
    /// batch.
    /// </summary>
    private readonly CatalogAdministration catalog = catalog
        ?? throw new ArgumentNullException(nameof(catalog));
    private readonly CatalogGroupAdministration groups = groups
        ?? throw new ArgumentNullException(nameof(groups));
    private readonly SaveAttributeOperation saveAttribute = saveAttribute
        ?? throw new ArgumentNullException(nameof(saveAttribute));
    private readonly SaveAttributeValueOperation saveValue = saveValue
        ?? throw new ArgumentNullException(nameof(saveValue));
    private readonly GenerateVariantsOperation generate = generate
        ?? throw new ArgumentNullException(nameof(generate));
    private readonly SetReplenishmentLevelsOperation setLevels = setLevels
        ?? throw new ArgumentNullException(nameof(setLevels));
    /// <summary>
    /// A factory rather than one operation: each opening-stock write calls it to get the adjustment
    /// operation used for that single write.
    /// </summary>
    private readonly Func<CreateAdjustmentOperation> adjustments = adjustments
        ?? throw new ArgumentNullException(nameof(adjustments));
    private readonly IProductStore products = products
        ?? throw new ArgumentNullException(nameof(products));
    private readonly IVariantStore variants = variants
        ?? throw new ArgumentNullException(nameof(variants));
    private readonly IUnitStore units = units
        ?? throw new ArgumentNullException(nameof(units));
    private readonly Currency currency = currency;
    private readonly IBarcodeStore barcodes = barcodes
        ?? throw new ArgumentNullException(nameof(barcodes));
    private readonly IPackLevelStore packLevels = packLevels
        ?? throw new ArgumentNullException(nameof(packLevels));
    private readonly IReplenishmentStore replenishment = replenishment
        ?? throw new ArgumentNullException(nameof(replenishment));
    private readonly IProductMovementHistory movements = movements
        ?? throw new ArgumentNullException(nameof(movements));
    /// <summary>
    /// Optional. When it is null, every whole-family write is refused with the family-refused key,
    /// and each member of that family fails.
    /// </summary>
    private readonly IProductFamilyWriter? families = families;

    /// <summary>Writes the batch with default options.</summary>
    public Task<ProductImportExecution> ExecuteAsync(
        UserActor actor,
        ImportSelection selection,
        ImportSnapshot snapshot,
        IProgress<ProductImportProgress>? progress,
        CancellationToken cancellationToken)
        => ExecuteWithOptionsAsync(
            actor, selection, snapshot, progress, new ProductImportExecutionOptions(DeferOpeningStock: false), cancellationToken);

    /// <summary>Writes the batch with the given options.</summary>
    public async Task<ProductImportExecution> ExecuteWithOptionsAsync(
        UserActor actor,
        ImportSelection selection,
        ImportSnapshot snapshot,
        IProgress<ProductImportProgress>? progress,
        ProductImportExecutionOptions options,
        CancellationToken cancellationToken)
    {
        // Null arguments are rejected before any state is built. Progress may be null, in which
        // case Run.Report and the final report send nothing.
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(options);
        // All mutable state of one call lives in this Run, so nothing from one batch carries into
        // the next call; the executor's own fields hold only dependencies.
        var run = new Run(actor, selection, snapshot, progress, options);
        // Taxonomy comes first because units resolve category, brand, attribute and value names
        // through the maps this step fills in the Run.
        await CreateTaxonomyAsync(run).ConfigureAwait(false);
        await WriteProductsAsync(run, cancellationToken).ConfigureAwait(false);
        // Completions are skipped entirely once the products phase was cancelled. The taxonomy
        // step is never interrupted, because cancellation is only checked in the products and
        // completions loops.
        if (!run.Cancelled) await WriteCompletionsAsync(run, cancellationToken).ConfigureAwait(false);
        // The Done report goes straight to the progress sink rather than through Run.Report's
        // throttling. Its done count is the number of units attempted, which stays below the unit
        // total when the run was cancelled.
        progress?.Report(new ProductImportProgress(
            ProductImportPhase.Done, run.Attempted, selection.WriteUnits.Count));
        // The result carries the counters and failures, the cancellation flag, the map from line
        // to every product created, and any opening stock that was deferred for the caller to
        // write.
        return new ProductImportExecution(run.ToResult(), run.Cancelled, run.Written)
        {
            PendingStock = run.PendingStock,
        };
    }

    private async Task CreateTaxonomyAsync(Run run)
    {
        NewTaxonomy taxonomy = run.Selection.Taxonomy;
        // The total spans all four taxonomy lists and serves only progress. Each created or
        // attempted item advances done by one, whether or not its save succeeded.
        int total = taxonomy.Total;
        var done = 0;
        // The phase opens with a zero report, which Run.Report always sends, so a listener sees
        // the phase start even when there is nothing to create.
        run.Report(ProductImportPhase.CreatingTaxonomy, 0, total);
        // Categories go before brands, attributes and values. Within this loop a child category
        // can only attach to a parent created earlier in the same loop or to an existing top-level
        // category.
        foreach (NewCategory category in taxonomy.NewCategories)
        {
            await CreateCategoryAsync(run, category).ConfigureAwait(false);
            run.Report(ProductImportPhase.CreatingTaxonomy, ++done, total);
        }
        foreach (NewBrand brand in taxonomy.NewBrands)
        {
            await CreateBrandAsync(run, brand).ConfigureAwait(false);
            run.Report(ProductImportPhase.CreatingTaxonomy, ++done, total);
        }
        // Attributes and values share one read of the stored attribute vocabulary, and that read
        // is skipped when the batch brings neither.
        if (taxonomy.NewAttributes.Count == 0 && taxonomy.NewAttributeValues.Count == 0) return;
        // The vocabulary is read once and then mutated by each attribute creation, so successive
        // new attributes take consecutive display orders from the shared counter.
        AttributeVocabulary vocabulary = AttributeVocabulary.Read(variants);
        foreach (NewAttribute attribute in taxonomy.NewAttributes)
        {
            await CreateAttributeAsync(run, vocabulary, attribute).ConfigureAwait(false);
            run.Report(ProductImportPhase.CreatingTaxonomy, ++done, total);
        }
        foreach (NewAttributeValue value in taxonomy.NewAttributeValues)
        {
            // Values come after attributes because a new value under a new attribute looks up that
            // attribute's uid in the map that CreateAttributeAsync fills.
            await CreateValueAsync(run, value).ConfigureAwait(false);
            run.Report(ProductImportPhase.CreatingTaxonomy, ++done, total);
        }
    }

    private async Task CreateCategoryAsync(Run run, NewCategory category)
    {
        // A category without a parent path is saved with a null parent.
        Guid? parent = null;
        if (category.ParentPath is { } parentPath)
        {
            // The parent is looked up by folded path, first among categories created in this run
            // and then among existing top-level categories. If neither holds it, the category is
            // not created, and any row naming it fails later with import.write.taxonomy-failed.
            string folded = ImportText.Fold(parentPath);
            if (run.Categories.TryGetValue(folded, out Guid existingParent)) parent = existingParent;
            else if (run.TopLevelCategories.TryGetValue(folded, out Guid topLevelParent)) parent = topLevelParent;
            else return;
        }
        // This is the same guarded save a keyed form uses, sent with an empty uid.
        // CancellationToken.None lets a started write finish; cancellation only stops the loops
        // between writes.
        GuardedOutcome<CatalogGroupOutcome> outcome = await groups.SaveCategory.InvokeAsync(
            run.Actor,
            new CategoryEdit(Guid.Empty, category.Name, string.Empty, parent, string.Empty, 0),
            CancellationToken.None).ConfigureAwait(false);
        // Only an executed and applied save is recorded. A refused or approval-bound save leaves
        // no map entry, so rows naming this category fail when their taxonomy is resolved.
        if (outcome.Verdict == GuardVerdict.Executed
            && outcome.Result.Verdict == CatalogGroupVerdict.Applied)
        {
            // The key is the folded full path, which is what TryResolveTaxonomy and later child
            // categories look up.
            run.Categories[ImportText.Fold(category.Path)] = outcome.Result.Uid;
            run.NewCategories++;
        }
    }

    private async Task CreateBrandAsync(Run run, NewBrand brand)
    {
        // Brands are saved the same way as categories and keyed by folded name on success. A
        // failed brand save is not reported here; it surfaces as taxonomy-failed on the rows that
        // name the brand.
        GuardedOutcome<CatalogGroupOutcome> outcome = await groups.SaveBrand.InvokeAsync(
            run.Actor,
            new BrandEdit(Guid.Empty, brand.Name, string.Empty),
            CancellationToken.None).ConfigureAwait(false);
        if (outcome.Verdict == GuardVerdict.Executed
            && outcome.Result.Verdict == CatalogGroupVerdict.Applied)
        {
            run.Brands[ImportText.Fold(brand.Name)] = outcome.Result.Uid;
            run.NewBrands++;
        }
    }

    private async Task CreateAttributeAsync(Run run, AttributeVocabulary vocabulary, NewAttribute attribute)
    {
        // The code is suggested from the name, with "ATTR" and the vocabulary's known codes passed
        // in. The display order is taken and advanced before the save, so a failed save still
        // consumes its order value.
        GuardedOutcome<CatalogEditOutcome> outcome = await saveAttribute.InvokeAsync(
            run.Actor,
            new ProductAttribute
            {
                Uid = Guid.Empty,
                Name = attribute.Name,
                Code = ImportValueCodes.SuggestFor(attribute.Name, "ATTR", vocabulary.AttributeCodes),
                DisplayOrder = vocabulary.NextAttributeOrder++,
            },
            CancellationToken.None).ConfigureAwait(false);
        if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.Applied)
        {
            // The map key is the folded name, the same key Run's constructor uses for snapshot
            // attributes, so created and existing attributes are found alike.
            run.Attributes[ImportText.Fold(attribute.Name)] = outcome.Result.ProductUid;
            run.NewAttributes++;
        }
    }

    private async Task CreateValueAsync(Run run, NewAttributeValue value)
    {
        // A value whose attribute is neither in the snapshot nor created in this run is skipped.
        // Rows using it then fail when their coordinates are resolved.
        if (!run.Attributes.TryGetValue(ImportText.Fold(value.Attribute), out Guid holder)) return;
        // Each attribute's stored values are read at most once per run and then cached, so several
        // new values under one attribute draw distinct display orders from one shared counter.
        ValueState state = run.ValueStates.TryGetValue(holder, out ValueState? known)
            ? known
            : run.ValueStates[holder] = ValueState.Read(variants, holder);
        // The code is suggested from the value text with "VAL" and the attribute's known codes,
        // and the label code is derived from that code.
        string code = ImportValueCodes.SuggestFor(value.Value, "VAL", state.Codes);
        var row = new ProductAttributeValue
        {
            Uid = Guid.Empty,
            AttributeUid = holder,
            Name = value.Value,
            Code = code,
            LabelCode = ValueLabelCode.SuggestFrom(code),
            DisplayOrder = state.NextOrder++,
        };
        GuardedOutcome<CatalogEditOutcome> outcome = await saveValue.InvokeAsync(
            run.Actor,
            row,
            CancellationToken.None).ConfigureAwait(false);
        // When the suggested label code is refused as invalid, the save is retried once with an
        // empty label code. Any other verdict is kept as it is.
        if (outcome.Verdict == GuardVerdict.Executed
            && outcome.Result.Verdict == CatalogEditVerdict.LabelCodeInvalid)
            outcome = await saveValue.InvokeAsync(
                run.Actor,
                row with { LabelCode = string.Empty },
                CancellationToken.None).ConfigureAwait(false);
        if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.Applied)
        {
            // Values are keyed by the folded attribute and value names joined through ValueKey,
            // which matches how snapshot values were registered.
            run.Values[ValueKey(value.Attribute, value.Value)] = outcome.Result.ProductUid;
            run.NewAttributeValues++;
        }
    }

    /// <summary>Writes each unit in file order; an option group goes as one family when the
    /// options ask for whole families.</summary>
    private async Task WriteProductsAsync(Run run, CancellationToken cancellationToken)
    {
        IReadOnlyList<ImportWriteUnit> work = run.Selection.WriteUnits;
        int total = work.Count;
        // Progress for this phase counts write units. A family's options are counted when their
        // head is written, not at their own position.
        run.Report(ProductImportPhase.WritingProducts, 0, total);
        // The shop's defaults for new products are read once per run. NewProductOf applies them to
        // every row that leaves medicine or price change unset.
        run.MedicineByDefault = catalog.NewProductsStartAsMedicine();
        run.PriceChangeByDefault = catalog.NewProductsAllowPriceChange();
        // Without whole-family writes both collections stay empty, so every unit, variants
        // included, goes through the single-unit path.
        var optionsOfHead = new Dictionary<int, List<ImportWriteUnit>>();
        var optionLines = new HashSet<int>();
        if (run.Options.WriteFamiliesWhole)
            (optionsOfHead, optionLines) = FamiliesOf(work);
        foreach (ImportWriteUnit unit in work)
        {
            // An option row that belongs to a family is skipped at its own position because it was
            // or will be written together with its head.
            if (optionLines.Contains(unit.Line)) continue;
            // Cancellation is checked only between units. A unit that has started always runs to
            // its end, and the remaining units are simply not attempted.
            if (cancellationToken.IsCancellationRequested)
            {
                run.Cancelled = true;
                break;
            }
            // This list collects every line handled in this step, the head and its options, so
            // both the attempted count and the uid batch cover the whole family.
            List<ImportWriteUnit> made = [unit];
            if (optionsOfHead.TryGetValue(unit.Line, out List<ImportWriteUnit>? options))
            {
                made.AddRange(options);
                run.Failures.AddRange(await WriteFamilySafelyAsync(run, unit, options).ConfigureAwait(false));
                await Task.Yield();
            }
            else
            {
                // A single unit yields at most one failure, and it stops at the first failing step
                // of that row.
                ImportWriteFailure? failure = await WriteUnitSafelyAsync(run, unit).ConfigureAwait(false);
                if (failure is not null) run.Failures.Add(failure);
            }
            // Example: a head with three options adds 4 to Attempted in one step, so progress can
            // jump by more than one.
            run.Attempted += made.Count;
            run.Report(ProductImportPhase.WritingProducts, run.Attempted, total);
            // When the caller supplied no sink for written products, collecting uids is skipped
            // altogether.
            if (run.Options.OnProductsWritten is null) continue;
            foreach (ImportWriteUnit each in made)
                if (run.Written.TryGetValue(each.Line, out Guid uid)) run.Unlisted.Add(uid);
            // Uids go to the sink in batches once at least RecordBatch (100) have gathered. A
            // family can push a batch above 100 before it is flushed.
            if (run.Unlisted.Count >= RecordBatch) await FlushListedAsync(run).ConfigureAwait(false);
        }
        // The final flush hands over whatever is left below the batch size, also after a
        // cancellation.
        await FlushListedAsync(run).ConfigureAwait(false);
    }

    private static async Task FlushListedAsync(Run run)
    {
        // The method does nothing when there are no pending uids or no sink.
        if (run.Unlisted.Count == 0 || run.Options.OnProductsWritten is not { } sink) return;
        // The batch is copied and the list is cleared before the sink is awaited, so the sink
        // receives its own array.
        Guid[] batch = [.. run.Unlisted];
        run.Unlisted.Clear();
        await sink(batch).ConfigureAwait(false);
    }

    /// <summary>Groups the variant rows whose parent is a plain row of the same batch under that
    /// parent's line.</summary>
    private static (Dictionary<int, List<ImportWriteUnit>> OptionsOfHead, HashSet<int> OptionLines) FamiliesOf(
        IReadOnlyList<ImportWriteUnit> writeUnits)
    {
        // Only plain rows, those without a variant reference, can head a family.
        var plainLines = new HashSet<int>(writeUnits
            .Where(unit => unit.Variant is null)
            .Select(unit => unit.Line));
        var optionsOfHead = new Dictionary<int, List<ImportWriteUnit>>();
        var optionLines = new HashSet<int>();
        foreach (ImportWriteUnit unit in writeUnits)
        {
            if (unit.Variant is not { } variant) continue;
            if (variant.ExistingParentUid is not null || variant.ParentLine <= 0
                || !plainLines.Contains(variant.ParentLine))
                continue;
            if (!optionsOfHead.TryGetValue(variant.ParentLine, out List<ImportWriteUnit>? options))
                optionsOfHead[variant.ParentLine] = options = [];
            options.Add(unit);
            optionLines.Add(unit.Line);
        }
        return (optionsOfHead, optionLines);
    }

    /// <summary>A whole option group through <see cref="IProductFamilyWriter"/> — one write for
    /// the head and every row under it. A family shape the writer cannot take is refused before
    /// it is called; every other refusal comes back as its own result.</summary>
    private async Task<IReadOnlyList<ImportWriteFailure>> WriteFamilySafelyAsync(
        Run run, ImportWriteUnit head, List<ImportWriteUnit> options)
    {
        // An unexpected exception fails every member of the family with import.write.unexpected.
        // Each member is marked partly written when its line was already recorded in Written.
        // Cancellation and out-of-memory exceptions still propagate.
        try
        {
            return await WriteFamilyAsync(run, head, options).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
            and not OutOfMemoryException)
        {
            var failures = new List<ImportWriteFailure>();
            foreach (ImportWriteUnit member in new[] { head }.Concat(options))
                failures.Add(FailedAt(member.Line, "import.write.unexpected",
                    run.Written.ContainsKey(member.Line)));
            return failures;
        }
    }

    /// <summary>
    /// Every member fails with the same key, head first, and none is marked partly written. Every
    /// call of this helper comes before the family writer is invoked.
    /// </summary>
    private static List<ImportWriteFailure> AllFailed(
        ImportWriteUnit head, List<ImportWriteUnit> options, string key)
        => new[] { head }.Concat(options).Select(member => FailedAt(member.Line, key, false)).ToList();

    private async Task<IReadOnlyList<ImportWriteFailure>> WriteFamilyAsync(
        Run run, ImportWriteUnit head, List<ImportWriteUnit> options)
    {
        // The whole-family path commits all or nothing, so every member of a refused shape is
        // reported as failed together.
        if (families is null) return AllFailed(head, options, "import.write.family-refused");
        // The refused shapes are opening stock on the head, packs on any member, and extra
        // barcodes on any member. Opening stock on an option is allowed and is written after the
        // family exists.
        if (head.OpeningQuantity > 0m || head.Packs.Count > 0
            || options.Any(option => option.Packs.Count > 0 || option.Product.BarcodesExtra.Count > 0)
            || head.Product.BarcodesExtra.Count > 0)
            return AllFailed(head, options, "import.write.family-refused");
        IPermissionSet held = run.Actor.Permissions;
        // A family needs create rights, the right for reorder levels any member carries, and the
        // right for opening stock an option carries.
        if (!held.Has(Permissions.ProductCreate)
            || NeedsReorder(head.Product) && !held.Has(Permissions.InventoryReplenishmentManage)
            || options.Any(option => NeedsReorder(option.Product)
                && !held.Has(Permissions.InventoryReplenishmentManage)
                || option.OpeningQuantity > 0m
                && !held.Has(Permissions.InventoryAdjust)))
            return AllFailed(head, options, "import.write.permission-missing");
        // Reorder levels and opening stock are written at the snapshot's default location, so a
        // member carrying either needs one.
        if ((NeedsReorder(head.Product)
                || options.Any(option => NeedsReorder(option.Product) || option.OpeningQuantity > 0m))
            && run.Snapshot.DefaultLocationUid == Guid.Empty)
            return AllFailed(head, options, "import.write.no-location");
        // The head's category and brand must resolve before any option is checked. One unresolved
        // member fails the whole family.
        if (!TryResolveTaxonomy(run, head, out Guid? categoryUid, out Guid? brandUid))
            return AllFailed(head, options, "import.write.taxonomy-failed");
        // Every option needs its own price; only the head may leave its price empty.
        if (options.Any(option => option.Product.Price is null))
            return AllFailed(head, options, "import.write.product-refused");
        // A head without a price takes the lowest option price. Example: options priced 12.50 and
        // 9.99 with no head price give the head 9.99. The check just above ensures no option price
        // is null here.
        decimal headPrice = head.Product.Price ?? options.Min(option => option.Product.Price!.Value);
        var familyOptions = new List<ProductFamilyOptionWrite>(options.Count);
        foreach (ImportWriteUnit option in options)
        {
            // Each option's category, brand and attribute/value coordinates must resolve. The
            // first failure refuses the whole family with taxonomy-failed.
            if (!TryResolveTaxonomy(run, option, out Guid? optionCategory, out Guid? optionBrand)
                || !TryCoordinatesOf(run, option.Variant!, out List<VariantCoordinate>? coordinates))
                return AllFailed(head, options, "import.write.taxonomy-failed");
            familyOptions.Add(new ProductFamilyOptionWrite(
                option.Line,
                NewProductOf(run, option, optionCategory, optionBrand, option.Product.Sku,
                    option.Product.Barcode, MoneyOf(option.Product.Price!.Value)),
                coordinates,
                option.Variant!.IssueBarcode));
        }
        // With code minting on, the writer receives a SKU source backed by the run's lazily built
        // code generator, together with the sets of SKUs and barcodes typed in the batch. With
        // minting off, all three are null.
        bool issue = run.Options.MakeMissingCodes;
        ProductFamilyWriteResult result = await families.WriteAsync(
            run.Actor,
            new ProductFamilyWrite(
                head.Line,
                NewProductOf(run, head, categoryUid, brandUid, head.Product.Sku, head.Product.Barcode,
                    MoneyOf(headPrice)),
                familyOptions,
                string.Empty,
                issue ? () => CodesOf(run).TryNewSku() : null,
                issue ? run.TypedSkus : null,
                issue ? run.TypedBarcodes : null),
            CancellationToken.None).ConfigureAwait(false);
        // Nothing is recorded in Written on a family write that did not succeed, so every member's
        // failure is marked as not partly written.
        if (result.Verdict != ProductFamilyWriteVerdict.Written)
        {
            List<ImportWriteUnit> all = new[] { head }.Concat(options).ToList();
            // The writer's problem key is used when it gives one, otherwise the generic refusal.
            // With no problem line and a non-conflict verdict, every member gets that same key.
            string known = result.ProblemKey ?? "import.write.family-refused";
            // When the writer names a problem line, that member gets the writer's key and the
            // others the generic family refusal; a conflict gives every member the writer's
            // key.
            return all.Select(member => FailedAt(member.Line,
                    result.Verdict != ProductFamilyWriteVerdict.Conflict && result.ProblemLine
                        is { } problemLine && problemLine != member.Line
                        ? "import.write.family-refused" : known, false))
                .ToList();
        }
        var failures = new List<ImportWriteFailure>();
        // From here on the family exists. The head and options are recorded and counted before any
        // reorder or stock step, so a later failure of those steps reports the line as partly
        // written.
        run.Written[head.Line] = result.MainUid;
        run.Created++;
        if (head.IsIncomplete) run.Defaulted++;
        run.FamiliesCreated++;
        // Example: a family with three options adds 4 to Created, 1 to FamiliesCreated and 3 to
        // OptionsCreated.
        run.OptionsCreated += options.Count;
        run.OptionBarcodesIssued += result.BarcodesIssued;
        foreach (ImportWriteUnit option in options)
        {
            // Each option's uid comes from the writer's result, looked up by its line number.
            Guid uid = result.OptionUids[option.Line];
            run.Written[option.Line] = uid;
            run.Created++;
            if (option.IsIncomplete) run.Defaulted++;
        }
        // The head's reorder levels go first; it carries no opening stock here.
        ImportWriteFailure? headFailure = await WriteLevelsAndStockAsync(
            run, head, result.MainUid, head.UnitCode).ConfigureAwait(false);
        // Unlike the single-unit path, a level or stock failure does not stop the family. Each
        // member's failure is collected, and the next member is still handled.
        if (headFailure is not null) failures.Add(headFailure);
        // Reorder and opening stock stay per option row, in file order.
        foreach (ImportWriteUnit unit in options)
        {
            ImportWriteFailure? failure = await WriteLevelsAndStockAsync(
                run, unit, result.OptionUids[unit.Line], unit.UnitCode).ConfigureAwait(false);
            if (failure is not null) failures.Add(failure);
        }
        return failures;
    }

    private static bool TryCoordinatesOf(
        Run run, ImportVariantRef variant, [NotNullWhen(true)] out List<VariantCoordinate>? coordinates)
    {
        // The list is cleared to null on the first unresolved coordinate, so a false return never
        // hands out a partial list.
        coordinates = new List<VariantCoordinate>(variant.Coordinates.Count);
        foreach (ImportVariantCoordinate coordinate in variant.Coordinates)
        {
            // A uid carried on the coordinate wins. Otherwise the folded name is looked up among
            // snapshot attributes and values and those created in this run.
            Guid? attribute = coordinate.AttributeUid
                ?? Find(run.Attributes, ImportText.Fold(coordinate.Attribute));
            Guid? value = coordinate.ValueUid
                ?? Find(run.Values, ValueKey(coordinate.Attribute, coordinate.Value));
            if (attribute is null || value is null)
            {
                coordinates = null;
                return false;
            }
            coordinates.Add(new VariantCoordinate(attribute.Value, value.Value));
        }
        return true;
    }

    private async Task<ImportWriteFailure?> WriteUnitSafelyAsync(Run run, ImportWriteUnit unit)
    {
        try
        {
            return await WriteUnitAsync(run, unit).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
            and not OutOfMemoryException)
        {
            // Any unexpected exception becomes an import.write.unexpected failure for this line.
            // It is marked partly written when the product had already been recorded, and the
            // remaining units keep going.
            return new ImportWriteFailure(unit.Line, "import.write.unexpected",
                run.Written.ContainsKey(unit.Line));
        }
    }

    private async Task<ImportWriteFailure?> WriteUnitAsync(Run run, ImportWriteUnit unit)
    {
        ProductImportRow row = unit.Product;
        // All permission checks run before anything is written, so a missing right fails the row
        // with nothing written.
        if (LacksPermission(run.Actor, unit)) return Failed(unit, "import.write.permission-missing", false);
        if (!TryResolveTaxonomy(run, unit, out Guid? categoryUid, out Guid? brandUid))
            return Failed(unit, "import.write.taxonomy-failed", false);
        // A row with reorder levels or opening stock needs the snapshot's default location. This
        // is checked before the product is created, so a missing location does not leave the row
        // half written.
        if ((NeedsReorder(row) || unit.OpeningQuantity > 0m)
            && run.Snapshot.DefaultLocationUid == Guid.Empty)
            return Failed(unit, "import.write.no-location", false);
        // Plain rows and variant rows take different creation paths. Both return the new uid and
        // the unit code that later reorder and stock quantities are modelled in.
        ProductStep step = unit.Variant is null
            ? await CreatePlainAsync(run, unit, categoryUid, brandUid).ConfigureAwait(false)
            : await CreateVariantAsync(run, unit, categoryUid, brandUid).ConfigureAwait(false);
        if (step.Failure is not null) return step.Failure;
        var productUid = step.Uid;
        var unitCode = step.UnitCode;
        // The product exists from here on: a failure of a later step reports the row as partly written.
        run.Written[unit.Line] = productUid;
        run.Created++;
        if (unit.IsIncomplete) run.Defaulted++;
        // Remaining GTINs when the row's barcodes column carried more than one.
        foreach (string code in row.BarcodesExtra)
        {
            // Each extra code is assigned to the product itself, not to a pack. The first refusal
            // stops the row and leaves later codes, packs, levels and stock unwritten.
            string? extraFailure = KeyOfBarcode(await catalog.AssignBarcode.InvokeAsync(
                run.Actor,
                new AssignBarcodeRequest(productUid, code, 1, null),
                CancellationToken.None).ConfigureAwait(false));
            if (extraFailure is not null) return Failed(unit, extraFailure, true);
        }
        // Variant rows get a barcode here only when code minting is on, and this step never fails
        // the row.
        if (run.Options.MakeMissingCodes && unit.Variant is not null)
            await GiveVariantBarcodeAsync(run, row, productUid).ConfigureAwait(false);
        // Packs are added in row order, and the first pack failure stops the rest of the row.
        foreach (ImportPackLevel pack in unit.Packs)
        {
            ImportWriteFailure? packFailure = await AddPackAsync(
                run, unit.Line, productUid, pack).ConfigureAwait(false);
            if (packFailure is not null) return packFailure;
        }
        // Reorder levels and opening stock come last, after the product, its barcodes and its
        // packs exist.
        return await WriteLevelsAndStockAsync(run, unit, productUid, unitCode).ConfigureAwait(false);
    }

    /// <summary>Reorder levels and opening stock for one written product. Opening stock is handed
    /// back to the caller as pending when the options defer it, and otherwise written as an
    /// opening-stock adjustment.</summary>
    private async Task<ImportWriteFailure?> WriteLevelsAndStockAsync(
        Run run, ImportWriteUnit unit, Guid productUid, string unitCode)
    {
        ProductImportRow row = unit.Product;
        if (NeedsReorder(row))
        {
            // Once any reorder field is present, all three are written, and each empty one becomes
            // zero through GetValueOrDefault. Example: a row with only ReorderPoint 5 writes
            // minimum 0, point 5 and quantity 0.
            Unit model = UnitModel(run, unitCode);
            GuardedOutcome<bool> set = await setLevels.InvokeAsync(
                run.Actor,
                new ReplenishmentLevels(productUid, run.Snapshot.DefaultLocationUid,
                    Quantity.FromDecimal(row.ReorderMinimum.GetValueOrDefault(), model),
                    Quantity.FromDecimal(row.ReorderPoint.GetValueOrDefault(), model),
                    Quantity.FromDecimal(row.ReorderQuantity.GetValueOrDefault(), model)),
                CancellationToken.None).ConfigureAwait(false);
            // A refused or approval-bound save, and a save that returns false, both fail the row
            // as partly written, because the product already exists.
            if (set.Verdict != GuardVerdict.Executed)
                return Failed(unit, RefusalKey(set.Verdict), true);
            if (!set.Result) return Failed(unit, "import.write.reorder-failed", true);
        }
        // Deferred opening stock is not written here. It is queued with the product uid, line and
        // quantity and handed back in the execution's PendingStock.
        if (unit.OpeningQuantity > 0m && run.Options.DeferOpeningStock)
        {
            run.PendingStock.Add(new PendingOpeningStock(productUid, unit.Line,
                Quantity.FromDecimal(unit.OpeningQuantity, UnitModel(run, unitCode))));
        }
        else if (unit.OpeningQuantity > 0m)
        {
            Unit model = UnitModel(run, unitCode);
            // A fresh adjustment operation from the factory posts one opening-stock line at the
            // snapshot's default location.
            GuardedOutcome<AdjustmentOutcome> stock = await adjustments().InvokeAsync(
                run.Actor,
                new NewAdjustment(
                    run.Snapshot.DefaultLocationUid,
                    MovementReason.OpeningStock,
                    string.Empty,
                    [
                        new AdjustmentLineRequest(
                            productUid,
                            Quantity.FromDecimal(unit.OpeningQuantity, model),
                            null),
                    ]),
                CancellationToken.None).ConfigureAwait(false);
            if (stock.Verdict != GuardVerdict.Executed)
                return Failed(unit, RefusalKey(stock.Verdict), true);
            if (!stock.Result.Applied)
                return Failed(unit, "import.write.opening-failed", true);
            // Only opening stock that was actually applied is counted.
            run.OpeningStockRows++;
        }
        return null;
    }

    /// <summary>Built on first use, only when a code has to be minted.</summary>
    private NewProductCodes CodesOf(Run run) => run.Codes ??= new NewProductCodes(
        run.Snapshot.ProductSkus,
        sku => run.TypedSkus.Contains(sku) || products.FindBySku(sku) is not null);

    /// <summary>A barcode no row of the batch and no stored product holds, or null when every
    /// attempt collided.</summary>
    private string? MadeBarcode(Run run)
    {
        // Up to MadeCodeAttempts (20) candidates are tried. A candidate is rejected if the batch
        // typed it, or typed the form GtinForms.Canonical returns for it, and is accepted only
        // when the barcode store finds no match.
        for (var attempt = 0; attempt < MadeCodeAttempts; attempt++)
        {
            string candidate = NewProductCodes.NewBarcode();
            if (run.TypedBarcodes.Contains(candidate)
                || (GtinForms.Canonical(candidate) is { } twin && run.TypedBarcodes.Contains(twin)))
                continue;
            if (barcodes.Find(candidate) is null) return candidate;
        }
        // Null means every candidate collided. CreatePlainAsync turns that into barcode-taken,
        // while GiveVariantBarcodeAsync gives up quietly.
        return null;
    }

    private async Task<ProductStep> CreatePlainAsync(
        Run run, ImportWriteUnit unit, Guid? categoryUid, Guid? brandUid)
    {
        ProductImportRow row = unit.Product;
        // A plain row without a price is refused before anything is minted or written.
        if (row.Price is not { } price) return ProductStep.Fail(
            Failed(unit, "import.write.product-refused", false));
        // A code is minted only when the row left it empty and the options ask for minting. A
        // typed code is always sent as typed.
        bool issueSku = run.Options.MakeMissingCodes && row.Sku.Length == 0;
        bool issueBarcode = run.Options.MakeMissingCodes && row.Barcode.Length == 0;
        string sku = row.Sku;
        string barcode = row.Barcode;
        if (issueSku)
        {
            string? fresh = CodesOf(run).TryNewSku();
            if (fresh is null) return ProductStep.Fail(Failed(unit, "import.write.sku-taken", false));
            sku = fresh;
        }
        if (issueBarcode)
        {
            // An empty result means every attempt collided, so the row fails before the product is
            // saved.
            barcode = MadeBarcode(run) ?? string.Empty;
            if (barcode.Length == 0) return ProductStep.Fail(Failed(unit, "import.write.barcode-taken", false));
        }
        NewProduct product = NewProductOf(run, unit, categoryUid, brandUid, sku, barcode, MoneyOf(price));
        GuardedOutcome<CatalogEditOutcome> created = await catalog.Create.InvokeAsync(
            run.Actor,
            product,
            CancellationToken.None).ConfigureAwait(false);
        // The save is retried up to 20 more times, but only while it executes and reports a clash
        // on a code minted here. A taken minted SKU gets a new SKU, and a taken minted barcode
        // gets a new barcode. A clash on a typed code, any other verdict, or running out of fresh
        // codes ends the loop with the last outcome.
        for (var attempt = 0; attempt < MadeCodeAttempts
            && created.Verdict == GuardVerdict.Executed; attempt++)
        {
            CatalogEditOutcome outcome = created.Result;
            if (issueSku && outcome.Verdict == CatalogEditVerdict.SkuTaken)
            {
                string? aside = CodesOf(run).TryNewSku();
                if (aside is null) break;
                product = product with { Sku = aside };
                created = await catalog.Create.InvokeAsync(
                    run.Actor, product, CancellationToken.None).ConfigureAwait(false);
                continue;
            }
            if (issueBarcode && outcome.Verdict == CatalogEditVerdict.BarcodeTaken)
            {
                string? aside = MadeBarcode(run);
                if (aside is null) break;
                product = product with { Barcode = aside };
                created = await catalog.Create.InvokeAsync(
                    run.Actor, product, CancellationToken.None).ConfigureAwait(false);
            }
            else break;
        }
        // A guarded refusal maps to the refused or approval-needed key. An executed but unapplied
        // save maps through KeyOf, so a SKU still taken after the retries fails as sku-taken.
        if (created.Verdict != GuardVerdict.Executed) return ProductStep.Fail(Failed(unit,
            RefusalKey(created.Verdict), false));
        CatalogEditOutcome made = created.Result;
        return made.Verdict != CatalogEditVerdict.Applied ? ProductStep.Fail(Failed(unit, KeyOf(made.Verdict), false))
            : ProductStep.Ok(made.ProductUid, unit.UnitCode);
    }

    private NewProduct NewProductOf(
        Run run, ImportWriteUnit unit, Guid? categoryUid, Guid? brandUid,
        string sku, string barcode, Money price)
    {
        ProductImportRow row = unit.Product;
        // Unset row flags default to off, the type defaults to stocked, and price change follows
        // the shop default. An unset medicine flag becomes true only when serial capture is off
        // and the shop default makes new products medicines, so a serial-captured row never
        // becomes a medicine by default. The warranty cover is built from the row's months, with
        // whether serial capture is on passed along.
        return new NewProduct
        {
            Name = row.Name,
            Price = price,
            PriceIsTaxInclusive = row.PriceTaxInclusive ?? false,
            UnitCode = unit.UnitCode,
            CostPrice = MoneyOrNull(row.Cost),
            MinSellingPrice = MoneyOrNull(row.MinSellingPrice),
            Mrp = MoneyOrNull(row.Mrp),
            MarkupBasisPoints = row.MarkupBasisPoints,
            Sku = sku,
            ProductCode = row.ProductCode,
            Barcode = barcode,
            CategoryUid = categoryUid,
            BrandUid = brandUid,
            TaxGroupUid = unit.TaxGroupUid,
            Type = row.Type ?? ProductType.Stocked,
            Tags = row.Tags,
            IsWeighed = row.IsWeighed ?? false,
            IsLooseSaleAllowed = row.IsLooseSaleAllowed ?? false,
            PriceChangeAllowed = row.PriceChangeAllowed ?? run.PriceChangeByDefault,
            DiscountProhibited = row.DiscountProhibited ?? false,
            IsFavourite = row.IsFavourite ?? false,
            TileColour = row.TileColour,
            KitchenName = row.KitchenName,
            ReturnableToSupplier = row.ReturnableToSupplier ?? false,
            BatchTracked = row.BatchTracked ?? false,
            ExpiryTracked = row.ExpiryTracked ?? false,
            ExpiryReturnDays = row.ExpiryReturnDays,
            ExpiryDiscountDays = row.ExpiryDiscountDays,
            OnExpiry = row.OnExpiry ?? ExpiryAction.WarnAndAllow,
            SerialCaptureMode = row.SerialCapture ?? SerialCaptureMode.Off,
            DeviceType = row.DeviceType.GetValueOrDefault(),
            Description = row.Description,
            ReceiptName = row.ReceiptName,
            WarrantyCovers = WarrantyCover.FromLegacyMonths(
                row.WarrantyMonths, (row.SerialCapture ?? SerialCaptureMode.Off) != SerialCaptureMode.Off),
            WarrantyTerms = row.WarrantyTerms,
            GenericName = row.GenericName,
            SaltComposition = row.SaltComposition,
            Strength = row.Strength,
            DosageForm = row.DosageForm,
            ShelfLocation = row.ShelfLocation,
            StorageConditions = row.StorageConditions,
            IsMedicine = row.Medicine ?? ((row.SerialCapture ?? SerialCaptureMode.Off) == SerialCaptureMode.Off && run.MedicineByDefault),
            IsIncomplete = unit.IsIncomplete,
        };
    }

    private static bool TryResolveTaxonomy(
        Run run, ImportWriteUnit unit, out Guid? categoryUid, out Guid? brandUid)
    {
        // A uid already on the unit wins. Only when it is missing and a path or name is given is
        // it looked up among categories or brands created in this run. An empty path or name
        // leaves the uid null and still succeeds.
        categoryUid = unit.CategoryUid;
        brandUid = unit.BrandUid;
        if (categoryUid is null && unit.CategoryPath.Length > 0)
        {
            // A name whose creation failed or was skipped is not in the map, so the row fails with
            // taxonomy-failed.
            if (!run.Categories.TryGetValue(ImportText.Fold(unit.CategoryPath), out Guid category))
                return false;
            categoryUid = category;
        }
        if (brandUid is null && unit.BrandName.Length > 0)
        {
            if (!run.Brands.TryGetValue(ImportText.Fold(unit.BrandName), out Guid brand))
                return false;
            brandUid = brand;
        }
        return true;
    }

    /// <summary>A variant without any barcode gets the row's own code when no product holds it,
    /// otherwise a minted one.</summary>
    private async Task GiveVariantBarcodeAsync(
        Run run, ProductImportRow row, Guid productUid)
    {
        // A variant that already holds any barcode is left alone, for example one assigned from
        // the row's extra codes just before this call.
        if (barcodes.ForProduct(productUid).Count > 0) return;
        // The row's own barcode is tried first when no product holds it in any matching GTIN form;
        // otherwise a code is minted.
        string? code = row.Barcode.Length > 0
            && GtinFormMatch.FindHolder(barcodes, row.Barcode, ownProduct: null) is null
            ? row.Barcode
            : null;
        // Only a barcode-taken verdict leads to another attempt, and that attempt always uses a
        // freshly minted code. Success, any other verdict, or no mintable code ends the method
        // without failing the row.
        for (var attempt = 0; attempt < MadeCodeAttempts; attempt++)
        {
            string candidate = code ?? MadeBarcode(run) ?? string.Empty;
            if (candidate.Length == 0) return;
            GuardedOutcome<CatalogEditOutcome> outcome = await catalog.AssignBarcode.InvokeAsync(
                run.Actor,
                new AssignBarcodeRequest(productUid, candidate, 1, null),
                CancellationToken.None).ConfigureAwait(false);
            if (outcome.Verdict != GuardVerdict.Executed
                || outcome.Result.Verdict != CatalogEditVerdict.BarcodeTaken) return;
            code = null;
        }
    }

    /// <summary>Variant: the generator creates the child for the row's coordinates, which is then
    /// completed with the row's columns.</summary>
    private async Task<ProductStep> CreateVariantAsync(
        Run run, ImportWriteUnit unit, Guid? categoryUid, Guid? brandUid)
    {
        ImportVariantRef variant = unit.Variant!;
        // The parent is either an existing product named on the reference or the product written
        // for the parent line earlier in this run. A ParentLine of 0 means none. A parent line
        // that failed, or that comes later in the file, leaves no uid, and the row fails with
        // parent-failed.
        Guid? parentUid = variant.ExistingParentUid
            ?? (variant.ParentLine != 0 ? FindLine(run.Written, variant.ParentLine) : null);
        if (parentUid is null)
            return ProductStep.Fail(Failed(unit, "import.write.parent-failed", false));
        // The choices feed the generator, one value per attribute. The wanted set holds the same
        // pairs and is used afterwards to find the generated child.
        var choices = new List<AttributeChoice>(variant.Coordinates.Count);
        var wanted = new HashSet<(Guid Attribute, Guid Value)>();
        foreach (ImportVariantCoordinate coordinate in variant.Coordinates)
        {
            Guid? attribute = coordinate.AttributeUid
                ?? Find(run.Attributes, ImportText.Fold(coordinate.Attribute));
            Guid? value = coordinate.ValueUid
                ?? Find(run.Values, ValueKey(coordinate.Attribute, coordinate.Value));
            if (attribute is null || value is null)
                return ProductStep.Fail(Failed(unit, "import.write.taxonomy-failed", false));
            choices.Add(new AttributeChoice(attribute.Value, [value.Value]));
            wanted.Add((attribute.Value, value.Value));
        }
        // The parent merged with the row is checked before generation, so a row that would make a
        // product both a medicine and serial-captured fails without leaving a generated child
        // behind. A parent that cannot be found skips this check.
        Product? parent = products.Find(parentUid.Value);
        if (parent is not null && Complete(parent, unit, categoryUid, brandUid, parent.Sku).IsMedicineAndSerial)
            return ProductStep.Fail(Failed(unit, "import.cell.medicine-and-serial", false));
        // The SKU is not set by the generator. The row's own SKU, or a minted one, is set when the
        // child is completed below.
        GuardedOutcome<VariantOutcome> generated = await generate.InvokeAsync(
            run.Actor,
            new GenerateVariantsRequest(
                parentUid.Value, choices, [], NoGeneratedSku, false, string.Empty),
            CancellationToken.None).ConfigureAwait(false);
        if (generated.Verdict != GuardVerdict.Executed)
            return ProductStep.Fail(Failed(unit, RefusalKey(generated.Verdict), false));
        // Anything other than exactly one created child is a variant failure, reported as not
        // partly written.
        if (generated.Result.Verdict != CatalogEditVerdict.Applied || generated.Result.Created != 1)
            return ProductStep.Fail(Failed(unit, "import.write.variant-failed", false));
        // The one just generated is the parent's only child holding this combination, identified
        // by its attribute/value coordinates.
        Guid? variantUid = FindGenerated(parentUid.Value, wanted);
        Product? shell = variantUid is { } uid ? products.Find(uid) : null;
        // A child that was generated but cannot be found is reported as partly written, since the
        // generator did create something.
        if (variantUid is null || shell is null)
            return ProductStep.Fail(Failed(unit, "import.write.variant-failed", true));
        string sku = unit.Product.Sku;
        // When minting finds no free SKU, the new child is archived and the row fails as partly
        // written.
        if (run.Options.MakeMissingCodes && sku.Length == 0)
        {
            sku = CodesOf(run).TryNewSku() ?? string.Empty;
            if (sku.Length == 0)
            {
                await catalog.Archive.InvokeAsync(
                    run.Actor,
                    new ArchiveProductRequest(variantUid.Value, true),
                    CancellationToken.None).ConfigureAwait(false);
                return ProductStep.Fail(Failed(unit, "import.write.sku-taken", true));
            }
        }
        // The generated shell is overlaid with the row's columns and saved through the guarded
        // edit. On success its unit code, which may be inherited from the shell, becomes the model
        // for reorder and stock.
        Product completed = Complete(shell, unit, categoryUid, brandUid, sku);
        GuardedOutcome<CatalogEditOutcome> edited = await catalog.Edit.InvokeAsync(
            run.Actor,
            completed,
            CancellationToken.None).ConfigureAwait(false);
        if (edited.Verdict == GuardVerdict.Executed && edited.Result.Verdict == CatalogEditVerdict.Applied)
            return ProductStep.Ok(variantUid.Value, completed.UnitCode);
        // A completion that failed leaves the generated shell behind, so archive it rather than
        // keep a child missing the row's columns.
        await catalog.Archive.InvokeAsync(
            run.Actor,
            new ArchiveProductRequest(variantUid.Value, true),
            CancellationToken.None).ConfigureAwait(false);
        // A generic product refusal is reported as variant-failed, while specific keys such as
        // sku-taken pass through unchanged.
        string key = edited.Verdict != GuardVerdict.Executed
            ? RefusalKey(edited.Verdict) : KeyOf(edited.Result.Verdict);
        return ProductStep.Fail(Failed(unit, key == "import.write.product-refused"
            ? "import.write.variant-failed" : key, true));
    }

    private Guid? FindGenerated(Guid parentUid, HashSet<(Guid Attribute, Guid Value)> wanted)
    {
        // A child matches only when its coordinate count equals the size of the wanted set and
        // every coordinate is in the set. Example: wanted {(Size, M), (Colour, Red)} matches a
        // child with exactly those two pairs, not one that also has a third attribute. The first
        // match is returned.
        foreach ((Guid candidate, IReadOnlyList<VariantCoordinate> coordinates) in variants.CoordinatesUnder(parentUid))
            if (coordinates.Count == wanted.Count
                && coordinates.All(coordinate => wanted.Contains((coordinate.AttributeUid, coordinate.ValueUid))))
                return candidate;
        return null;
    }

    private Product Complete(
        Product copy, ImportWriteUnit unit, Guid? categoryUid, Guid? brandUid, string sku)
    {
        ProductImportRow row = unit.Product;
        // Row values replace the copy's only where the row supplies them. Null values and empty
        // strings keep the inherited value, tags replace only when non-empty, the unit code only
        // when the row typed one, and warranty only when the row gives more than zero months. The
        // SKU and the incompleteness flag always come from the arguments.
        return copy with
        {
            Sku = sku,
            RetailPrice = row.Price is { } price ? MoneyOf(price) : copy.RetailPrice,
            PriceIsTaxInclusive = row.PriceTaxInclusive ?? copy.PriceIsTaxInclusive,
            CostPrice = row.Cost is { } cost ? MoneyOf(cost) : copy.CostPrice,
            MinSellingPrice = row.MinSellingPrice is { } min
                ? MoneyOf(min) : copy.MinSellingPrice,
            Mrp = row.Mrp is { } mrp ? MoneyOf(mrp) : copy.Mrp,
            MarkupBasisPoints = row.MarkupBasisPoints ?? copy.MarkupBasisPoints,
            UnitCode = row.UnitCode.Length > 0 ? unit.UnitCode : copy.UnitCode,
            ReceiptName = Pick(row.ReceiptName, copy.ReceiptName),
            Description = Pick(row.Description, copy.Description),
            ProductCode = Pick(row.ProductCode, copy.ProductCode),
            CategoryUid = categoryUid ?? copy.CategoryUid,
            BrandUid = brandUid ?? copy.BrandUid,
            TaxGroupUid = unit.TaxGroupUid ?? copy.TaxGroupUid,
            Type = row.Type ?? copy.Type,
            Tags = row.Tags.Count > 0 ? row.Tags : copy.Tags,
            IsWeighed = row.IsWeighed ?? copy.IsWeighed,
            IsLooseSaleAllowed = row.IsLooseSaleAllowed ?? copy.IsLooseSaleAllowed,
            PriceChangeAllowed = row.PriceChangeAllowed ?? copy.PriceChangeAllowed,
            DiscountProhibited = row.DiscountProhibited ?? copy.DiscountProhibited,
            IsFavourite = row.IsFavourite ?? copy.IsFavourite,
            TileColour = Pick(row.TileColour, copy.TileColour),
            KitchenName = Pick(row.KitchenName, copy.KitchenName),
            ReturnableToSupplier = row.ReturnableToSupplier ?? copy.ReturnableToSupplier,
            BatchTracked = row.BatchTracked ?? copy.BatchTracked,
            ExpiryTracked = row.ExpiryTracked ?? copy.ExpiryTracked,
            ExpiryReturnDays = row.ExpiryReturnDays ?? copy.ExpiryReturnDays,
            ExpiryDiscountDays = row.ExpiryDiscountDays ?? copy.ExpiryDiscountDays,
            OnExpiry = row.OnExpiry ?? copy.OnExpiry,
            SerialCaptureMode = row.SerialCapture ?? copy.SerialCaptureMode,
            DeviceType = row.DeviceType ?? copy.DeviceType,
            WarrantyCovers = row.WarrantyMonths is > 0
                ? WarrantyCover.FromLegacyMonths(
                    row.WarrantyMonths,
                    (row.SerialCapture ?? copy.SerialCaptureMode) != SerialCaptureMode.Off)
                : copy.WarrantyCovers,
            WarrantyTerms = Pick(row.WarrantyTerms, copy.WarrantyTerms),
            GenericName = Pick(row.GenericName, copy.GenericName),
            SaltComposition = Pick(row.SaltComposition, copy.SaltComposition),
            Strength = Pick(row.Strength, copy.Strength),
            DosageForm = Pick(row.DosageForm, copy.DosageForm),
            ShelfLocation = Pick(row.ShelfLocation, copy.ShelfLocation),
            StorageConditions = Pick(row.StorageConditions, copy.StorageConditions),
            IsMedicine = row.Medicine ?? copy.IsMedicine,
            IsIncomplete = unit.IsIncomplete,
        };
    }

    /// <summary>
    /// An empty row string means inherit. A string of spaces has a non-zero length, so it replaces
    /// the inherited value.
    /// </summary>
    private static string Pick(string fromRow, string inherited)
        => fromRow.Length > 0 ? fromRow : inherited;

    private async Task<ImportWriteFailure?> AddPackAsync(
        Run run, int line, Guid productUid, ImportPackLevel pack)
    {
        // The pack's sell price and cost become money in the shop currency, or null when the row
        // left them empty.
        GuardedOutcome<PackLevelOutcome> outcome = await catalog.AddPackLevel.InvokeAsync(
            run.Actor,
            new AddPackLevelRequest(
                productUid,
                pack.UnitCode,
                pack.Factor,
                null,
                MoneyOrNull(pack.SellPrice),
                MoneyOrNull(pack.Cost),
                pack.IsSold,
                pack.IsBought,
                pack.IsDefaultSell,
                pack.IsDefaultBuy),
            CancellationToken.None).ConfigureAwait(false);
        // Failures here are marked partly written because the product already exists.
        if (outcome.Verdict != GuardVerdict.Executed)
            return FailedAt(line, RefusalKey(outcome.Verdict), true);
        if (outcome.Result.Verdict != PackLevelVerdict.Applied)
            return FailedAt(line, "import.write.pack-failed", true);
        // The pack level is counted before its barcode is tried, so a later barcode failure still
        // leaves the pack counted.
        run.PackLevels++;
        if (pack.Barcode.Length == 0) return null;
        return await AssignPackBarcodeAsync(
            run, line, productUid, outcome.Result.PackUid, pack.Barcode).ConfigureAwait(false);
    }

    private async Task<ImportWriteFailure?> AssignPackBarcodeAsync(
        Run run, int line, Guid productUid, Guid packUid, string value)
    {
        string? failure = KeyOfBarcode(await catalog.AssignBarcode.InvokeAsync(
            run.Actor,
            new AssignBarcodeRequest(productUid, value, 1, packUid),
            CancellationToken.None).ConfigureAwait(false));
        // The barcode is tied to the pack through its uid, and a null return means it was assigned
        // or already held.
        return failure is null ? null : FailedAt(line, failure, true);
    }

    // ----------------------------------------------------- completions ---

    private async Task WriteCompletionsAsync(Run run, CancellationToken cancellationToken)
    {
        // Completions run in selection order, and cancellation is checked between them as in the
        // products phase.
        foreach (ImportCompletion completion in run.Selection.Completions)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                run.Cancelled = true;
                break;
            }
            ImportWriteFailure? failure = await CompleteSafelyAsync(run, completion)
                .ConfigureAwait(false);
            if (failure is not null) run.Failures.Add(failure);
        }
    }

    private async Task<ImportWriteFailure?> CompleteSafelyAsync(
        Run run, ImportCompletion completion)
    {
        try
        {
            return await CompleteAsync(run, completion).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
            and not OutOfMemoryException)
        {
            // A completion always targets an existing product, so an unexpected exception is
            // always reported as partly written.
            return FailedAt(completion.Line, "import.write.unexpected", true);
        }
    }

    private async Task<ImportWriteFailure?> CompleteAsync(Run run, ImportCompletion completion)
    {
        // A product that can no longer be found is skipped without a failure and is not counted as
        // completed.
        Product? product = products.Find(completion.ProductUid);
        if (product is null) return null;
        ProductImportRow row = completion.Product;
        bool wrote = false;
        // The row's main barcode, when present, is tried before the extra ones.
        var codes = new List<string>(1 + row.BarcodesExtra.Count);
        if (row.Barcode.Length > 0) codes.Add(row.Barcode);
        codes.AddRange(row.BarcodesExtra);
        foreach (string code in codes)
        {
            // A code already held by any product, in any matching GTIN form, is skipped rather
            // than failed.
            if (GtinFormMatch.FindHolder(barcodes, code, ownProduct: null) is not null) continue;
            string? key = KeyOfBarcode(await catalog.AssignBarcode.InvokeAsync(
                run.Actor,
                new AssignBarcodeRequest(completion.ProductUid, code, 1, null),
                CancellationToken.None).ConfigureAwait(false));
            if (key is not null) return FailedAt(completion.Line, key, true);
            wrote = true;
        }
        if (completion.Packs.Count > 0)
        {
            IReadOnlyList<PackLevel> existing = packLevels.ForProduct(completion.ProductUid, false);
            foreach (ImportPackLevel pack in completion.Packs)
            {
                // An existing unit keeps its price-bearing fields; its code, if absent, is added.
                if (existing.FirstOrDefault(level => !level.IsArchived
                        && string.Equals(level.UnitCode, pack.UnitCode, StringComparison.Ordinal))
                    is { } present)
                {
                    if (pack.Barcode.Length > 0
                        && GtinFormMatch.FindHolder(barcodes, pack.Barcode, ownProduct: null) is null)
                    {
                        ImportWriteFailure? assigned = await AssignPackBarcodeAsync(
                            run, completion.Line, completion.ProductUid, present.Uid,
                            pack.Barcode).ConfigureAwait(false);
                        if (assigned is not null) return assigned;
                        wrote = true;
                    }
                    continue;
                }
                // A pack whose unit code has no live level on the product is added as a new level,
                // with its prices and barcode.
                ImportWriteFailure? failure = await AddPackAsync(
                    run, completion.Line, completion.ProductUid, pack)
                    .ConfigureAwait(false);
                if (failure is not null) return failure;
                wrote = true;
            }
        }
        // Opening stock is written here only for a stocked product without consignment or
        // serial tracking.
        bool canUseSingleUnitOperations = product.Type == ProductType.Stocked
            && !product.TracksConsignments
            && !product.SerialTracked;
        // Reorder levels need a stocked product and a default location. They are written only when
        // the store finds none for the product at that location in the product's base unit, so
        // levels already set there are left as they are.
        if (completion.HasReorder && product.Type == ProductType.Stocked
            && run.Snapshot.DefaultLocationUid != Guid.Empty)
        {
            Unit model = UnitModel(run, product.UnitCode);
            if (replenishment.Find(completion.ProductUid,
                    run.Snapshot.DefaultLocationUid, Quantity.Zero(model).ToBase().Unit) is null)
            {
                GuardedOutcome<bool> set = await setLevels.InvokeAsync(
                    run.Actor,
                    new ReplenishmentLevels(completion.ProductUid, run.Snapshot.DefaultLocationUid,
                        Quantity.FromDecimal(row.ReorderMinimum.GetValueOrDefault(), model),
                        Quantity.FromDecimal(row.ReorderPoint.GetValueOrDefault(), model),
                        Quantity.FromDecimal(row.ReorderQuantity.GetValueOrDefault(), model)),
                    CancellationToken.None).ConfigureAwait(false);
                if (set.Verdict != GuardVerdict.Executed)
                    return FailedAt(completion.Line, RefusalKey(set.Verdict), true);
                if (!set.Result) return FailedAt(completion.Line, "import.write.reorder-failed", true);
                wrote = true;
            }
        }
        // Stock only where nothing has ever moved.
        if (completion.OpeningQuantity > 0m && canUseSingleUnitOperations
            && run.Snapshot.DefaultLocationUid != Guid.Empty
            && !movements.HasMoved(completion.ProductUid))
        {
            // The adjustment carries a client key derived from the product uid. A result flagged
            // Replayed is neither counted nor marks the completion as written.
            Unit model = UnitModel(run, product.UnitCode);
            GuardedOutcome<AdjustmentOutcome> stock = await adjustments().InvokeAsync(
                run.Actor,
                new NewAdjustment(
                    run.Snapshot.DefaultLocationUid,
                    MovementReason.OpeningStock,
                    string.Empty,
                    [
                        new AdjustmentLineRequest(
                            completion.ProductUid,
                            Quantity.FromDecimal(completion.OpeningQuantity, model),
                            null),
                    ],
                    ClientKey: OpeningKeyOf(completion.ProductUid)),
                CancellationToken.None).ConfigureAwait(false);
            if (stock.Verdict != GuardVerdict.Executed)
                return FailedAt(completion.Line, RefusalKey(stock.Verdict), true);
            if (!stock.Result.Applied)
                return FailedAt(completion.Line, "import.write.opening-failed", true);
            if (!stock.Result.Replayed)
            {
                run.OpeningStockRows++;
                wrote = true;
            }
        }
        // A completion counts only when at least one barcode, pack, pack barcode, reorder level or
        // opening stock was written for it.
        if (wrote) run.Completed++;
        return null;
    }

    private static Guid OpeningKeyOf(Guid productUid)
    {
        // The key is the first 16 bytes of a SHA-256 hash of a fixed prefix plus the product uid
        // in "N" format, so the same product always yields the same key in every run.
        string canonical = "import-opening-stock:" + productUid.ToString("N", CultureInfo.InvariantCulture);
        return new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)).AsSpan(0, 16));
    }

    // ------------------------------------------------------- fail-safe ---

    private static bool LacksPermission(UserActor actor, ImportWriteUnit unit)
    {
        // A row needs create rights. Variants, extra barcodes or packs also need edit rights, a
        // pack with a cost needs the cost-view right, reorder levels need replenishment rights,
        // and opening stock needs adjustment rights. Because && binds tighter than ||, each right
        // is tied only to its own condition.
        IPermissionSet held = actor.Permissions;
        ProductImportRow row = unit.Product;
        return !held.Has(Permissions.ProductCreate)
            || (unit.Variant is not null || row.BarcodesExtra.Count > 0 || unit.Packs.Count > 0)
                && !held.Has(Permissions.ProductEdit)
            || unit.Packs.Any(pack => pack.Cost != null)
                && !held.Has(Permissions.ProductViewCost)
            || NeedsReorder(row) && !held.Has(Permissions.InventoryReplenishmentManage)
            || unit.OpeningQuantity > 0m && !held.Has(Permissions.InventoryAdjust);
    }

    /// <summary>
    /// Money is always made in the currency injected into the executor.
    /// </summary>
    private Money MoneyOf(decimal value) => Money.FromDecimal(value, currency);

    /// <summary>Whether the row names any reorder level.</summary>
    private static bool NeedsReorder(ProductImportRow row)
        => row.ReorderMinimum is not null || row.ReorderPoint is not null || row.ReorderQuantity is not null;

    /// <summary>The quantity unit of a product written in <paramref name="unitCode"/>, at the decimal places the
    /// shop's unit of that code carries (whole units for a code the snapshot does not hold).</summary>
    private static Unit UnitModel(Run run, string unitCode)
        => Unit.CreateBase(unitCode, run.Snapshot.FindUnit(unitCode)?.DecimalPlaces ?? 0);

    /// <summary>
    /// An empty amount stays null rather than becoming zero.
    /// </summary>
    private Money? MoneyOrNull(decimal? value) => value is { } number ? MoneyOf(number) : null;

    // --------------------------------------------------- project state ---

    private static Guid? Find(Dictionary<string, Guid> map, string key)
        => map.TryGetValue(key, out Guid uid) ? uid : null;

    private static Guid? FindLine(Dictionary<int, Guid> map, int line)
        => map.TryGetValue(line, out Guid uid) ? uid : null;

    /// <summary>
    /// The control character keeps the attribute and value apart, so ("ab", "c") and ("a", "bc")
    /// give different keys.
    /// </summary>
    private static string ValueKey(string attribute, string value)
        => ImportText.Fold(attribute) + "\u0001" + ImportText.Fold(value);

    /// <summary>
    /// Setting partly to true marks a line whose product already exists even though a later step
    /// failed.
    /// </summary>
    private static ImportWriteFailure Failed(ImportWriteUnit unit, string key, bool partly)
        => new(unit.Line, key, partly);

    private static ImportWriteFailure FailedAt(int line, string key, bool partly)
        => new(line, key, partly);

    /// <summary>
    /// Every verdict other than ApprovalRequired becomes the generic refusal key. Callers pass only
    /// verdicts that are not Executed.
    /// </summary>
    private static string RefusalKey(GuardVerdict verdict) => verdict == GuardVerdict.ApprovalRequired
        ? "import.write.approval-needed" : "import.write.refused";

    /// <summary>
    /// Only three edit verdicts have their own keys; every other one becomes product-refused, which
    /// CreateVariantAsync rewrites to variant-failed.
    /// </summary>
    private static string KeyOf(CatalogEditVerdict verdict) => verdict switch
    {
        CatalogEditVerdict.SkuTaken => "import.write.sku-taken",
        CatalogEditVerdict.BarcodeTaken => "import.write.barcode-taken",
        CatalogEditVerdict.MedicineAndSerialExclusive => "import.cell.medicine-and-serial",
        _ => "import.write.product-refused",
    };

    /// <summary>Classifies a barcode assignment: a code the product already holds counts as set;
    /// every other refusal keys itself.</summary>
    private static string? KeyOfBarcode(GuardedOutcome<CatalogEditOutcome> outcome)
        => outcome.Verdict != GuardVerdict.Executed
            ? RefusalKey(outcome.Verdict)
            : outcome.Result.Verdict is CatalogEditVerdict.Applied or CatalogEditVerdict.NoChange
                ? null : KeyOf(outcome.Result.Verdict);

    /// <summary>One product write's result: on success the product's uid and the unit its pack and
    /// stock rows are modelled in, otherwise the row's failure.</summary>
    private readonly record struct ProductStep(Guid Uid, string UnitCode, ImportWriteFailure? Failure)
    {
        /// <summary>The created product.</summary>
        public Guid Uid { get; init; } = Uid;

        /// <summary>The product's unit code — the model a reorder or opening stock is written in.</summary>
        public string UnitCode { get; init; } = UnitCode;

        /// <summary>The per-row failure; null when the product was created.</summary>
        public ImportWriteFailure? Failure { get; init; } = Failure;

        internal static ProductStep Ok(Guid uid, string unitCode) => new(uid, unitCode, null);

        /// <summary>
        /// A failed step carries an empty uid and unit code, which callers never read because they
        /// return the failure first.
        /// </summary>
        internal static ProductStep Fail(ImportWriteFailure failure) => new(Guid.Empty, "", failure);
    }

    /// <summary>The attribute vocabulary an executor knows — existing attributes plus every one it
    /// creates — so two new attributes of one batch never mint the same code.</summary>
    private sealed class AttributeVocabulary(HashSet<string> attributeCodes, int nextAttributeOrder)
    {
        /// <summary>
        /// Codes are stored upper-cased and compared ordinally.
        /// </summary>
        internal HashSet<string> AttributeCodes { get; } = attributeCodes;

        internal int NextAttributeOrder { get; set; } = nextAttributeOrder;

        internal static AttributeVocabulary Read(IVariantStore store)
        {
            IReadOnlyList<ProductAttribute> existing = store.Attributes(true);
            // Example: stored display orders 0, 3 and 7 give a next order of 8, and with no stored
            // attributes counting starts at 0.
            return new AttributeVocabulary(
                new HashSet<string>(existing.Select(attribute => attribute.Code.ToUpperInvariant()), StringComparer.Ordinal),
                existing.Count == 0 ? 0 : existing.Max(attribute => attribute.DisplayOrder) + 1);
        }
    }

    /// <summary>Per-attribute value vocabulary, read once per attribute a batch extends.</summary>
    private sealed class ValueState(HashSet<string> codes, int nextOrder)
    {
        internal HashSet<string> Codes { get; } = codes;

        internal int NextOrder { get; set; } = nextOrder;

        internal static ValueState Read(IVariantStore store, Guid attributeUid)
        {
            IReadOnlyList<ProductAttributeValue> existing = store.Values(attributeUid, true);
            // The same rule applies as for attributes, but it is scoped to the values stored under
            // one attribute.
            return new ValueState(
                new HashSet<string>(existing.Select(value => value.Code.ToUpperInvariant()), StringComparer.Ordinal),
                existing.Count == 0 ? 0 : existing.Max(value => value.DisplayOrder) + 1);
        }
    }

    private const int MaximumReports = 100;

    /// <summary>
    /// This value sets both the batch size for the written-products sink and the progress
    /// granularity in Report.
    /// </summary>
    private const int RecordBatch = 100;

    /// <summary>
    /// This value caps the candidate loop in MadeBarcode and the retry loops in CreatePlainAsync
    /// and GiveVariantBarcodeAsync.
    /// </summary>
    private const int MadeCodeAttempts = 20;

    /// <summary>Tells the variant generator to mint no SKU for the generated child.</summary>
    private const string NoGeneratedSku = "-";

    /// <summary>
    /// Holds the state of one execution call. It is built in ExecuteWithOptionsAsync and passed to
    /// every step, which reads the maps and reservations and updates the counters and failures.
    /// </summary>
    private sealed class Run
    {
        private readonly IProgress<ProductImportProgress>? progress;

        internal Run(
            UserActor actor,
            ImportSelection selection,
            ImportSnapshot snapshot,
            IProgress<ProductImportProgress>? progress,
            ProductImportExecutionOptions options)
        {
            Options = options;
            Actor = actor;
            Selection = selection;
            Snapshot = snapshot;
            this.progress = progress;
            // Only non-archived top-level snapshot categories can serve as parents for new
            // categories. TryAdd keeps the first of two names that fold alike.
            foreach (ImportCategory category in snapshot.Categories)
                if (category.ParentUid is null && !category.IsArchived)
                    TopLevelCategories.TryAdd(ImportText.Fold(category.Name), category.Uid);
            // Snapshot attributes and values are registered under the same folded keys that
            // creations use, so later lookups need not know where an entry came from.
            foreach (ImportAttribute attribute in snapshot.Attributes)
            {
                Attributes.TryAdd(ImportText.Fold(attribute.Name), attribute.Uid);
                foreach (ImportAttributeValue value in attribute.Values)
                    Values.TryAdd(ValueKey(attribute.Name, value.Name), value.Uid);
            }
            // Every SKU and barcode typed anywhere in the batch is reserved up front, so a code
            // minted for an early row never takes one that a later row needs.
            foreach (ImportWriteUnit unit in selection.WriteUnits)
            {
                if (unit.Product.Sku.Length > 0) TypedSkus.Add(unit.Product.Sku);
                ReserveBarcode(unit.Product.Barcode);
                foreach (string code in unit.Product.BarcodesExtra) ReserveBarcode(code);
                foreach (ImportPackLevel pack in unit.Packs) ReserveBarcode(pack.Barcode);
            }
        }

        /// <summary>
        /// SKUs are compared case-insensitively, while barcodes are compared exactly.
        /// </summary>
        internal HashSet<string> TypedSkus { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        internal HashSet<string> TypedBarcodes { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// This value is overwritten with the shop default before any product is written.
        /// </summary>
        internal bool PriceChangeByDefault { get; set; } = true;

        internal List<PendingOpeningStock> PendingStock { get; } = [];

        /// <summary>
        /// Holds uids written since the last flush to the written-products sink.
        /// </summary>
        internal List<Guid> Unlisted { get; } = [];

        internal Dictionary<string, Guid> TopLevelCategories { get; } =
            new(StringComparer.Ordinal);

        internal Dictionary<string, Guid> Categories { get; } =
            new(StringComparer.Ordinal);

        internal Dictionary<string, Guid> Brands { get; } =
            new(StringComparer.Ordinal);

        internal Dictionary<string, Guid> Attributes { get; } =
            new(StringComparer.Ordinal);

        internal Dictionary<string, Guid> Values { get; } =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Holds the cached value vocabulary per attribute uid, filled on the first new value for
        /// each attribute.
        /// </summary>
        internal Dictionary<Guid, ValueState> ValueStates { get; } = [];

        internal Dictionary<string, Unit> UnitModels { get; } =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Maps file line to the product created for it. Variants use it to find a parent written
        /// earlier, and the exception handlers use it to mark a failure as partly written.
        /// </summary>
        internal Dictionary<int, Guid> Written { get; } = [];

        internal List<ImportWriteFailure> Failures { get; } = [];

        internal UserActor Actor { get; }

        internal ProductImportExecutionOptions Options { get; }

        internal NewProductCodes? Codes { get; set; }

        internal bool MedicineByDefault { get; set; }

        internal ImportSelection Selection { get; }

        internal ImportSnapshot Snapshot { get; }

        internal int Attempted { get; set; }

        internal int Created { get; set; }

        internal int Defaulted { get; set; }

        internal int PackLevels { get; set; }

        internal int OpeningStockRows { get; set; }

        internal int Completed { get; set; }

        internal int NewCategories { get; set; }

        internal int NewBrands { get; set; }

        internal int NewAttributes { get; set; }

        internal int NewAttributeValues { get; set; }

        internal int FamiliesCreated { get; set; }

        internal int OptionsCreated { get; set; }

        internal int OptionBarcodesIssued { get; set; }

        internal bool Cancelled { get; set; }

        private void ReserveBarcode(string code)
        {
            // An empty code reserves nothing.
            if (code.Length == 0) return;
            TypedBarcodes.Add(code);
            // The form GtinForms.Canonical returns is reserved as well, when it gives one, so
            // MadeBarcode also avoids a typed code written in that other form.
            if (GtinForms.Canonical(code) is { } twin) TypedBarcodes.Add(twin);
        }

        internal void Report(ProductImportPhase phase, int done, int total)
        {
            if (progress is null) return;
            // Progress is throttled to about 100 reports per phase. The step is total divided by
            // 100, at least 1, and a report goes out at 0, at the total, and on each multiple of
            // the step. Example: a total of 250 gives a step of 2, so done 1 is skipped and done 2
            // is reported; a total of 50 reports every item.
            int step = Math.Max(1, total / RecordBatch);
            if (done == 0 || done == total || done % step == 0)
                progress.Report(new ProductImportProgress(phase, done, total));
        }

        /// <summary>
        /// The left-out and duplicate counts come from the selection rather than from anything this
        /// run wrote.
        /// </summary>
        internal ProductImportResult ToResult() => new(
            Created,
            PackLevels,
            OpeningStockRows,
            NewCategories,
            NewBrands,
            NewAttributes,
            NewAttributeValues,
            Selection.LeftOutRowCount,
            Defaulted,
            Selection.DuplicateCount,
            Failures,
            Completed,
            FamiliesCreated,
            OptionsCreated,
            OptionBarcodesIssued);
    }
}

/*
 * Shows the picture check and picture-launch results, and turns a read import file into category
 * and brand rows that can be ticked to choose what is imported. ReadProductsAsync summarises the
 * sheet off the UI thread and builds a FamilyIndex, and BuildProducts makes the rows with every
 * tick on. Each toggle, select-all or clear edits the categoryTick and brandTick arrays and then
 * calls TicksChanged. TicksChanged recounts through RefreshTicks, clears the ExcludedLines cache
 * and raises notifications. ExcludedLines then gathers, when first read, the data lines of
 * families that are not chosen.
 */
using System.ComponentModel;
using TalroVia.Application.Interchange;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Security;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange;

public sealed partial class ProductImportFlowViewModel
{
    /// <summary>
    /// How many products and pictures the picture check expects to copy.
    /// </summary>
    public string PictureSummary
    {
        get
        {
            // Empty unless a check has run, a widest picture result exists and check data is
            // present.
            if (!HasPictureCheck || WidestPictures is not { } picture || checkData is not { } data)
            {
                return string.Empty;
            }

            // The product figure comes only from the FixWithDefaults selection. If that mode has
            // no entry, the figure is 0.
            int lines = data.Selections.TryGetValue(ProductImportMode.FixWithDefaults, out ImportSelection selection)
                ? selection.ProductCount : 0;

            return Localiser.Text(ProductPicturesImportStringKeys.CheckSummary, Args(
                (ProductsStep, Localiser.Plural(ProductPicturesImportStringKeys.DoneHeadlineProducts,
                    lines, Args(("count", services.Formatter.Count(lines))))),
                ("pictures", Localiser.Plural(ProductPicturesImportStringKeys.DoneHeadlinePictures,
                    picture.ToStore, Args(("count", services.Formatter.Count(picture.ToStore)))))));
        }
    }

    /// <summary>
    /// When no file name is known, a localised "unknown file" text is used instead of an empty
    /// name.
    /// </summary>
    public string PictureSummaryDetail => Localiser.Text(ProductPicturesImportStringKeys.CheckSummaryDetail,
        Args(("file", fileName.Length > 0 ? fileName : Text(ProductPicturesImportStringKeys.FileUnknown))));

    public string PictureProblemsSummary
    {
        get
        {
            if (WidestPictures is not { } picture)
            {
                return string.Empty;
            }

            // The count picks the plural form and is also shown formatted. The breakdown text is
            // inserted as it stands.
            return Localiser.Plural(ProductPicturesImportStringKeys.ProblemsSummary, picture.Problems.Count,
                Args(("count", services.Formatter.Count(picture.Problems.Count)),
                    ("breakdown", pictureProblemBreakdown)));
        }
    }

    /// <summary>
    /// The side column moves over and narrows when there are picture problems to show beside it.
    /// </summary>
    public int PictureSideColumn => HasPictureProblems ? 1 : 0;

    /// <summary>
    /// With problems the side panel takes column 1 with span 1. Without them it starts at column 0
    /// and spans both columns.
    /// </summary>
    public int PictureSideSpan => HasPictureProblems ? 1 : 2;

    private PictureProblemLine PictureLineOf(ImportPictureProblemRow row)
    {
        string line = LineText(row.Line);
        string product = row.ProductName;
        string path = row.TypedPath;
        // A problem without a key shows as empty text rather than failing.
        string problem = ProductPicturesImportStringKeys.ProblemKey(row.Problem) is { } key ? Text(key) : string.Empty;
        return new PictureProblemLine(line, product, path, problem);
    }

    private void NotifyPictureCheck()
    {
        // Raises change notices for every property derived from the picture check, including the
        // summaries and layout values. A new property that reads the check must be added here or
        // the view will not refresh it.
        Notify(nameof(HasPictureCheck));
        Notify(nameof(HasPictureNoPermission));
        Notify(nameof(HasPictureClient));
        Notify(nameof(PictureCheckContent));
        Notify(nameof(PictureToAddText));
        Notify(nameof(PictureProblemCountText));
        Notify(nameof(PictureProblemTone));
        Notify(nameof(HasPictureProblems));
        Notify(nameof(PictureHereLines));
        Notify(nameof(HasPictureHere));
        Notify(nameof(PictureRoomLines));
        Notify(nameof(PictureRoomFigure));
        Notify(nameof(PictureRoomFor));
        Notify(nameof(PictureRoomShare));
        Notify(nameof(HasPictureRoomShare));
        Notify(nameof(PictureRoomNotes));
        Notify(nameof(PictureSummary));
        Notify(nameof(PictureSummaryDetail));
        Notify(nameof(PictureProblemsSummary));
        Notify(nameof(PictureSideColumn));
        Notify(nameof(PictureSideSpan));
        Notify(nameof(HasPictureRoom));
        Notify(nameof(PictureRoomShort));
        Notify(nameof(PictureRoomShortText));
        Notify(nameof(CanSavePictureList));
    }

    /// <summary>
    /// Saving is offered exactly when there are problems to list.
    /// </summary>
    public bool CanSavePictureList => HasPictureProblems;

    public Task SavePictureListAsync(CancellationToken cancellationToken = default)
    {
        // With no picture result this completes at once and writes nothing.
        return WidestPictures is not { } picture ? Task.CompletedTask : SavePictureRowsAsync(picture.Problems, cancellationToken);
    }

    /// <summary>
    /// Writes the rows whose picture could not be imported to a spreadsheet, with the line in the original
    /// file, the product, the typed picture path and the reason.
    /// </summary>
    public async Task SavePictureRowsAsync(IReadOnlyList<ImportPictureProblemRow> rows, CancellationToken cancellationToken = default)
    {
        // calls goes up for the length of the save. The finally block lowers it again even when
        // building or saving throws or is cancelled.
        ArgumentNullException.ThrowIfNull(rows);
        calls++;
        try
        {
            // The table holds a header row, one cell row per problem and the source line numbers
            // in the same order. The problem column takes the key's Value, not the translated text
            // that PictureLineOf shows.
            ProblemRowsTable table = new(
                ["row", "product", PictureColumn, "problem"],
                [.. rows.Select(row => (IReadOnlyList<string>)[LineText(row.Line), row.ProductName, row.TypedPath,
                    ProductPicturesImportStringKeys.ProblemKey(row.Problem)?.Value ?? string.Empty])],
                [.. rows.Select(row => row.Line)]);
            // Building the workbook bytes runs off the UI thread. ConfigureAwait(true) returns to
            // the UI context before the save and its message.
            byte[] bytes = await Task.Run(() => services.BuildProblemRows(table), cancellationToken).ConfigureAwait(true);
            await SaveAndSayAsync(TableExportFormat.Xlsx, Text(ProductPicturesImportStringKeys.ProblemsFileName), bytes,
                ProductsImportV2StringKeys.FileSaved, ProductsImportV2StringKeys.FileSaveFailed, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            calls--;
        }
    }

    /// <summary>
    /// Why the picture import did not start after the products were imported, or empty.
    /// </summary>
    public string PictureLaunchNote
    {
        get
        {
            // Checks run in a fixed order: client, then permission, then already running. Only the
            // first reason that applies is shown.
            ImportPictureLaunch? pictures = pictureLaunch;
            if (pictures is null)
            {
                return string.Empty;
            }

            if (pictures.IgnoredOnClient)
            {
                return Text(ProductPicturesImportStringKeys.DoneClient);
            }

            if (pictures.IgnoredForPermission)
            {
                return Text(ProductPicturesImportStringKeys.DoneIgnored);
            }

            return pictures.AlreadyRunning ? Text(ProductPicturesImportStringKeys.DoneBusy) : string.Empty;
        }
    }

    public bool HasPictureLaunchNote => PictureLaunchNote.Length > 0;

    private void ComposePictureRun()
    {
        // The paged problem rows are replaced on every call, so earlier rows are dropped.
        PictureProblems = new PagedRows<PictureProblemLine>();

        // The run view model is only created when a picture-import monitor is available. Otherwise
        // PictureRun is left as it was.
        IProductPictureImportMonitor? pictures = services.PictureRun;
        if (pictures is not null)
        {
            // The open-products action is null when no OpenProducts callback exists, which leaves
            // the view without that action.
            PictureRun = new PictureRunViewModel(services.Localiser, services.Formatter, pictures,
                rows => SavePictureRowsAsync(rows), services.OpenProducts is { } open
                    ? () => open(Navigation.ProductsIntent.Page(Navigation.NavigationDestination.ProductsProducts))
                    : null);
            // Any property change on the run view model is forwarded to NotePictureRunState.
            PictureRun.PropertyChanged += (_, _) => NotePictureRunState();
        }
    }

    private void NotePictureLaunch(ProductImportOutcome? result)
    {
        // A null outcome, or one without pictures, clears the launch note.
        pictureLaunch = result?.Pictures;
        Notify(nameof(PictureLaunchNote));
        Notify(nameof(HasPictureLaunchNote));
        NotifyPictureOutcome();
    }

    /// <summary>
    /// A size in gigabytes, or in whole megabytes (at least one) when below a gigabyte.
    /// </summary>
    private static string SizeText(long bytes)
    {
        // Below one gigabyte the size is rounded to whole megabytes, with banker's rounding from
        // Math.Round. For example, 524,288 bytes is 0.5 MB, which rounds to 0 and is then lifted
        // to 1 MB.
        double gigabytes = bytes / BytesInAGigabyte;
        return gigabytes >= 1
            ? gigabytes.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " GB"
            : Math.Max(1d, Math.Round(bytes / 1_048_576d)).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " MB";
    }

    public bool IsReadingProducts => productsRead == StepRead.Running;

    /// <summary>
    /// Lists are shown only after a finished read that produced no message and kept a summary.
    /// </summary>
    public bool HasProductLists => productsRead == StepRead.Finished && productsMessage.Length == 0 && productsSummary is not null;

    public string ProductsMessage => productsMessage;

    public bool HasProductsMessage => productsMessage.Length > 0;

    /// <summary>
    /// Ready needs at least one chosen product or variant. For example, 0 products with 3 variants
    /// still counts as ready.
    /// </summary>
    public bool ProductsReady => HasProductLists && chosenProducts + chosenVariants > 0;

    /// <summary>
    /// Every category, in the order the file's summary lists them.
    /// </summary>
    public IReadOnlyList<PickRow> AllCategoryRows => categoryRows;

    /// <summary>Every brand, in the order found.</summary>
    public IReadOnlyList<PickRow> AllBrandRows => brandRows;

    public string CategorySearch
    {
        get => categorySearch;
        set
        {
            // Null is stored as empty. An ordinal comparison means a change of letter case still
            // counts as a change. An unchanged value returns early without notifying or filtering
            // again.
            if (string.Equals(categorySearch, value ?? string.Empty, StringComparison.Ordinal))
            {
                return;
            }

            categorySearch = value ?? string.Empty;
            Notify();
            ApplyCategoryFilter();
        }
    }

    public string BrandSearch
    {
        get => brandSearch;
        set
        {
            // Works the same way as CategorySearch, for brands.
            if (string.Equals(brandSearch, value ?? string.Empty, StringComparison.Ordinal))
            {
                return;
            }

            brandSearch = value ?? string.Empty;
            Notify();
            ApplyBrandFilter();
        }
    }

    public int ChosenProductCount => chosenProducts;

    public int ChosenVariantCount => chosenVariants;

    public int LeftOutProductCount => leftProducts;

    public int LeftOutVariantCount => leftVariants;

    /// <summary>
    /// What the chosen lines leave out.
    /// </summary>
    /// <remarks>
    /// Cached until the ticks change.
    /// </remarks>
    public IReadOnlySet<int> ExcludedLines
    {
        get
        {
            // RefreshTicks clears excludedKnown, so the set is rebuilt once after each tick
            // change. The result is null when there is no summary or when no line is left out.
            if (!excludedKnown)
            {
                excludedCache = ExcludedFromTicks();
                excludedKnown = true;
            }

            return excludedCache;
        }
    }

    public string ProductsSummaryText
    {
        get
        {
            if (!HasProductLists)
            {
                return string.Empty;
            }

            string chosen = Amount(chosenProducts, chosenVariants);
            // When nothing is left out, only the chosen amount is shown. Otherwise both the chosen
            // and the left-out amounts appear.
            return leftProducts + leftVariants == 0
                ? Localiser.Text(ProductsImportV2StringKeys.ProductsSummaryChosen, Args(("chosen", chosen)))
                : Localiser.Text(ProductsImportV2StringKeys.ProductsSummaryBoth, Args(("chosen", chosen), ("left", Amount(leftProducts, leftVariants))));
        }
    }

    /// <summary>
    /// Created on first use. The closure reads tickedCategories each time it is called, so the
    /// count stays current after RefreshTicks.
    /// </summary>
    public IListSelection CategorySelection => categorySelection
        ??= new ListSelection(() => tickedCategories, null, SelectAllCategories, ClearCategories);

    public IListSelection BrandSelection => brandSelection
        ??= new ListSelection(() => tickedBrands, null, SelectAllBrands, ClearBrands);

    /// <summary>
    /// Ticks what the search shows, so a search narrows what is kept.
    /// </summary>
    public void SelectAllCategories() => TickShownCategories();

    /// <summary>
    /// Unticks every level, shown or not, so clearing a narrowed page empties it.
    /// </summary>
    public void ClearCategories()
    {
        // Loops over every row, not only the rows that match the search.
        for (int category = 0; category < categoryRows.Count; category++)
        {
            categoryTick[category] = false;
        }

        TicksChanged();
    }

    public void SelectAllBrands() => TickShownBrands();

    /// <summary>
    /// Unticks every brand, shown or not.
    /// </summary>
    public void ClearBrands()
    {
        for (int brand = 0; brand < brandRows.Count; brand++)
        {
            brandTick[brand] = false;
        }

        TicksChanged();
    }

    private async Task ReadProductsAsync()
    {
        // With no signed-in actor or no sheet, the method returns without changing any state.
        UserActor? who = services.Actor();
        if (who is null || sheet is null)
        {
            return;
        }

        Func<UserActor, IReadOnlyList<IReadOnlyList<string>>, IReadOnlySet<int>?, CancellationToken, Task<GuardedOutcome<ImportFileSummary>>>? summarise = services.Summarise;
        if (summarise is null)
        {
            // With no summariser, the step finishes at once and shows the refusal message.
            productsRead = StepRead.Finished;
            productsMessage = Text(SetupImportStringKeys.CheckRefused);
            NotifyProducts();
            NotifyWizard();

            return;
        }

        // Each read takes a new generation number. This lets a later read mark this one as
        // overtaken.
        int generation = ++productsGeneration;
        productsRead = StepRead.Running;
        productsMessage = string.Empty;
        NotifyProducts();
        NotifyWizard();

        // No exclusion set and CancellationToken.None are passed, so an overtaken read runs to the
        // end and its result is dropped below.
        IReadOnlyList<IReadOnlyList<string>> rows = EffectiveRows();
        ImportFileSummary? found = null;
        FamilyIndex? index = null;
        string message = string.Empty;
        try
        {
            // ConfigureAwait(true) brings control back to the UI context, where the fields and
            // notifications are updated.
            GuardedOutcome<ImportFileSummary> guarded = await Task.Run(() => summarise(who, rows, null, CancellationToken.None)).ConfigureAwait(true);
            if (guarded.Verdict != GuardVerdict.Executed)
            {
                message = VerdictMessage(guarded.Verdict);
            }
            else if (guarded.Result is { } summary && summary.IsUsable)
            {
                found = summary;

                // Building the index is slow for a big file, so it runs off the UI thread too.
                index = await Task.Run(() => FamilyIndex.Build(summary)).ConfigureAwait(true);
            }
            else
            {
                // When the summary names missing columns, they are listed joined by commas. Any
                // other unusable result gives the general refusal message.
                message = guarded.Result is { MissingColumns: { Count: > 0 } columns }
                    ? Localiser.Text(ProductsImportV2StringKeys.RefusedColumns, Args(("columns", string.Join(", ", columns))))
                    : Text(SetupImportStringKeys.CheckRefused);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure except running out of memory becomes the general refusal message instead
            // of propagating.
            message = Text(SetupImportStringKeys.CheckRefused);
        }

        // A reading overtaken by a newer one is thrown away.
        if (generation != productsGeneration)
        {
            return;
        }

        // The message is stored even after a failure. A non-empty message keeps HasProductLists
        // false.
        productsMessage = message;
        productsRead = StepRead.Finished;
        if (found is not null && index is not null)
        {
            BuildProducts(found, index);
        }

        NotifyProducts();
        NotifyWizard();
    }

    /// <summary>
    /// Verdicts without their own text fall back to the general refusal message.
    /// </summary>
    private string VerdictMessage(GuardVerdict verdict) => verdict switch
    {
        GuardVerdict.PermissionDenied => Text(SetupImportStringKeys.FailNotPermitted),
        GuardVerdict.LicenceLocked => Text(AccessStringKeys.LockedBackOffice),
        _ => Text(SetupImportStringKeys.CheckRefused),
    };

    /// <summary>
    /// Turns the file's summary into rows that can be ticked, with the kind of each already decided.
    /// </summary>
    private void BuildProducts(ImportFileSummary summary, FamilyIndex index)
    {
        productsSummary = summary;
        familyIndex = index;

        IReadOnlyList<ImportCategoryGroup> categories = summary.CategoryGroups;
        categoryRows = new(categories.Count);
        for (int i = 0; i < categories.Count; i++)
        {
            ImportCategoryGroup group = categories[i];
            // The kind is chosen in order of precedence: unusable, then ambiguous, then existing,
            // otherwise new.
            PickKind kind = group.Unusable ? PickKind.Unusable : group.Ambiguous ? PickKind.Ambiguous : group.Exists ? PickKind.Existing : PickKind.New;
            // Each row's Index is its position in the summary. The tick arrays, the depth list and
            // the search list all share that position. An empty path marks the row as the "no
            // category" row.
            categoryRows.Add(new(i, group.Path, index.Depth[i], group.Path.Length == 0, group.TotalProducts, group.TotalVariants, kind,
                ToggleCategory) { Search = index.CategorySearch[i] });
        }

        IReadOnlyList<ImportBrandGroup> brands = summary.BrandGroups;
        brandRows = new(brands.Count);
        for (int i = 0; i < brands.Count; i++)
        {
            ImportBrandGroup group = brands[i];
            // An archived brand counts as unusable. Brands have no nesting, so their depth is 0.
            PickKind kind = group.Archived ? PickKind.Unusable : group.Exists ? PickKind.Existing : PickKind.New;
            brandRows.Add(new(i, group.Name, 0, group.Name.Length == 0, group.Products, group.Variants, kind,
                ToggleBrand) { Search = index.BrandSearch[i] });
        }

        // Every category and brand starts ticked, so a fresh read chooses everything.
        categoryTick = new bool[categoryRows.Count];
        Array.Fill(categoryTick, true);
        brandTick = new bool[brandRows.Count];
        Array.Fill(brandTick, true);
        // The searches are reset through the fields, not through the setters, so no filter is run
        // here. The two notifications tell the view about the reset.
        categorySearch = string.Empty;
        brandSearch = string.Empty;
        Notify(nameof(CategorySearch));
        Notify(nameof(BrandSearch));
        // Labels are set before the rows reach the visible lists. RefreshTicks then sets their
        // tick states and the counts.
        LabelProducts();
        CategoryRows.ReplaceAll(categoryRows);
        BrandRows.ReplaceAll(brandRows);
        RefreshTicks();
    }

    private void LabelProducts()
    {
        // Does nothing until a summary exists. Row i is read against group i of the summary, so
        // both must keep the same order.
        if (productsSummary is not { } summary)
        {
            return;
        }

        string noCategory = Text(ProductsImportV2StringKeys.ProductsNoCategory);
        string noBrand = Text(ProductsImportV2StringKeys.ProductsNoBrand);
        for (int i = 0; i < categoryRows.Count; i++)
        {
            PickRow row = categoryRows[i];
            // The "no category" row gets a localised label instead of its empty name.
            row.Relabel(row.IsNone ? noCategory : summary.CategoryGroups[i].Name, CountsText(row.Products, row.Variants),
                PillOf(row.Kind), HintOf(row.Kind));
        }

        for (int i = 0; i < brandRows.Count; i++)
        {
            PickRow row = brandRows[i];
            row.Relabel(row.IsNone ? noBrand : summary.BrandGroups[i].Name, CountsText(row.Products, row.Variants),
                PillOf(row.Kind), HintOf(row.Kind));
        }
    }

    /// <summary>
    /// Existing rows have no pill and no hint, through the default arm of the switch.
    /// </summary>
    private string PillOf(PickKind kind) => kind switch
    {
        PickKind.New => Text(ProductsImportV2StringKeys.ProductsPillNew),
        PickKind.Unusable => Text(ProductsImportV2StringKeys.ProductsPillCannot),
        PickKind.Ambiguous => Text(ProductsImportV2StringKeys.ProductsPillSeveral),
        _ => string.Empty,
    };

    private string HintOf(PickKind kind) => kind switch
    {
        PickKind.New => Text(ProductsImportV2StringKeys.ProductsHintNew),
        PickKind.Unusable => Text(ProductsImportV2StringKeys.ProductsHintCannot),
        PickKind.Ambiguous => Text(ProductsImportV2StringKeys.ProductsHintSeveral),
        _ => string.Empty,
    };

    private string CountsText(int products, int variants)
    {
        // Both counts are joined only when both are non-zero. If both are zero, the result is a
        // product count of 0.
        return products > 0 && variants > 0
            ? Localiser.Text(ProductsImportV2StringKeys.CountsJoined, Args((ProductsStep, Counted(ProductsImportV2StringKeys.ProductsCountProducts, products)),
                ("variants", Counted(ProductsImportV2StringKeys.ProductsCountVariants, variants))))
            : variants > 0
                ? Counted(ProductsImportV2StringKeys.ProductsCountVariants, variants)
                : Counted(ProductsImportV2StringKeys.ProductsCountProducts, products);
    }

    private string Amount(int products, int variants)
    {
        // Has the same shape as CountsText, but joins the two counts with the CountsAnd text.
        return products > 0 && variants > 0
            ? Localiser.Text(ProductsImportV2StringKeys.CountsAnd, Args((ProductsStep, Counted(ProductsImportV2StringKeys.ProductsCountProducts, products)),
                ("variants", Counted(ProductsImportV2StringKeys.ProductsCountVariants, variants))))
            : variants > 0
                ? Counted(ProductsImportV2StringKeys.ProductsCountVariants, variants)
                : Counted(ProductsImportV2StringKeys.ProductsCountProducts, products);
    }

    /// <summary>
    /// Ticking a level keeps it and every level under it, or drops the lot.
    /// </summary>
    private void ToggleCategory(PickRow row)
    {
        // End[row.Index] is the exclusive end of the row's subtree. For example, a row at index 2
        // with End 5 sets ticks 2, 3 and 4.
        bool keep = !row.IsOn;
        int end = familyIndex.End[row.Index];
        for (int i = row.Index; i < end; i++)
        {
            categoryTick[i] = keep;
        }

        TicksChanged();
    }

    private void ToggleBrand(PickRow row)
    {
        // A brand has no children, so only its own tick flips.
        brandTick[row.Index] = !brandTick[row.Index];
        TicksChanged();
    }

    private void TickShownCategories()
    {
        // The search text is folded and then matched by ordinal comparison against each row's
        // precomputed Search text. An empty search ticks every row.
        string folded = ImportText.Fold(categorySearch);
        for (int category = 0; category < categoryRows.Count; category++)
        {
            if (folded.Length == 0 || categoryRows[category].Search.Contains(folded, StringComparison.Ordinal))
            {
                categoryTick[category] = true;
            }
        }

        TicksChanged();
    }

    private void TickShownBrands()
    {
        string folded = ImportText.Fold(brandSearch);
        for (int brand = 0; brand < brandRows.Count; brand++)
        {
            if (folded.Length == 0 || brandRows[brand].Search.Contains(folded, StringComparison.Ordinal))
            {
                brandTick[brand] = true;
            }
        }

        TicksChanged();
    }

    private void TicksChanged()
    {
        // Recounts before notifying, so the views read the new counts. ForgetNames and ResetCheck
        // run on every tick change.
        RefreshTicks();
        ForgetNames();
        ResetCheck();
        NotifyProducts();
        NotifyWizard();
    }

    /// <summary>
    /// Recounts the choice. A level with only some of its levels ticked shows as undecided.
    /// </summary>
    private void RefreshTicks()
    {
        excludedKnown = false;
        excludedCache = null;
        int categories = categoryRows.Count;
        // chosen is a prefix sum of the ticks. chosen[k] is the number of ticked rows before index
        // k.
        int[] chosen = new int[categories + 1];
        for (int i = 0; i < categories; i++)
        {
            chosen[i + 1] = chosen[i] + (categoryTick[i] ? 1 : 0);
        }

        for (int i = 0; i < categories; i++)
        {
            int count = familyIndex.End[i] - i;
            // For example, with ticks [T,F,T,T] the sums are [0,1,1,2,3]. A row 0 with End 3 then
            // has kept = 2 out of count = 3, so it shows as undecided (null).
            int kept = chosen[familyIndex.End[i]] - chosen[i];
            categoryRows[i].Show(kept == count ? true : kept == 0 ? false : null);
        }

        for (int i = 0; i < brandRows.Count; i++)
        {
            brandRows[i].Show(brandTick[i]);
        }

        // These counts feed the selection objects, which are told about the change when they
        // already exist.
        tickedCategories = categoryTick.Count(ticked => ticked);
        tickedBrands = brandTick.Count(ticked => ticked);
        categorySelection?.Changed();
        brandSelection?.Changed();

        chosenProducts = 0;
        chosenVariants = 0;
        leftProducts = 0;
        leftVariants = 0;
        // Every family adds its products and variants to either the chosen totals or the left-out
        // totals, so the two totals together cover the whole file.
        IReadOnlyList<ImportFamily> families = productsSummary?.Families ?? [];
        for (int i = 0; i < families.Count; i++)
        {
            ImportFamily family = families[i];
            if (IsChosen(i))
            {
                chosenProducts += family.Products;
                chosenVariants += family.Variants;
            }
            else
            {
                leftProducts += family.Products;
                leftVariants += family.Variants;
            }
        }
    }

    private bool IsChosen(int family)
    {
        int category = familyIndex.Category[family];
        int brand = familyIndex.Brand[family];
        // A negative category or brand index skips that test. A family with neither is always
        // chosen.
        return (category < 0 || categoryTick[category]) && (brand < 0 || brandTick[brand]);
    }

    /// <summary>
    /// The data lines of every family whose category or brand is left out.
    /// </summary>
    private HashSet<int>? ExcludedFromTicks()
    {
        ImportFileSummary? summary = productsSummary;
        if (summary is null)
        {
            return null;
        }

        // The set is only allocated once a family is left out. Lines shared between families are
        // merged by the set.
        HashSet<int>? excluded = null;
        for (int i = 0; i < summary.Families.Count; i++)
        {
            if (!IsChosen(i))
            {
                excluded ??= [];
                foreach (int row in summary.Families[i].Lines)
                {
                    excluded.Add(row);
                }
            }
        }

        return excluded;
    }
}

using TalroVia.Application.Catalog;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Labels;

public sealed partial class BarcodeLabelsPrintTabViewModel : LocalisedViewModel
{
    /// <summary>
    /// Applies a navigation intent: adds the right lines to the batch, switches the design to
    /// the promotion one, and shows a banner. Resolving the lines and promotion is the
    /// calling code's job.
    /// </summary>
    private void Apply(BarcodeLabelsIntent? intent, LabelRunPromotionLines? promotion, IReadOnlyList<LabelRunSourceLine>? devices)
    {
        if (intent is null)
        {
            return;
        }

        LabelRunSourceDocument? summary;
        switch (intent.Kind)
        {
            case BarcodeLabelsIntentKind.PrintProducts:
                // A non-null device list means the caller resolved devices for this intent, so the
                // product uids are ignored even when the list is empty.
                if (devices is not null)
                {
                    if (devices.Count > 0)
                    {
                        AddLines(devices, select: true, origin: LabelCopiesOrigin.Default);
                    }
                    else
                    {
                        Say(localiser.Text(BarcodeLabelsPrintStringKeys.DevicesEmpty));
                    }

                    return;
                }

                AddLines(ApplicationLines(intent.ProductUids), select: true);
                return;

            case BarcodeLabelsIntentKind.PrintGoodsReceived:
                if (intent.DocumentUid is not { } receivedUid)
                {
                    return;
                }

                // The lines are still added when no note matches the uid; the banner and messages
                // then use an empty number.
                summary = services.GoodsReceived().FirstOrDefault(s => s.Uid == receivedUid);
                AddDocument(summary!, services.LinesOfGoodsReceived(receivedUid), BannerKind.Goods);
                return;

            case BarcodeLabelsIntentKind.PrintCount:
                if (intent.DocumentUid is not { } countUid)
                {
                    return;
                }

                summary = services.Counts().FirstOrDefault(s => s.Uid == countUid);
                AddDocument(summary!, services.LinesOfCount(countUid), BannerKind.Count);
                return;

            case BarcodeLabelsIntentKind.PrintDevices:
                if (devices is not null && devices.Count > 0)
                {
                    AddLines(devices, select: true, origin: LabelCopiesOrigin.Default);
                }
                else
                {
                    Say(localiser.Text(BarcodeLabelsPrintStringKeys.DevicesEmpty));
                }

                return;

            case BarcodeLabelsIntentKind.PrintPromotion:
                if (promotion is not null)
                {
                    AddPromotion(promotion);
                }
                else
                {
                    Say(localiser.Text(BarcodeLabelsPrintStringKeys.PromotionGone));
                }

                return;
        }
    }

    private void AddPromotion(LabelRunPromotionLines promotion)
    {
        // The promotion design is chosen only when it is one of the offered choices; otherwise the
        // current design stays.
        var design = factory.Designs.PromotionDesign;
        if (design is not null && DesignChoices.FirstOrDefault(choice => choice.Uid == design.Uid) is { } promotionChoice)
        {
            SelectedDesign = promotionChoice;
        }

        var before = Rows.Count;
        // Similar barcodes are only picked when the sheet was empty before, so adding to an
        // existing batch keeps what is on it.
        AddLines(promotion.Lines, select: before == 0, origin: LabelCopiesOrigin.FromSource);
        // Checking the row count catches a promotion whose lines added no new row, which is
        // reported as empty and leaves the banner as it was.
        if (promotion.Lines.Count == 0 || Rows.Count == before)
        {
            Say(localiser.Text(BarcodeLabelsPrintStringKeys.SourceEmpty, Args(("source", promotion.Promotion.Name))));
            return;
        }

        // The promotion banner replaces any document banner, so the document is cleared.
        banner = BannerKind.Promotion;
        bannerDocument = null;
        bannerPromotion = promotion.Promotion;
        Notify(nameof(HasBanner));
        Notify(nameof(BannerNote));
        Say(localiser.Plural(BarcodeLabelsPrintStringKeys.SourceAdded, promotion.Lines.Count,
            Args(("count", formatter.Count(promotion.Lines.Count)), ("source", promotion.Promotion.Name))));
        UpdateTexts();
    }

    private static IReadOnlyList<LabelRunSourceLine> ApplicationLines(IReadOnlyList<Guid> products) =>
        products.Distinct().Select(uid => new LabelRunSourceLine(uid, 1)).ToList();
    /// <summary>
    /// Looks the search text up and adds the match straight away when there is one, or holds
    /// the matches to pick from when there are several.
    /// </summary>
    public async System.Threading.Tasks.Task SearchAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var text = searchText.Trim();
        // Old matches are cleared before an empty search returns, so clearing the text also hides
        // the list.
        Matches.Clear();
        Notify(nameof(ShowsMatches));
        if (text.Length == 0)
        {
            return;
        }

        var found = await services.FindProducts(text, cancellationToken);
        if (found.Count == 0)
        {
            SetStatus(localiser.Text(BarcodeLabelsPrintStringKeys.SearchNone, Args(("text", text))));
            return;
        }

        // A single hit is added at once through the same path as a picked match, including the
        // device, variant and stock rules.
        if (found.Count == 1)
        {
            await AddMatchAsync(found[0]);
            return;
        }

        foreach (var match in found)
        {
            Matches.Add(new BarcodeLabelsMatchRow(match,
                localiser.Text(BarcodeLabelsPrintStringKeys.SearchMatchName, Args(("name", match.Name)))));
        }

        SetStatus(localiser.Plural(BarcodeLabelsPrintStringKeys.SearchPick, found.Count,
            Args(("count", formatter.Count(found.Count)))));
        Notify(nameof(ShowsMatches));
    }

    /// <summary>Adds one matched product to the batch and closes the match list.</summary>
    public void AddMatch(LabelRunProductMatch match)
    {
        ArgumentNullException.ThrowIfNull(match);
        var row = AddLines([new LabelRunSourceLine(match.ProductUid, 1, PackUid: match.PackUid)], select: true);
        Matches.Clear();
        SearchText = string.Empty;
        Notify(nameof(ShowsMatches));
        if (row is not null)
        {
            Say(localiser.Text(BarcodeLabelsPrintStringKeys.SearchAdded, Args(("name", row.Name))));
        }
    }

    /// <summary>
    /// Adds one matched product to the batch. A product seen without a pack is opened onto
    /// its devices instead, so a device can be picked and printed on its own. A product
    /// with variants is opened onto its variants — one label per variant. When stock copies
    /// are switched on the copies come from the stock held, not from their default.
    /// </summary>
    public async System.Threading.Tasks.Task AddMatchAsync(LabelRunProductMatch match)
    {
        ArgumentNullException.ThrowIfNull(match);
        // The device choice opens only when no dialog is already showing and a device lookup is
        // provided; a null answer from the lookup falls through to the normal add.
        if (match.PackUid == Guid.Empty && !IsAnyDialogOpen && services.DevicesOf is { } choicesOf
            && await Task.Run(() => choicesOf(match.ProductUid)) is { } choices)
        {
            Matches.Clear();
            SearchText = string.Empty;
            Notify(nameof(ShowsMatches));
            OpenDeviceChoice(choices);
            return;
        }

        // An empty variant list still takes this path and reports the product as empty rather than
        // adding the product itself.
        if (match.PackUid == Guid.Empty && match.VariantUids is { } variants)
        {
            await AddFamilyAsync(match, variants);
            return;
        }
        var copies = 1;
        var noStock = false;
        var takesStockCopies = false;
        // Stock copies are only taken for a product seen without a pack that is not already on the
        // sheet as a plain line, so the same stock is not counted twice.
        if (useStockAsCopies && stockSource is { } stock && match.PackUid == Guid.Empty
            && !Rows.Any(row => row.ProductUid == match.ProductUid
                && row.PackUid == Guid.Empty && row.BatchUid == Guid.Empty))
        {
            var held = await Task.Run(() => stock.CopiesFor([match.ProductUid]));
            var heldCopies = held.TryGetValue(match.ProductUid, out var found) ? found : 0;
            noStock = heldCopies <= 0;
            takesStockCopies = !noStock;
            // A stock of zero or less still yields one copy, so the line is added and the user is
            // warned instead of getting a line with no copies.
            copies = Math.Max(1, heldCopies);
        }

        var row = AddLines([new LabelRunSourceLine(match.ProductUid, copies, PackUid: match.PackUid)],
            select: true,
            origin: takesStockCopies ? LabelCopiesOrigin.FromStock : LabelCopiesOrigin.Default);
        Matches.Clear();
        SearchText = string.Empty;
        Notify(nameof(ShowsMatches));
        if (row is not null)
        {
            Say(noStock && stockSource is not null
                ? localiser.Text(BarcodeLabelsPrintStringKeys.StockZero, Args(("name", row.Name), ("location", stockSource.LocationName)))
                : localiser.Text(BarcodeLabelsPrintStringKeys.SearchAdded, Args(("name", row.Name))),
                noStock);
        }
    }

    /// <summary>
    /// Adds a product picked in the search box, at the pack its scanned barcode named; a
    /// family pick is added as its variants.
    /// </summary>
    public Task AddPickAsync(ProductPick pick)
    {
        ArgumentNullException.ThrowIfNull(pick);
        Guid pack = scannedPacks.TryGetValue(pick.Uid, out Guid scanned) ? scanned : Guid.Empty;
        return AddMatchAsync(new LabelRunProductMatch(pick.Uid, pick.Name, pick.MatchTier == SearchMatchTier.Exact, pack)
        {
            VariantUids = pick.Variants is { Count: > 0 } variants ? [.. variants.Select(variant => variant.Uid)] : null!,
        });
    }

    /// <summary>
    /// Adds every variant of a matched product — one line per variant, each of them
    /// picking a similar device's barcode. A product with no variants says so and adds
    /// nothing.
    /// </summary>
    private async Task AddFamilyAsync(LabelRunProductMatch match, IReadOnlyList<Guid> variants)
    {
        Matches.Clear();
        SearchText = string.Empty;
        Notify(nameof(ShowsMatches));
        if (variants.Count == 0)
        {
            Say(localiser.Text(BarcodeLabelsPrintStringKeys.SourceEmpty, Args(("source", match.Name))));
            return;
        }

        var stock = useStockAsCopies ? stockSource : null;
        var held = stock is null
            ? new Dictionary<Guid, int>()
            : await Task.Run(() => stock.CopiesFor(variants));


        // A variant already on the sheet with no pack is added with one copy, not with the
        // stock held, so it does not take the stock's count over again.
        var listed = Rows.Where(row => row.PackUid == Guid.Empty && row.BatchUid == Guid.Empty)
            .Select(row => row.ProductUid).ToHashSet();
        // An empty answer from the stock means no variant has stock held; every variant is then
        // added with one copy instead of being filtered out.
        var noStock = stock is not null && held.Count == 0;
        var lines = variants
            .Where(uid => stock is null || noStock || held.ContainsKey(uid))
            .Select(uid => new LabelRunSourceLine(uid,
                stock is null || noStock || listed.Contains(uid) ? 1 : Math.Max(1, held[uid])))
            .ToList();

        AddLines(lines, select: true,
            origin: stock is null || noStock ? LabelCopiesOrigin.Default : LabelCopiesOrigin.FromStock);
        if (noStock && stock is not null)
        {
            Say(localiser.Text(BarcodeLabelsPrintStringKeys.StockZero,
                Args(("name", match.Name), ("location", stock.LocationName))), true);
            return;
        }

        Say(localiser.Plural(BarcodeLabelsPrintStringKeys.SourceAdded, lines.Count,
            Args(("count", formatter.Count(lines.Count)), ("source", match.Name))));
    }

    /// <summary>
    /// Adds the stock lines of the chosen category and supplier, with the copies the stock
    /// held there.
    /// </summary>
    public async Task AddStockAsync(Guid categoryUid, Guid supplierUid)
    {
        if (stockSource is not { } source)
        {
            return;
        }

        var stock = await Task.Run(() => source.LinesOfStock(categoryUid, supplierUid));
        var lines = stock.Lines;
        var sourceName = StockSourceText;
        var pickSimilar = Rows.Count == 0;
        // Stock lines keep the copies given by the source, and similar barcodes are picked only
        // for an empty sheet.
        AddLines(lines, pickSimilar, LabelCopiesOrigin.FromSource);
        Say(lines.Count is 0 ? localiser.Text(BarcodeLabelsPrintStringKeys.SourceEmpty, Args(("source", sourceName)))
            : localiser.Plural(BarcodeLabelsPrintStringKeys.SourceAdded, lines.Count,
                Args(("count", formatter.Count(lines.Count)), ("source", sourceName))));
        Notify(nameof(SelectedStockCategory));
        Notify(nameof(SelectedStockSupplier));
    }

    /// <summary>
    /// Turns stock copies on or off for the lines now on the sheet — each line gets what the
    /// stock holds, or goes back to the copies it had before. Off answers at once; on waits
    /// for the stock. A late answer never applies to a run the switch has moved on from.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyStockSwitchAsync(bool on)
    {
        // The version is bumped before either branch, so a stock lookup still running from an
        // earlier switch sees a newer number and drops its answer.
        var version = ++stockFillVersion;
        if (!on)
        {
            // Switching off needs no stock lookup, so the old copies come back at once.
            PutStockCopiesBack();
            return;
        }

        if (stockSource is not { } source)
        {
            return;
        }

        // The lines taking the stock's copies, and their products once apiece.
        var asked = Rows.Where(row => row.TakesStockCopies).ToArray();
        if (asked.Length == 0)
        {
            return;
        }

        // Each product is asked once even when several rows share it; every such row then gets the
        // same count.
        var uids = asked.Select(row => row.ProductUid).Distinct().ToArray();
        var held = await Task.Run(() => source.CopiesFor(uids));
        // Both checks are needed: the version catches a later switch or refill, and the flag
        // catches the switch having been turned off while the lookup ran.
        if (version != stockFillVersion || !useStockAsCopies)
        {
            return;
        }

        // Which of them are still on the sheet.
        var onTheSheet = new HashSet<BarcodeLabelsPrintRow>();
        foreach (var row in Rows)
        {
            onTheSheet.Add(row);
        }

        var filled = 0;
        var noStock = 0;
        foreach (var row in asked)
        {
            // A row removed while the stock was being read, or one no longer taking stock copies,
            // is left alone even though it was asked about.
            if (!onTheSheet.Contains(row) || !row.TakesStockCopies)
            {
                continue;
            }

            // A product missing from the answer counts the same as one with zero or fewer held;
            // such a row keeps its copies and is only counted for the warning.
            if (held.TryGetValue(row.ProductUid, out var copies) && copies > 0)
            {
                row.ApplyStockCopies(copies, LabelCopiesOrigin.FromStock);
                row.CopiesText = formatter.Count(row.Copies);
                row.RaiseAll();
                filled++;
            }
            else
            {
                noStock++;
            }
        }

        if (filled > 0)
        {
            UpdateTexts();
            ScheduleRefresh();
            Say(localiser.Plural(BarcodeLabelsPrintStringKeys.StockFilled, filled,
                Args(("count", formatter.Count(filled)), ("location", source.LocationName))));
        }

        if (noStock > 0)
        {
            Say(localiser.Plural(BarcodeLabelsPrintStringKeys.StockFilledNone, noStock,
                Args(("count", formatter.Count(noStock)), ("location", source.LocationName))), true);
        }
    }

    /// <summary>
    /// Gives back the copies lines had before the stock filled them — switching the stock
    /// off must not keep the count the stock chose.
    /// </summary>
    private void PutStockCopiesBack()
    {
        var changed = false;
        foreach (var row in Rows)
        {
            if (row.CopiesOrigin == LabelCopiesOrigin.FromStock)
            {
                // Only rows whose copies came from stock are restored; copies from a source or
                // default are left as they are.
                row.RestoreCopiesBeforeStock();
                row.CopiesText = formatter.Count(row.Copies);
                row.RaiseAll();
                changed = true;
            }
        }

        if (changed)
        {
            UpdateTexts();
            ScheduleRefresh();
        }
    }

    /// <summary>Drops the matches being picked between when the search box is cleared.</summary>
    public void DismissMatches()
    {
        Matches.Clear();
        Notify(nameof(ShowsMatches));
        SetStatus(string.Empty);
    }

    /// <summary>Adds a goods-received note's lines to the batch and shows a banner for it.</summary>
    public void AddGoodsReceived(BarcodeLabelsDocumentRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        AddDocument(row.Document, services.LinesOfGoodsReceived(row.Document.Uid), BannerKind.Goods);
    }

    /// <summary>Adds an inventory count's lines to the batch and shows a banner for it.</summary>
    public void AddCount(BarcodeLabelsDocumentRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        AddDocument(row.Document, services.LinesOfCount(row.Document.Uid), BannerKind.Count);
    }

    private void AddDocument(LabelRunSourceDocument? document, IReadOnlyList<LabelRunSourceLine> lines, BannerKind kind)
    {
        var label = document?.Number ?? string.Empty;
        var before = Rows.Count;
        AddLines(lines, select: before == 0, origin: LabelCopiesOrigin.FromSource);
        // A document whose lines were all merged into rows already present still counts as added,
        // so only lines with no matching row on the sheet report it as empty.
        if (lines.Count == 0 || (Rows.Count == before && !lines.Any(line => Rows.Any(row => row.ProductUid == line.ProductUid))))
        {
            Say(localiser.Text(BarcodeLabelsPrintStringKeys.SourceEmpty, Args(("source", label))));
            return;
        }

        banner = kind;
        bannerDocument = document;
        Notify(nameof(HasBanner));
        Say(localiser.Plural(BarcodeLabelsPrintStringKeys.SourceAdded, lines.Count,
            Args(("count", formatter.Count(lines.Count)), ("source", label))));
        UpdateTexts();
        // Lines from a document come in with their source's copies; with stock copies switched on,
        // a refill runs for the rows taking stock copies and is kept in stockFill.
        if (useStockAsCopies && stockSource is not null)
        {
            stockFill = ApplyStockSwitchAsync(on: true);
        }
    }

    private void AddFromChoice(BarcodeLabelsSourceChoice choice, bool isCategory)
    {
        // Category and supplier lines are asked for with one copy each.
        var lines = isCategory
            ? services.LinesOfCategory(choice.Uid, 1)
            : services.LinesOfSupplier(choice.Uid, 1);
        var before = Rows.Count;
        AddLines(lines, select: before == 0);
        Say(lines.Count is 0
            ? localiser.Text(BarcodeLabelsPrintStringKeys.SourceEmpty, Args(("source", choice.Name)))
            : localiser.Plural(BarcodeLabelsPrintStringKeys.SourceAdded, lines.Count,
                Args(("count", formatter.Count(lines.Count)), ("source", choice.Name))));

        // The flag is held while the selections are cleared so their setters can tell this reset
        // from a user choice; change notifications go out only after it is lowered.
        settingSourceChoice = true;
        selectedCategory = null!;
        selectedSupplier = null!;
        settingSourceChoice = false;
        Notify(nameof(SelectedCategory));
        Notify(nameof(SelectedSupplier));
    }
}

using TalroVia.Application.Printing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>Prints barcode labels: a table of what to print and a live label.</summary>
public sealed partial class BarcodeLabelsPrintTabViewModel : LocalisedViewModel
{
    private BarcodeLabelsPrintRow AddLines(IReadOnlyList<LabelRunSourceLine> lines, bool select, LabelCopiesOrigin origin = LabelCopiesOrigin.Default)
    {
        BarcodeLabelsPrintRow? added = null;
        bool devicesSoldAsProducts = false;
        // Every incoming product is fetched once, before the loop.
        factory.Prefetch(lines.Select(line => line.ProductUid));

        foreach (LabelRunSourceLine line in lines)
        {
            // A line whose product, batch, pack, serial and promotion already have a row just lifts its count.
            BarcodeLabelsPrintRow? existing = Rows.FirstOrDefault(row => row.ProductUid == line.ProductUid
                && row.BatchUid == line.BatchUid && row.PackUid == line.PackUid
                && row.Device?.SerialUid == line.Device?.SerialUid
                && row.Promotion?.Uid == line.Promotion?.Uid);
            if (existing is not null)
            {
                // The existing count grows by the incoming count, with zero or negative counts
                // counting as one, so adding a duplicate never leaves a row unchanged.
                existing.SetCopiesQuietly(existing.Copies + Math.Max(1, line.Copies));
                existing.CopiesText = formatter.Count(existing.Copies);
                existing.RaiseAll();
                // The row to select is the first row this call touched, whether it was raised or
                // newly added, not the last.
                added ??= existing;
                continue;
            }

            Product? product = services.FindProduct(line.ProductUid);
            if (product is null || product.State != ProductState.Active)
                continue;
            // A serial-tracked product needs a device to label; without one the line is skipped and we say so.
            if (product.SerialTracked && line.Device is null)
            {
                devicesSoldAsProducts = true;
                continue;
            }
            Batch? batch = line.BatchUid == Guid.Empty ? null : services.FindBatch(line.BatchUid);
            LabelLevel? level = line.PackUid == Guid.Empty ? null : factory.ResolveLevel(product, line.PackUid);
            // Copies are floored at one here as well, so a fresh row never starts at zero.
            DesignedLabelRequest? request = factory.Create(product, batch, Math.Max(1, line.Copies), level, line.Promotion, line.Device, WeighedInputOf(null));
            // When the factory cannot build a label the line is dropped without a message; only
            // the serial-tracked case is reported.
            if (request is not { } built)
                continue;
            BarcodeLabelsPrintRow row = NewRow(product, built, batch, line.Promotion, line.Device, origin);
            Rows.Add(row);
            added ??= row;
        }

        if (devicesSoldAsProducts)
            Say(localiser.Text(BarcodeLabelsPrintStringKeys.DevicesAsProducts), true);

        // Selection moves only when the caller asks for it or nothing is selected yet. Select
        // already updates the texts and schedules a refresh, so the else branch repeats that work
        // only when the selection stays put.
        if (added is not null && (select || selectedRow is null))
            Select(added, 1);
        else
        {
            UpdateTexts();
            ScheduleRefresh();
        }
        return added;
    }

    /// <summary>One product, at one batch, in the current form: every choice a label has, and the label.</summary>
    private BarcodeLabelsPrintRow NewRow(Product product, DesignedLabelRequest request, Batch? batch, LinePromotion? promotion = null, LabelDevice? device = null, LabelCopiesOrigin origin = LabelCopiesOrigin.Default)
    {
        List<BarcodeLabelsBatchChoice> batches = [];
        BarcodeLabelsBatchChoice? chosenBatch = null;
        // Not batch-tracked and no batch given → no batch choices.
        if (product.BatchTracked || batch is not null)
        {
            // The "none" entry uses Guid.Empty, the same value a row without a batch holds, so a
            // row with no batch still matches a choice.
            batches.Add(new BarcodeLabelsBatchChoice(Guid.Empty, localiser.Text(BarcodeLabelsPrintStringKeys.BatchNone)));
            foreach (Batch candidate in services.BatchesOf(product.Uid))
                batches.Add(new BarcodeLabelsBatchChoice(candidate.Uid, candidate.BatchNo));

            Guid wanted = batch?.Uid ?? Guid.Empty;
            // A given batch that the product's batch list does not include is appended, so the
            // lookup below always finds the wanted batch.
            if (wanted != Guid.Empty && batches.All(choice => choice.Uid != wanted))
                batches.Add(new BarcodeLabelsBatchChoice(wanted, batch!.BatchNo));
            // First cannot throw: wanted is either Guid.Empty, which was added first, or a batch
            // that is now in the list.
            chosenBatch = batches.First(choice => choice.Uid == wanted);
        }

        // A long name is swapped for the receipt name only when one exists; an empty receipt name
        // keeps the full name.
        string productName = product.Name.Length > ShortNameAbove && product.ReceiptName.Length > 0
            ? product.ReceiptName : product.Name;
        (IReadOnlyList<BarcodeLabelsLevelChoice> levels, BarcodeLabelsLevelChoice bestLevel) = LevelChoicesOf(product, request.Subject.Level);
        BarcodeLabelsPrintRow row = new(product.Uid, productName, request.Subject.VariantWords,
            request.Subject.Barcode, PriceText(product, request.Subject.Level, device, request.Subject.Weighed), request.Copies, request,
            batches, chosenBatch, levels, bestLevel, promotion, device, origin);
        row.WeightRule = WeightRule;
        // This handler is removed again in Remove and Clear; a row dropped any other way would
        // keep calling back.
        row.Changed += OnRowChanged;
        WordRow(row);
        return row;
    }

    /// <summary>A row changed: rebuild its label when its batch, pack or weight moved, then repaint.</summary>
    private void OnRowChanged(object? sender, EventArgs e)
    {
        if (sender is not BarcodeLabelsPrintRow row)
            return;
        row.CopiesText = formatter.Count(row.Copies);
        // Guid.Empty stands for the base unit on both sides, so a row with no pack matches a label
        // with no level.
        bool levelChanged = row.PackUid != (row.Request.Subject.Level?.PackUid ?? Guid.Empty);
        // A weighed line's price is what the scale read, so a different weight is a new label.
        bool weightChanged = row.IsWeighed && WeighedInputOf(row).NetWeightKg != (row.Request.Subject.Weighed?.NetWeightKg ?? 0m);
        // The label is rebuilt only when the batch, pack or weight differs from the one it was
        // built with; a count change alone just rewords the row.
        if (row.BatchUid != (row.Request.Subject.Batch?.Uid ?? Guid.Empty) || levelChanged || weightChanged)
        {
            Product? product = services.FindProduct(row.ProductUid);
            if (product is not null)
            {
                Batch? batch = row.BatchUid == Guid.Empty ? null : services.FindBatch(row.BatchUid);
                // If the factory returns nothing, the row keeps its previous request and price.
                if (factory.Create(product, batch, row.Copies, row.Level, row.Promotion, row.Device,
                        WeighedInputOf(row)) is { } built)
                {
                    row.Request = built;
                    ShowLevels(row, product);    // the price the pack carries is the price of this label
                }
            }
        }
        // A new pack drops the SKU-as-barcode choice.
        if (levelChanged)
            row.SkuAsBarcode = false;
        WordRow(row);
        row.RaiseAll();
        UpdateTexts();
        ScheduleRefresh();
    }

    /// <summary>Take one row off the list.</summary>
    public void Remove(BarcodeLabelsPrintRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        int at = Rows.IndexOf(row);
        if (at < 0)
            return;
        row.Changed -= OnRowChanged;
        Rows.RemoveAt(at);
        // Removing the selection selects the row that took its place.
        if (ReferenceEquals(selectedRow, row))
        {
            // Clearing the field first keeps Select from unmarking a row that is already off the
            // list.
            selectedRow = null;
            // The row that slid into the removed index is chosen; when the last row went, Math.Min
            // falls back to the new last row.
            Select(Rows.Count == 0 ? null : Rows[Math.Min(at, Rows.Count - 1)], 1);
        }
        else
            ScheduleRefresh();
        UpdateTexts();
    }

    /// <summary>Remove the selected row.</summary>
    public void RemoveSelected()
    {
        if (selectedRow is { } row)
            Remove(row);
    }

    /// <summary>End the run: close any dialog, empty the list and put every setting back to its start.</summary>
    public void EndRun()
    {
        if (dialog != BarcodeLabelsDialog.None)
            SetDialog(BarcodeLabelsDialog.None);
        sendingSheet = false;
        sheetTestSheet = false;
        lastWasTest = false;
        // Clear runs before the settings reset, so its refresh sees an empty list.
        Clear();
        paper = BarcodeLabelsPaper.Plain;
        cut = LabelCutStyle.Ruler;
        nudgeAcross = NudgeText(0m);
        nudgeDown = NudgeText(0m);
        setAllText = "1";
        copyIndex = 1;
        pageIndex = 0;
        chosenDesignUid = null;
        selectedDesign = null;
        selectedCategory = null;
        selectedSupplier = null;
        // The "a4-21" stock is preferred, with the first pack as a fallback; packs must not be
        // empty.
        selectedPack = packs.FirstOrDefault(choice => choice.Stock.Code == "a4-21") ?? packs[0];
        // With no printer the run defaults to sheets.
        output = printer.HasPrinter ? BarcodeLabelsOutput.Roll : BarcodeLabelsOutput.Sheet;
        // Design and pack lists depend on the factory and are rebuilt only after setup.
        if (bootstrapped)
        {
            RebuildDesignChoices();
            factory = services.NewFactory(chosenDesignUid);
            RebuildPackChoices();
            startLabel = StartLabelOf(selectedPack.Stock.Code);
        }
        Notify(string.Empty);
    }

    /// <summary>Forget every row the guide holds.</summary>
    public void Clear()
    {
        foreach (BarcodeLabelsPrintRow row in Rows)
            row.Changed -= OnRowChanged;
        // A stock fill arriving after its rows have gone touches nothing.
        stockFillVersion++;
        Rows.Clear();
        selectedRow = null;
        banner = BannerKind.None;
        bannerDocument = null;
        bannerPromotion = null;
        Matches.Clear();
        SearchText = string.Empty;
        SetStatus(string.Empty);
        Notify(nameof(HasBanner));
        Notify(nameof(BannerNote));
        Notify(nameof(ShowsMatches));
        Notify(nameof(SelectedRow));
        pageIndex = 0;
        UpdateTexts();
        ScheduleRefresh();
    }

    // ─── Setting the whole list, and stepping through it ───────────────────
    /// <summary>Set every label's count to the Set-all text.</summary>
    public bool SetAll()
    {
        // Every non-digit is dropped, so "1 2" reads as 12 and "-3" as 3; a number too large for
        // int fails the parse and nothing changes.
        string digits = new(setAllText.Where(char.IsAsciiDigit).ToArray());
        if (!int.TryParse(digits, out int every) || every < 1 || Rows.Count == 0)
        {
            SetStatus(InputMessages.Text(localiser, SetAllRule.Validate(setAllText)) ?? string.Empty);
            return false;
        }
        SetStatus(string.Empty);
        foreach (BarcodeLabelsPrintRow row in Rows)
        {
            row.SetCopiesQuietly(every);
            row.CopiesText = formatter.Count(row.Copies);
            row.RaiseAll();
        }
        // Counts may have shrunk below the shown copy, so the preview returns to the first copy.
        copyIndex = 1;
        UpdateTexts();
        ScheduleRefresh();
        return true;
    }

    /// <summary>Increase buttons on both kinds of control.</summary>
    public static void Increase(BarcodeLabelsPrintRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        row.Copies++;
    }

    /// <summary>Decrease buttons on both kinds of control.</summary>
    public static void Decrease(BarcodeLabelsPrintRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        row.Copies--;
    }

    /// <summary>Use this row's article number as its barcode.</summary>
    public void UseSku(BarcodeLabelsPrintRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (!row.CanUseSku)
            return;
        row.SkuAsBarcode = true;
        WordRow(row);
        ScheduleRefresh(TimeSpan.Zero);     // a click repaints now
    }

    /// <summary>Select a row's copy; `copy` clamps to the row's own copies.</summary>
    public void Select(BarcodeLabelsPrintRow? row, int copy)
    {
        if (selectedRow is not null)
            selectedRow.IsSelected = false;
        selectedRow = row;
        // The upper bound is floored at one because Math.Clamp throws when min exceeds max, which
        // a row with zero copies would cause.
        copyIndex = row is null ? 1 : Math.Clamp(copy, 1, Math.Max(1, row.Copies));
        if (row is not null)
            row.IsSelected = true;
        Notify(nameof(SelectedRow));
        UpdateTexts();
        ScheduleRefresh();
    }

    /// <summary>Move the selection to the previous/next row.</summary>
    public void MoveSelection(int delta)
    {
        if (Rows.Count == 0)
            return;
        // With nothing selected the index is -1, so a forward step selects the first row and a
        // backward step clamps to it.
        int at = selectedRow is null ? -1 : Rows.IndexOf(selectedRow);
        Select(Rows[Math.Clamp(at + delta, 0, Rows.Count - 1)], 1);
    }

    /// <summary>
    /// One printed label forward or back, walking through every copy of every row — so there are as
    /// many stops as copies asked for. A row whose label does not fit is stepped over as a whole.
    /// </summary>
    public void Step(int delta)
    {
        if (selectedRow is null || Rows.Count == 0)
            return;
        // A row whose label does not fit has no copies to walk, so the step moves a whole row.
        if (!selectedRow.Fits)
        {
            MoveSelection(delta);
            return;
        }
        int copy = copyIndex + delta;
        if (copy >= 1 && copy <= selectedRow.Copies)
        {
            copyIndex = copy;
            UpdateTexts();
            ScheduleRefresh();
            return;
        }
        // Rows that do not fit are passed over; if none fits in that direction the selection stays
        // where it is.
        for (int at = Rows.IndexOf(selectedRow) + delta; at >= 0 && at < Rows.Count; at += delta)
        {
            BarcodeLabelsPrintRow row = Rows[at];
            if (row.Fits)
            {
                // Going backwards lands on the row's last copy, so stepping reads the copies in
                // reverse order.
                Select(row, delta > 0 ? 1 : row.Copies);
                return;
            }
        }
    }

    /// <summary>Whether <see cref="Step"/> would go anywhere.</summary>
    public bool CanStepBack => selectedRow is null ? false
        : selectedRow.Fits ? PreviewNumber > 1 : Rows.IndexOf(selectedRow) > 0;

    /// <summary>Whether <see cref="Step"/> would go anywhere.</summary>
    public bool CanStepForward => selectedRow is null ? false
        : selectedRow.Fits ? PreviewNumber < PreviewTotal : Rows.IndexOf(selectedRow) < Rows.Count - 1;

    /// <summary>The paper changed: rebuild the designs, packs and labels.</summary>
    private void OnPaperChanged()
    {
        // Article-number barcodes are reset because the new paper may not allow them.
        foreach (BarcodeLabelsPrintRow row in Rows)
            row.SkuAsBarcode = false;
        // Designs are rebuilt first because a pack design can change the selected pack before the
        // pack list and labels are rebuilt.
        RebuildDesignChoices();
        RebuildPackChoices();
        RebuildRequests();
        // The page count may change with the paper, so paging starts again from the first page.
        pageIndex = 0;
        Notify(nameof(OutputIndex));
        Notify(nameof(IsRoll));
        Notify(nameof(IsSheet));
        Notify(nameof(IsPreCut));
        Notify(nameof(IsPlain));
        Notify(nameof(PaperIndex));
        Notify(nameof(SelectedPack));
        Notify(nameof(StartLabel));
        UpdateTexts();
        ScheduleRefresh();
    }

    /// <summary>The design changed: a fresh factory, the design's pack, and every label rebuilt.</summary>
    private void OnDesignChanged()
    {
        foreach (BarcodeLabelsPrintRow row in Rows)
            row.SkuAsBarcode = false;
        factory = services.NewFactory(chosenDesignUid);
        // A pack design carries its own stock; when that stock is in the list it becomes the
        // selected pack and sets the start label.
        if (selectedDesign?.Design is { IsPack: true, Stock: { } stock }
            && packs.FirstOrDefault(choice => choice.Stock.Code == stock.Code) is { } chosen)
        {
            selectedPack = chosen;
            startLabel = StartLabelOf(chosen.Stock.Code);
        }
        RebuildRequests();
        RebuildPackChoices();
        Notify(nameof(SelectedDesign));
        Notify(nameof(CanEditDesign));
        Notify(nameof(SelectedPack));
        Notify(nameof(StartLabel));
        UpdateTexts();
        ScheduleRefresh();
    }

    /// <summary>Rebuild every row's label with a fresh factory for the chosen design.</summary>
    private void RebuildRequests()
    {
        if (!bootstrapped)     // not set up yet
            return;
        // Each rebuild uses a new factory for the chosen design, so labels never mix designs.
        factory = services.NewFactory(chosenDesignUid);
        factory.Prefetch(Rows.Select(row => row.ProductUid));     // one read for every row's product
        foreach (BarcodeLabelsPrintRow row in Rows)
            if (services.FindProduct(row.ProductUid) is { } product)
            {
                Batch? batch = row.BatchUid == Guid.Empty ? null : services.FindBatch(row.BatchUid);
                if (factory.Create(product, batch, row.Copies, row.Level, row.Promotion, row.Device,
                        WeighedInputOf(row)) is { } built)
                {
                    row.Request = built;
                    ShowLevels(row, product);
                }
            }
        Notify(nameof(ShowsWeighedControls));
    }

    /// <summary>The weighed price, the sales price of the selected packaging level, the device's price, or the shelf price.</summary>
    private string PriceText(Product product, LabelLevel? level, LabelDevice? device = null, WeighedLabel? weighed = null)
    {
        // Precedence is weighed price, then the level's sell price, then the device price, then
        // the retail price; a level with no sell price does not fall back to the later ones.
        Money? price = weighed is not null ? weighed.Price : level is not null ? level.SellPrice : device?.Price ?? product.RetailPrice;
        // No price, or a zero one, prints blank rather than "0.00".
        return price is not { } value || value.IsZero ? string.Empty : formatter.Amount(value);
    }

    // ─── Packaging levels ────────────────────────────────────────────────
    /// <summary>Join a level's choices to the row: the levels the product has, and the level its shown price came from.</summary>
    private void ShowLevels(BarcodeLabelsPrintRow row, Product product)
    {
        (IReadOnlyList<BarcodeLabelsLevelChoice> levels, BarcodeLabelsLevelChoice bestLevel) = LevelChoicesOf(product, row.Request.Subject.Level);
        row.ShowLevels(row.Request.Subject.Barcode,
            PriceText(product, row.Request.Subject.Level, row.Device, row.Request.Subject.Weighed), levels, bestLevel);
    }

    /// <summary>Every level the product has (the base unit first), joined with the level kept on the label; empty when there is nothing to choose from.</summary>
    private (IReadOnlyList<BarcodeLabelsLevelChoice> Levels, BarcodeLabelsLevelChoice? Best) LevelChoicesOf(Product product, LabelLevel? held)
    {
        IReadOnlyList<LabelLevel> levels = factory.LevelsOf(product);
        if (levels.Count == 0 && held is null)
            return (Array.Empty<BarcodeLabelsLevelChoice>(), null);

        // The base unit is always the first choice, with Guid.Empty as its pack, no reason and
        // printing allowed.
        List<BarcodeLabelsLevelChoice> choices = [new BarcodeLabelsLevelChoice(Guid.Empty, product.UnitCode, string.Empty, true, null)];
        choices.AddRange(levels.Select(level => LevelChoiceOf(product, level)));
        BarcodeLabelsLevelChoice best = choices[0];
        if (held is not null)
        {
            // The level kept on the label stays a choice even when the product no longer lists it.
            best = choices.FirstOrDefault(choice => choice.PackUid == held.PackUid) ?? LevelChoiceOf(product, held);
            if (!choices.Contains(best))
                choices.Add(best);
        }
        return (choices, best);
    }

    /// <summary>One packaging level as a choice, with the reason it cannot print, if any.</summary>
    private BarcodeLabelsLevelChoice LevelChoiceOf(Product product, LabelLevel level)
    {
        // A level with no unit code is shown as an unknown pack rather than with an empty unit.
        string packed = level.UnitCode.Length == 0
            ? T(BarcodeLabelsLevelStringKeys.UnknownPack)
            : localiser.Text(BarcodeLabelsLevelStringKeys.Option, Args(("unit", level.UnitCode), ("count", formatter.Count(level.Factor)), ("base", product.UnitCode)));
        return new BarcodeLabelsLevelChoice(level.PackUid, packed,
            LevelReason(level.Problem), level.CanPrint, level);
    }

    /// <summary>
    /// Problems without a matching text give no reason.
    /// </summary>
    private string LevelReason(LabelLevelProblem problem) => problem switch
    {
        LabelLevelProblem.Withdrawn => T(BarcodeLabelsLevelStringKeys.Withdrawn),
        LabelLevelProblem.NotSold => T(BarcodeLabelsLevelStringKeys.NotSold),
        LabelLevelProblem.NoPrice => T(BarcodeLabelsLevelStringKeys.NoPrice),
        LabelLevelProblem.NoBarcode => T(BarcodeLabelsLevelStringKeys.NoBarcode),
        _ => string.Empty,
    };

    // ─── Designs ──────────────────────────────────────────────────────────
    /// <summary>The designs offered: on a roll only those that are not packs, on plain sheets no older templates.</summary>
    private void RebuildDesignChoices()
    {
        if (!bootstrapped)     // not set up yet
            return;
        // Rolls never offer pack designs; sheets hide older templates only on plain paper.
        IEnumerable<LabelRunDesign> offered = factory.Designs.Available.Where(design =>
            output == BarcodeLabelsOutput.Roll ? !design.IsPack
                : paper != BarcodeLabelsPaper.Plain || !design.IsOlderTemplate);
        DesignChoices.Clear();
        foreach (LabelRunDesign design in offered)
            DesignChoices.Add(ChoiceOf(design));

        // Fallback order is the chosen design, then the factory default, then the first offered;
        // with no designs the choice is null.
        selectedDesign = DesignChoices.FirstOrDefault(choice => choice.Uid == chosenDesignUid)
            ?? DesignChoices.FirstOrDefault(choice => choice.Uid == factory.Designs.Default?.Uid)
            ?? DesignChoices.FirstOrDefault();
        // A pack design brings its own stock along.
        if (selectedDesign?.Design is { IsPack: true, Stock: { } stock }
            && packs.FirstOrDefault(choice => choice.Stock.Code == stock.Code) is { } chosen)
        {
            selectedPack = chosen;
            startLabel = StartLabelOf(chosen.Stock.Code);
        }
        // The chosen id follows whatever was picked, so a design hidden by the new paper is
        // replaced by the fallback.
        chosenDesignUid = selectedDesign?.Uid;
        Notify(nameof(SelectedDesign));
        Notify(nameof(CanEditDesign));
    }

    /// <summary>One design as a choice: its name and its size.</summary>
    private BarcodeLabelsDesignChoice ChoiceOf(LabelRunDesign design)
    {
        (int width, int height) = EffectiveSize(design);
        string name = design.IsOlderTemplate
            ? localiser.Text(BarcodeLabelsPrintStringKeys.DesignOlder, Args(("name", design.Name)))
            : design.Name;
        return new BarcodeLabelsDesignChoice(design.Uid, name, SizeText(width, height), design);
    }

    /// <summary>The size the label paints in: on pre-cut sheets the sheet's own label size, unless the design is an older template; the design's own size otherwise.</summary>
    private (int Width, int Height) EffectiveSize(LabelRunDesign design) =>
        IsPreCut && !design.IsOlderTemplate ? (selectedPack.Stock.WidthMicrometres, selectedPack.Stock.HeightMicrometres)
        : (design.WidthMicrometres, design.HeightMicrometres);

    // ─── Packaging ────────────────────────────────────────────────────────
    /// <summary>
    /// The pack choices, each worded with its labels per sheet and its size.
    /// </summary>
    private void RebuildPackChoices()
    {
        PackChoices.Clear();
        foreach (BarcodeLabelsPackChoice choice in packs)
            PackChoices.Add(new BarcodeLabelsPackChoice(choice.Stock,
                localiser.Plural(BarcodeLabelsPrintStringKeys.PackOption, choice.Stock.Pack.PerSheet,
                    Args(("count", formatter.Count(choice.Stock.Pack.PerSheet)))),
                SizeText(choice.Stock.WidthMicrometres, choice.Stock.HeightMicrometres)));
        // The selected pack is swapped for the new choice object with the same stock code; it is
        // only ever taken from packs, so First finds it.
        selectedPack = PackChoices.First(choice => choice.Stock.Code == selectedPack.Stock.Code);
    }
}

/*
 * Supplies the product form's wording in the current language and the live pricing lines of the
 * pricing tab. Most public properties only read backing fields or format the typed price, MRP and
 * tax rate on each read; RebuildEarn and BuildPackPricing instead store finished rows that the
 * view reads later. Resolve is the entry point after a language change: it sets every label,
 * rebuilds the choice lists through FillChoices, then runs ComposeStatus, ResolvePricingTab and
 * ResolvePacks, and finally refreshes the child editors. The order matters because
 * ResolvePackWords reads PriceLabel, MinPriceLabel, MinPriceHint and TaxInclusiveLabel as its
 * fallbacks, and it also sets packedPricing, which several pricing hints here read.
 */
using TalroVia.Application.Catalog;
using TalroVia.Core.Devices;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The form's words in the current language, and the live pricing lines the pricing tab reads.
/// </summary>
public sealed partial class ProductsViewModel
{
    /// <summary>
    /// The tax-source getters below only read their backing fields and compute nothing, so they
    /// show whatever was last stored there.
    /// </summary>
    public string TaxSourcePill => taxSourcePill;

    /// <summary>A rate taken from the category reads calm; one changed by hand reads as a warning.</summary>
    public StatusTone TaxSourceTone => string.Equals(taxSourcePill, Localiser.Text(ProductsPageStringKeys.PricingTaxChanged), StringComparison.Ordinal)
        ? StatusTone.Warn
        : StatusTone.Info;

    /// <summary>
    /// An empty pill string hides the pill. The tone above turns to Warn only when the pill text
    /// equals the localised "changed" wording, so the pill has to be worded in the same language as
    /// the lookup.
    /// </summary>
    public bool ShowsTaxSourcePill => taxSourcePill.Length > 0;

    public string TaxSourceName => taxSourceName;

    public bool ShowsTaxSourceName => taxSourceName.Length > 0;

    public string TaxUseCategoryLabel => taxUseCategory;

    /// <summary>
    /// The "use category" link is hidden while the rate is read-only, even when a label exists.
    /// </summary>
    public bool ShowsTaxUseCategory => taxUseCategory.Length > 0 && !TaxRateReadOnly;

    public string TaxSourceNote => taxSourceNote;

    public bool ShowsTaxSourceNote => taxSourceNote.Length > 0;

    public string TaxLiveTitle => taxLiveTitle;

    public IReadOnlyList<PricingLiveRow> TaxLiveRows => taxLiveRows;

    /// <summary>
    /// The live tax block shows only when at least one row was built. An empty list hides it.
    /// </summary>
    public bool ShowsTaxLive => taxLiveRows.Count > 0;

    public string TaxLiveNote => taxLiveNote;

    public bool ShowsTaxLiveNote => taxLiveNote.Length > 0;

    /// <summary>The sentence under the tax tick: whether the price already holds the tax.</summary>
    public string TaxTickSentence => Localiser.Text(priceIncludesTax
        ? ProductsPageStringKeys.PricingTaxIncludedSentence
        : ProductsPageStringKeys.PricingTaxExcludedSentence);

    /// <summary>A rate is typed while the shop does not charge tax yet, so the tax is owed but not taken.</summary>
    public bool ShowsTaxOwedNotice => !taxRates.ChargesTax && ProductPricingMath.TryReadPercent(taxRate, out var percent) && percent > 0m;

    /// <summary>The discount off the printed maximum the typed price gives, or empty.</summary>
    public string MrpDiscountNotice => TypedMoney(mrp) is { } ceiling && TypedMoney(price) is { } typed
        && ceiling.ScaledUnits > 0 && typed.ScaledUnits < ceiling.ScaledUnits
            ? Localiser.Text(ProductsPageStringKeys.PricingMrpDiscountNotice, PricingArgs(
                ("mrp", Formatter.Amount(ceiling)),
                ("amount", Formatter.Amount(ceiling - typed)),
                ("percent", Formatter.Percent(decimal.Round((ceiling - typed).ToDecimal() / ceiling.ToDecimal() * 100m, 1) / 100m))))
            : string.Empty;

    /// <summary>
    /// Reading this builds the whole notice again. The notice needs a positive MRP and a typed
    /// price strictly below it. For example, an MRP of 100.00 and a price of 85.00 give an amount
    /// of 15.00 and 15.0 percent, which is passed to Formatter.Percent as 0.15.
    /// </summary>
    public bool ShowsMrpDiscountNotice => MrpDiscountNotice.Length > 0;

    public IReadOnlyList<PricingLiveRow> EarnRows => earnRows;

    /// <summary>
    /// The live and idle earning views are exclusive while cost is visible: rows present show the
    /// live view, none show the idle view. Both stay hidden without cost visibility.
    /// </summary>
    public bool ShowsEarnLive => CanSeeCost && earnRows.Count > 0;

    public bool ShowsEarnIdle => CanSeeCost && earnRows.Count == 0;

    /// <summary>
    /// Only one of the cost and markup worked-out panels can show, because both compare against the
    /// single workedOut value.
    /// </summary>
    public bool ShowsCostWorkedOut => workedOut == WorkedOut.Cost;

    public bool ShowsMarkupWorkedOut => workedOut == WorkedOut.Markup;

    /// <summary>
    /// packedPricing is set by ResolvePackWords, so these packed and plain wordings follow the pack
    /// card only after that method has run.
    /// </summary>
    public string PricingPriceHint => Localiser.Text(packedPricing ? ProductsPageStringKeys.PricingPriceHintPacked : ProductsPageStringKeys.PricingPriceHint,
        PricingArgs(("unit", BaseUnitSingular)));

    public string PricingMinPriceLabel => Localiser.Text(ProductsPageStringKeys.PricingMinPriceLabel, PricingArgs(("unit", BaseUnitSingular)));

    public string PricingMinPriceHint => Localiser.Text(packedPricing ? ProductsPageStringKeys.PackMinPriceHint : ProductsPageStringKeys.PricingMinPriceHint,
        PricingArgs(("unit", BaseUnitSingular)));

    public string PricingCostLabel => Localiser.Text(packedPricing ? ProductsPageStringKeys.PricingCostLabelPacked : ProductsPageStringKeys.PricingCostLabel,
        PricingArgs(("unit", BaseUnitSingular)));

    public string PricingCostHint => Localiser.Text(packedPricing ? ProductsPageStringKeys.PricingCostHintPacked : ProductsPageStringKeys.PricingCostHint,
        PricingArgs(("unit", BaseUnitSingular)));

    /// <summary>Markup counts on the price before tax when the price holds it.</summary>
    public string PricingMarkupHint => Localiser.Text(MarkupIsOnNet() ? ProductsPageStringKeys.PricingMarkupHintNet : ProductsPageStringKeys.PricingMarkupHintPrice);

    /// <summary>What the typed price breaks, live: the printed maximum, or the lowest price allowed.</summary>
    public string PricingPriceMessage
    {
        get
        {
            // With no readable typed price there is nothing to check, so no message is shown.
            if (TypedMoney(price) is not { } typed)
            {
                return string.Empty;
            }

            // The MRP check runs before the minimum check, so a price that breaks both reports
            // only the MRP. A ceiling of zero or less counts as no MRP.
            if (TypedMoney(mrp) is { } ceiling && ceiling.ScaledUnits > 0 && ExceedsMrpLive(typed, ceiling))
            {
                // If the typed amount itself is above the MRP, the plain message is used.
                // Otherwise only the tax added on top pushes it over, for example a price of 95.00
                // under an MRP of 100.00 with tax charged on top, so the tax wording is used.
                return Localiser.Text(typed.ScaledUnits > ceiling.ScaledUnits
                        ? ProductsPageStringKeys.PricingPriceAboveMrp
                        : ProductsPageStringKeys.PricingPriceTaxAboveMrp,
                    PricingArgs(("mrp", Formatter.Amount(ceiling))));
            }

            // The floor is the typed minimum price, but only when cost is visible and it reads.
            // Otherwise it falls back to packFloorPerUnit, which may be null, and then no minimum
            // applies.
            var floor = CanSeeCost && TryReadMinPrice(out var typedFloor) ? typedFloor : packFloorPerUnit;
            // A price equal to the minimum passes, because only strictly lower scaled units count.
            // Users who cannot see cost get the plain wording.
            return floor is { } minimum && typed.ScaledUnits < minimum.ScaledUnits
                ? Localiser.Text(CanSeeCost ? ProductsPageStringKeys.PricingPriceBelowMinimum : ProductsPageStringKeys.PricingPriceBelowMinimumPlain,
                    PricingArgs(("minimum", Formatter.Amount(minimum))))
                : string.Empty;
        }
    }

    /// <summary>Whether what the customer pays for <paramref name="typed"/> passes the printed maximum, tax added on top where it is.</summary>
    private bool ExceedsMrpLive(Money typed, Money ceiling)
    {
        // Tax is added only when the price excludes it and a positive rate reads. In every other
        // case the customer pays the typed amount itself.
        var pays = !priceIncludesTax && ProductPricingMath.TryReadPercent(taxRate, out var percent) && percent > 0m
            ? ProductPricingMath.AddedOnTop(typed, percent).Total
            : typed;
        // The comparison is strict, so paying exactly the MRP is allowed.
        return pays.ScaledUnits > ceiling.ScaledUnits;
    }

    /// <summary>The earning lines: what one costs, and what the price earns over it.</summary>
    private void RebuildEarn()
    {
        // The rows are cleared first, so every early return leaves the list empty and the idle
        // view shows instead of stale figures.
        earnRows = Array.Empty<PricingLiveRow>();
        // Earning needs cost visibility, a base price and a cost above zero. A zero cost would
        // make any margin meaningless, so it is skipped.
        if (!CanSeeCost || PricingBase() is not { } basePrice || CostPerOwnUnit() is not { } unitCost || unitCost.ToDecimal() <= 0m)
        {
            return;
        }

        // Markup on a tax-inclusive price counts on the price without its tax.
        var measured = MarkupIsOnNet() && ProductPricingMath.TryReadPercent(taxRate, out var percent)
            ? ProductPricingMath.Included(basePrice, percent).Net
            : basePrice;
        // The margin can come back null, and then the second row uses the wording without a
        // percentage.
        var (earning, margin) = ProductPricingMath.Earning(measured, unitCost);
        // The cost row comes first and is plain. The earning row is strong and has a rule above it
        // to mark it as the result.
        earnRows =
        [
            new(Localiser.Text(ProductsPageStringKeys.PricingEarnCost), Formatter.Amount(unitCost), IsStrong: false, HasRuleAbove: false),
            new(margin is { } share
                    ? Localiser.Text(ProductsPageStringKeys.PricingEarnResult, PricingArgs(("percent", Formatter.Number(share, 1))))
                    : Localiser.Text(ProductsPageStringKeys.PricingEarnResultPlain),
                Formatter.Amount(earning), IsStrong: true, HasRuleAbove: true),
        ];
    }

    /// <summary>One pricing row per live pack, the default sold pack first, with what each group pays for it.</summary>
    private void BuildPackPricing(List<PackRowViewModel> active)
    {
        // This "no price" text fills every cell that has no value.
        var dash = Localiser.Text(ProductsPageStringKeys.NoPrice);
        var costPer = CostPerOwnUnit();
        // This uses the same floor rule as PricingPriceMessage, so the table and the live message
        // agree on the minimum.
        var floor = CanSeeCost && TryReadMinPrice(out var typedFloor) ? typedFloor : packFloorPerUnit;
        // When more is positive, it becomes the "more groups" line below.
        var columns = PackGroupColumns(out var more);
        var rows = new List<PackPricingRow>();
        // Ordering by a boolean puts the default sold pack first. OrderByDescending is a stable
        // sort, so the other packs keep their incoming order.
        foreach (var row in active.OrderByDescending(each => each.RowId == soldAsKey))
        {
            // A pack with no unit or a missing or non-positive factor gets no row at all, which
            // keeps the per-piece division below from running on zero.
            if (row.UnitCode.Length == 0 || row.Factor is not { } factor || factor <= 0)
            {
                continue;
            }

            var packPrice = TypedPackPrice(row);
            Money? packCost = null;
            // Cost per own unit times the factor, rounded half up. For example, 0.35 times 12
            // gives 4.20.
            try
            {
                packCost = costPer is { } each ? each.Multiply(factor, RoundingMode.HalfUp) : null;
            }
            catch (OverflowException)
            {
                // When the multiplication overflows, the pack cost stays null, so the cost,
                // earning and margin cells show the dash instead of failing the build.
                packCost = null;
            }

            // Earning is worked out only when both the pack price and the pack cost exist.
            var earns = packPrice is { } retail && packCost is { } costed ? ProductPricingMath.Earning(retail, costed) : ((Money, decimal?)?)null;
            // The per-piece cell rounds to the currency's decimal places, away from zero at the
            // midpoint. For example, 10.00 over a factor of 3 gives 3.33. Without cost visibility
            // the cost and earning cells show the dash and the margin cell stays empty.
            rows.Add(new PackPricingRow(
                PackLabel(row),
                Formatter.Count(factor),
                packPrice is { } shown ? Formatter.AmountPlain(shown) : dash,
                packPrice is { } whole ? Formatter.AmountPlain(Money.FromDecimal(decimal.Round(whole.ToDecimal() / factor, currency.DecimalPlaces, MidpointRounding.AwayFromZero), currency)) : dash,
                CanSeeCost && packCost is { } cost ? Formatter.AmountPlain(cost) : dash,
                CanSeeCost && earns is { } earned ? Formatter.AmountPlain(earned.Item1) : dash,
                CanSeeCost && earns is { Item2: { } percent } ? Formatter.Number(percent, 1) : string.Empty)
            {
                // Each row gets one cell per group column, in the same order as the headings
                // stored below.
                Groups = [.. columns.Select(line => PackGroupCellFor(line, packPrice, factor, floor, dash))],
            });
        }

        // The rows, headings and "more" line are all replaced together, so they always describe
        // the same set of columns.
        packPricing = rows;
        packGroupHeadings = [.. columns.Select(line => line.GroupName)];
        packGroupMore = more > 0
            ? Localiser.Text(ProductsPageStringKeys.PackGroupMore, PricingArgs(("count", Formatter.Count(more))))
            : string.Empty;
        // Only the rows and their visibility are raised here. NotifyPackCard raises the headings,
        // group and "more" properties.
        Notify(nameof(PackPricingRows));
        Notify(nameof(ShowsPackPricing));
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        // A form with no product being edited is treated as a new product.
        var isNew = editing is null;
        // When editing, the title is the product's stored name rather than localised text.
        PageTitle = isNew ? Localiser.Text(ProductsPageStringKeys.NewProductTitle) : editingName;
        FormHeading = Localiser.Text(isNew ? ProductsStringKeys.AddHeading : ProductsStringKeys.EditHeading);
        BackText = Localiser.Text(ProductsPageStringKeys.BackToProducts);
        PageSaveLabel = Localiser.Text(isNew ? ProductsPageStringKeys.SaveNew : ProductsPageStringKeys.SaveChanges);
        CancelKey = Localiser.Text(ProductsPageStringKeys.KeyEscape);
        EnterKey = Localiser.Text(ProductsPageStringKeys.KeyEnter);
        NewNoticeLead = Localiser.Text(ProductsPageStringKeys.NewNoticeLead);
        NewNoticeText = Localiser.Text(ProductsPageStringKeys.NewNoticeText);
        FormTabsAccessibleName = Localiser.Text(ProductsStringKeys.FormTabs);
        GeneralTabLabel = Localiser.Text(ProductsPageStringKeys.TabGeneral);
        PricingTabLabel = Localiser.Text(ProductsPageStringKeys.TabPricing);
        VariantsTabLabel = Localiser.Text(ProductsPageStringKeys.TabVariants);
        VariantWords = new VariantTabWords(Localiser);
        StockTrackingTabLabel = Localiser.Text(ProductsPageStringKeys.TabStockTracking);
        WarrantyTabLabel = Localiser.Text(ProductsPageStringKeys.TabWarranty);
        HistoryTabLabel = Localiser.Text(ProductsPageStringKeys.TabHistory);
        SuppliersTabLabel = Localiser.Text(ProductSuppliersStringKeys.Tab);
        DetailsTabLabel = Localiser.Text(ProductsStringKeys.DetailsTab);
        PriceTabLabel = Localiser.Text(ProductsStringKeys.PriceTab);
        ImageTabLabel = Localiser.Text(ProductsStringKeys.ImageTabLabel);
        ExpiryTabLabel = Localiser.Text(ProductsStringKeys.ExpiryTabLabel);
        PharmacyTabLabel = Localiser.Text(ProductsStringKeys.PharmacyTabLabel);
        StockTabLabel = Localiser.Text(ProductsStringKeys.StockTabLabel);

        BasicsTitle = Localiser.Text(ProductsPageStringKeys.CardBasics);
        BelongsTitle = Localiser.Text(ProductsPageStringKeys.CardBelongs);
        BarcodesTitle = Localiser.Text(ProductsPageStringKeys.CardBarcodes);
        DescriptionTitle = Localiser.Text(ProductsPageStringKeys.CardDescription);
        PharmacyTitle = Localiser.Text(ProductsPageStringKeys.CardPharmacy);
        PictureTitle = Localiser.Text(ProductsPageStringKeys.PictureAndColour);
        SellingPriceTitle = Localiser.Text(ProductsPageStringKeys.CardSellingPrice);
        CostTitle = Localiser.Text(ProductsPageStringKeys.CardCost);
        GroupPricesTitle = Localiser.Text(ProductsPageStringKeys.CardGroupPrices);
        GroupPricesNote = Localiser.Text(ProductsPageStringKeys.GroupPricesNote);
        GroupPricesLink = Localiser.Text(ProductsPageStringKeys.GroupPricesLink);
        ReorderTitle = Localiser.Text(ProductsPageStringKeys.CardReorder);
        // The tracking card has its own title while the product is being created.
        TrackedTitle = Localiser.Text(isNew ? ProductsPageStringKeys.CardTrackedOnCreate : ProductsPageStringKeys.CardTracked);
        ExpiryRulesTitle = Localiser.Text(ProductsPageStringKeys.CardExpiryRules);
        WarrantyTitle = Localiser.Text(ProductsPageStringKeys.CardWarranty);
        OpeningStockTitle = Localiser.Text(ProductsPageStringKeys.CardOpeningStock);
        OpeningStockText = Localiser.Text(ProductsPageStringKeys.OpeningStockText);
        OpeningStockNote = Localiser.Text(ProductsPageStringKeys.OpeningStockNote);
        OptionalText = Localiser.Text(ProductsPageStringKeys.Optional);
        MandatoryNote = Localiser.Text(ProductsStringKeys.MandatoryNote);

        NameLabel = Localiser.Text(ProductsStringKeys.NameLabel);
        // PriceLabel, TaxInclusiveLabel, MinPriceLabel and MinPriceHint are the fallbacks
        // ResolvePackWords shows when there are no packs, so they must be set before ResolvePacks
        // runs below.
        PriceLabel = Localiser.Text(ProductsStringKeys.PriceLabel);
        // The hint is chosen from priceIncludesTax at the moment Resolve runs and is not
        // recomputed on its own.
        PriceHint = Localiser.Text(priceIncludesTax ? ProductsPageStringKeys.PriceHintIncludes : ProductsPageStringKeys.PriceHintExcludes);
        UnitLabel = Localiser.Text(ProductsStringKeys.UnitLabel);
        SkuLabel = Localiser.Text(ProductsStringKeys.SkuLabel);
        SkuHint = Localiser.Text(ProductsPageStringKeys.SkuHint);
        BarcodeLabel = Localiser.Text(ProductsStringKeys.BarcodeLabel);
        BarcodePlaceholder = Localiser.Text(ProductsPageStringKeys.BarcodePlaceholder);
        BarcodeRule = Localiser.Text(ProductsPageStringKeys.BarcodeRule);
        GenerateBarcodeLabel = Localiser.Text(ProductsStringKeys.GenerateBarcode);
        BarcodesHeldLabel = Localiser.Text(ProductsStringKeys.BarcodesHeld);
        RemoveBarcodeLabel = Localiser.Text(ProductsStringKeys.RemoveBarcode);
        ReceiptNameLabel = Localiser.Text(ProductsStringKeys.ReceiptNameLabel);
        CategoryLabel = Localiser.Text(ProductsStringKeys.CategoryLabel);
        BrandLabel = Localiser.Text(ProductsStringKeys.BrandLabel);
        KindLabel = Localiser.Text(ProductsStringKeys.KindLabel);
        CostLabel = Localiser.Text(ProductsStringKeys.CostLabel);
        CostHint = Localiser.Text(ProductsStringKeys.CostHint);
        PurchaseCostHint = Localiser.Text(ProductsPageStringKeys.PurchaseCostHint);
        ValuedCostLabel = Localiser.Text(ProductsPageStringKeys.ValuedCost);
        ValuedCostHint = Localiser.Text(ProductsPageStringKeys.ValuedCostHint);
        TaxInclusiveLabel = Localiser.Text(ProductsStringKeys.TaxInclusiveLabel);
        DescriptionLabel = Localiser.Text(ProductsStringKeys.DescriptionLabel);
        TagsLabel = Localiser.Text(ProductsStringKeys.TagsLabel);
        TagsHint = Localiser.Text(ProductsStringKeys.TagsHint);
        MarkupLabel = Localiser.Text(ProductsStringKeys.MarkupLabel);
        MinPriceLabel = Localiser.Text(ProductsStringKeys.MinPriceLabel);
        MinPriceHint = Localiser.Text(ProductsStringKeys.MinPriceHint);
        PriceChangeLabel = Localiser.Text(ProductsStringKeys.PriceChangeLabel);
        PriceChangeHint = Localiser.Text(ProductsStringKeys.PriceChangeHint);
        DiscountProhibitedLabel = Localiser.Text(ProductsStringKeys.DiscountProhibitedLabel);
        DiscountProhibitedHint = Localiser.Text(ProductsStringKeys.DiscountProhibitedHint);
        FavouriteLabel = Localiser.Text(ProductsStringKeys.FavouriteLabel);
        FavouriteHint = Localiser.Text(ProductsStringKeys.FavouriteHint);
        SaveLabel = Localiser.Text(ProductsStringKeys.Save);
        SaveAndAddAnotherLabel = Localiser.Text(ProductsStringKeys.SaveAndAddAnother);
        CancelLabel = Localiser.Text(ProductsStringKeys.Cancel);
        ArchiveLabel = Localiser.Text(ProductsStringKeys.Archive);
        RestoreLabel = Localiser.Text(ProductsStringKeys.Restore);

        TileColourLabel = Localiser.Text(ProductsStringKeys.TileColourLabel);
        TileColourHint = Localiser.Text(ProductsStringKeys.TileColourHint);
        ImageHeading = Localiser.Text(ProductsStringKeys.ImageHeading);
        ImageNote = Localiser.Text(ProductsStringKeys.ImageNote);
        ImageChooseLabel = Localiser.Text(ProductsStringKeys.ImageChooseLabel);
        ImageRemoveLabel = Localiser.Text(ProductsStringKeys.ImageRemoveLabel);
        ImageNoneLabel = Localiser.Text(ProductsStringKeys.ImageNone);
        PictureHintNone = Localiser.Text(ProductsPageStringKeys.PictureHintNone);
        PictureWaitingText = Localiser.Text(ProductsPageStringKeys.PictureWaiting);
        PictureMasterOnlyText = Localiser.Text(ProductsPageStringKeys.PictureMasterOnly);

        GenericNameLabel = Localiser.Text(ProductsStringKeys.GenericNameLabel);
        GenericNameHint = Localiser.Text(ProductsStringKeys.GenericNameHint);
        SaltCompositionLabel = Localiser.Text(ProductsStringKeys.SaltCompositionLabel);
        StrengthLabel = Localiser.Text(ProductsStringKeys.StrengthLabel);
        StrengthHint = Localiser.Text(ProductsStringKeys.StrengthHint);
        DosageFormLabel = Localiser.Text(ProductsStringKeys.DosageFormLabel);
        StorageConditionsLabel = Localiser.Text(ProductsStringKeys.StorageConditionsLabel);
        ShelfLocationLabel = Localiser.Text(ProductsStringKeys.ShelfLocationLabel);
        KitchenNameLabel = Localiser.Text(ProductsStringKeys.KitchenNameLabel);
        PickOrTypeHint = Localiser.Text(ProductsStringKeys.PickOrTypeHint);
        MedicineNote = Localiser.Text(ProductsPageStringKeys.MedicineNote);
        MedicineTickLabel = Localiser.Text(ProductsPageStringKeys.MedicineTick);
        MedicineTickMeaning = Localiser.Text(ProductsPageStringKeys.MedicineTickMeaning);
        MedicineUntickRefusal = Localiser.Text(ProductsPageStringKeys.MedicineUntickRefused);
        MedicineBlockedReason = Localiser.Text(ProductsPageStringKeys.MedicineBlockedByElectronics);
        MedicineAndSerialWarning = Localiser.Text(ProductsPageStringKeys.MedicineAndSerialWarning);

        ExpiryTrackedLabel = Localiser.Text(ProductsStringKeys.ExpiryTrackedLabel);
        BatchTrackedLabel = Localiser.Text(ProductsStringKeys.BatchTrackedLabel);
        SerialTrackedLabel = Localiser.Text(ProductsPageStringKeys.SerialTracked);
        TrackingImpliesHint = Localiser.Text(ProductsStringKeys.TrackingImpliesHint);
        TrackingLockedText = Localiser.Text(ProductsPageStringKeys.TrackedLocked);
        TrackedRuleLead = Localiser.Text(ProductsPageStringKeys.TrackedChooseNowLead);
        TrackedRule = Localiser.Text(ProductsPageStringKeys.TrackedChooseNow);
        ExpiryMeaning = Localiser.Text(ProductsPageStringKeys.ExpiryMeaning);
        BatchMeaning = Localiser.Text(ProductsPageStringKeys.BatchMeaning);
        SerialMeaning = Localiser.Text(ProductsPageStringKeys.SerialMeaning);
        SerialMovedText = Localiser.Text(ProductsPageStringKeys.SerialMovedText);
        SerialMovedLink = Localiser.Text(ProductsPageStringKeys.SerialMovedLink);
        ElectronicsOptionsNote = Localiser.Text(ProductsPageStringKeys.ElectronicsOptionsNote);
        DeviceTypeLabel = Localiser.Text(ProductImportColumnStringKeys.DeviceType);
        // The device type placeholder repeats its label.
        DeviceTypePlaceholder = DeviceTypeLabel;
        // The device type lock text and meaning reuse the tracking-lock and serial-meaning texts.
        DeviceTypeLockedText = Localiser.Text(ProductsPageStringKeys.TrackedLocked);
        DeviceTypeMeaning = Localiser.Text(ProductsPageStringKeys.SerialMeaning);
        ExpiryPendingText = Localiser.Text(ProductsStringKeys.ExpiryTabPending);
        ExpiryReturnDaysLabel = Localiser.Text(ProductsStringKeys.ExpiryReturnDaysLabel);
        ExpiryReturnDaysHint = Localiser.Text(ProductsStringKeys.ExpiryReturnDaysHint);
        ExpiryDiscountDaysLabel = Localiser.Text(ProductsStringKeys.ExpiryDiscountDaysLabel);
        ExpiryDiscountDaysHint = Localiser.Text(ProductsStringKeys.ExpiryDiscountDaysHint);
        OnExpiryLabel = Localiser.Text(ProductsStringKeys.OnExpiryLabel);
        ReturnableToSupplierLabel = Localiser.Text(ProductsStringKeys.ReturnableToSupplierLabel);

        StockLocationLabel = Localiser.Text(ProductsStringKeys.StockLocationLabel);
        ReorderUnitLabel = Localiser.Text(ProductsStringKeys.ReorderUnitLabel);
        ReorderPointLabel = Localiser.Text(ProductsStringKeys.ReorderPointLabel);
        ReorderPointHint = Localiser.Text(ProductsStringKeys.ReorderPointHint);
        ReorderQuantityLabel = Localiser.Text(ProductsStringKeys.ReorderQuantityLabel);
        LowStockWarningLabel = Localiser.Text(ProductsStringKeys.LowStockWarningLabel);
        LowStockQuantityLabel = Localiser.Text(ProductsStringKeys.LowStockQuantityLabel);
        ResetLevelsLabel = Localiser.Text(ProductsStringKeys.ResetLevelsLabel);
        StepDownLabel = Localiser.Text(ProductsStringKeys.StepDown);
        StepUpLabel = Localiser.Text(ProductsStringKeys.StepUp);
        StockAfterSaveText = Localiser.Text(ProductsStringKeys.StockTabAfterSave);
        StockNotStockedText = Localiser.Text(ProductsStringKeys.StockTabNotStocked);
        StockOnHandLink = Localiser.Text(ProductsPageStringKeys.LinkStockOnHand);

        // Serial capture takes priority over the slice kind. Without serials, an expiry slice gets
        // the expiry wording, and anything else, including no slice at all, gets the batch
        // wording.
        var serial = serialCapture != SerialCaptureMode.Off;
        var byExpiry = slice?.Kind == ProductSliceKind.Expiry;
        TrackingPageLink = Localiser.Text(serial ? ProductsPageStringKeys.LinkDevices : ProductsPageStringKeys.LinkBatches);
        SliceTitle = Localiser.Text(serial ? ProductsPageStringKeys.SliceStock : byExpiry ? ProductsPageStringKeys.SliceByExpiry : ProductsPageStringKeys.SliceByBatch);
        SliceActionLabel = Localiser.Text(serial ? ProductsPageStringKeys.ActionAddSerials : ProductsPageStringKeys.ActionAdjust);
        // The two key columns swap places: an expiry slice leads with expiry date and then batch,
        // a batch slice leads with batch and then expiry.
        SliceColumnKey = Localiser.Text(serial ? ProductsPageStringKeys.SliceColumnImei : byExpiry ? ProductsPageStringKeys.SliceColumnExpires : ProductsPageStringKeys.SliceColumnBatch);
        SliceColumnSecond = Localiser.Text(serial ? ProductsPageStringKeys.SliceColumnWhere : byExpiry ? ProductsPageStringKeys.SliceColumnBatch : ProductsPageStringKeys.SliceColumnExpires);
        SliceColumnQuantity = Localiser.Text(ProductsPageStringKeys.SliceColumnOnHand);
        SliceColumnStatus = Localiser.Text(ProductsPageStringKeys.SliceColumnStatus);
        SliceFootnote = Localiser.Text(ProductsPageStringKeys.SliceFootnote);
        SerialColumnState = Localiser.Text(ProductsPageStringKeys.SliceColumnState);
        SerialColumnReceived = Localiser.Text(ProductsPageStringKeys.SliceColumnReceived);
        SerialColumnSold = Localiser.Text(ProductsPageStringKeys.SliceColumnSold);
        SerialColumnWarranty = Localiser.Text(ProductsPageStringKeys.SliceColumnWarrantyUntil);

        ArchiveTitle = Localiser.Text(ProductsPageStringKeys.ArchiveTitle);
        ArchiveStock = Localiser.Text(ProductsPageStringKeys.ArchiveStock);
        ArchiveOptions = Localiser.Text(ProductsPageStringKeys.ArchiveOptions);
        ArchiveConsequence = Localiser.Text(ProductsPageStringKeys.ArchiveConsequence);
        ArchiveKeepLabel = Localiser.Text(ProductsPageStringKeys.ArchiveKeep);
        ArchiveConfirmLabel = Localiser.Text(ProductsPageStringKeys.ArchiveConfirm);

        NewCategoryLabel = Localiser.Text(ProductsStringKeys.NewCategoryInline);
        NewBrandLabel = Localiser.Text(ProductsStringKeys.NewBrandInline);
        InlineCreateNameLabel = Localiser.Text(ProductsStringKeys.InlineCreateName);
        InlineCreateSaveLabel = Localiser.Text(ProductsStringKeys.InlineCreateSave);
        InlineCreateCancelLabel = Localiser.Text(ProductsStringKeys.InlineCreateCancel);
        ManageOptionsLabel = Localiser.Text(ProductsPageStringKeys.ManageOptions);
        VariantsHint = Localiser.Text(ProductsStringKeys.VariantsHint);
        VariantsGenerateLabel = Localiser.Text(ProductsStringKeys.VariantsGenerate);
        // Both suggestion lists come from one localised string, split up by SplitSuggestions.
        DosageFormSuggestions = SplitSuggestions(ProductsStringKeys.DosageFormSuggestions);
        StorageConditionSuggestions = SplitSuggestions(ProductsStringKeys.StorageConditionSuggestions);

        // The choice lists are rebuilt first, so the later steps see options named in the new
        // language.
        FillChoices();
        // The status line is worded again, in the new language or for a refusal found before sending.
        ComposeStatus();
        // The pricing tab is worded before the packs. ResolvePacks then overrides the price,
        // minimum price and tax labels with pack wording when packs apply.
        ResolvePricingTab();
        ResolvePacks();
        Confirm.Refresh();
        // History may be absent, and then it is skipped.
        History?.Refresh();
        warrantyCovers.Refresh();
        TagsEditor.Refresh();
    }

    /// <summary>The kinds, tile colours, expiry actions and device types, named in the current language.</summary>
    private void FillChoices()
    {
        // The current kind is remembered by type before the list is cleared. A default type falls
        // back to Stocked.
        var keepKind = kind.Type == default ? ProductType.Stocked : kind.Type;
        Kinds.Clear();
        Kinds.Add(new ProductKindChoiceViewModel(ProductType.Stocked, Localiser.Text(ProductsStringKeys.KindStocked)));
        Kinds.Add(new ProductKindChoiceViewModel(ProductType.NonStocked, Localiser.Text(ProductsStringKeys.KindNonStocked)));
        Kinds.Add(new ProductKindChoiceViewModel(ProductType.Service, Localiser.Text(ProductsStringKeys.KindService)));
        // kind is rebound to the new choice object of the same type, so the selection survives the
        // rebuild of the list.
        kind = Kinds.First(choice => choice.Type == keepKind);

        // The tile colours are listed in a fixed order. The entry with an empty code comes first
        // and stands for no colour.
        TileColours.Clear();
        (string Code, ResourceKey Name)[] colours =
        [
            (string.Empty, ProductsStringKeys.TileColourNone), ("slate", ProductsStringKeys.TileColourSlate),
            ("red", ProductsStringKeys.TileColourRed), ("amber", ProductsStringKeys.TileColourAmber),
            ("lime", ProductsStringKeys.TileColourLime), ("cyan", ProductsStringKeys.TileColourCyan),
            ("blue", ProductsStringKeys.TileColourBlue), ("violet", ProductsStringKeys.TileColourViolet),
            ("pink", ProductsStringKeys.TileColourPink),
        ];
        foreach (var (code, words) in colours)
        {
            TileColours.Add(new TileColourChoiceViewModel(code, null, Localiser.Text(words)));
        }

        // The expiry action is kept the same way as the kind, and a default action falls back to
        // Block.
        var keepAction = onExpiry.Action == default ? ExpiryAction.Block : onExpiry.Action;
        ExpiryActions.Clear();
        ExpiryActions.Add(new ExpiryActionChoiceViewModel(ExpiryAction.Block, Localiser.Text(ProductsStringKeys.OnExpiryBlock)));
        ExpiryActions.Add(new ExpiryActionChoiceViewModel(ExpiryAction.WarnAndAllow, Localiser.Text(ProductsStringKeys.OnExpiryWarn)));
        ExpiryActions.Add(new ExpiryActionChoiceViewModel(ExpiryAction.Allow, Localiser.Text(ProductsStringKeys.OnExpiryAllow)));
        // onExpiry is rebound to the new choice object of the same action.
        onExpiry = ExpiryActions.First(choice => choice.Action == keepAction);

        DeviceTypeChoices.Clear();
        // Every device type except None is offered, in the order the enum declares them.
        foreach (var type in Enum.GetValues<DeviceType>().Where(type => type != DeviceType.None))
        {
            DeviceTypeChoices.Add(new DeviceTypeChoiceViewModel(type, Localiser.Text(DeviceStringKeys.OfType(type))));
        }
    }

    /// <summary>
    /// The text is split on '|' or newline, each part is trimmed, and empty or blank parts are
    /// dropped. For example, "Tablet| Syrup\n\n" gives "Tablet" and "Syrup".
    /// </summary>
    private IReadOnlyList<string> SplitSuggestions(ResourceKey key)
        => Localiser.Text(key).Split(['|', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

/*
 * Builds the display text for a product's packs: per-pack pricing rows with cost, earnings and
 * margin, the split of on-hand stock across pack sizes, and the localised labels of the packs
 * card. ResolvePacks refreshes the words, reconciles pack choices when any pack rows exist,
 * recomputes, then refreshes the words again. NotifyPackCard refreshes the words and raises change
 * notifications for the card's bound properties. Stock views first restate the held quantity in
 * the product's own unit, then split it over the non-archived opened levels with PackBreakdown.
 * ContributePacks appends the pack state to a caller's text builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Catalog;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class ProductsViewModel : LocalisedViewModel
{
    /// <summary>
    /// Gives the held-price wording for a pack group. The minimum and factor are shown only when
    /// cost is visible and a floor exists; otherwise the hidden wording is used. A factor of 1
    /// picks the single-unit phrasing.
    /// </summary>
    private string HeldWords(Money? floor, long factor) =>
        CanSeeCost && floor is { } minimum
            ? Localiser.Text(
                factor == 1 ? ProductsPageStringKeys.PackGroupHeldUnit : ProductsPageStringKeys.PackGroupHeld,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["minimum"] = Formatter.AmountPlain(minimum),
                    ["factor"] = Formatter.Count(factor),
                })
            : Localiser.Text(ProductsPageStringKeys.PackGroupHeldHidden);

    /// <summary>
    /// Builds one pricing row as display strings. Missing inputs show the caller's dash. The three
    /// cost columns are blank when cost is hidden. Example: price 12.00, factor 6, cost 1.50 gives
    /// 2.00 each, a minimum of 9.00, earnings of 3.00 and a 25% margin.
    /// </summary>
    private PackPricingRow PricingRow(
        string name, long? queueFactor, Money? price, Money? costPer, string basePlural, string dash)
    {
        // The unit word follows the count, so a factor of 1 uses the singular base unit and any
        // other factor uses the supplied plural.
        var factor = queueFactor is { } chosen
            ? Localiser.Text(ProductsPageStringKeys.PackResultWords, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = Formatter.Count(chosen),
                ["unit"] = chosen == 1 ? BaseUnitSingular : basePlural,
            })
            : dash;
        var amount = price is { } listed ? Formatter.AmountPlain(listed) : dash;
        // The per-piece price is computed only for a positive factor, which keeps the division
        // away from zero. The quotient is rounded to four decimals before formatting, e.g. 10 / 3
        // becomes 3.3333.
        var each = price is { } sold && queueFactor is > 0
            ? Formatter.AmountPlain(Money.FromDecimal(decimal.Round(sold.ToDecimal() / queueFactor.Value, 4), currency))
            : dash;
        // Without cost visibility the last three columns are empty strings rather than dashes, so
        // they read as absent instead of unknown.
        if (!CanSeeCost)
            return new PackPricingRow(name, factor, amount, each, string.Empty, string.Empty, string.Empty);
        // Cost and factor are both needed for the minimum. Without either one, minimum and
        // earnings show dashes and the margin stays empty.
        if (costPer is not { } cost || queueFactor is not { } chosenFactor)
            return new PackPricingRow(name, factor, amount, each, dash, dash, string.Empty);
        // The minimum is the per-unit cost times the pack factor, rounded to four decimals, and it
        // is priced in the same currency as the retail amounts.
        var worth = decimal.Round(cost.ToDecimal() * chosenFactor, 4);
        var minimum = Formatter.AmountPlain(Money.FromDecimal(worth, currency));
        if (price is not { } priced)
            return new PackPricingRow(name, factor, amount, each, minimum, dash, string.Empty);
        // Earnings can be negative when the pack price is below the minimum; the value is
        // formatted as it stands.
        var earning = priced.ToDecimal() - worth;
        var take = Formatter.AmountPlain(Money.FromDecimal(earning, currency));
        // The margin is skipped for a zero or negative price so that it never divides by zero. The
        // percentage is rounded to one decimal and then scaled back to a fraction for Percent,
        // e.g. 3 / 12 gives 25.0, then 0.25.
        var margin = priced.ToDecimal() > 0
            ? Formatter.Percent(decimal.Round(earning / priced.ToDecimal() * 100, 1) / 100)
            : string.Empty;
        return new PackPricingRow(name, factor, amount, each, minimum, take, margin);
    }

    /// <summary>
    /// Recomputes the stock-by-pack card. Each output is reset first, so an early return leaves an
    /// empty card rather than stale figures from the previous product.
    /// </summary>
    private void BuildPackStock()
    {
        packSellable = new List<PackSellableRow>();
        StockByPackBreakdown = string.Empty;
        StockByPackFigure = string.Empty;
        StockByPackUnit = string.Empty;
        // The card needs both a held stock record and a product being edited.
        if (held is not { } stock || editing is null)
            return;
        // The figure and unit are set even when no breakdown follows, so the plain on-hand amount
        // still shows.
        var quantity = OnHandAsOwnUnit(stock.Quantity);
        var codedUnit = quantity.Unit.Code;
        var productUnit = ProductUnit() ?? quantity.Unit;
        var isUnit = quantity.ToDecimal() == 1;
        StockByPackFigure = Formatter.QuantityPlain(quantity);
        StockByPackUnit = UnitWords(codedUnit, isUnit);
        var layers = new List<PackLevel>();
        layers.AddRange(openedLevels.Where(level => !level.IsArchived));
        // The split is skipped when there are no live pack levels, when the quantity is zero or
        // negative, or when its unit cannot be converted to the product unit.
        if (layers.Count == 0 || !(quantity.ToDecimal() > 0) || !quantity.Unit.SharesBaseWith(productUnit))
            return;
        var breakdown = PackBreakdown.Of(quantity, layers, productUnit);
        StockByPackBreakdown = Localiser.Text(ProductsPageStringKeys.PackStockBreakdown,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["breakdown"] = BreakdownWords(breakdown) });
        var rows = new List<PackSellableRow>();
        // Rows run from the largest pack factor to the smallest. Each row answers how many whole
        // packs of that size alone the stock would fill, independent of the other sizes.
        foreach (var packSize in layers.OrderByDescending(each => each.Factor))
        {
            // A breakdown over just this one level. An empty level list means no whole pack fits,
            // so the count falls back to 0. The leftover is shown only when it is nonzero.
            var single = PackBreakdown.Of(quantity, new[] { packSize }, productUnit);
            var box = single.Levels.Count > 0 ? single.Levels[0].Count : 0L;
            var over = single.Remainder;
            rows.Add(new PackSellableRow(
                Capitalised(UnitPlural(packSize.UnitCode)),
                Formatter.Count(box),
                over.IsZero
                    ? string.Empty
                    : Localiser.Text(ProductsPageStringKeys.PackStockOver,
                        new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["words"] = Formatter.QuantityPlain(over) + " "
                                + UnitWords(over.Unit.Code, over.ToDecimal() == 1),
                        })));
        }
        // The last row always lists the full quantity in the stock's own unit, so there is at
        // least one row whenever the split runs.
        rows.Add(new PackSellableRow(Capitalised(UnitPlural(codedUnit)), Formatter.QuantityPlain(quantity),
            string.Empty));
        packSellable = rows;
    }

    /// <summary>
    /// Restates stock in the product's unit only when that is exact. The stock is returned
    /// unchanged if there is no product unit, the units already match, the factor is below 1, or
    /// the units do not share a base.
    /// </summary>
    private Quantity OnHandAsOwnUnit(Quantity stock)
    {
        var productUnit = ProductUnit();
        if (productUnit is null || stock.Unit.Equals(productUnit) || productUnit.FactorToBase < 1
            || !stock.Unit.SharesBaseWith(productUnit))
            return stock;
        var inBase = stock.ToBase();
        // Conversion happens only on whole division of the scaled base amount. For example, 36
        // scaled base units with a factor of 12 become 3 in the product unit, while 37 keeps the
        // original quantity.
        if (inBase.ScaledUnits % productUnit.FactorToBase != 0)
            return stock;
        return Quantity.FromScaledUnits(inBase.ScaledUnits / productUnit.FactorToBase, productUnit);
    }

    /// <summary>
    /// Joins the counts per level and any remainder with PackSeparator. The singular unit word is
    /// chosen when a count equals exactly 1.
    /// </summary>
    private string BreakdownWords(PackBreakdownResult result)
    {
        var split = result.Levels.Select(share =>
            Formatter.Count(share.Count) + " "
                + UnitWords(share.Level.UnitCode, share.Count == 1)).ToList();
        // A zero remainder is added only when no level took any share, so fully packed stock such
        // as 2 cases and 0 pieces reads as just the cases.
        if (result.Remainder.IsSpecified && (split.Count == 0 || !result.Remainder.IsZero))
            split.Add(Formatter.QuantityPlain(result.Remainder) + " "
                + UnitWords(result.Remainder.Unit.Code, result.Remainder.ToDecimal() == 1));
        return string.Join(PackSeparator, split);
    }

    /// <summary>
    /// Sets every localised label of the packs card, then the values that depend on the current
    /// unit, pack rows, barcodes, price and cost.
    /// </summary>
    private void ResolvePackWords()
    {
        PacksTitle = Localiser.Text(ProductsPageStringKeys.PackCardTitle);
        PacksPill = Localiser.Text(ProductsPageStringKeys.PackCardPill);
        AddPackLabel = Localiser.Text(ProductsPageStringKeys.PackAdd);
        PackColumnPack = Localiser.Text(ProductsPageStringKeys.PackColPack);
        PackColumnHolds = Localiser.Text(ProductsPageStringKeys.PackColHolds);
        PackColumnBarcode = Localiser.Text(ProductsPageStringKeys.PackColBarcode);
        PackColumnPrice = Localiser.Text(ProductsPageStringKeys.PackColPrice);
        PackColumnSell = Localiser.Text(ProductsPageStringKeys.PackColSell);
        PackColumnBuy = Localiser.Text(ProductsPageStringKeys.PackColBuy);
        BasePackPill = Localiser.Text(ProductsPageStringKeys.PackBasePill);
        BasePackHolds = Localiser.Text(ProductsPageStringKeys.PackBaseHolds);
        BasePackPriceNote = Localiser.Text(ProductsPageStringKeys.PackBasePriceNote);
        SoldAsLabel = Localiser.Text(ProductsPageStringKeys.PackSoldAs);
        SoldAsHint = Localiser.Text(ProductsPageStringKeys.PackSoldAsHint);
        BoughtAsLabel = Localiser.Text(ProductsPageStringKeys.PackBoughtAs);
        BoughtAsHint = Localiser.Text(ProductsPageStringKeys.PackBoughtAsHint);
        PackUnitPlaceholder = Localiser.Text(ProductsPageStringKeys.PackUnitPlaceholder);
        PackUnitNoResults = Localiser.Text(ProductsPageStringKeys.PackUnitNoResults);
        PackHoldsPlaceholder = Localiser.Text(ProductsPageStringKeys.PackHoldsPlaceholder);
        RestorePackLabel = Localiser.Text(ProductsPageStringKeys.PackRestore);
        PackPricingTitle = Localiser.Text(ProductsPageStringKeys.PackPricingTitle);
        PackPricingPill = Localiser.Text(ProductsPageStringKeys.PackPricingPill);
        PackPricingColumnRetail = Localiser.Text(ProductsPageStringKeys.PackPricingColRetail);
        PackPricingColumnPiece = Localiser.Text(ProductsPageStringKeys.PackPricingColPiece);
        PackPricingColumnCost = Localiser.Text(ProductsPageStringKeys.PackPricingColCost);
        PackPricingColumnEarns = Localiser.Text(ProductsPageStringKeys.PackPricingColEarns);
        StockByPackTitle = Localiser.Text(ProductsPageStringKeys.PackStockTitle);
        StockByPackColumnAs = Localiser.Text(ProductsPageStringKeys.PackStockColAs);
        StockByPackColumnCould = Localiser.Text(ProductsPageStringKeys.PackStockColCould);

        var unitName = NameOfUnit(UnitCode);
        var packVars = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["unit"] = UnitCode.Length == 0 ? string.Empty : UnitPlural(UnitCode),
        };
        PacksStartTitle = Localiser.Text(ProductsPageStringKeys.PackStartTitle, packVars);
        PacksStartText = Localiser.Text(ProductsPageStringKeys.PackStartText, packVars);
        StockByPackPill = Localiser.Text(ProductsPageStringKeys.PackStockPill, packVars);
        StockByPackFootnote = Localiser.Text(ProductsPageStringKeys.PackStockFootnote, packVars);
        BasePackName = unitName;
        // A staged row takes priority over a locked one; only when neither exists does the general
        // rule note show.
        PacksNote = PackRows.Any(row => row.IsStaged) ? Localiser.Text(ProductsPageStringKeys.PackNoteNew)
            : PackRows.Any(row => row.IsLocked) ? Localiser.Text(ProductsPageStringKeys.PackNoteLocked)
            : Localiser.Text(ProductsPageStringKeys.PackNoteRule);
        BasePackPrice = TypedMoney(Price) is { } price ? Formatter.Amount(price) : Localiser.Text(ProductsPageStringKeys.NoPrice);
        // Prefers the first committed barcode that is not tied to a pack, then the first staged
        // barcode, and falls back to an empty string.
        BasePackBarcode = BarcodeRows.Where(chip => !chip.IsPending && !chip.IsPackBarcode).Select(chip => chip.Value).FirstOrDefault()
                          ?? stagedBarcodes.FirstOrDefault() ?? string.Empty;
        var archivedCount = ArchivedPackRows.Count;
        // The archived summary is pluralised by count and joined with a show or hide toggle word
        // that follows archivedPacksOpen. It is empty when nothing is archived.
        ArchivedPacksLine = archivedCount == 0 ? string.Empty
            : Localiser.Plural(ProductsPageStringKeys.PackArchivedSummary, archivedCount,
                  new Dictionary<string, string>(StringComparer.Ordinal)
                  {
                      ["count"] = Formatter.Count(archivedCount),
                  }) + PackSeparator + Localiser.Text(archivedPacksOpen
                  ? ProductsPageStringKeys.PackArchivedHide
                  : ProductsPageStringKeys.PackArchivedShow);
        // Packed pricing requires at least one row not marked archived and a visible packs card.
        // When it holds, the price, minimum and tax labels switch to per-unit pack wording;
        // otherwise they keep their ordinary labels.
        var packed = PackRows.Any(row => !row.IsMarkedArchived) && ShowsPacksCard;
        packedPricing = packed;
        MinPriceHintShown = packed ? Localiser.Text(ProductsPageStringKeys.PackMinPriceHint) : MinPriceHint;
        SellingPriceLabelShown = packed && UnitCode.Length > 0
            ? Localiser.Text(ProductsPageStringKeys.PackPriceLabel,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["unit"] = unitName })
            : PriceLabel;
        MinPriceLabelShown = packed && UnitCode.Length > 0
            ? Localiser.Text(ProductsPageStringKeys.PackMinPriceLabel,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["unit"] = BaseUnitSingular })
            : MinPriceLabel;
        TaxInclusiveLabelShown = packed
            ? Localiser.Text(ProductsPageStringKeys.PackTaxInclusiveLabel)
            : TaxInclusiveLabel;
        TaxPackHint = packed ? Localiser.Text(PriceIncludesTax
            ? ProductsPageStringKeys.PackTaxHintIncluded : ProductsPageStringKeys.PackTaxHintExcluded) : string.Empty;

        // The note quotes the cost per own unit only when cost is visible and known; otherwise the
        // generic note is shown.
        PackPricingNote = CanSeeCost && CostPerOwnUnit() is { } cost
            ? Localiser.Text(ProductsPageStringKeys.PackPricingNoteCost, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["cost"] = Formatter.AmountPlain(cost),
                ["unit"] = BaseUnitSingular,
            })
            : Localiser.Text(ProductsPageStringKeys.PackPricingNote);
        PacksOnHandLine = OnHandLine();
    }

    /// <summary>
    /// Uses the same guards and own-unit conversion as BuildPackStock. It returns the plain
    /// quantity wording when no split applies and appends the breakdown otherwise.
    /// </summary>
    private string OnHandLine()
    {
        if (held is not { } stock || editing is null)
            return string.Empty;
        var quantity = OnHandAsOwnUnit(stock.Quantity);
        var figure = Formatter.QuantityPlain(quantity) + " " + UnitWords(quantity.Unit.Code, quantity.ToDecimal() == 1);
        var layers = new List<PackLevel>();
        layers.AddRange(openedLevels.Where(level => !level.IsArchived));
        if (layers.Count == 0 || !(quantity.ToDecimal() > 0) || !quantity.Unit.SharesBaseWith(ProductUnit() ?? quantity.Unit))
            return Localiser.Text(ProductsPageStringKeys.PackOnHandPlain,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["quantity"] = figure });
        return Localiser.Text(ProductsPageStringKeys.PackOnHandLine,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["quantity"] = figure,
                ["breakdown"] = BreakdownWords(PackBreakdown.Of(quantity, layers, ProductUnit() ?? quantity.Unit)),
            });
    }

    /// <summary>
    /// The second ResolvePackWords call re-derives words such as PacksNote and the packed labels
    /// from the state left by reconciliation and RecomputePacks.
    /// </summary>
    private void ResolvePacks()
    {
        ResolvePackWords();
        // Reconciliation runs only when live or archived pack rows exist; RecomputePacks runs in
        // every case.
        if (PackRows.Count > 0 || ArchivedPackRows.Count > 0)
        {
            ReconcilePackUnitOptions();
            ReconcilePackChoices(seedUntouched: false);
        }
        RecomputePacks();
        ResolvePackWords();
    }

    /// <summary>
    /// The words are refreshed before any notification, so bound views read the new values rather
    /// than the previous ones.
    /// </summary>
    private void NotifyPackCard()
    {
        ResolvePackWords();
        Notify(nameof(ShowsPacksCard));
        Notify(nameof(ShowsPacksStart));
        Notify(nameof(ShowsPacksTable));
        Notify(nameof(ShowsPacksUnavailable));
        Notify(nameof(PacksUnavailableText));
        Notify(nameof(CanEditPacks));
        Notify(nameof(PacksNote));
        Notify(nameof(PacksStartTitle));
        Notify(nameof(PacksStartText));
        Notify(nameof(BasePackName));
        Notify(nameof(BasePackPrice));
        Notify(nameof(BasePackBarcode));
        Notify(nameof(HasArchivedPacks));
        Notify(nameof(ArchivedPacksLine));
        Notify(nameof(PacksOnHandLine));
        Notify(nameof(HasPacksOnHandLine));
        Notify(nameof(ShowsPackPricing));
        Notify(nameof(PackPricingRows));
        Notify(nameof(PackPricingNote));
        Notify(nameof(PackPricingGroupHeadings));
        Notify(nameof(PackPricingGroup1));
        Notify(nameof(PackPricingGroup2));
        Notify(nameof(PackPricingGroup3));
        Notify(nameof(ShowsPackPricingGroup1));
        Notify(nameof(ShowsPackPricingGroup2));
        Notify(nameof(ShowsPackPricingGroup3));
        Notify(nameof(PackPricingGroupMore));
        Notify(nameof(HasPackPricingGroupMore));
        Notify(nameof(MinPriceHintShown));
        Notify(nameof(SellingPriceLabelShown));
        Notify(nameof(MinPriceLabelShown));
        Notify(nameof(TaxInclusiveLabelShown));
        Notify(nameof(TaxPackHint));
        Notify(nameof(HasTaxPackHint));
        PacksMovedPricing();
        Notify(nameof(ShowsStockByPack));
        Notify(nameof(StockByPackFigure));
        Notify(nameof(StockByPackUnit));
        Notify(nameof(StockByPackBreakdown));
        Notify(nameof(HasStockByPackBreakdown));
        Notify(nameof(StockByPackRows));
        Notify(nameof(HasStockByPackRows));
        Notify(nameof(StockByPackPill));
        Notify(nameof(StockByPackFootnote));
    }

    /// <summary>
    /// Appends each pack row's fields in a fixed order, followed by the sold-as and bought-as keys.
    /// The output depends on both row order and field order.
    /// </summary>
    private void ContributePacks(System.Text.StringBuilder text)
    {
        foreach (var row in PackRows)
        {
            AppendField(text, row.RowId.ToString("N"));
            AppendField(text, row.UnitCode);
            AppendField(text, row.HoldsText);
            // A row without a holds-of reference still writes an empty field, which keeps every
            // row at the same number of fields.
            AppendField(text, row.HoldsOf?.Key.ToString("N") ?? string.Empty);
            AppendField(text, row.StagedBarcode);
            AppendField(text, PackPriceKey(row.PriceText));
            AppendFlag(text, row.IsSold);
            AppendFlag(text, row.IsBought);
            AppendFlag(text, row.IsMarkedArchived);
            AppendFlag(text, row.IsRestoring);
        }
        // Guids use the N format, 32 hex digits without hyphens, matching the row ids above.
        AppendField(text, soldAsKey.ToString("N"));
        AppendField(text, boughtAsKey.ToString("N"));
    }
}

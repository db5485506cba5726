namespace TalroVia.Presentation.ViewModels;

using System.Collections.ObjectModel;
using TalroVia.Application.Catalog;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;

/// <summary>The pack tab: the product's packs — what a sale counts them as, what each pack is worth,
/// and what each customer group pays for it — one card each.</summary>
public sealed partial class ProductsViewModel : LocalisedViewModel
{
    /// <summary>Whether a pack priced at <paramref name="packPrice"/> for <paramref name="factor"/> base units
    /// falls under the minimum: the typed minimum when cost can be seen, else the saved floor per unit.
    /// A minimum past Money's range counts as under.</summary>
    private bool PackPriceBelowMinimumLive(Money packPrice, long factor)
    {
        // The typed minimum wins only when cost can be seen and the field reads. Otherwise the
        // saved per-unit floor applies, so a hidden or unreadable minimum field still checks
        // against the stored one.
        Money? floor = CanSeeCost && TryReadMinPrice(out Money? typedMinimum) ? typedMinimum : packFloorPerUnit;
        try
        {
            // When MinimumFor gives no minimum, nothing counts as under.
            return PackPricing.MinimumFor(floor, factor) is { } minimum && packPrice.ScaledUnits < minimum.ScaledUnits;
        }
        catch (OverflowException)
        {
            // When the pack minimum cannot be held in Money, the pack is treated as under it. The
            // price is flagged rather than passed.
            return true;
        }
    }

    /// <summary>The pack's typed retail price, or <c>null</c> when the field is empty or unreadable.</summary>
    private Money? TypedPackPrice(PackRowViewModel row) =>
        row.PriceText.Trim().Length != 0 ? TypedMoney(row.PriceText.Trim()) : null;

    /// <summary>The suggested pack price: the piece price times the count, or <c>null</c> when either
    /// cannot be read or the result is out of range.</summary>
    private Money? SuggestedPriceOf(PackRowViewModel row)
    {
        if (row.Factor is not { } factor || TypedMoney(Price) is not { } piece)
        {
            return null;
        }

        try
        {
            // The piece price times the count. For example, 1.25 × 12 gives 15.00. A product that
            // overflows decimal, or an amount Money will not take, turns into no suggestion
            // instead of an error.
            return Money.FromDecimal(piece.ToDecimal() * factor, currency);
        }
        catch (OverflowException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>What one of the product's own units cost: from the stock on hand when there is some,
    /// else the typed cost; <c>null</c> when cost is hidden or unreadable.</summary>
    private Money? CostPerOwnUnit()
    {
        if (!CanSeeCost)
        {
            return null;
        }

        // Stock on hand takes precedence over the typed cost. Stock with zero or negative quantity
        // is skipped, which also keeps the division below off zero.
        if (held is { } stock && stock.Quantity.ToDecimal() > decimal.Zero)
        {
            decimal baseQuantity = stock.Quantity.ToBase().ToDecimal();
            // With no product unit, one own unit is taken as one base unit.
            long unitFactor = ProductUnit()?.FactorToBase ?? 1L;
            // Average cost per base unit, scaled back up to one of the product's own units and
            // rounded to 4 places. For example, stock worth 30.00 over 12 base units with a unit
            // factor of 6 gives 30 / 12 × 6 = 15.0000.
            return Money.FromDecimal(decimal.Round(stock.Value.ToDecimal() / baseQuantity * unitFactor, 4), currency);
        }

        return TryReadCost(out Money? typedCost) ? typedCost : null;
    }

    /// <summary>Writes every pack card's labels, lines and messages, then recounts what wants fixing.</summary>
    private void ComposePackRows()
    {
        Money? piece = TypedMoney(Price);
        string baseSingular = BaseUnitSingular;
        string basePlural = BaseUnitPlural;
        Money? costPer = CostPerOwnUnit();
        Money? floor = CanSeeCost && TryReadMinPrice(out Money? typedMinimum) ? typedMinimum : null;
        foreach (PackRowViewModel row in PackRows)
        {
            string pack = PackLabel(row);
            var named = new Dictionary<string, string>(StringComparer.Ordinal) { ["pack"] = pack };
            row.DisplayName = row.UnitCode.Length == 0 ? string.Empty : NameOfUnit(row.UnitCode);
            // A row that is removed by saving gets the archive wording. Any other row gets the
            // remove wording, which names the product.
            row.RemoveLabel = row.RemovesBySaving
                ? Localiser.Text(ProductsPageStringKeys.PackArchiveRow, named)
                : Localiser.Text(ProductsPageStringKeys.PackRemoveRow, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["product"] = Name.Trim(),
                    ["pack"] = pack,
                });
            row.UnitName = Localiser.Text(ProductsPageStringKeys.PackNameUnit, named);
            row.HoldsName = Localiser.Text(ProductsPageStringKeys.PackNameHolds, named);
            row.HoldsOfName = Localiser.Text(ProductsPageStringKeys.PackNameHoldsOf, named);
            row.BarcodeName = Localiser.Text(ProductsPageStringKeys.PackNameBarcode, named);
            row.PriceName = Localiser.Text(ProductsPageStringKeys.PackNamePrice, named);
            row.SellName = Localiser.Text(ProductsPageStringKeys.PackNameSell, named);
            row.BuyName = Localiser.Text(ProductsPageStringKeys.PackNameBuy, named);
            row.LockTip = Localiser.Text(ProductsPageStringKeys.PackLockTip);
            row.BarcodeTip = Localiser.Text(ProductsPageStringKeys.PackBarcodeSavedTip);
            row.BarcodePlaceholder = row.UnitCode.Length == 0
                ? Localiser.Text(ProductsPageStringKeys.PackBarcodeScan)
                : Localiser.Text(ProductsPageStringKeys.PackBarcodeScanNamed, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["pack"] = InSentence(pack),
                });
            row.PendingLabel = BarcodePendingLabel;
            row.ArchiveMarkText = Localiser.Text(ProductsPageStringKeys.PackArchiveMark, named);
            row.UndoLabel = Localiser.Text(ProductsPageStringKeys.PackUndo);
            row.OpenHolderLabel = Localiser.Text(ProductsPageStringKeys.PackOpenHolder);
            // The holder link is only offered when there is a route to products.
            row.CanOpenHolder = routeProducts is not null;
            ComposeHoldsLine(row, named);
            ComposeUnitLine(row);
            ComposePriceLines(row, piece, costPer, floor, pack, baseSingular, basePlural);
        }

        // The counts read the flags set above, so they must be taken after every row has been
        // composed.
        CountPackChecks();
    }

    /// <summary>How many 'Fix these' repairs the pack tab is holding; <c>0</c> calms the tick.</summary>
    public int PackFixCount => packFixCount;

    /// <summary>How many pack warnings (not save-stoppers) want a look.</summary>
    public int PackCheckCount => packCheckCount;

    /// <summary>Rewrites both counts from the rows — <i>Fix these</i> for a broken unit, count, price or barcode;
    /// <i>worth a look</i> for the price warnings. Rows marked for archiving count for neither.</summary>
    private void CountPackChecks()
    {
        int fix = 0;
        int check = 0;
        foreach (PackRowViewModel row in PackRows)
        {
            // Rows marked for archiving are left out, so a pack about to go never blocks a save or
            // raises a warning.
            if (row.IsMarkedArchived)
            {
                continue;
            }

            fix += row.HasUnitError ? 1 : 0;
            fix += row.HoldsInvalid ? 1 : 0;
            fix += row.HasPriceError ? 1 : 0;
            fix += row.HasBarcodeError ? 1 : 0;
            check += row.HasPriceWarning ? 1 : 0;
        }

        packFixCount = fix;
        packCheckCount = check;
    }

    /// <summary>The bar's words for the pack checks, chosen by the fix count (with the warning count beside it
    /// when there are warnings), else by the warning count alone; <see cref="string.Empty"/> when the list is clean.</summary>
    private string PackChecksText()
    {
        if (packFixCount > 0)
        {
            var wordsNamed = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = Formatter.Count(packFixCount),
                ["check"] = Formatter.Count(packCheckCount),
            };
            // With fixes pending, the wording follows the fix count. The warning count is only
            // added when there is at least one warning.
            return packCheckCount > 0
                ? Localiser.Plural(ProductsPageStringKeys.PackBarFixCheck, packFixCount, wordsNamed)
                : Localiser.Plural(ProductsPageStringKeys.PackBarFix, packFixCount, wordsNamed);
        }

        return packCheckCount > 0
            ? Localiser.Plural(ProductsPageStringKeys.PackBarCheck, packCheckCount, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(packCheckCount) })
            : string.Empty;
    }

    /// <summary>Writes the line under the pack's steppers: the <c>=</c> reading, or the one thing wrong
    /// with the count. <paramref name="named"/> carries this row's <c>'pack'</c> word to the messages that name it.</summary>
    private void ComposeHoldsLine(PackRowViewModel row, Dictionary<string, string> named)
    {
        // The line shows in error styling for any count issue, even before it is counted as a fix.
        row.ResultIsError = row.HoldsIssue != PackRowIssue.None;
        // A missing count is only flagged once the packs have been checked, so a fresh empty row
        // is not reported straight away. Every other count issue is flagged at once.
        row.HoldsInvalid = row.ResultIsError
            && (row.HoldsIssue != PackRowIssue.HoldsMissing || packsChecked);
        row.ResultText = row.HoldsIssue switch
        {
            PackRowIssue.HoldsMissing => Localiser.Text(ProductsPageStringKeys.PackHoldsMissing),
            PackRowIssue.HoldsNotWhole => Localiser.Text(ProductsPageStringKeys.PackHoldsNotWhole),
            PackRowIssue.HoldsOutOfRange => Localiser.Text(ProductsPageStringKeys.PackHoldsRange, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["min"] = Formatter.Count(2L),
                ["max"] = Formatter.Count(1000000L),
                ["unit"] = BaseUnitPlural,
            }),
            PackRowIssue.HoldsChoose => Localiser.Text(ProductsPageStringKeys.PackHoldsChoose),
            PackRowIssue.FactorDuplicate or PackRowIssue.RestoreBlocked
                when row.ConflictWith is { Factor: { } sharedFactor } conflict =>
                Localiser.Text(
                    row.HoldsIssue == PackRowIssue.RestoreBlocked
                        ? ProductsPageStringKeys.PackRestoreBlocked
                        : ProductsPageStringKeys.PackHoldsSame,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["pack"] = row.HoldsIssue == PackRowIssue.RestoreBlocked ? named["pack"] : PackLabel(conflict),
                        ["other"] = PackLabel(conflict),
                        ["count"] = Formatter.Count(sharedFactor),
                        ["unit"] = BaseUnitPlural,
                    }),
            _ when row.Factor is { } pieces => Localiser.Text(ProductsPageStringKeys.PackResult, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = Formatter.Count(pieces),
                ["unit"] = BaseUnitPlural,
            }),
            _ => string.Empty,
        };
        if (row.HoldsIssue == PackRowIssue.None && row.Factor is null)
        {
            row.ResultText = string.Empty;
        }
    }

    /// <summary>Writes the unit field's error: a missing unit only once the packs were checked.</summary>
    private void ComposeUnitLine(PackRowViewModel row)
    {
        row.UnitError = row.UnitIssue switch
        {
            PackRowIssue.UnitMissing => packsChecked
                ? Localiser.Text(ProductsPageStringKeys.PackUnitMissing)
                : string.Empty,
            PackRowIssue.UnitDuplicate => Localiser.Text(ProductsPageStringKeys.PackUnitDuplicate, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["unit"] = NameOfUnit(row.UnitCode),
            }),
            PackRowIssue.UnitIsTheBase => Localiser.Text(ProductsPageStringKeys.PackUnitBase, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["unit"] = NameOfUnit(row.UnitCode),
            }),
            _ => string.Empty,
        };
    }

    /// <summary>Writes the price field's error, the suggested price an empty field points at, the per-unit
    /// reading against the piece price, and the warnings for a pack under cost or dearer per unit than the piece.</summary>
    private void ComposePriceLines(PackRowViewModel row, Money? piece, Money? costPer, Money? floor, string pack, string baseSingular, string basePlural)
    {
        Money? typed = TypedPackPrice(row);
        long? factor = row.Factor;
        row.PriceError = row.PriceIssue switch
        {
            PackRowIssue.PriceMissing when packsChecked => Localiser.Text(ProductsPageStringKeys.PackPriceMissing),
            PackRowIssue.PriceUnreadable => Localiser.Text(ProductsPageStringKeys.PackPriceUnreadable),
            PackRowIssue.PriceAboveMrp => Localiser.Text(ProductsPageStringKeys.PackVerdictPriceAboveMrp, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["pack"] = PackLabel(row),
            }),
            PackRowIssue.PriceBelowMinimum => BelowMinimumText(PackLabel(row), floor, row.Factor),
            _ => string.Empty,
        };
        // Every derived line is cleared first, so a row whose inputs have become empty or broken
        // drops its old text.
        row.PriceSub = string.Empty;
        row.PriceWarning = string.Empty;
        row.PricePlaceholder = string.Empty;
        row.SuggestionLine = string.Empty;
        row.UseSuggestionLabel = string.Empty;
        row.CanUseSuggestion = false;
        // A price is suggested only for an empty price field on a row whose unit and count have no
        // issue.
        if (row.PriceText.Trim().Length == 0
            && row.UnitIssue == PackRowIssue.None
            && row.HoldsIssue == PackRowIssue.None
            && factor is { } count
            && SuggestedPriceOf(row) is { } suggested
            && piece is { } each)
        {
            row.PricePlaceholder = Formatter.AmountPlain(suggested);
            row.SuggestionLine = Localiser.Text(ProductsPageStringKeys.PackSuggested, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = Formatter.Count(count),
                ["price"] = Formatter.AmountPlain(each),
            });
            row.UseSuggestionLabel = Localiser.Text(ProductsPageStringKeys.PackUseSuggestion, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["price"] = Formatter.AmountPlain(suggested),
            });
            // The suggestion is still shown to a user who cannot write, but it cannot be applied.
            row.CanUseSuggestion = IsWriteAllowed;
        }

        // Per-unit lines need a readable price and a positive count. The count check also keeps
        // the division below off zero.
        if (typed is not { } packPrice || factor is not { } holds || holds <= 0L)
        {
            return;
        }

        // The pack price spread over its base units, rounded to 4 places. For example, 10.00 for 4
        // gives 2.5000.
        decimal perUnit = decimal.Round(packPrice.ToDecimal() / holds, 4);
        string perUnitText = Formatter.AmountPlain(Money.FromDecimal(perUnit, currency));
        string holdsText = Localiser.Text(ProductsPageStringKeys.PackResultWords, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = Formatter.Count(holds),
            ["unit"] = basePlural,
        });
        decimal? pieceValue = piece?.ToDecimal();
        var words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["price"] = perUnitText,
            ["unit"] = baseSingular,
            ["holds"] = holdsText,
        };
        // A missing, zero or negative piece price gives the plain per-unit line, with no saving or
        // surcharge.
        if (pieceValue is { } pieceAmount && pieceAmount > decimal.Zero)
        {
            // The cost of buying the same number of pieces singly, compared with the pack price.
            decimal whole = pieceAmount * holds;
            decimal saving = whole - packPrice.ToDecimal();
            if (saving > decimal.Zero)
            {
                // The saving as a share of the single-piece total, rounded to one decimal place of
                // a percent and passed on as a fraction. For example, 12 × 1.00 against 10.80
                // saves 1.20, which is 10.0%, passed as 0.1.
                words["percent"] = Formatter.Percent(decimal.Round(saving / whole * 100m, 1) / 100m);
                row.PriceSub = Localiser.Text(ProductsPageStringKeys.PackSubUnder, words);
            }
            else if (saving < decimal.Zero)
            {
                row.PriceSub = Localiser.Text(ProductsPageStringKeys.PackSubOver, words);
            }
            else
            {
                row.PriceSub = Localiser.Text(ProductsPageStringKeys.PackSubSame, words);
            }
        }
        else
        {
            row.PriceSub = Localiser.Text(ProductsPageStringKeys.PackSubPlain, words);
        }

        var warnings = new List<string>();
        if (costPer is { } unitCost)
        {
            // The cost of one own unit times the pack's count, rounded to 4 places. For example,
            // 0.40 × 24 gives 9.6000. A pack priced under that is warned about.
            decimal packCost = decimal.Round(unitCost.ToDecimal() * holds, 4);
            if (packPrice.ToDecimal() < packCost)
            {
                warnings.Add(Localiser.Text(ProductsPageStringKeys.PackWarnBelowCost, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["pack"] = InSentence(pack),
                    ["cost"] = Formatter.AmountPlain(Money.FromDecimal(packCost, currency)),
                }));
            }
        }

        // piece has a value here because pieceValue was read from it.
        if (pieceValue is { } pieceEach && perUnit > pieceEach)
        {
            warnings.Add(Localiser.Text(ProductsPageStringKeys.PackWarnDearer, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["unit"] = baseSingular,
                ["each"] = perUnitText,
                ["piece"] = Formatter.AmountPlain(piece!.Value),
            }));
        }

        // Both warnings can show together, one per line.
        row.PriceWarning = string.Join('\n', warnings);
    }

    /// <summary>The below-minimum message, naming the pack's minimum when cost can be seen and both the floor
    /// and the count are known; the plain wording otherwise or when the minimum is past Money's range.</summary>
    private string BelowMinimumText(string pack, Money? floor, long? factor)
    {
        var words = new Dictionary<string, string>(StringComparer.Ordinal) { ["pack"] = pack };
        if (!CanSeeCost || floor is not { } minimum || factor is not { } count)
        {
            return Localiser.Text(ProductsPageStringKeys.PackVerdictPriceBelowMinimumPlain, words);
        }

        try
        {
            // The per-unit floor times the count, rounded half up. For example, 0.50 × 12 gives
            // 6.00.
            words["min"] = Formatter.AmountPlain(minimum.Multiply(count, RoundingMode.HalfUp));
        }
        catch (OverflowException)
        {
            // A minimum past Money's range falls back to the wording that names no amount.
            return Localiser.Text(ProductsPageStringKeys.PackVerdictPriceBelowMinimumPlain, words);
        }

        return Localiser.Text(ProductsPageStringKeys.PackVerdictPriceBelowMinimum, words);
    }

    /// <summary>Rebuilds the sold-as and bought-as choices from the base unit and the active packs, falling
    /// back to the base unit when the chosen pack is no longer offered.</summary>
    private void ReconcileDefaults(List<PackRowViewModel> active)
    {
        string baseName = NameOfUnit(UnitCode);
        List<PackHoldsChoice> sold = [new PackHoldsChoice(Guid.Empty, baseName)];
        List<PackHoldsChoice> bought = [new PackHoldsChoice(Guid.Empty, baseName)];
        // Rows without a unit code are never offered as a choice.
        foreach (PackRowViewModel row in active.Where(each => each.UnitCode.Length > 0))
        {
            string unitName = NameOfUnit(row.UnitCode);
            if (row.IsSold)
            {
                sold.Add(new PackHoldsChoice(row.RowId, unitName));
            }

            if (row.IsBought)
            {
                bought.Add(new PackHoldsChoice(row.RowId, unitName));
            }
        }

        // A sold-as choice that is no longer offered falls back to the base unit, which is keyed
        // by the empty Guid.
        if (sold.All(choice => choice.Key != soldAsKey))
        {
            soldAsKey = Guid.Empty;
        }

        // Bought-as falls back to the base unit in the same way.
        if (bought.All(choice => choice.Key != boughtAsKey))
        {
            boughtAsKey = Guid.Empty;
        }

        // Both lists are compared before either is synced, and each is only rewritten when it
        // differs. An unchanged list is left alone for the view.
        bool soldChanged = ChoicesChanged(SoldAsChoices, sold);
        bool boughtChanged = ChoicesChanged(BoughtAsChoices, bought);
        if (soldChanged)
        {
            SyncChoices(SoldAsChoices, sold);
        }

        if (boughtChanged)
        {
            SyncChoices(BoughtAsChoices, bought);
        }

        // Both selections are announced every time, because either key may have been reset above
        // even when its list stayed the same.
        Notify(nameof(SoldAs));
        Notify(nameof(BoughtAs));
    }

    private static bool ChoicesChanged(ObservableCollection<PackHoldsChoice> current, List<PackHoldsChoice> wanted) =>
        current.Count != wanted.Count || !current.Zip(wanted).All(pair => pair.First.Equals(pair.Second));

    /// <summary>The first 3 group price lines a pack card shows — groups with a percentage or a price other
    /// than retail; <paramref name="more"/> counts the rest.</summary>
    private List<ProductGroupPriceLine> PackGroupColumns(out int more)
    {
        List<ProductGroupPriceLine> shown = packGroupLines
            .Where(line => line.GroupUid != Guid.Empty && (line.Percentage.HasValue || line.Reason != ProductGroupPriceReason.Retail))
            .ToList();
        // For example, 5 qualifying groups show 3, and 2 are counted as more.
        more = Math.Max(0, shown.Count - 3);
        return shown.Take(3).ToList();
    }

    private PackGroupCell BaseGroupCell(ProductGroupPriceLine line, Money? floor, string dash)
    {
        if (line.Price is not { } amount)
        {
            return new PackGroupCell(dash, string.Empty, false);
        }

        string amountText = Formatter.AmountPlain(amount);
        return line.Reason switch
        {
            ProductGroupPriceReason.SetForGroup => new PackGroupCell(amountText, Localiser.Text(ProductsPageStringKeys.GroupSetForGroup), false),
            ProductGroupPriceReason.GroupPercentage => new PackGroupCell(amountText, PercentOff(line.Percentage.GetValueOrDefault()), false),
            ProductGroupPriceReason.HeldAtMinimum => new PackGroupCell(amountText, HeldWords(floor, 1L), true),
            _ => new PackGroupCell(amountText, Localiser.Text(ProductsPageStringKeys.PackGroupSame), false),
        };
    }

    /// <summary>A group's price for a pack: the pack's price less the group's percentage, held at the floor
    /// when it would fall under it; the pack's own price when no discount applies or it is out of range.</summary>
    private PackGroupCell PackGroupCellFor(ProductGroupPriceLine line, Money? levelPrice, long? factor, Money? floor, string dash)
    {
        // Without a pack price or a count, the cell shows only the dash.
        if (levelPrice is not { } level || factor is not { } count)
        {
            return new PackGroupCell(dash, string.Empty, false);
        }

        var same = new PackGroupCell(Formatter.AmountPlain(level), Localiser.Text(ProductsPageStringKeys.PackGroupSame), false);
        // The percentage as a fraction, turned into whole parts per million. For example, 0.125
        // becomes 125000.
        decimal partsPerMillion = decimal.Round(line.Percentage.GetValueOrDefault() * 1000000m, MidpointRounding.AwayFromZero);
        // Below one part per million, above 100%, or with discounts prohibited, the group pays the
        // pack's own price.
        if (DiscountProhibited || partsPerMillion < decimal.One || partsPerMillion > 1000000m)
        {
            return same;
        }

        try
        {
            (Money groupPrice, bool heldAtFloor) = PackPricing.PriceForGroup(
                level,
                CustomerGroupDiscount.Of(line.GroupUid, line.GroupName, (long)partsPerMillion),
                floor,
                count,
                RoundingMode.HalfUp);
            return new PackGroupCell(
                Formatter.AmountPlain(groupPrice),
                heldAtFloor ? HeldWords(floor, count) : PercentOff(line.Percentage.GetValueOrDefault()),
                heldAtFloor);
        }
        catch (OverflowException)
        {
            // If the group price cannot be held in Money, the pack's own price is shown instead.
            return same;
        }
    }

    private string PercentOff(decimal fraction) =>
        Localiser.Text(ProductsPageStringKeys.PackGroupOff, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["percent"] = Formatter.Percent(fraction),
        });
}

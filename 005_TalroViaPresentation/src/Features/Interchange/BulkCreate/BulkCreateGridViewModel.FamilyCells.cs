using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// Feeds the product grid from the workbook model.
/// </summary>
public sealed partial class BulkCreateGridViewModel : LocalisedViewModel, IColumnChooserHost, IBulkCreateOptionsHost
{
    /// <summary>The family's not-yet-chosen side, made visible in the folded cell per its kind.</summary>
    private SheetCell? FamilyCell(BulkCreateRow data, BulkCreateColumn definition, int place)
    {
        // An option row whose head cannot be found falls through to the head checks below and,
        // since it is not a head, gets no family cell.
        if (data.IsOption)
        {
            BulkCreateRow? head = HeadOf(data);
            if (head is not null)
            {
                return OptionCell(data, head, definition, place);
            }
        }

        if (!data.IsHead)
        {
            return null;
        }

        // A family without a spec counts as unfolded.
        bool folded = familySpecs.TryGetValue(data.FamilyKey, out BulkCreateFamilySpec? family) && family.Folded;
        switch (RoleAt(place, isHead: true))
        {
            case BulkCreateFamilyRole.Locked:
                return new SheetCell(string.Empty, SheetCellFlags.Locked | SheetCellFlags.Muted);
            case BulkCreateFamilyRole.OptionOwn:
                bool starting = definition.Id is "opening_qty" or "bought_qty";
                // Serial families show no stock total: their options carry no typed opening or
                // bought quantity.
                return starting && !IsFamilySerial(data)
                    ? new SheetCell(StockTotalText(data, definition.Id), SheetCellFlags.Locked)
                    : new SheetCell(localiser.Text(BulkEditGridStringKeys.GridEmpty), SheetCellFlags.Locked | SheetCellFlags.Muted);
            case BulkCreateFamilyRole.StartingValue:
                if (folded)
                {
                    return FoldedStartingCell(data, definition, place);
                }

                // An unfolded family's option column on the head row is left to the ordinary cell,
                // hence the fall-through to null.
                break;
        }

        return null;
    }

    /// <summary>
    /// One option's own row: structural = the family's value, option = its SKU, barcode, and the
    /// numerics only where they are typed (a serial, or a product that turned stock off).
    /// </summary>
    private SheetCell OptionCell(
        BulkCreateRow data,
        BulkCreateRow head,
        BulkCreateColumn definition,
        int place)
    {
        SheetCellFlags flags = SheetCellFlags.None;
        string? ruleTone = null;
        // The role decides first; only cells with no family role reach the per-column rules after
        // the switch.
        switch (RoleAt(place, isHead: false))
        {
            case BulkCreateFamilyRole.FamilyOwn:
                // Every option of one family carries the same value: the cells run down the column.
                return WordsCell(definition, head.Cells[place], flags | SheetCellFlags.Locked, null);
            case BulkCreateFamilyRole.Locked:
                return new SheetCell(string.Empty, SheetCellFlags.Locked | SheetCellFlags.Muted);
            case BulkCreateFamilyRole.StartingValue:
            case BulkCreateFamilyRole.OptionOwn:
                ApplyVerdictFlags(data, definition, ref flags, ref ruleTone);
                // A family that turned stock off locks its stock-needing option columns even when
                // a value was typed.
                if (BulkCreateColumns.NeedsStock(definition) && IsFamilyNotStocked(data))
                {
                    flags |= SheetCellFlags.Locked | SheetCellFlags.Muted;
                }

                string optionText = data.Cells[place];
                // A blank option cell shows the head's value in italic and muted, as the value it
                // inherits rather than its own.
                return optionText.Length > 0
                    ? WordsCell(definition, optionText, flags, ruleTone)
                    : WordsCell(definition, head.Cells[place], flags | SheetCellFlags.Italic | SheetCellFlags.Muted, ruleTone);
        }

        ApplyVerdictFlags(data, definition, ref flags, ref ruleTone);
        if (definition.Id == "sku")
        {
            // The written SKU wins; while it is blank the shown value is the suggestion, in italic
            // because the value is the client's to take, replace, or leave empty.
            string written = data.Cells[place];
            return written.Length > 0
                ? new SheetCell(written, flags)
                : new SheetCell(SuggestedSkuOf(data, head), flags | SheetCellFlags.Italic | SheetCellFlags.Muted);
        }

        if (definition.Id == "barcode")
        {
            string barcode = data.Cells[place];
            BulkCreateFamilySpec? givesBarcodes;
            // The "barcode on create" placeholder shows only while the barcode is blank; a typed
            // barcode always wins over the family choice.
            return barcode.Length == 0 && familySpecs.TryGetValue(data.FamilyKey, out givesBarcodes)
                    && givesBarcodes.GiveBarcodes
                ? new SheetCell(
                    localiser.Text(BulkCreateOptionsStringKeys.BarcodeOnCreate),
                    flags | SheetCellFlags.Muted)
                : new SheetCell(barcode, flags);
        }

        if (definition.Id is "opening_qty" or "bought_qty")
        {
            // Serial and unstocked families allow no quantity on an option row; the cell reads as
            // empty and is locked whatever it holds.
            if (IsFamilySerial(data) || IsFamilyNotStocked(data))
            {
                return new SheetCell(
                    localiser.Text(BulkEditGridStringKeys.GridEmpty),
                    flags | SheetCellFlags.Locked | SheetCellFlags.Muted);
            }
        }

        // Opening and bought quantity exclude each other: once one holds a value the other is
        // locked.
        if (LockedByStockChoice(data, definition, place))
        {
            flags |= SheetCellFlags.Locked | SheetCellFlags.Muted;
        }

        return new SheetCell(data.Cells[place], flags, ruleTone);
    }

    /// <summary>The option's suggested SKU, rebuilt only when the family SKU it is derived from changed.</summary>
    private string SuggestedSkuOf(BulkCreateRow option, BulkCreateRow head)
    {
        // A blank family SKU yields no suggestion, so the option cell stays empty rather than
        // showing a SKU built from nothing.
        string parentSku = head.Cells[PlaceOf["sku"]].Trim();
        if (parentSku.Length == 0)
        {
            return string.Empty;
        }

        // The cache is keyed by option and checked against the parent SKU it was built from;
        // editing the family SKU makes every cached suggestion stale on its next read, without an
        // explicit clear.
        if (suggestedSkus.TryGetValue(option.Key, out (string ParentSku, string Suggested) cached)
            && cached.ParentSku == parentSku)
        {
            return cached.Suggested;
        }

        IReadOnlyList<string> coded = [.. option.Coordinates.Select(CodeOf)];
        string suggestion = BulkCreateFamilies.SuggestedSku(optionVocabulary.SkuPattern, parentSku, coded);
        suggestedSkus[option.Key] = (parentSku, suggestion);
        return suggestion;
    }

    /// <summary>A value's stored code where it already exists, otherwise a fresh one.</summary>
    private string CodeOf(BulkCreateCoordinate coordinate)
    {
        string key = ValueKey(coordinate.Attribute, coordinate.Value);
        if (existingValueCodes.TryGetValue(key, out string? existing))
        {
            return existing;
        }

        // A value with neither a stored nor a planned code gets one suggested against an empty
        // taken-set, so two such values may be given the same code here.
        return newValueCodes.TryGetValue(key, out string? fresh)
            ? fresh
            : ImportValueCodes.SuggestFor(coordinate.Value, "VAL", new HashSet<string>(StringComparer.Ordinal));
    }

    /// <summary>
    /// A folded column's starting value: the options agree or they do not; when money amounts do not,
    /// the cell carries the range (<c>1 / 1,5</c>), the grid's "varies" made informative.
    /// </summary>
    private SheetCell FoldedStartingCell(BulkCreateRow head, BulkCreateColumn definition, int place)
    {
        SheetCellFlags flags = SheetCellFlags.None;
        string? ruleTone = null;
        ApplyVerdictFlags(head, definition, ref flags, ref ruleTone);

        List<BulkCreateRow> options = OptionsOfHead(head);
        if (definition.Kind == BulkCreateCellKind.Amount)
        {
            // Money ranges.
            Money? low = null;
            Money? high = null;
            foreach (BulkCreateRow option in options)
            {
                if (MoneyOf(EffectiveText(option, place)) is not { } amount)
                {
                    continue;
                }

                // Options whose effective text is not a money amount are skipped, so one blank
                // option does not turn the range into "varies".
                low = low is null || amount < low ? amount : low;
                high = high is null || amount > high ? amount : high;
            }

            // Equal extremes show as one plain amount; no parseable amount at all falls back to
            // the head's own text.
            return low is not null && high is not null
                ? low == high ? new SheetCell(formatter.AmountPlain((Money)low), flags, ruleTone)
                : new SheetCell(RangeText((Money)low, (Money)high), flags | SheetCellFlags.Italic | SheetCellFlags.Muted, ruleTone)
                : WordsCell(definition, head.Cells[place], flags, ruleTone);
        }

        // With no options the head's own text is the comparison base, so an empty family shows its
        // head value unchanged.
        string first = options.Count > 0 ? EffectiveText(options[0], place) : head.Cells[place];
        // Comparison is ordinal on the text, so "1.0" and "1" count as different and show as
        // "varies".
        if (options.Any(option => !string.Equals(EffectiveText(option, place), first, StringComparison.Ordinal)))
        {
            return new SheetCell(
                localiser.Text(BulkEditGridStringKeys.GridVaries),
                flags | SheetCellFlags.Italic | SheetCellFlags.Muted,
                ruleTone);
        }

        return WordsCell(definition, first, flags, ruleTone);
    }

    private string RangeText(Money low, Money high) => localiser.Text(
        BulkEditGridStringKeys.GridRange,
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["low"] = formatter.AmountPlain(low),
            ["high"] = formatter.AmountPlain(high),
        });

    /// <summary>
    /// The folded profit is the range of the options' own profits, not the profit of the ranges.
    /// </summary>
    private SheetCell FoldedProfitCell(BulkCreateRow head, SheetCellFlags flags)
    {
        // Each option's profit is worked from its own price and cost before the extremes are
        // taken; with prices 10 and 12 and costs 4 and 9, the range is 3 / 6, not the 1 / 8 the
        // separate ranges would give.
        Money? low = null;
        Money? high = null;
        foreach (BulkCreateRow option in OptionsOfHead(head))
        {
            Money? profit = BulkEditProfit.Of(MoneyOf(Eff(option, "price")), MoneyOf(Eff(option, "cost")));
            // Options missing a price or cost add nothing; if every option lacks one, the cell is
            // empty and muted.
            if (profit is null)
            {
                continue;
            }

            low = low is null || profit < low ? profit : low;
            high = high is null || profit > high ? profit : high;
        }

        return low is null || high is null
            ? new SheetCell(string.Empty, flags | SheetCellFlags.Muted)
            : low == high
                ? new SheetCell(formatter.AmountPlain((Money)low), flags | SheetCellFlags.Italic | SheetCellFlags.Muted)
                : new SheetCell(RangeText((Money)low, (Money)high), flags | SheetCellFlags.Italic | SheetCellFlags.Muted);
    }

    /// <summary>The sum of the family's options' own stock cells — what the products will hold.</summary>
    private string StockTotalText(BulkCreateRow head, string columnId)
    {
        decimal total = 0;
        foreach (BulkCreateRow option in OptionsOfHead(head))
        {
            total += StockOf(option, columnId);
        }

        // A zero total shows as an empty cell rather than "0", so a family with no stock typed
        // looks untouched.
        return total == 0 ? string.Empty : formatter.Number(total, 4);
    }

    /// <summary>
    /// An option's stock as typed in the given column; <c>opening_qty</c> is the default.
    /// </summary>
    private decimal StockOf(BulkCreateRow option) => StockOf(option, "opening_qty");

    /// <summary>
    /// Anything that does not parse, including a blank cell or a negative sign (AllowDecimalPoint
    /// permits no sign), counts as zero stock.
    /// </summary>
    private decimal StockOf(BulkCreateRow option, string columnId) => decimal.TryParse(
        BulkCreateCellText.Normalise(
            BulkCreateCellKind.Quantity,
            option.Cells[PlaceOf[columnId]],
            currency),
        System.Globalization.NumberStyles.AllowDecimalPoint,
        System.Globalization.CultureInfo.InvariantCulture,
        out decimal value)
            ? value
            : 0;

    /// <summary>A hoverable cell's family rule, family-level.</summary>
    private (string Text, BulkCreateRuleTone Tone)? FamilyRule(BulkCreateRow data, int spec)
    {
        // Without variant access no family rule is shown at all, including the name hint.
        if (!access.Variants)
        {
            return null;
        }

        // Only the two columns a client enters by hand carry the stock-entry rule.
        const string Start = "opening_qty";
        const string Bought = "bought_qty";

        BulkCreateColumn definition = specs[spec];
        int place = placeOfSpec[spec];
        if (data.IsOption)
        {
            BulkCreateRow? head = HeadOf(data);
            if (head is not null)
            {
                // The stock-entry rule takes precedence over the structural lock message for
                // quantity columns.
                if (definition.Id is Start or Bought)
                {
                    return StockEntryRule(data, definition, place);
                }

                // A structural cell on an option row takes what is typed on the family row.
                return definition.Kind is not BulkCreateCellKind.Tick
                        && RoleAt(place, isHead: false) is BulkCreateFamilyRole.FamilyOwn
                    ? (localiser.Text(
                        BulkCreateOptionsStringKeys.BarFamilyLocked,
                        new Dictionary<string, string>(StringComparer.Ordinal) { ["family"] = head.Cells[PlaceOf["name"]] }),
                        BulkCreateRuleTone.Info)
                    : null;
            }
        }

        if (data.IsHead)
        {
            if (definition.Id is Start or Bought)
            {
                return StockEntryRule(data, definition, place);
            }

            if (definition.Kind is not BulkCreateCellKind.Tick
                && RoleAt(place, isHead: true) is BulkCreateFamilyRole.StartingValue)
            {
                // The options' column above is where the value belongs now; saying so on the untouched
                // row is what stops the client typing "Purple" on it and being surprised at the save.
                System.Collections.Generic.List<BulkCreateRow> options = OptionsOfHead(data);
                // The count is of options whose cell is still blank, i.e. those that will take the
                // head's starting value.
                int empty = options.Count(option => option.Cells[place].Length == 0);
                return (localiser.Text(
                        BulkCreateOptionsStringKeys.BarStartingValue,
                        new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["column"] = ColumnTitle(definition.Id),
                            ["count"] = formatter.Count(empty),
                            ["total"] = formatter.Count(options.Count),
                        }),
                        BulkCreateRuleTone.Info);
            }

            return null;
        }

        // Advisory only.
        return definition.Id == "name" && data.Cells[PlaceOf["name"]].Trim().Length > 0
            ? (localiser.Text(
                    BulkCreateOptionsStringKeys.BarNameHint,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["chip"] = localiser.Text(BulkCreateOptionsStringKeys.ChipAdd),
                        ["key"] = optionsKeyHint,
                    }),
                BulkCreateRuleTone.Info)
            : null;
    }

    /// <summary>
    /// The stock-entry rule for an opening or bought quantity cell.
    /// </summary>
    private (string Text, BulkCreateRuleTone Tone) StockEntryRule(BulkCreateRow data, BulkCreateColumn column, int place)
    {
        bool bought = column.Id == "bought_qty";
        // The locked case is tested first, so a serial family whose other quantity is filled shows
        // the lock rule, not the serial one.
        return LockedByStockChoice(data, column, place)
            ? (localiser.Text(bought ? BulkCreateBoughtStringKeys.RuleHasOpening : BulkCreateBoughtStringKeys.RuleHasBought),
                BulkCreateRuleTone.Info)
            : IsFamilySerial(data)
                ? (localiser.Text(
                        bought ? BulkCreateBoughtStringKeys.RuleSerial : BulkCreateOptionsStringKeys.BarSerialStock),
                    BulkCreateRuleTone.Info)
                : (localiser.Text(
                        bought ? BulkCreateBoughtStringKeys.BarOption : BulkCreateOptionsStringKeys.BarOptionOwn),
                    BulkCreateRuleTone.Info);
    }

    /// <summary>
    /// The fill's bar. <c>null</c> while the selection is one cell, there is no key or value to fill,
    /// or there are no families.
    /// </summary>
    private (string Text, BulkCreateRuleTone Tone)? FillSelectionRule()
    {
        int cells = selection.RowCount * selection.ColumnCount;
        // A single-cell selection or no active value makes a fill pointless, so the bar stays
        // silent.
        if (!access.Variants || headRows.Count == 0 || cells <= 1 || FillSelectionKeyHint.Length == 0
            || ActiveValueText.Length == 0)
        {
            return null;
        }

        return (localiser.Text(
                BulkCreateOptionsStringKeys.BarFillSelection,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["key"] = FillSelectionKeyHint,
                    ["value"] = ActiveValueText,
                    ["count"] = formatter.Count(cells),
                }),
            BulkCreateRuleTone.Info);
    }

    /// <summary>
    /// A product row's identity: a number, the family's name, and for an option its own combination
    /// — the grid's bar is the one steady line of prose, so it must say what the smeared product
    /// cells no longer can.
    /// </summary>
    private string FamilyRowTitle(BulkCreateRow data, int number)
    {
        // An option whose head is missing gets an empty title rather than a partial one.
        BulkCreateRow? head = data.IsHead ? data : HeadOf(data);
        if (head is null)
        {
            return string.Empty;
        }

        Dictionary<string, string> template = new(StringComparer.Ordinal)
        {
            ["row"] = localiser.Text(BulkCreateStringKeys.RowNumber, new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = formatter.Count(number) }),
            ["product"] = head.Cells[PlaceOf["name"]],
        };
        if (data.IsOption)
        {
            template["option"] = string.Join(OptionSeparator, data.Coordinates.Select(each => each.Value));
        }

        return localiser.Text(
            data.IsOption ? BulkCreateOptionsStringKeys.BarRowOption : BulkCreateOptionsStringKeys.BarRowFamily,
            template);
    }

    /// <summary>
    /// One product's name as a single line for the accessibility listing: an option carries its
    /// family's name followed by its own combination.
    /// </summary>
    private string NameForListing(BulkCreateRow row)
    {
        if (row.IsOption && HeadOf(row) is { } head)
        {
            return head.Cells[PlaceOf["name"]]
                + " "
                + string.Join(OptionSeparator, row.Coordinates.Select(each => each.Value));
        }

        return row.Cells[PlaceOf["name"]];
    }

    private ResourceKey? OptionsRefusalOf(int visibleRow)
    {
        BulkCreateRow? row = RowAt(visibleRow);
        if (row is null)
        {
            return BulkCreateOptionsStringKeys.DisabledEmptyRow;
        }

        if (row.IsOption)
        {
            return BulkCreateOptionsStringKeys.DisabledOptionRow;
        }

        // A head or plain product needs a name before options can be built for it; a blank name is
        // refused as an empty row.
        return row.Cells[PlaceOf["name"]].Trim().Length == 0
            ? BulkCreateOptionsStringKeys.DisabledEmptyRow
            : null;
    }

    /// <summary>The ribbon's button: the window opens on the grid's own active row.</summary>
    public void RequestOptions() => RequestOptions(activeRow);

    /// <summary>
    /// Opens the variants dialog for a row, or — where the row is unusable — tells the client why
    /// through the <see cref="INotifier"/>.
    /// </summary>
    public void RequestOptions(int visibleRow)
    {
        if (!access.Variants)
        {
            return;
        }

        // A null target with no refusal means variant access is off, which is silent; a refusal is
        // told to the client.
        if (TargetOf(visibleRow, out ResourceKey? refusal) is null)
        {
            if (refusal is { } key)
            {
                notifier?.Info(localiser.Text(key));
            }

            return;
        }

        OptionsRequested?.Invoke(
            this,
            new BulkCreateOptionsRequestedEventArgs(visibleRow));
    }

    public BulkCreateOptionsTarget? TargetOf(int visibleRow, out ResourceKey? refusal)
    {
        refusal = null;
        if (!access.Variants)
        {
            return null;
        }

        refusal = OptionsRefusalOf(visibleRow);
        // The second test only narrows the row to non-null; OptionsRefusalOf already refused a
        // missing row.
        if (refusal is not null || RowAt(visibleRow) is not { } row)
        {
            return null;
        }

        // A row without a spec passes a null family; the spec is passed on only when the row is
        // already a head.
        familySpecs.TryGetValue(row.Key, out BulkCreateFamilySpec? family);
        BulkCreateExistingOption[] existing = [.. OptionsOfHead(row).Select(option => new BulkCreateExistingOption(
            option.Key,
            option.Coordinates,
            HasTypedValues(option),
            StockOf(option)))];
        return new BulkCreateOptionsTarget(
            row.Key,
            row.Cells[PlaceOf["name"]].Trim(),
            row.Cells[PlaceOf["sku"]].Trim(),
            row.IsHead ? family : null,
            existing);
    }

    private static bool HasTypedValues(BulkCreateRow option)
    {
        // Only option- or stock-role cells count as typed; text in structural or excluded places
        // does not mark the option as edited.
        for (int place = 0; place < option.Cells.Length; place++)
        {
            bool changed = option.Cells[place].Length > 0;
            if (changed)
            {
                BulkCreateFamilyRole role = RoleAt(place, isHead: false);
                changed = role is BulkCreateFamilyRole.StartingValue or BulkCreateFamilyRole.OptionOwn;
            }

            if (changed)
            {
                return true;
            }
        }

        return false;
    }
}

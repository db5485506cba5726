using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Application.Interchange.Products;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// Adds options to an open family. One option is one row of a NEW family: the same
/// columns, pre-filled from the family's head.
///
/// Attributes and their values are chosen off a catalogue, not typed: the operator picks
/// the attribute and its existing values, and supplies a value only where the value is
/// new. That keeps <c>Size=M</c> deciding exactly one value.
/// </summary>
public sealed partial class BulkCreateGridViewModel : LocalisedViewModel, IColumnChooserHost, IBulkCreateOptionsHost
{
    /// <summary>
    /// The line an option's price pre-fills from, and its selling-unit quantity read back.
    /// The retail, because a variant's price is what a sale rings.
    /// </summary>
    private const string OptionPriceSpec = "price";

    /// <summary>
    /// Settles the option row's pack prices and stock chain from the cells the edit changed.
    /// </summary>
    private void Settle(BulkCreateRow row, HashSet<int> editedPlaces)
    {
        int price = PlaceOf[OptionPriceSpec];
        bool priceChanged = editedPlaces.Contains(price);
        // Every pack reads the same flag for a change to the piece price. The order of the packs
        // does not matter, because none of them reads another pack's price.
        FillPackPrice(row, "box_size", "box_price", priceChanged, editedPlaces);
        FillPackPrice(row, "carton_size", "carton_price", priceChanged, editedPlaces);
        FillPackPrice(row, "strip_size", "strip_price", priceChanged, editedPlaces);
        // Stock is settled after the prices. It reads the sizes, never the prices.
        SettleStock(row, editedPlaces);
    }

    /// <summary>
    /// Settles one pack's price from its size or from the piece price, unless the operator
    /// keyed the pack price itself. The carton and box prices also follow an edit of the
    /// sizes they are counted through.
    /// </summary>
    private void FillPackPrice(BulkCreateRow row, string sizeId, string priceId, bool pieceChanged,
                               HashSet<int> editedPlaces)
    {
        // A variant without this pack's price column has nothing to fill.
        if (SpecOf(priceId) < 0) return;                        // the variant carries no such price
        int target = PlaceOf[priceId]; int size = PlaceOf[sizeId];
        // A size edit anywhere on the pack chain means the derived total may have changed.
        bool sizeChanged = editedPlaces.Contains(size)
            || sizeId == "carton_size" && editedPlaces.Contains(PlaceOf["box_size"])
            || sizeId == "box_size" && editedPlaces.Contains(PlaceOf["strip_size"])
            || sizeId == "carton_size" && editedPlaces.Contains(PlaceOf["strip_size"]);
        // Only an edit to the piece price or to a size on this pack's chain can change a derived
        // pack price. Any other edit leaves it untouched.
        if (!pieceChanged && !sizeChanged) return;
        // A price the operator keys in this same edit wins over any figure derived from it.
        if (editedPlaces.Contains(target)) return;              // the operator keyed this pack's own price
        bool filled = row.IsFilled(target);
        // Row state is kept as one bit per place in a 64-bit mask, so this test assumes every
        // place is below 64.
        bool tickedClear = (row.Cleared & (1L << target)) != 0;
        // An empty pack price whose clear bit is set was emptied on purpose, so a size edit alone
        // leaves it empty. Only a change of the piece price refills it.
        if (!filled && tickedClear && !pieceChanged) return;
        // An unfilled cell that still holds text the pricing rules do not read as empty is left
        // alone. The text is judged with the account's currency.
        if (!filled && !BulkCreatePackPricing.IsEmpty(row.Cells[target], currency)) return;
        string? derived = BulkCreatePackPricing.PriceFromPiece(row.Cells[PlaceOf[OptionPriceSpec]],
                                                               SizeInPieces(row, sizeId), currency);
        if (derived is null && !filled) return;                 // no figure to offer
        // A filled price with no figure to offer is emptied and hidden, so a stale derived price
        // does not outlive the piece price or the size it came from. The write never ticks, so the
        // fill does not count as an operator change.
        Put(row, target, derived ?? string.Empty, filled: derived is not null, typed: false, cleared: false);
    }

    /// <summary>
    /// The size's count in pieces, for the pack prices' arithmetic. The box and carton
    /// sizes walk from the box size in pieces; every other size is read as it stands.
    /// </summary>
    private string SizeInPieces(BulkCreateRow row, string sizeId)
    {
        // The strip size counts toward the box only while its column is shown, so a hidden strip
        // does not multiply the box into pieces.
        string boxInPieces = BulkCreatePackRules.BoxSizeInPieces(row.Cells[PlaceOf["strip_size"]],
                                                                 row.Cells[PlaceOf["box_size"]],
                                                                 StripColumnShown());
        // Example: with a box of 12 pieces and a carton of 10 boxes, the carton is 120 pieces, as
        // reckoned by CartonPieces. Any other size id is taken in its own units.
        return sizeId switch
        {
            "carton_size" => BulkCreatePackRules.CartonPieces(boxInPieces, row.Cells[PlaceOf["carton_size"]]),
            "box_size" => boxInPieces,
            _ => row.Cells[PlaceOf[sizeId]],
        };
    }

    /// <summary>
    /// Whether the strip column is visible. False when the variant carries no
    /// <c>strip_size</c> spec at all.
    /// </summary>
    private bool StripColumnShown()
    {
        int specIndex = SpecOf("strip_size");
        return specIndex >= 0 && shown.Contains(specIndex);
    }

    /// <summary>
    /// Settles the stock chain from whichever one of its numbers the operator keyed.
    /// The counts that derive are set and do not tick, so an untouched derived figure
    /// never becomes a change.
    /// </summary>
    private void SettleStock(BulkCreateRow row, HashSet<int> editedPlaces)
    {
        // Box stock is taken as the sign that the variant carries a stock chain at all.
        if (SpecOf("box_stock") < 0) return;                // the variant carries no stock chain
        int opening = PlaceOf["opening_qty"];
        int box = PlaceOf["box_stock"];
        int carton = PlaceOf["carton_stock"];
        int boxSize = PlaceOf["box_size"];
        int cartonSize = PlaceOf["carton_size"];
        int strip = PlaceOf["strip_stock"];
        int stripSize = PlaceOf["strip_size"];
        // Only one stock figure drives the recalculation. A keyed count ranks above the opening
        // quantity, and the opening quantity ranks above the sizes. So when the operator keys box
        // stock and also changes a size in one edit, the box count leads.
        BulkCreateStockEdit? keyed =
            editedPlaces.Contains(box) ? BulkCreateStockEdit.BoxCount
            : editedPlaces.Contains(carton) ? BulkCreateStockEdit.CartonCount
            : editedPlaces.Contains(strip) ? BulkCreateStockEdit.StripCount
            : editedPlaces.Contains(opening) ? BulkCreateStockEdit.OpeningStock
            : editedPlaces.Contains(boxSize) ? BulkCreateStockEdit.BoxSize
            : editedPlaces.Contains(cartonSize) ? BulkCreateStockEdit.CartonSize
            : editedPlaces.Contains(stripSize) ? BulkCreateStockEdit.StripSize
            : null;
        if (keyed is null) return;
        // The pack sizes the counts read by, converted to pieces.
        var recalculated = BulkCreatePackStock.Recalculate(new BulkCreateStockInput(keyed.Value,
            row.Cells[opening], SizeInPieces(row, "box_size"), row.Cells[box], SizeInPieces(row, "carton_size"),
            row.Cells[carton], (row.Typed & (1L << box)) != 0, (row.Typed & (1L << carton)) != 0,
            row.Cells[stripSize], row.Cells[strip], (row.Typed & (1L << strip)) != 0));
        // No result means the chain cannot be settled from these cells. Every count then stays as
        // it was.
        if (recalculated is null) return;
        if (recalculated.OpeningStock is { } openingText) Put(row, opening, openingText, filled: false, typed: false, cleared: false);
        // A count the operator typed is cleared when it is overwritten with a derived figure. The
        // clear is passed only when the cell's typed bit is set.
        if (recalculated.BoxCount is { } boxText) Put(row, box, boxText, filled: false, typed: false, cleared: (row.Typed & (1L << box)) != 0);
        if (recalculated.CartonCount is { } cartonText) Put(row, carton, cartonText, filled: false, typed: false, cleared: (row.Typed & (1L << carton)) != 0);
        if (recalculated.StripCount is { } stripText) Put(row, strip, stripText, filled: false, typed: false, cleared: (row.Typed & (1L << strip)) != 0);
    }

    /// <summary>The shown column of a variant column's code.</summary>
    public bool TryGetColumn(string id, out int column)
    {
        column = -1;
        // The family name heads the name column, which the chooser never lists.
        if (string.Equals(id, "name", StringComparison.Ordinal)) return true;
        int spec = SpecOf(id);
        // Spec 0 is the name column, which TextAt reaches through column -1. It and unknown codes
        // are refused here. The name itself is answered above.
        if (spec <= 0) return false;
        column = shown.IndexOf(spec);
        return column >= 0;
    }

    /// <summary>Shows this variant's column by its code.</summary>
    public bool ShowColumnById(string id)
    {
        int spec = SpecOf(id);
        // Spec 0, the name column, can never be shown or hidden by its code.
        if (spec <= 0) return false;
        ShowColumn(spec);
        return shown.Contains(spec);
    }

    /// <summary>Hides this variant's column by its code.</summary>
    public bool HideColumnById(string id)
    {
        int spec = SpecOf(id);
        if (spec <= 0) return false;
        HideColumn(spec);
        return !shown.Contains(spec);
    }

    /// <summary>
    /// Indexes out of range and unknown codes read as empty rather than throwing.
    /// </summary>
    public string CellText(int row, string id)
        => row < 0 || row >= rows.Count || !PlaceOf.TryGetValue(id, out int place)
            ? string.Empty : rows[row].Cells[place];

    public bool IsCellFilled(int row, string id)
        => row >= 0 && row < rows.Count && PlaceOf.TryGetValue(id, out int place) && rows[row].IsFilled(place);

    /// <summary>
    /// The text a cell actually shows — an option's family wording is its head's, unless
    /// the option wrote its own.
    /// </summary>
    private string TextAt(int row, int column)
    {
        BulkCreateRow? data = RowAt(row);
        if (data is null || column < -1 || column >= slots.Length) return string.Empty;
        // Column -1 is the row title, which reads spec 0.
        int spec = column < 0 ? 0 : slots[column];
        return EffectiveText(data, placeOfSpec[spec]);
    }

    /// <summary>
    /// Whether a switch reads as on. An empty price-change switch follows the account's default.
    /// </summary>
    private bool IsOn(BulkCreateColumn column, string text)
    {
        // A ticked cell reads as on for every switch. Only the price-change switch falls back to
        // the account's default when empty.
        if (string.Equals(text, DefaultTick, StringComparison.Ordinal)) return true;
        return text.Length == 0 && column.Id == "price_change_allowed" && access.PriceChangeAllowedByDefault;
    }

    /// <summary>
    /// This gives a non-negative remainder even for a negative value. For example, Mod(-1, 5) is 4
    /// where -1 % 5 would give -1. The modulus must not be zero.
    /// </summary>
    private static int Mod(int value, int modulus) => ((value % modulus) + modulus) % modulus;

    /// <summary>
    /// Asks the hosting screen for the one dialog this grid cannot own — picking an
    /// attribute needs the family it belongs to.
    /// </summary>
    public event EventHandler<BulkCreateOptionsRequestedEventArgs>? OptionsRequested;

    public bool OptionsAvailable => access.Variants;

    /// <summary>The chip's chord, for its tooltip.</summary>
    public string OptionsKeyHint
    {
        get => optionsKeyHint;
        set
        {
            // Null is stored as empty. An unchanged hint raises no notification and does not
            // refresh the cell bar.
            string next = value ?? string.Empty;
            if (string.Equals(optionsKeyHint, next, StringComparison.Ordinal)) return;
            optionsKeyHint = next;
            Notify(nameof(OptionsKeyHint));
            // The hint also appears in the cell bar, so that refreshes too.
            NotifyCellBar();
        }
    }

    /// <summary>
    /// The chip opens only when variants are on and the active row gives no reason to refuse.
    /// </summary>
    public bool CanOpenOptions => access.Variants && OptionsRefusalOf(activeRow) is null;

    /// <summary>
    /// Why the chip is disabled; empty otherwise.
    /// </summary>
    public string OptionsDisabledReason
        => access.Variants && OptionsRefusalOf(activeRow) is { } refused ? localiser.Text(refused) : string.Empty;

    /// <summary>The footer's count of families and their options.</summary>
    public string FooterFamilies
    {
        get
        {
            // With no families the footer shows nothing, rather than a count of zero.
            if (headRows.Count == 0) return string.Empty;
            // This counts options across every family. A family with no options has no list,
            // because its head was turned back into a plain row.
            int options = optionRows.Values.Sum(list => list.Count);
            return localiser.Plural(BulkCreateOptionsStringKeys.FooterFamilies, headRows.Count, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = formatter.Count(headRows.Count),
                ["options"] = formatter.Count(options),
            });
        }
    }

    /// <summary>
    /// Installs the vocabulary whose values the two value columns draw their suggestions
    /// from, indexes each attribute's existing value codes, and rebuilds the families so
    /// the new-value code suggestions know the taken codes.
    /// </summary>
    public void UseOptionVocabulary(BulkCreateOptionVocabulary vocabulary)
    {
        // A null vocabulary is treated as none, so the indices below end up empty.
        optionVocabulary = vocabulary ?? BulkCreateOptionVocabulary.None;
        // Reset the option code indices before rebuilding.
        existingValueCodes.Clear();
        attributeCodes.Clear();
        foreach (BulkCreateOptionGroup group in optionVocabulary.Attributes)
        {
            string foldedAttribute = ImportText.Fold(group.Attribute.Name);
            if (!attributeCodes.TryGetValue(foldedAttribute, out HashSet<string>? codes))
            {
                codes = new HashSet<string>(StringComparer.Ordinal);
                attributeCodes[foldedAttribute] = codes;
            }
            foreach (ProductAttributeValue one in group.Values)
            {
                existingValueCodes[ValueKey(group.Attribute.Name, one.Name)] = one.Code;
                codes.Add(one.Code);
            }
        }
        // Recompute new-value code suggestions with the taken codes known.
        RebuildFamilies();
        sheet.RaiseInvalidated();
    }

    /// <summary>
    /// Each column id's fixed place in <see cref="BulkCreateColumns.All"/>, the index a row's cells are kept at.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, int> PlaceOf = BulkCreateColumns.All
        .Select((column, place) => (column.Id, place)).ToDictionary(each => each.Id, each => each.place, StringComparer.Ordinal);

    /// <summary>The remembered roles of every place, on a head row and on an option row.</summary>
    private static readonly BulkCreateFamilyRole?[] HeadRoles = new BulkCreateFamilyRole?[BulkCreateColumns.All.Count];
    private static readonly BulkCreateFamilyRole?[] OptionRoles = new BulkCreateFamilyRole?[BulkCreateColumns.All.Count];

    /// <summary>
    /// The family role of a column, remembered per place and per kind of row.
    /// </summary>
    private static BulkCreateFamilyRole RoleAt(int place, bool isHead)
    {
        // The memo is static and indexed only by place and kind of row. A null entry means the
        // role has not been worked out yet. The ref writes straight into the array slot.
        ref BulkCreateFamilyRole? memo = ref (isHead ? HeadRoles : OptionRoles)[place];
        if (memo is { } known) return known;
        BulkCreateFamilyRole role = BulkCreateColumns.FamilyRoleOf(BulkCreateColumns.All[place].Id, isHead);
        memo = role;
        return role;
    }

    /// <summary>
    /// The head a row belongs to, when the row is an option with a head.
    /// </summary>
    private BulkCreateRow? HeadOf(BulkCreateRow row)
        => row.FamilyKey != 0 && headRows.TryGetValue(row.FamilyKey, out BulkCreateRow? head) ? head : null;

    /// <summary>
    /// Every option row belonging to a head, in the order the rebuild found them.
    /// </summary>
    private List<BulkCreateRow> OptionsOfHead(BulkCreateRow head)
        => head.IsHead && optionRows.TryGetValue(head.FamilyKey, out List<BulkCreateRow>? list) ? list : new List<BulkCreateRow>();

    /// <summary>
    /// The value a cell contributes to its effective row — the head's own, or the
    /// option's override when there is one. The same routing as <see cref="Eff(BulkCreateRow, string)"/>.
    /// </summary>
    private string EffectiveText(BulkCreateRow row, int place)
    {
        // Plain rows, heads and options whose head is missing all read their own cell.
        if (!(row.IsOption && HeadOf(row) is { } head)) return row.Cells[place];
        switch (RoleAt(place, isHead: false))
        {
            case BulkCreateFamilyRole.FamilyOwn: return head.Cells[place];
            // An empty option cell falls back to the head, so an option overrides only where it
            // wrote something.
            case BulkCreateFamilyRole.StartingValue: return row.Cells[place].Length > 0 ? row.Cells[place] : head.Cells[place];
            default: return row.Cells[place];
        }
    }

    /// <summary>The family-wide value of a column on either kind of row.</summary>
    private string Eff(BulkCreateRow row, string id) => EffectiveText(row, PlaceOf[id]);

    /// <summary>
    /// Whether the row's family is not stocked. <see cref="BulkCreateColumns.IsNotStocked"/> is the
    /// vocabulary's own test, so nothing here hardcodes the literal it compares against.
    /// </summary>
    private bool IsFamilyNotStocked(BulkCreateRow row) => BulkCreateColumns.IsNotStocked(Eff(row, "type"));

    /// <summary>
    /// Whether the family is held to a serial — its text, not the account flag: an
    /// override either direction changes what this row owes.
    /// </summary>
    private bool IsFamilySerial(BulkCreateRow row) => BulkCreateColumns.IsSerialOn(Eff(row, "serial_capture"));

    /// <summary>
    /// Whether a cell on this row may be edited. Derived cells never may.
    /// </summary>
    private bool MayEditPlace(BulkCreateRow data, int place)
    {
        // A row outside any family is edited freely, including its derived cells.
        if (data.FamilyKey == 0) return true;
        BulkCreateColumn column = BulkCreateColumns.All[place];
        if (column.Derived) return false;
        switch (RoleAt(place, data.IsHead))
        {
            case BulkCreateFamilyRole.FamilyOwn:
            case BulkCreateFamilyRole.ItemKey: return data.IsHead;
            case BulkCreateFamilyRole.StartingValue: return true;
            case BulkCreateFamilyRole.OptionOwn:
                // On an option, the opening and bought quantities are locked when the family is
                // serial-captured or not stocked. The option's other own stock cells stay open.
                return !data.IsHead && !((column.Id == "opening_qty" || column.Id == "bought_qty") && (IsFamilySerial(data) || IsFamilyNotStocked(data)));
            default: return false;
        }
    }

    /// <summary>
    /// Rebuilds the head and option indices over the grid's current rows, drops options
    /// whose head is gone, and clears heads left without options.
    /// </summary>
    private void RebuildFamilies()
    {
        headRows.Clear();
        optionRows.Clear();

        // First pass: build head dict.
        foreach (BulkCreateRow row in rows)
            if (row.IsHead && row.FamilyKey != 0) headRows[row.FamilyKey] = row;

        // Second pass: build option dict + collect orphans.
        List<BulkCreateRow>? orphaned = null;
        foreach (BulkCreateRow row in rows)
        {
            // Heads and plain rows are indexed by the first pass or not at all.
            if (!row.IsOption) continue;
            if (!headRows.ContainsKey(row.FamilyKey))
                (orphaned ??= new List<BulkCreateRow>()).Add(row);
            else
            {
                if (!optionRows.TryGetValue(row.FamilyKey, out List<BulkCreateRow>? list)) optionRows[row.FamilyKey] = list = new List<BulkCreateRow>();
                list.Add(row);
            }
        }

        // Options whose head is gone go with it.
        if (orphaned is not null)
        {
            // Rows are removed by their own key, together with their ticks and verdicts, so no
            // stale state is left keyed to a row that no longer exists.
            HashSet<int> gone = new(orphaned.Select(each => each.Key));
            rows.RemoveAll(each => gone.Contains(each.Key));
            tickedKeys.ExceptWith(gone);
            foreach (int key in gone) verdicts.Remove(key);
        }

        // Orphaned heads: a former head with no options is no head at all, and its row
        // follows the ordinary plain path.
        foreach (KeyValuePair<int, BulkCreateRow> pair in headRows.ToList())
        {
            // A head with no options is turned back into a plain row. It loses its family key and
            // head flag, so later passes treat it as ordinary.
            if (!optionRows.ContainsKey(pair.Key)) { pair.Value.FamilyKey = 0; pair.Value.IsHead = false; headRows.Remove(pair.Key); verdicts.Remove(pair.Key); }
        }

        // Prune specs for families that no longer exist.
        foreach (int key in familySpecs.Keys.Where(each => !headRows.ContainsKey(each)).ToList()) familySpecs.Remove(key);

        // Derive the spec for families whose spec was never stored.
        foreach (int key in headRows.Keys)
            if (!familySpecs.ContainsKey(key)) familySpecs[key] = SpecOfOptions(optionRows[key]);

        // New-value codes depend on the family specs, so they are rebuilt only once the specs are
        // final.
        RebuildNewValues();

        // An edit can delete an option, change a value, or rename the family — any of
        // which makes a remembered SKU wrong or misleading.
        suggestedSkus.Clear();
    }

    /// <summary>
    /// Derives a family spec from its option rows' coordinates: the attributes in the
    /// order first met, and each attribute's distinct values.
    /// </summary>
    private static BulkCreateFamilySpec SpecOfOptions(List<BulkCreateRow> options)
    {
        List<string> specAttributes = new();
        Dictionary<string, List<string>> valuesByFolded = new(StringComparer.Ordinal);
        foreach (BulkCreateRow option in options)
            foreach (BulkCreateCoordinate coordinate in option.Coordinates)
            {
                if (!valuesByFolded.TryGetValue(coordinate.Attribute, out List<string>? values))
                {
                    values = new List<string>();
                    valuesByFolded[coordinate.Attribute] = values;
                    specAttributes.Add(coordinate.Attribute);
                }
                // Values are compared ignoring case, so "m" after "M" adds nothing. The first
                // spelling met is the one kept.
                if (!values.Contains(coordinate.Value, StringComparer.OrdinalIgnoreCase))
                    values.Add(coordinate.Value);
            }

        return new BulkCreateFamilySpec(specAttributes,
            valuesByFolded.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)pair.Value, StringComparer.Ordinal),
            Array.Empty<string>(), GiveBarcodes: true, Folded: false);
    }

    /// <summary>
    /// (Re)derives the per-family new-value key sets and the code suggestion per
    /// distinct new value, over the workspace's current family specs, seeded with the
    /// attribute's taken codes.
    /// </summary>
    private void RebuildNewValues()
    {
        newValueKeysOfFamily.Clear();
        newValueCodes.Clear();
        // Working state so each further new value of the same attribute pads one
        // further along.
        Dictionary<string, HashSet<string>> working = new(StringComparer.Ordinal);
        foreach ((int familyKey, BulkCreateFamilySpec spec) in familySpecs)
        {
            HashSet<string> keys = new(StringComparer.Ordinal);
            newValueKeysOfFamily[familyKey] = keys;
            foreach (string item in spec.NewValueKeys)
            {
                int split = item.IndexOf('=', StringComparison.Ordinal);
                // An entry with no '=', or with an empty attribute before it, is skipped.
                if (split <= 0) continue;
                string attribute = item.Substring(0, split), value = item.Substring(split + 1);
                string key = ValueKey(attribute, value);
                keys.Add(key);
                // One distinct new value gets one code even when several families share it.
                if (newValueCodes.ContainsKey(key)) continue;
                string foldedAttribute = ImportText.Fold(attribute);
                if (!working.TryGetValue(foldedAttribute, out HashSet<string>? taken))
                {
                    // The catalogue's taken codes are copied, so suggestions made here never
                    // change the index built from the vocabulary.
                    taken = attributeCodes.TryGetValue(foldedAttribute, out HashSet<string>? existing) ? new HashSet<string>(existing) : new HashSet<string>();
                    working[foldedAttribute] = taken;
                }
                // Every new value of the same folded attribute shares one taken set, across all
                // families.
                newValueCodes[key] = ImportValueCodes.SuggestFor(value, "VAL", taken);
            }
        }
    }

    /// <summary>The key of one canonical choice — folded attribute and folded value.</summary>
    private static string ValueKey(string attribute, string value) => ImportText.Fold(attribute) + "\u001F" + ImportText.Fold(value);

    /// <summary>
    /// One row's coordinates as a comparison key, in the row's coordinate order.
    /// </summary>
    private static string CoordinateKey(IReadOnlyList<BulkCreateCoordinate> coordinates)
        => string.Join("\u001E", coordinates.Select(each => ValueKey(each.Attribute, each.Value)));

    /// <summary>
    /// The row's kind, for the sheet's tint.
    /// </summary>
    private SheetRowKind KindAt(int row)
        => row < 0 || row >= kinds.Length ? SheetRowKind.Plain : kinds[row];

    private string TitleAt(int row)
    {
        BulkCreateRow? data = RowAt(row);
        if (data is null) return string.Empty;
        return data.IsOption
            ? string.Join(OptionSeparator, data.Coordinates.Select(each => each.Value))
            : data.Cells[PlaceOf["name"]];
    }

    /// <summary>
    /// Option rows cannot rename the family.
    /// </summary>
    private bool TitleLockedAt(int row)
    {
        BulkCreateRow? data = RowAt(row);
        return data is not null && data.IsOption;
    }

    private SheetBadge? BadgeAt(int row)
    {
        BulkCreateRow? data = RowAt(row);
        // The badge appears only on an option that has at least one coordinate naming a value new
        // to the catalogue.
        if (data is null || !data.IsOption || !newValueKeysOfFamily.TryGetValue(data.FamilyKey, out HashSet<string>? keys) || keys.Count == 0) return null;
        foreach (BulkCreateCoordinate pair in data.Coordinates)
            if (keys.Contains(ValueKey(pair.Attribute, pair.Value))) return new SheetBadge(wordOptionNew, SheetBadgeTone.Info);
        return null;
    }

    /// <summary>Whether the row's title shows a refusal.</summary>
    private bool TitleRefusedAt(int row)
    {
        BulkCreateRow? data = RowAt(row);
        if (data is null || !verdicts.TryGetValue(data.Key, out BulkCreateRowVerdict? verdict)) return false;
        foreach (BulkCreateCellVerdict one in verdict.Cells)
            if (one.Severity == BulkCreateCellSeverity.Error && (one.ColumnId == "name" || (data.IsOption && IsFamilyOwnColumn(one.ColumnId)))) return true;
        return false;
    }

    /// <summary>
    /// Whether the column is one the family owns as a whole, so an option shows the head's value.
    /// </summary>
    private static bool IsFamilyOwnColumn(string columnId) => PlaceOf.TryGetValue(columnId, out int place) && RoleAt(place, false) == BulkCreateFamilyRole.FamilyOwn;

    /// <summary>The last check's verdict on one cell of a row, or null when it said nothing there.</summary>
    private BulkCreateCellVerdict? FindVerdict(int rowKey, string columnId)
        => verdicts.TryGetValue(rowKey, out BulkCreateRowVerdict? verdict)
            ? verdict.Cells.FirstOrDefault(cell => cell.ColumnId == columnId)
            : null;

    private BulkCreateCellVerdict? FindVerdictFor(BulkCreateRow data, string columnId)
    {
        // Heads and plain rows look up their verdicts directly.
        if (!data.IsOption) return FindVerdict(data.Key, columnId);
        // An option's title carries the errors of the family's own columns.
        if (columnId == "name")
            return verdicts.TryGetValue(data.Key, out BulkCreateRowVerdict? verdict)
                ? verdict.Cells.FirstOrDefault(cell => cell.Severity == BulkCreateCellSeverity.Error && (cell.ColumnId == "name" || IsFamilyOwnColumn(cell.ColumnId)))
                : null;
        // A family-own column on an option shows no verdict of its own. Its error is raised on the
        // title instead.
        return IsFamilyOwnColumn(columnId) ? null : FindVerdict(data.Key, columnId);
    }

    /// <summary>
    /// Whether a family is held back by an error — on the head's options cell, on the
    /// head, or on any of its options.
    /// </summary>
    private bool IsFamilyHeldBack(BulkCreateRow head)
    {
        BulkCreateCellVerdict? headOptions = FindVerdict(head.Key, "options");
        if (headOptions is { Severity: BulkCreateCellSeverity.Error } || HasOwnError(head.Key))
            return true;
        foreach (BulkCreateRow option in OptionsOfHead(head))
            if (HasOwnError(option.Key))
                return true;
        return false;
    }

    /// <summary>
    /// Whether a row carries an own ERROR other than the family-held-back one.
    /// </summary>
    private bool HasOwnError(int rowKey)
    {
        if (verdicts.TryGetValue(rowKey, out BulkCreateRowVerdict? verdict))
            return verdict.Cells.Any(cell => cell.Severity == BulkCreateCellSeverity.Error && cell.ProblemKey != "import.cell.family-held-back");
        return false;
    }

    /// <summary>
    /// The Options cell over a row. Only a head speaks it on the grid, and only when
    /// variants are available.
    /// </summary>
    private SheetCell OptionsCell(BulkCreateRow data)
    {
        // Options and accounts without variants show an empty cell that is not a link.
        if (!access.Variants || data.IsOption) return new SheetCell(string.Empty, SheetCellFlags.None, null);
        if (data.IsHead)
        {
            int count = OptionsOfHead(data).Count;
            string text = localiser.Plural(BulkCreateOptionsStringKeys.ChipCount, count, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = formatter.Count(count),
            });
            return new SheetCell(text, SheetCellFlags.Chip | (IsFamilyHeldBack(data) ? SheetCellFlags.Refused : SheetCellFlags.None), null);
        }
        // On a plain row, the add chip appears only once the row has a non-blank name.
        return data.Cells[PlaceOf["name"]].Trim().Length > 0 ? new SheetCell(localiser.Text(BulkCreateOptionsStringKeys.ChipAdd), SheetCellFlags.HoverChip, null) : new SheetCell(string.Empty, SheetCellFlags.None, null);
    }
}

using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// The page's entries laid out as the product workbook reads them: a header row of the chosen
/// columns, one row per product and one row per pack level, with where each row came from.
/// </summary>
[EditionFeature(Feature.DataInteroperability)]
internal sealed record BulkCreateSheet(
    IReadOnlyList<IReadOnlyList<string>> Rows,
    IReadOnlyDictionary<int, BulkCreateLine> Lines,
    IReadOnlyList<int> ProductLines,
    IReadOnlyList<int> PackLevels,
    IReadOnlyDictionary<int, int> ContinuationOwners)
{
    /// <summary>An option's product row to the option it states: its head's row, its values and its barcodes.</summary>
    internal IReadOnlyDictionary<int, StatedOption> FamilyOwners { get; init; } = new Dictionary<int, StatedOption>();

    /// <summary>An option's entry to the entry of the <em>variant</em> it is an option of.</summary>
    internal IReadOnlyDictionary<int, int> HeadOfEntry { get; init; } = new Dictionary<int, int>();

    /// <summary>
    /// The options that set a price of their own.
    /// </summary>
    internal IReadOnlySet<int> OptionsWithOwnPrice { get; init; } = new HashSet<int>();
}

/// <summary>
/// What the page's machinery makes of the chosen columns, and what it writes the columns as.
/// </summary>
/// <remarks>
/// An option's price is the option's own when it states one; everything else the variant holds
/// is taken from the variant's row.
/// </remarks>
[EditionFeature(Feature.DataInteroperability)]
internal static class BulkCreateSheetBuilder
{
    /// <summary>
    /// The held entries, widened so that holding any entry of a family holds every entry of it:
    /// a variant and its options are one product.
    /// </summary>
    internal static HashSet<int> ExpandHeld(IReadOnlyList<BulkCreateEntry> entries, IReadOnlyCollection<int>? held)
    {
        // The caller's collection is copied, so the widening below never changes it.
        HashSet<int> moving = held is null ? [] : [.. held];
        if (moving.Count == 0)
        {
            return moving;
        }

        HashSet<int> touched = [];
        foreach (int index in moving)
        {
            // An index outside the entry list is kept in the set but names no family.
            if (index >= 0 && index < entries.Count && entries[index].Family is { } family)
            {
                touched.Add(family.FamilyKey);
            }
        }

        if (touched.Count == 0)
        {
            return moving;
        }

        for (int position = 0; position < entries.Count; position++)
        {
            if (entries[position].Family is { } family && touched.Contains(family.FamilyKey))
            {
                moving.Add(position);
            }
        }

        return moving;
    }

    internal static BulkCreateSheet Build(
        IReadOnlyList<BulkCreateEntry> entries,
        IReadOnlyList<string> columnIds,
        ImportEditionView view,
        Currency currency,
        Func<decimal, string?>? taxGroupCode = null,
        bool taxGroupMakeable = false,
        IReadOnlyCollection<int>? held = null)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(columnIds);

        // Without variants, held entries are taken exactly as given, because families are not
        // grouped.
        HashSet<int> moving = view.Variants ? ExpandHeld(entries, held) : held is null ? [] : [.. held];

        List<BulkCreateColumn> columns = [];
        // A column id chosen twice is used once, and an id the column list does not know is
        // dropped, as is a pack column when the edition has no packs.
        foreach (string id in columnIds.Distinct(StringComparer.Ordinal))
        {
            BulkCreateColumn? column = BulkCreateColumns.Find(id);
            if (column is not null && (!column.IsPack || view.Packs))
            {
                columns.Add(column);
            }
        }

        List<BulkCreateColumn> sent = [.. columns.Where(column => column.IsSent)];
        List<BulkCreateColumn> packColumns = [.. columns.Where(column => column.IsPack)];

        // The header: name and price first, then the chosen columns in the chosen order, then
        // the pack columns when any pack column was chosen. A column name that repeats shares
        // the position the first one set.
        List<string> header = [];
        Dictionary<string, int> index = new(StringComparer.Ordinal);
        int Ensure(string name)
        {
            if (!index.TryGetValue(name, out int position))
            {
                position = header.Count;
                header.Add(name);
                index[name] = position;
            }

            return position;
        }

        // Name and price are put first, so they always hold positions 0 and 1 whatever else is
        // chosen.
        int nameColumn = Ensure("name");
        int priceColumn = Ensure("price");
        foreach (BulkCreateColumn column in sent)
        {
            Ensure(column.ImportColumn);
        }

        if (packColumns.Count > 0)
        {
            Ensure("pack_unit");
            Ensure("pack_factor");
            Ensure("pack_sell_price");
            Ensure("pack_is_sold");
            Ensure("pack_barcode");
        }

        bool packsStock = packColumns.Exists(column => column.Part == BulkCreatePackPart.Stock);
        bool openingQtySent = sent.Exists(column => column.ImportColumn == "opening_qty");
        // The opening quantity position exists whenever pack stock is chosen, even when that
        // column was not; -1 is never written because the use below needs packsStock.
        int packOpeningQty = packsStock ? Ensure("opening_qty") : -1;

        // The capacity is a lower bound only, since pack rows can grow the list past one row per
        // entry.
        List<IReadOnlyList<string>> rows = new(entries.Count + 1) { header };
        Dictionary<int, BulkCreateLine> lines = [];
        Dictionary<int, int> continuationOwners = [];
        List<int> productLines = new(entries.Count);
        List<int> packLevels = new(entries.Count);

        // Spelled fields have to agree across one import: the reader resolves by spelling, and
        // a difference in case is a difference of spelling. The first wins so a column typed
        // freehand by several rows cannot disagree with itself.
        Dictionary<string, string> firstSpelling = new(StringComparer.Ordinal);

        // The device type is only written on rows whose serial capture is on, and only when
        // the serial capture column was chosen.
        bool serialChecked = sent.Exists(column => column.Id == "serial_capture");

        string TextOf(BulkCreateEntry owner, BulkCreateColumn column, bool serialOn)
        {
            // Normalised on the way out to the workbook's own words.
            string text = BulkCreateCellText.Normalise(column.Kind, owner.Cell(column.Id), currency);
            if (column.Id == "serial_capture")
            {
                text = BulkCreateColumns.SerialCaptureWord(text);
            }
            else if (column.Id == "device_type" && !serialOn)
            {
                // This runs before normalisation of the other columns matters: a device type with
                // serial capture off is always blanked, whatever the entry holds.
                text = string.Empty;
            }

            if ((column.Id is "category" or "brand") && text.Length > 0)
            {
                // The pool is prefixed with the column id, so a brand and a category spelled alike
                // are agreed separately.
                string pool = column.Id + "|" + ImportText.Fold(text);
                if (!firstSpelling.TryGetValue(pool, out string? agreed))
                {
                    firstSpelling[pool] = text;
                }
                else
                {
                    text = agreed;
                }
            }

            // A rate is written as a group name only when the lookup returns a non-empty name;
            // otherwise a makeable edition empties the cell, and any other edition keeps the rate.
            if (column.Kind == BulkCreateCellKind.Percent
                && TalroVia.Application.Interchange.BulkEdit.BulkEditTaxRate.TryRead(text, out decimal rate)
                && taxGroupCode?.Invoke(rate) is { Length: > 0 } name)
            {
                // A rate the edition's groups already know is written as the group's name.
                text = name;
            }
            else if (column.Kind == BulkCreateCellKind.Percent
                     && TalroVia.Application.Interchange.BulkEdit.BulkEditTaxRate.TryRead(text, out _)
                     && taxGroupMakeable)
            {
                // An edition that <em>can</em> make the group sends none, so the import makes
                // it and the cell is left empty.
                text = string.Empty;
            }

            return text;
        }

        Dictionary<int, int> headOfFamily = [];
        HashSet<int> headsWithOptions = [];
        Dictionary<int, StatedOption> ownPrice = [];
        Dictionary<int, int> headOfEntry = [];
        Dictionary<int, string?[]> familyValues = [];
        Dictionary<int, int> productRowOf = [];
        HashSet<int> ownsPrice = [];

        // The head of every variant that has options below it: the options take the values
        // the head holds for the whole family from the head's row.
        if (view.Variants)
        {
            for (int position = 0; position < entries.Count; position++)
            {
                if (entries[position].Family is { IsHead: true } family)
                {
                    // TryAdd keeps the first head of a family key, so a second head with the same
                    // key never takes over the family.
                    headOfFamily.TryAdd(family.FamilyKey, position);
                }
            }

            for (int position = 0; position < entries.Count; position++)
            {
                // Only a non-head that comes after its head counts; an option listed above its
                // head gives the head no options and is written as a plain row.
                if (entries[position].Family is { IsHead: false } family
                    && headOfFamily.TryGetValue(family.FamilyKey, out int head)
                    && head < position)
                {
                    headsWithOptions.Add(head);
                }
            }
        }

        for (int position = 0; position < entries.Count; position++)
        {
            BulkCreateEntry entry = entries[position];
            BulkCreateEntryFamily? family = view.Variants ? entry.Family : null;

            int headEntry = -1;
            if (family is { IsHead: false }
                && headOfFamily.TryGetValue(family.FamilyKey, out int head)
                && head < position)
            {
                headEntry = head;
                headOfEntry[position] = head;
            }

            bool optionOfHead = headEntry >= 0;
            bool headWithOptions = family is { IsHead: true } && headsWithOptions.Contains(position);

            // A held entry writes no row but still adds -1 and 0, so ProductLines and PackLevels
            // keep one slot per entry and stay aligned with the entry's position.
            if (moving.Contains(position))
            {
                productLines.Add(-1);
                packLevels.Add(0);
                continue;
            }

            string[] row = NewRow(header.Count);
            // Type and serial capture are read from the head for an option, so an option is
            // stocked, and writes a device type, exactly when its variant does.
            BulkCreateEntry source = optionOfHead ? entries[headEntry] : entry;
            bool notStocked = BulkCreateColumns.IsNotStocked(source.Cell("type"));
            bool serialOn = serialChecked && BulkCreateColumns.IsSerialOn(source.Cell("serial_capture"));

            // The head's own values, kept for the options that follow it.
            string?[]? familyOwn = headWithOptions ? new string?[sent.Count] : null;
            // familyValues holds this head only when the head is below it and has options, which
            // the earlier pass guarantees whenever optionOfHead is true.
            string?[]? ownValues = optionOfHead ? familyValues[headEntry] : null;

            for (int column = 0; column < sent.Count; column++)
            {
                BulkCreateColumn item = sent[column];

                // A product that is not stocked writes none of the stock columns.
                if (notStocked && BulkCreateColumns.NeedsStock(item))
                {
                    continue;
                }

                string text;
                if (optionOfHead)
                {
                    // An option row is never the family's head, so its sku reads as the option's own.
                    switch (BulkCreateColumns.FamilyRoleOf(item.Id, isHead: false))
                    {
                        case BulkCreateFamilyRole.FamilyOwn:
                            // The values the whole family shares are the variant's, on every row.
                            text = item.Id == "name" ? string.Empty : ownValues![column] ?? string.Empty;
                            break;
                        case BulkCreateFamilyRole.StartingValue:
                            // The option's own value when it states one, the variant's otherwise.
                            text = TextOf(entry, item, serialOn);
                            // An empty cell or a price marked as none falls back to the variant's
                            // value; only a price the option really states counts as its own.
                            if (text.Length == 0 || (item.Id == "price" && BulkCreateCellText.IsNoPrice(text)))
                            {
                                text = ownValues![column] ?? string.Empty;
                            }
                            else if (item.Id == "price")
                            {
                                ownsPrice.Add(position);
                            }

                            break;
                        case BulkCreateFamilyRole.OptionOwn:
                            text = TextOf(entry, item, serialOn);
                            break;
                        default:
                            // A column with no family role is skipped, which leaves that cell
                            // empty on the option row.
                            continue;
                    }
                }
                else
                {
                    text = TextOf(entry, item, serialOn);
                    if (familyOwn is not null)
                    {
                        // The head's value is kept before the per-option columns are skipped, so
                        // options still read it from familyValues even though the head row leaves
                        // it blank.
                        familyOwn[column] = text;
                    }

                    // A family's head holds nothing of a per-option fact: its options state those.
                    if (headWithOptions && HeadHoldsNothingOf(item))
                    {
                        continue;
                    }
                }

                // Through index, a column whose import name repeats writes into the shared
                // position, and a later column overwrites an earlier one.
                row[index[item.ImportColumn]] = text;
            }

            if (headWithOptions)
            {
                familyValues[position] = familyOwn!;
            }

            // When pack stock is stated but the opening quantity column was not chosen, the
            // product row still carries the entry's opening quantity.
            if (packsStock && !openingQtySent && !notStocked && !headWithOptions && !optionOfHead)
            {
                // This runs only for a row that writes no opening quantity of its own: with that
                // column chosen, the cell is already set by the column loop.
                row[packOpeningQty] = BulkCreateCellText.Normalise(BulkCreateCellKind.Quantity, entry.Cell("opening_qty"), currency);
            }

            // The reader keys a draft's description on its name cell, so a row left without
            // one takes the entry's name.
            if (!optionOfHead && row[nameColumn].Length == 0 && entry.Cell("name").Trim().Length > 0)
            {
                // An option row is not given a name, since its name comes from its variant.
                row[nameColumn] = entry.Cell("name").Trim();
            }

            // A price the page marks as none is written as an empty cell.
            if (BulkCreateCellText.IsNoPrice(row[priceColumn]))
            {
                // This also covers an option that takes the variant's price, should that price be
                // marked as none.
                row[priceColumn] = string.Empty;
            }

            List<(string Unit, string Size, string Price, string Barcode)> levels = [];
            // Heads with options, options and products that are not stocked get no pack levels,
            // and their PackLevels count is 0.
            foreach (string unit in notStocked || headWithOptions || optionOfHead ? Array.Empty<string>() : PackUnits)
            {
                BulkCreateColumn? size = FindPack(packColumns, unit, BulkCreatePackPart.Size);
                BulkCreateColumn? price = FindPack(packColumns, unit, BulkCreatePackPart.Price);
                BulkCreateColumn? barcode = FindPack(packColumns, unit, BulkCreatePackPart.Barcode);
                string piecesOfUnit = size is null ? string.Empty : BulkCreateCellText.Normalise(size.Kind, entry.Cell(size.Id), currency);

                // A box or a carton stated in smaller packs is converted to pieces here, where
                // the sizes of the smaller packs are known.
                BulkCreateColumn? stripColumn = FindPack(packColumns, "strip", BulkCreatePackPart.Size);
                string strip = stripColumn is null ? string.Empty : BulkCreateCellText.Normalise(stripColumn.Kind, entry.Cell(stripColumn.Id), currency);
                if (unit == "box" && size is not null && stripColumn is not null)
                {
                    BulkCreateCartonReading reading = BulkCreatePackRules.ReadBox(strip, piecesOfUnit);
                    // Only an unreadable or pieces reading keeps its pieces text; any other state
                    // writes the level's factor as empty.
                    piecesOfUnit = reading.State is BulkCreateCartonState.Unreadable or BulkCreateCartonState.Pieces ? reading.Pieces : string.Empty;
                }

                if (unit == "carton" && size is not null)
                {
                    BulkCreateColumn? boxColumn = FindPack(packColumns, "box", BulkCreatePackPart.Size);
                    // With no box column the carton has no box size to go by, and ReadCarton is
                    // handed an empty box size.
                    string boxOfCarton = boxColumn is null ? string.Empty : BulkCreatePackRules.BoxSizeInPieces(strip, BulkCreateCellText.Normalise(boxColumn.Kind, entry.Cell(boxColumn.Id), currency), stripColumn is not null);
                    BulkCreateCartonReading reading = BulkCreatePackRules.ReadCarton(boxOfCarton, piecesOfUnit);
                    piecesOfUnit = reading.State is BulkCreateCartonState.Unreadable or BulkCreateCartonState.Pieces ? reading.Pieces : string.Empty;
                }

                string priceOfUnit = price is null ? string.Empty : BulkCreateCellText.Normalise(price.Kind, entry.Cell(price.Id), currency);
                string barcodeOfUnit = barcode is null ? string.Empty : BulkCreateCellText.Normalise(barcode.Kind, entry.Cell(barcode.Id), currency);

                // A level stating nothing is not a level: no row of its own.
                if (piecesOfUnit.Length == 0 && priceOfUnit.Length == 0 && barcodeOfUnit.Length == 0)
                {
                    continue;
                }

                levels.Add((unit, piecesOfUnit, priceOfUnit, barcodeOfUnit));
            }

            rows.Add(row);
            // Rows counts the header, so after the add this is the row's 1-based number: a header
            // plus two written rows gives 3. Lines, ProductLines and ContinuationOwners are keyed
            // on this numbering, not on the list index.
            int productRow = rows.Count;
            lines[productRow] = new BulkCreateLine(position, string.Empty);
            productLines.Add(productRow);
            packLevels.Add(levels.Count);
            productRowOf[position] = productRow;

            if (optionOfHead && productRowOf.TryGetValue(headEntry, out int headRow))
            {
                // An option gets its StatedOption only once its head has a product row; with the
                // head held, the option has no owner entry.
                ownPrice[productRow] = new StatedOption(
                    headRow,
                    [.. family!.Coordinates.Select(coordinate => new ImportVariantPair(coordinate.Attribute.Trim(), coordinate.Value.Trim()))],
                    family.GiveBarcodes);
            }

            foreach ((string unit, string piecesOfLevel, string priceOfLevel, string barcodeOfLevel) in levels)
            {
                string[] packRow = NewRow(header.Count);
                PutPack(packRow, index, (unit, piecesOfLevel, priceOfLevel, barcodeOfLevel));
                rows.Add(packRow);
                // Each pack row's number is taken after its own add, so it points one past the
                // product row and at itself; its owner is always the product row written just
                // above.
                lines[rows.Count] = new BulkCreateLine(position, unit);
                continuationOwners[rows.Count] = productRow;
            }
        }

        return new BulkCreateSheet(rows, lines, productLines, packLevels, continuationOwners)
        {
            FamilyOwners = ownPrice,
            HeadOfEntry = headOfEntry,
            OptionsWithOwnPrice = ownsPrice,
        };
    }

    private static bool HeadHoldsNothingOf(BulkCreateColumn column) => column.Id is
        "opening_qty" or "barcode" or "reorder_minimum"
        or "reorder_point" or "reorder_quantity";

    private static readonly string[] PackUnits = ["box", "carton", "strip"];

    private static BulkCreateColumn? FindPack(List<BulkCreateColumn> packColumns, string unit, BulkCreatePackPart part)
        => packColumns.Find(column => column.PackUnit == unit && column.Part == part);

    private static string[] NewRow(int width)
    {
        string[] row = new string[width];
        // Cells start empty rather than null, because the code relies on Length checks and the row
        // is written as text.
        Array.Fill(row, string.Empty);
        return row;
    }

    private static void PutPack(
        string[] row,
        Dictionary<string, int> index,
        (string Unit, string Pieces, string Price, string Barcode) level)
    {
        row[index["pack_unit"]] = level.Unit;
        row[index["pack_factor"]] = level.Pieces;
        row[index["pack_sell_price"]] = level.Price;
        row[index["pack_barcode"]] = level.Barcode;

        // A level stating no price is written as not sold; a level with a price leaves the
        // cell empty.
        row[index["pack_is_sold"]] = level.Price.Length == 0 ? "no" : string.Empty;
    }
}

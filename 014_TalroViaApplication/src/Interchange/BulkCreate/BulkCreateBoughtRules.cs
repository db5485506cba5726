using System.Globalization;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// The bought block's rules — what a sheet may ask stock to take — judged over a row's cells
/// and independent of the widget.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
internal static class BulkCreateBoughtRules
{
    // Opening stock's four cells — the one block the bought block may not share a row with.
    private static readonly string[] OpeningIds = ["opening_qty", "box_stock", "carton_stock", "strip_stock"];

    // The medicine block's detail cells — a value in any of them makes a product a medicine
    // where the tick says neither yes nor no.
    private static readonly string[] MedicineDetailIds =
        [
            "generic_name", "salt_composition", "strength", "dosage_form", "storage_conditions",
        ];

    /// <summary>
    /// Where each variant row points at its family head's row.
    /// <paramref name="HeadsWithOptions"/> holds the heads that other rows point at.
    /// </summary>
    internal readonly record struct Families(IReadOnlyDictionary<int, int> HeadOf,
        IReadOnlySet<int> HeadsWithOptions);

    /// <summary>
    /// Where each row's family head sits in the run — empty when the run is not variants.
    /// A head only counts for the rows that follow it.
    /// </summary>
    internal static Families FamiliesOf(IReadOnlyList<BulkCreateEntry> entries, bool variants)
    {
        // Both stay empty when the run is not variants, so a non-variant row never borrows a
        // head's cells or cost.
        Dictionary<int, int> headOf = new();
        HashSet<int> heads = new();
        if (variants)
        {
            // On a repeated head for one family key, TryAdd keeps the earliest, so the first head
            // row wins.
            Dictionary<int, int> heading = new();
            for (int index = 0; index < entries.Count; index++)
            {
                // The null-forgiving mark only quiets the compiler; the null check below still
                // skips rows with no family.
                BulkCreateEntryFamily family = entries[index].Family!;
                if (family is not null && family.IsHead)
                {
                    heading.TryAdd(family.FamilyKey, index);
                }
            }
            // A second pass, because a variant may only point at a head that comes before it; a
            // head further down is ignored.
            for (int index = 0; index < entries.Count; index++)
            {
                BulkCreateEntryFamily family = entries[index].Family!;
                if (family is not null
                    && !family.IsHead
                    && heading.TryGetValue(family.FamilyKey, out int head)
                    && head < index)
                {
                    headOf[index] = head;
                    // Only heads that some later row points at land here, so a lone head row may
                    // still take a purchase of its own.
                    heads.Add(head);
                }
            }
        }
        return new(headOf, heads);
    }

    /// <summary>Whether <paramref name="shown"/> carries the block — it presents or not as one.</summary>
    internal static bool IsActive(IReadOnlySet<string> shown) => shown.Contains("bought_qty");

    /// <summary>
    /// What <paramref name="entries"/>'s row <paramref name="at"/> says against recording a
    /// purchase — judged only where the block is shown and the row writes a quantity.
    /// </summary>
    internal static IReadOnlyList<BulkCreateCellVerdict> Judge(IReadOnlyList<BulkCreateEntry> entries,
        int at,
        IReadOnlySet<string> shown,
        Currency currency,
        ImportSnapshot snapshot,
        bool mayRecordPurchase,
        bool canSetCost,
        Families families,
        bool newProductsAreMedicines = false)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(shown);
        ArgumentNullException.ThrowIfNull(snapshot);

        // Judging starts from the raw cell, so a blank or whitespace quantity normalises to empty
        // and yields no verdicts at all.
        BulkCreateEntry source = entries[at];
        string quantity = BulkCreateCellText.Normalise(BulkCreateCellKind.Quantity,
            source.Cell("bought_qty"), currency);
        if (!IsActive(shown) || quantity.Length == 0)
        {
            return [];
        }

        List<BulkCreateCellVerdict> found = [];
        // Every refusal lands on the bought_qty cell, carrying the typed text as shown rather than
        // its normalised form.
        BulkCreateCellVerdict Refuse(string problem)
        {
            BulkCreateCellVerdict verdict = new("bought_qty", problem, BulkCreateCellSeverity.Error,
                source.Cell("bought_qty").Trim(), [], null);
            found.Add(verdict);
            return verdict;
        }

        // A permission refusal ends the judging early, since none of the later checks could let
        // the purchase through.
        if (!mayRecordPurchase || !canSetCost)
        {
            Refuse("bulk-create.bought.not-permitted");
            return found;
        }

        // A variant head that other rows point at takes no purchase of its own.
        if (families.HeadsWithOptions.Contains(at))
        {
            // This returns early too: the head's own cells are not judged, as the purchase belongs
            // on its variants.
            Refuse("bulk-create.bought.family-heading");
            return found;
        }

        // The row whose unit, type and tracking the quantity is judged against — a variant
        // reads them off its head.
        BulkCreateEntry judged = families.HeadOf.TryGetValue(at, out int head) ? entries[head] : source;

        // Opening stock and a purchase may not share a row. A 0 counts as none.
        if (HasOpeningStock(source, shown, currency))
        {
            // From here on the checks do not return early, so one row can gather several refusals
            // together.
            Refuse("bulk-create.bought.and-opening-stock");
        }

        // The quantity must be positive and fit its unit's decimal places.
        if (!TryRead(quantity, out decimal boughtQty) || boughtQty <= 0m)
        {
            // AllowDecimalPoint admits no sign, so a negative quantity fails the parse and lands
            // here the same as 0 does.
            Refuse("bulk-create.bought.not-positive");
        }
        else
        {
            ImportUnit? unit = UnitOf(judged, shown, snapshot);
            // For example, with two decimal places, 1.255 rounds to 1.26 and is refused, while
            // 1.25 passes. An unknown unit skips this check.
            if (unit is not null && decimal.Round(boughtQty, unit.DecimalPlaces) != boughtQty)
            {
                Refuse("bulk-create.bought.too-many-decimals");
            }
        }

        // A product that is not stocked has nothing to buy.
        if (BulkCreateColumns.IsNotStocked(judged.Cell("type")))
        {
            Refuse("bulk-create.bought.not-stocked");
        }

        // A serialized product is stocked one unit per serial — a bought quantity does not say
        // which serials came in.
        bool serialOn = shown.Contains("serial_capture")
            && BulkCreateColumns.IsSerialOn(judged.Cell("serial_capture"));
        if (serialOn)
        {
            Refuse("bulk-create.bought.serial-product");
        }

        // A tracked product buys into named batches or under an expiry.
        if ((shown.Contains("batch_tracked") && BulkCreateCellText.IsYes(judged.Cell("batch_tracked")))
            || (shown.Contains("expiry_tracked") && BulkCreateCellText.IsYes(judged.Cell("expiry_tracked"))))
        {
            Refuse("bulk-create.bought.tracked-product");
        }

        // A medicine is not bought from here.
        if (IsMedicine(judged, shown, currency, newProductsAreMedicines && !serialOn))
        {
            Refuse("bulk-create.bought.medicine");
        }

        // A purchase needs a positive cost.
        decimal? cost = CostOf(entries, at, shown, currency, families);
        // A null cost (column hidden or unparsable) fails this test the same way 0 or below does.
        if (cost is not > 0m)
        {
            Refuse("bulk-create.bought.needs-cost");
        }

        return found;
    }

    /// <summary>A row's reading, or <see langword="null"/> where it would make none.</summary>
    internal static BulkCreateBoughtReading? Read(IReadOnlyList<BulkCreateEntry> entries,
        int at,
        IReadOnlySet<string> shown,
        Currency currency,
        Families families)
    {
        // This applies the quantity and cost rules of Judge but none of the others, so callers
        // should read only rows that Judge passed.
        if (!IsActive(shown)
            || !TryRead(BulkCreateCellText.Normalise(BulkCreateCellKind.Quantity,
                entries[at].Cell("bought_qty"), currency), out decimal quantity)
            || quantity <= 0m
            || CostOf(entries, at, shown, currency, families) is not decimal cost
            || cost <= 0m)
        {
            return null;
        }
        return new(quantity, cost);
    }

    /// <summary>
    /// A row's cost — its own cell where it has one, else its family head's — normalised, or
    /// <see langword="null"/> where the cost column is not shown or the cell does not parse.
    /// </summary>
    private static decimal? CostOf(IReadOnlyList<BulkCreateEntry> entries,
        int at,
        IReadOnlySet<string> shown,
        Currency currency,
        Families families)
    {
        if (!shown.Contains("cost"))
        {
            return null;
        }
        string cost = BulkCreateCellText.Normalise(BulkCreateCellKind.Amount,
            entries[at].Cell("cost"), currency);
        // Only a blank own cost falls back to the head; an own cost that does not parse stays
        // unparsed and gives null.
        if (cost.Length == 0 && families.HeadOf.TryGetValue(at, out int head))
        {
            cost = BulkCreateCellText.Normalise(BulkCreateCellKind.Amount, entries[head].Cell("cost"),
                currency);
        }
        return TryRead(cost, out decimal value) ? value : null;
    }

    /// <summary>Whether any shown opening stock cell holds something other than blank or 0.</summary>
    private static bool HasOpeningStock(BulkCreateEntry entry,
        IReadOnlySet<string> shown,
        Currency currency)
    {
        foreach (string id in OpeningIds)
        {
            if (!shown.Contains(id))
            {
                continue;
            }
            // Each cell is normalised by its own column kind, so a grouped figure such as 1,000
            // still counts as stock.
            string raw = BulkCreateCellText.Normalise(BulkCreateColumns.Find(id).Kind,
                entry.Cell(id), currency);
            // Text that does not parse counts as stock, so only blank or a true 0 leaves the cell
            // empty.
            if (raw.Length > 0 && (!TryRead(raw, out decimal amount) || amount > 0m))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether a row's product reads as a medicine — its tick, else a value in any of its
    /// detail cells, else <paramref name="startsAsMedicine"/>.
    /// </summary>
    private static bool IsMedicine(BulkCreateEntry source,
        IReadOnlySet<string> shown,
        Currency currency,
        bool startsAsMedicine)
    {
        if (shown.Contains("medicine"))
        {
            string raw = BulkCreateCellText.Normalise(BulkCreateCellKind.Tick,
                source.Cell("medicine"), currency);
            // A tick that reads as neither yes nor no falls through to the detail cells.
            if (raw == "yes")
            {
                return true;
            }
            if (raw == "no")
            {
                return false;
            }
        }
        foreach (string id in MedicineDetailIds)
        {
            // Detail cells are tested raw and trimmed, so any visible text marks a medicine.
            if (shown.Contains(id) && source.Cell(id).Trim().Length > 0)
            {
                return true;
            }
        }
        return startsAsMedicine;
    }

    /// <summary>
    /// The unit a row's quantity is sold by — its <c>unit</c> cell, where the sheet shows one
    /// and it is not blank, else piece.
    /// </summary>
    private static ImportUnit? UnitOf(BulkCreateEntry source,
        IReadOnlySet<string> shown,
        ImportSnapshot snapshot)
    {
        string unit = shown.Contains("unit") ? source.Cell("unit").Trim() : string.Empty;
        // A blank or hidden unit reads as piece; null comes back where the snapshot has no such
        // unit.
        return snapshot.FindUnit(unit.Length == 0 ? "piece" : unit);
    }

    /// <summary>Whether a normalised decimal cell makes the parse.</summary>
    private static bool TryRead(string normalised, out decimal value) =>
        decimal.TryParse(normalised, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
}

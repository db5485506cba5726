using System.Collections.ObjectModel;
using System.Globalization;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class ProductsViewModel : LocalisedViewModel
{
    /// <summary>
    /// Accepts the pack barcode the cashier has just typed: settles the notice (kept → empty,
    /// taken → the holder's name). A field calls this on every commit, and Save calls it for
    /// whatever is still only in the text. Returns {@code false} when the value is not kept,
    /// telling Save not to proceed.
    /// </summary>
    public async Task<bool> AcceptPackBarcodeAsync(PackRowViewModel row, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A read-only barcode or a row no longer on the card has nothing to accept, and reporting
        // true keeps Save from being blocked by it.
        if (row.IsBarcodeReadOnly || !PackRows.Contains(row))
        {
            return true;
        }
        string value = row.BarcodeText.Trim();
        // The previous notice is cleared before judging, so a refusal from an earlier value never
        // lingers on a kept one.
        row.BarcodeError = string.Empty;
        row.BarcodeHolderUid = null;
        if (value.Length == 0)
        {
            row.StagedBarcode = string.Empty;
            row.NotifyBarcode();
            NotifyEdited();
            return true;
        }
        // A value already staged needs no lookup; the error was cleared above, so only the notice
        // is refreshed.
        if (string.Equals(row.StagedBarcode, value, StringComparison.Ordinal))
        {
            row.NotifyBarcode();
            return true;
        }

        // The two refusals that never leave the screen answer at once; the holder lookup runs
        // off the UI thread.
        if (HoldsBarcode(value))
        {
            row.BarcodeError = Localiser.Text(ProductsPageStringKeys.BarcodeDuplicate);
            row.NotifyBarcode();
            return false;
        }
        if (PackRows.Any(other => !ReferenceEquals(other, row)
                && string.Equals(other.StagedBarcode, value, StringComparison.Ordinal)))
        {
            row.BarcodeError = Localiser.Text(ProductsPageStringKeys.PackBarcodeTwice);
            row.NotifyBarcode();
            NotifyEdited();
            return false;
        }
        (Guid Uid, string Name)? holder = await Task.Run(() => HolderOf(value), cancellationToken).ConfigureAwait(true);

        // The cashier typed on while the holder was being read: leave the field to whatever
        // they typed then, rather than judge a value they have let go of.
        if (!string.Equals(row.BarcodeText.Trim(), value, StringComparison.Ordinal))
        {
            return true;
        }
        // Another pack may have staged this value while the holder was being read.
        if (PackRows.Any(other => !ReferenceEquals(other, row)
                && string.Equals(other.StagedBarcode, value, StringComparison.Ordinal)))
        {
            row.BarcodeError = Localiser.Text(ProductsPageStringKeys.PackBarcodeTwice);
            row.NotifyBarcode();
            NotifyEdited();
            return false;
        }
        // A holder that is the product being edited is another pack of this same product, handled
        // below; a new product has no Uid, so Guid.Empty matches no holder.
        if (holder is { Uid: var holderUid } && holderUid != (editing ?? Guid.Empty))
        {
            row.BarcodeError = Localiser.Text(
                ProductsStringKeys.RefusedBarcodeTaken,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = holder.Value.Name });
            row.BarcodeHolderUid = holder.Value.Uid;
            row.CanOpenHolder = routeProducts is not null;
            row.NotifyBarcode();
            NotifyEdited();
            return false;
        }
        // Here the barcode belongs to this product but not to a pack staged on screen, so it is
        // refused as a duplicate, not as taken by another product.
        if (holder is not null)
        {
            row.BarcodeError = Localiser.Text(ProductsPageStringKeys.BarcodeDuplicate);
            row.NotifyBarcode();
            return false;
        }
        row.StagedBarcode = value;
        row.NotifyBarcode();
        NotifyEdited();
        return true;
    }

    /// <summary>
    /// Settles every pack barcode Save is about to transact: a blurred field already did, but a
    /// cashier who types a pack barcode and goes straight to Save never blurred it.
    /// </summary>
    private async Task<bool> PreparePackBarcodesForSaveAsync(CancellationToken cancellationToken)
    {
        bool allKept = true;
        // A copy is walked because accepting a barcode awaits, and the rows may change while it
        // does.
        foreach (PackRowViewModel row in PackRows.ToArray())
        {
            // Empty text and text that already matches the staged value were settled before, so
            // only unsettled fields are looked up.
            if (row.IsBarcodeReadOnly || row.BarcodeText.Trim().Length == 0
                || string.Equals(row.BarcodeText.Trim(), row.StagedBarcode, StringComparison.Ordinal))
            {
                continue;
            }
            // Every row is settled even after a refusal, so each field shows its own notice in one
            // Save.
            allKept &= await AcceptPackBarcodeAsync(row, cancellationToken).ConfigureAwait(true);
        }
        return allKept;
    }

    /// <summary>
    /// The unit a code names in this store, or {@code null} when it does not name one — an empty
    /// code, or a code no unit of the store answers to.
    /// </summary>
    private UnitDefinition? DefinitionOf(string code)
    {
        if (code.Length == 0)
        {
            return null;
        }
        return references.Units.FirstOrDefault(unit => string.Equals(unit.Code, code, StringComparison.Ordinal));
    }

    /// <summary>
    /// The name the cashier reads for a unit — "Piece", "Packet". A code with no definition
    /// stands in its own place.
    /// </summary>
    private string NameOfUnit(string code) => DefinitionOf(code)?.Name ?? code;

    /// <summary>
    /// What a pack row answers to — the name of the unit it holds, or "Unnamed" while no unit is
    /// chosen.
    /// </summary>
    private string PackLabel(PackRowViewModel row) => row.UnitCode.Length == 0
        ? Localiser.Text(ProductsPageStringKeys.PackUnnamed)
        : NameOfUnit(row.UnitCode);

    /// <summary>
    /// Its first letter in upper case, the rest untouched — "Piece" from "piece".
    /// </summary>
    private static string Capitalised(string word) =>
        word.Length == 0 ? word : string.Concat(word[..1].ToUpper(CultureInfo.CurrentUICulture), word.AsSpan(1));

    /// <summary>The name in lower case.</summary>
    private static string InSentence(string name) => name.ToLower(CultureInfo.CurrentUICulture);

    /// <summary>The plural of a name, with the sibilant and its tail set by the catalogue.</summary>
    private string PluralName(string name)
    {
        string lower = InSentence(name);
        // The ending is tested on the lower-cased name, so "BOX" takes the sibilant form like
        // "box".
        bool sibilant = lower.EndsWith('s') || lower.EndsWith('x') || lower.EndsWith('z')
            || lower.EndsWith("ch", StringComparison.Ordinal) || lower.EndsWith("sh", StringComparison.Ordinal);
        return Localiser.Text(
            sibilant ? ProductsPageStringKeys.PluralSibilant : ProductsPageStringKeys.PluralRegular,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["unit"] = lower });
    }

    /// <summary>
    /// The unit's own way of being written — its abbreviation when it has one, its name
    /// otherwise; a unit counted in pieces is written by its name in lower case, pluralised
    /// unless {@code one}. A code with no definition stands in its own place.
    /// </summary>
    private string UnitWords(string code, bool one)
    {
        UnitDefinition? definition = DefinitionOf(code);
        if (definition is null)
        {
            return code;
        }
        if (definition.Class != UnitClass.Countable)
        {
            return definition.Abbreviation.Length > 0 ? definition.Abbreviation : definition.Name;
        }
        return one ? InSentence(definition.Name) : PluralName(definition.Name);
    }

    /// <summary>The unit's PLURAL way of being written.</summary>
    private string UnitPlural(string code) => UnitWords(code, one: false);

    /// <summary>The product's own base unit, in the plural.</summary>
    private string BaseUnitPlural => UnitPlural(UnitCode);

    /// <summary>
    /// The product's own base unit in its SINGULAR way ("unit", "piece").
    /// </summary>
    private string BaseUnitSingular => UnitWords(UnitCode, one: true);

    /// <summary>
    /// The product's unit as Core's family — the family the packs compose over. {@code null}
    /// while no unit is chosen.
    /// </summary>
    private Unit? ProductUnit()
    {
        UnitDefinition? definition = DefinitionOf(UnitCode);
        return definition?.ToUnit(DefinitionOf);
    }

    /// <summary>
    /// Refills each active pack's unit picker: the store's units other than the product's own,
    /// piece units first, less those another pack already holds. A unit the pack holds that the
    /// list no longer offers stays as an option of its own, so the selection survives.
    /// </summary>
    private void ReconcilePackUnitOptions()
    {
        List<PackRowViewModel> active = PackRows.Where(row => !row.IsMarkedArchived).ToList();
        string own = UnitCode;
        List<UnitDefinition> ordered = UnitOrdering.PieceFirst(
            references.Units
                .Where(unit => !string.Equals(unit.Code, own, StringComparison.Ordinal))
                .OrderBy(unit => unit.Name, StringComparer.CurrentCultureIgnoreCase),
            unit => unit.Code);
        foreach (PackRowViewModel row in active)
        {
            HashSet<string> usedElsewhere = new();
            foreach (string code in active
                .Where(other => !ReferenceEquals(other, row) && other.UnitCode.Length > 0)
                .Select(other => other.UnitCode))
            {
                usedElsewhere.Add(code);
            }
            List<PickerOption> options = ordered
                .Where(unit => !usedElsewhere.Contains(unit.Code))
                .Select(unit => new PickerOption(
                    unit.Code,
                    unit.Abbreviation.Length > 0 ? unit.Abbreviation : unit.Name,
                    string.Empty, null, string.Empty, false, false, string.Empty, StatusTone.Neutral, false))
                .ToList();
            // The pack's current unit, once dropped from the list, is added back at the end so the
            // picker still shows the selection.
            if (row.UnitCode.Length > 0 && options.All(option => !Equals(option.Key, row.UnitCode)))
            {
                UnitDefinition? definition = DefinitionOf(row.UnitCode);
                string label = definition?.Abbreviation is { Length: > 0 } abbreviation
                    ? abbreviation
                    : NameOfUnit(row.UnitCode);
                options.Add(new PickerOption(
                    row.UnitCode, label,
                    string.Empty, null, string.Empty, false, false, string.Empty, StatusTone.Neutral, false));
            }
            // The options are replaced only when the joined codes differ, so the picker is not
            // rebuilt on every recompute.
            string key = string.Join('|', options.Select(option => option.Key));
            if (!string.Equals(key, row.UnitOptionsKey, StringComparison.Ordinal))
            {
                row.UnitOptionsKey = key;
                row.UnitOptions = options;
                row.NotifyUnitOptions();
            }
            PickerOption? selected = row.UnitCode.Length == 0
                ? null
                : row.UnitOptions.FirstOrDefault(option => Equals(option.Key, row.UnitCode));
            if (!Equals(row.UnitOption, selected))
            {
                row.SeedUnit(row.UnitCode, selected);
                row.NotifyUnitOption();
            }
        }
    }

    /// <summary>
    /// Re-lists what each active pack may hold: the base unit, then every other named pack that
    /// does not itself depend on it. A choice whose pack is gone is cleared. With
    /// {@code seedUntouched}, a saved pack the cashier has not touched is seeded from its stored
    /// factor over the largest saved pack that divides it.
    /// </summary>
    private void ReconcilePackChoices(bool seedUntouched)
    {
        List<PackRowViewModel> active = PackRows.Where(row => !row.IsMarkedArchived).ToList();
        PackHoldsChoice baseChoice = new(Guid.Empty, BaseUnitPlural);
        foreach (PackRowViewModel row in active)
        {
            List<PackHoldsChoice> choices = [baseChoice];
            foreach (PackRowViewModel other in active)
            {
                // Offering only packs that do not already depend on this row keeps a cashier from
                // choosing a loop in the picker.
                if (!ReferenceEquals(other, row) && other.UnitCode.Length != 0 && !DependsOn(other, row, active))
                {
                    choices.Add(new PackHoldsChoice(other.RowId, UnitPlural(other.UnitCode)));
                }
            }
            bool changed = SyncChoices(row.HoldsChoices, choices);
            PackHoldsChoice? current = row.HoldsOf;
            if (current is not null)
            {
                PackHoldsChoice? match = choices.FirstOrDefault(choice => choice.Key == current.Key);
                if (match is null)
                {
                    row.SeedHoldsOf(null);
                    row.NotifyHolds();
                }
                else if (!match.Equals(current) || changed)
                {
                    row.SeedHoldsOf(match);
                    row.NotifyHolds();
                }
            }
        }
        if (!seedUntouched)
        {
            return;
        }
        foreach (PackRowViewModel row in active.Where(each => each.Saved is not null && !each.HoldsTouched))
        {
            // Seeding derives the typed count from the stored factor, e.g. factor 24 over a saved
            // pack of factor 6 gives "4" of that pack; with no dividing pack the divisor is 1 and
            // the count is the factor itself over the base unit.
            long factor = row.Saved!.Factor;
            // The largest saved factor that divides evenly is chosen so the seeded chain is as
            // short as possible; a factor equal to this one is excluded, so two saved packs with
            // the same factor never hold each other.
            PackRowViewModel? divisor = active
                .Where(other => !ReferenceEquals(other, row)
                    && other.Saved is { } saved && saved.Factor < factor && factor % saved.Factor == 0)
                .OrderByDescending(other => other.Saved!.Factor)
                .FirstOrDefault();
            long divisorFactor = divisor?.Saved!.Factor ?? 1;
            // Guid.Empty is the key of the base-unit choice, so a pack with no divisor is seeded
            // as holding base units; if the divisor's choice is missing from the list, the first
            // choice (the base) stands in.
            PackHoldsChoice? choice = row.HoldsChoices.FirstOrDefault(each => each.Key == (divisor?.RowId ?? Guid.Empty));
            row.SeedHolds(
                (factor / divisorFactor).ToString(CultureInfo.InvariantCulture),
                choice ?? row.HoldsChoices.FirstOrDefault());
            row.NotifyHolds();
        }
    }

    /// <summary>
    /// Makes {@code target} list exactly {@code wanted}; {@code true} when it had to change.
    /// </summary>
    private static bool SyncChoices(ObservableCollection<PackHoldsChoice> target, List<PackHoldsChoice> wanted)
    {
        if (target.Count == wanted.Count && target.Zip(wanted).All(pair => pair.First.Equals(pair.Second)))
        {
            return false;
        }
        target.Clear();
        foreach (PackHoldsChoice choice in wanted)
        {
            target.Add(choice);
        }
        return true;
    }

    /// <summary>
    /// Whether {@code row}'s chain of held packs reaches {@code target}. A chain that loops
    /// back on itself reaches nothing.
    /// </summary>
    private static bool DependsOn(PackRowViewModel row, PackRowViewModel target, IReadOnlyList<PackRowViewModel> active)
    {
        HashSet<Guid> seen = new();
        PackRowViewModel? current = row;
        // The seen set ends the walk on a loop, which then reaches nothing rather than spinning
        // forever.
        while (current is not null && seen.Add(current.RowId))
        {
            PackHoldsChoice? of = current.HoldsOf;
            if (of is null || of.Key == Guid.Empty)
            {
                return false;
            }
            if (of.Key == target.RowId)
            {
                return true;
            }
            current = active.FirstOrDefault(other => other.RowId == of.Key);
        }
        return false;
    }

    /// <summary>
    /// The one recompute of the Packs card: factors, issues, rows, defaults, pricing and stock,
    /// in that order, then each row announces what it shows. A recompute reached from inside
    /// itself does nothing.
    /// </summary>
    private void RecomputePacks()
    {
        // The guard stops a row notification that triggers a recompute from re-entering it
        // halfway.
        if (recomputingPacks)
        {
            return;
        }
        recomputingPacks = true;
        try
        {
            // Archived packs take no part in factors, issues or pricing; they only announce their
            // display below.
            List<PackRowViewModel> active = PackRows.Where(row => !row.IsMarkedArchived).ToList();
            // The order matters: issues read factors, and pricing and stock read both factors and
            // issues.
            ResolvePackFactors(active);
            FindPackIssues(active);
            ComposePackRows();
            ReconcileDefaults(active);
            BuildPackPricing(active);
            BuildPackStock();
        }
        finally
        {
            recomputingPacks = false;
        }
        // Rows announce only after the guard is lifted, so a handler that recomputes runs a fresh
        // pass.
        foreach (PackRowViewModel row in PackRows.Concat(ArchivedPackRows))
        {
            row.AnnounceDisplay();
        }
        NotifyPackCard();
    }

    /// <summary>
    /// Each active pack's factor in base units and the issue that keeps it from having one; an
    /// archived pack keeps its stored factor.
    /// </summary>
    private void ResolvePackFactors(List<PackRowViewModel> active)
    {
        Dictionary<Guid, (long? Factor, PackRowIssue Issue)> memo = new();
        foreach (PackRowViewModel row in active)
        {
            (long? factor, PackRowIssue issue) = FactorOf(row, active, memo, new HashSet<Guid>());
            row.Factor = factor;
            row.Issue = issue;
        }
        foreach (PackRowViewModel row in PackRows.Where(row => row.IsMarkedArchived))
        {
            row.Factor = row.Saved?.Factor;
            row.Issue = PackRowIssue.None;
        }
    }

    /// <summary>
    /// A pack's factor: the stored one while its holds are untouched, otherwise read from what it
    /// holds. A pack met again while its own chain is being read holds itself, which is refused.
    /// </summary>
    private static (long? Factor, PackRowIssue Issue) FactorOf(
        PackRowViewModel row,
        List<PackRowViewModel> active,
        Dictionary<Guid, (long? Factor, PackRowIssue Issue)> memo,
        HashSet<Guid> visiting)
    {
        if (memo.TryGetValue(row.RowId, out (long? Factor, PackRowIssue Issue) known))
        {
            return known;
        }
        (long? Factor, PackRowIssue Issue) result;
        // An untouched saved pack keeps its stored factor and never recurses, which also stops a
        // loop from reaching through it.
        if (row.Saved is { } saved && !row.HoldsTouched)
        {
            result = (saved.Factor, PackRowIssue.None);
        }
        else if (!visiting.Add(row.RowId))
        {
            result = (null, PackRowIssue.HoldsChoose);
        }
        else
        {
            result = ReadHolds(row, active, memo, visiting);
            // The row leaves the visiting set once read, so a later chain can reach it again
            // through the memo without being taken for a loop.
            visiting.Remove(row.RowId);
        }
        // Memoised per recompute, so each pack's factor is worked out once however many packs hold
        // it.
        memo[row.RowId] = result;
        return result;
    }

    /// <summary>
    /// Reads a pack's typed holds: a whole count from one to a million of the base unit or of
    /// another pack, composed into a factor over the base unit.
    /// </summary>
    private static (long? Factor, PackRowIssue Issue) ReadHolds(
        PackRowViewModel row,
        List<PackRowViewModel> active,
        Dictionary<Guid, (long? Factor, PackRowIssue Issue)> memo,
        HashSet<Guid> visiting)
    {
        string text = row.HoldsText.Trim();
        if (text.Length == 0)
        {
            return (null, PackRowIssue.HoldsMissing);
        }
        if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal count))
        {
            return (null, PackRowIssue.HoldsMissing);
        }
        if (count != decimal.Truncate(count))
        {
            return (null, PackRowIssue.HoldsNotWhole);
        }
        if (row.HoldsOf is null)
        {
            return (null, PackRowIssue.HoldsChoose);
        }
        long perHeld = 1;
        if (row.HoldsOf.Key != Guid.Empty)
        {
            PackRowViewModel? heldRow = active.FirstOrDefault(other => other.RowId == row.HoldsOf.Key && !ReferenceEquals(other, row));
            if (heldRow is null)
            {
                return (null, PackRowIssue.HoldsChoose);
            }
            (long? heldFactor, PackRowIssue heldIssue) = FactorOf(heldRow, active, memo, visiting);
            // The held pack is still being read up this same chain, so this row closes a loop; the
            // loop is reported here rather than as the held row's own issue.
            if (heldIssue == PackRowIssue.HoldsChoose && heldFactor is null && visiting.Contains(heldRow.RowId))
            {
                return (null, PackRowIssue.HoldsChoose);
            }
            // The held pack has no factor for a reason of its own; this row shows no issue of its
            // own and waits for that pack to be fixed.
            if (heldFactor is null)
            {
                return (null, PackRowIssue.None);
            }
            perHeld = heldFactor.Value;
        }
        // The range is checked only after the held pack resolves, so a loop or a missing choice is
        // reported ahead of a bad count.
        if (count < 1 || count > 1_000_000)
        {
            return (null, PackRowIssue.HoldsOutOfRange);
        }
        // Composition can overflow a long even with both inputs in range, e.g. a million of a pack
        // that already holds a trillion; that counts as out of range too.
        if (!PackLadder.TryComposeFactor((long)count, perHeld, out long factor))
        {
            return (null, PackRowIssue.HoldsOutOfRange);
        }
        return (factor, PackRowIssue.None);
    }

    /// <summary>
    /// Names each active pack's issues — its unit, its holds, its price and its barcode — and the
    /// first of them, in that order, as the row's own. A stored price on an unchanged factor is
    /// not judged again.
    /// </summary>
    private void FindPackIssues(List<PackRowViewModel> active)
    {
        string baseUnit = UnitCode;
        for (int index = 0; index < active.Count; index++)
        {
            PackRowViewModel row = active[index];
            PackRowIssue unitIssue = PackRowIssue.None;
            PackRowIssue holdsIssue = row.Issue ?? PackRowIssue.None;
            PackRowIssue priceIssue = PackRowIssue.None;
            PackRowIssue barcodeIssue = PackRowIssue.None;
            row.ConflictWith = null;
            // A saved pack whose unit is unchanged is not judged for a missing or base unit again,
            // but duplicates still are.
            if (row.Saved is null || !row.IsRestoring && row.UnitCode != row.Saved.UnitCode)
            {
                if (row.UnitCode.Length == 0)
                {
                    unitIssue = PackRowIssue.UnitMissing;
                }
                else if (string.Equals(row.UnitCode, baseUnit, StringComparison.Ordinal))
                {
                    unitIssue = PackRowIssue.UnitIsTheBase;
                }
            }
            // Only earlier rows are compared, so the first holder of a unit stays clean and each
            // later one is flagged.
            if (unitIssue == PackRowIssue.None && row.UnitCode.Length > 0
                && active.Take(index).Any(other => string.Equals(other.UnitCode, row.UnitCode, StringComparison.Ordinal)))
            {
                unitIssue = PackRowIssue.UnitDuplicate;
            }
            if (holdsIssue == PackRowIssue.None && row.Factor is { } factor)
            {
                // The same rule for factors: the later of two packs holding the same number of
                // base units carries the clash and names the earlier one.
                PackRowViewModel? clash = active.Take(index).FirstOrDefault(other => other.Factor == factor);
                if (clash is not null)
                {
                    holdsIssue = row.IsRestoring ? PackRowIssue.RestoreBlocked : PackRowIssue.FactorDuplicate;
                    row.ConflictWith = clash;
                }
            }
            if (row.IsSold && row.PriceText.Trim().Length == 0)
            {
                priceIssue = PackRowIssue.PriceMissing;
            }
            // An unreadable price replaces a missing-price issue when text is present.
            if (row.PriceText.Trim().Length > 0 && TypedPackPrice(row) is null)
            {
                priceIssue = PackRowIssue.PriceUnreadable;
            }
            // A price and factor both unchanged from the saved pack are not judged against the MRP
            // again.
            if (priceIssue == PackRowIssue.None
                && TypedPackPrice(row) is { } price
                && row.Factor is { } perPack
                && !(row.Saved is not null && row.Saved.SellPrice == price && perPack == row.Saved.Factor)
                && MrpCeiling.Positive(TypedMoney(Mrp)) is { } pieceMrp
                && PackPriceAboveMrpLive(price, pieceMrp, perPack))
            {
                priceIssue = PackRowIssue.PriceAboveMrp;
            }
            if (priceIssue == PackRowIssue.None
                && TypedPackPrice(row) is { } lowestPrice
                && row.Factor is { } lowestFactor
                && !(row.Saved is not null && row.Saved.SellPrice == lowestPrice && lowestFactor == row.Saved.Factor)
                && PackPriceBelowMinimumLive(lowestPrice, lowestFactor))
            {
                priceIssue = PackRowIssue.PriceBelowMinimum;
            }
            if (row.BarcodeError.Length > 0)
            {
                barcodeIssue = row.BarcodeHolderUid.HasValue ? PackRowIssue.BarcodeTaken : PackRowIssue.Refused;
            }
            row.UnitIssue = unitIssue;
            row.HoldsIssue = holdsIssue;
            row.PriceIssue = priceIssue;
            // A row shows a single issue, chosen in the order unit, holds, price, barcode, then a
            // save refusal.
            row.Issue = unitIssue != PackRowIssue.None ? unitIssue
                : holdsIssue != PackRowIssue.None ? holdsIssue
                : priceIssue != PackRowIssue.None ? priceIssue
                : barcodeIssue != PackRowIssue.None ? barcodeIssue
                : row.HasSaveError ? PackRowIssue.Refused
                : PackRowIssue.None;
        }
    }

    /// <summary>
    /// Whether a pack's price exceeds the MRP of as many pieces as it holds; a product too large
    /// to compute counts as exceeding.
    /// </summary>
    private bool PackPriceAboveMrpLive(Money packPrice, Money pieceMrp, long factor)
    {
        try
        {
            return ExceedsMrpLive(packPrice, pieceMrp.Multiply(factor, RoundingMode.HalfUp));
        }
        catch (OverflowException)
        {
            // A pack price compared against an MRP total too large to hold is treated as exceeding
            // it.
            return true;
        }
    }
}

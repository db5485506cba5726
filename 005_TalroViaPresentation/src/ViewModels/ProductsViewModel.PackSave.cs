using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class ProductsViewModel : LocalisedViewModel
{
    /// <summary>The Packs card's one status line: how many rows the save would add, change, archive or restore,
    /// named in a fixed order; empty when no row differs from what is saved.</summary>
    private string PackChangesText()
    {
        if (!ShowsPacksCard)
        {
            return string.Empty;
        }

        int added = PackRows.Count(row => row.IsStaged);
        int archived = PackRows.Count(row => row.IsMarkedArchived);
        int restored = PackRows.Count(row => row.IsRestoring);
        // A staged, archived or restored row counts only under that heading, never also as changed.
        int changed = PackRows.Count(row => !row.IsStaged && !row.IsMarkedArchived && !row.IsRestoring && PackRowChanged(row));
        var parts = new List<string>();
        void Part(ResourceKey key, int count)
        {
            if (count > 0)
            {
                parts.Add(Localiser.Text(key, new Dictionary<string, string> { ["count"] = count.ToString() }));
            }
        }

        Part(ProductsPageStringKeys.PackBarAdded, added);
        Part(ProductsPageStringKeys.PackBarChanged, changed);
        Part(ProductsPageStringKeys.PackBarArchived, archived);
        Part(ProductsPageStringKeys.PackBarRestored, restored);
        return string.Join(", ", parts);
    }

    /// <summary>The key a pack's price box stands for: its scaled units in invariant form when the text reads as
    /// money; otherwise the trimmed text itself.</summary>
    private string PackPriceKey(string text)
    {
        string trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        // Two texts that read as the same money give the same key, so "5" and "5.00" do not count
        // as a price change. Text that is not money is compared as typed.
        return TypedMoney(trimmed) is { } money
            ? money.ScaledUnits.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : trimmed;
    }

    /// <summary>Whether a pack row differs from what is saved: its unit, its holds count once touched, its sold
    /// or bought switch, a staged barcode, its price or the default sold-as / bought-as flags.</summary>
    private bool PackRowChanged(PackRowViewModel row)
    {
        PackLevel saved = row.Saved;
        if (!string.Equals(row.UnitCode, saved.UnitCode, StringComparison.Ordinal))
        {
            return true;
        }

        // The holds count only counts as changed once the holds box was touched. An untouched row
        // is never judged on its factor.
        if (row.HoldsTouched && row.Factor is { } factor && factor != saved.Factor)
        {
            return true;
        }

        if (row.IsSold != saved.IsSold || row.IsBought != saved.IsBought || row.StagedBarcode.Length > 0)
        {
            return true;
        }

        string price = PackPriceKey(row.PriceText);
        // The saved price goes through the editable format and the same keying, so both sides are
        // compared in one form.
        string savedPrice = saved.SellPrice is { } money ? PackPriceKey(Formatter.Editable(money)) : string.Empty;
        return !string.Equals(price, savedPrice, StringComparison.Ordinal)
            || (soldAsKey == row.RowId) != saved.IsDefaultSell
            || (boughtAsKey == row.RowId) != saved.IsDefaultBuy;
    }

    /// <summary>Whether the staged pack edits can be saved as they stand; marks the packs card as checked and
    /// recomputes its issues. Rows marked for archiving are not held against the save.</summary>
    private bool PacksAreSavable()
    {
        if (!ShowsPacksCard)
        {
            return true;
        }

        packsChecked = true;
        RecomputePacks();
        // Rows marked for archiving never block the save, whatever their issue.
        return !PackRows.Any(row => !row.IsMarkedArchived && row.Issue != PackRowIssue.None);
    }

    /// <summary>Whether any pack work waits: a pack edit (staged, marked, restoring or differing from what is
    /// saved), or a default sold-as / bought-as choice that differs from the one the product opened with.</summary>
    private bool AnyPackWork()
    {
        return ShowsPacksCard && (PackRows.Any(row => row.IsStaged || row.IsMarkedArchived || row.IsRestoring || PackRowChanged(row))
            || (soldAsKey != openedSoldAs) || (boughtAsKey != openedBoughtAs));
    }

    /// <summary>Applies the pack work: archives first, then restores, additions and changes in holds order, then
    /// the staged pack barcodes and last the default flags. A refusal stops the save and returns the unsaved rows
    /// as drafts; the count done lands in <see cref="packsSaved"/>.</summary>
    private async Task<List<PackRowSnapshot>> SavePacksAsync(UserActor actor, Guid productUid, CancellationToken cancellationToken)
    {
        // Both outputs are reset before the no-work return, so a save with nothing to do reports
        // zero packs and no toast.
        packsSaved = 0;
        packsRefusalToast = string.Empty;
        if (!AnyPackWork())
        {
            return new List<PackRowSnapshot>();
        }

        List<PackRowViewModel> rows = PackRows.ToList();

        // a row's key names its saved pack or the pack its addition creates
        var uids = new Dictionary<Guid, Guid>();
        var written = new HashSet<Guid>();
        // The archive loop and the restore, addition and change loop fill this set.
        var workDone = new HashSet<Guid>();
        foreach (PackRowViewModel each in rows.Where(each => each.IsSaved))
        {
            uids[each.RowId] = each.RowId;
        }

        PackRowViewModel failed = null;

        void Counted(PackRowViewModel row)
        {
            written.Add(row.RowId);
            packsSaved++;
        }

        void Refused(PackRowViewModel row, GuardedOutcome<PackLevelOutcome> outcome)
        {
            failed = row;
            row.SaveError = RefusalOf(outcome, row);
            row.Issue = PackRowIssue.Refused;
        }

        // archives go first
        foreach (PackRowViewModel row in rows.Where(each => each.IsMarkedArchived).ToList())
        {
            GuardedOutcome<PackLevelOutcome> outcome = await administration.ArchivePackLevel.InvokeAsync(
                actor, row.Saved.Uid, cancellationToken).ConfigureAwait(true);
            if (!Accepted(outcome))
            {
                Refused(row, outcome);
                return Leftovers(rows, workDone, failed, uids);
            }

            Counted(row);
            workDone.Add(row.RowId);
        }

        // restores, additions and changes, a held pack after the row it waits on
        List<PackRowViewModel> ordered = OrderByHolds(rows.Where(row => !row.IsMarkedArchived && (row.IsStaged
            || row.IsRestoring || (row.IsSaved && PackRowChanged(row)))).OrderBy(each => each.IsRestoring ? 0 : 1).ToList());
        foreach (PackRowViewModel row in ordered)
        {
            if (row.IsRestoring)
            {
                GuardedOutcome<PackLevelOutcome> restored = await administration.RestorePackLevel.InvokeAsync(
                    actor, row.Saved.Uid, cancellationToken).ConfigureAwait(true);
                if (!Accepted(restored))
                {
                    Refused(row, restored);
                    return Leftovers(rows, workDone, failed, uids);
                }

                Counted(row);
            }

            // This is not an else branch, so a restoring row whose fields also differ makes a
            // second call through the change branch, and packsSaved can go up twice for one row.
            if (row.IsStaged)
            {
                Guid? source = SourceUid(row, uids, out bool unknown);
                // The chosen held pack has no uid, so it is a staged addition that never got one.
                // The holds ordering puts that addition ahead of this row, so this should not
                // happen.
                if (unknown)
                {
                    failed = row;
                    row.SaveError = Localiser.Text(ProductsPageStringKeys.PackHoldsChoose);
                    row.Issue = PackRowIssue.Refused;
                    return Leftovers(rows, workDone, failed, uids);
                }

                // New packs are added with both default flags off. The default flags pass below
                // sets them once every pack exists.
                AddPackLevelRequest addition = new(productUid, row.UnitCode, HoldsCountOf(row), source, TypedPackPrice(row),
                    null, row.IsSold, row.IsBought, false, false, null);
                GuardedOutcome<PackLevelOutcome> added = await administration.AddPackLevel.InvokeAsync(
                    actor, addition, cancellationToken).ConfigureAwait(true);
                if (!Accepted(added))
                {
                    Refused(row, added);
                    return Leftovers(rows, workDone, failed, uids);
                }

                // The new uid lets rows held under this one, the barcode pass and the default
                // flags pass address the created pack.
                uids[row.RowId] = added.Result.PackUid;
                Counted(row);
            }
            else if (row.IsSaved && PackRowChanged(row) && ChangeOf(row, uids) is { } change)
            {
                GuardedOutcome<PackLevelOutcome> changed = await administration.ChangePackLevel.InvokeAsync(
                    actor, change, cancellationToken).ConfigureAwait(true);
                if (!Accepted(changed))
                {
                    Refused(row, changed);
                    return Leftovers(rows, workDone, failed, uids);
                }

                // An Unchanged verdict is accepted but not counted.
                if (changed.Result.Verdict == PackLevelVerdict.Applied)
                {
                    Counted(row);
                }
            }

            // A row joins the done set only after every call it needed was accepted, so
            // Leftovers hands back any row this loop never reached.
            workDone.Add(row.RowId);
        }

        // a pack's barcode draft waits until its pack exists in the catalogue
        foreach (PackRowViewModel row in rows.Where(each => !each.IsMarkedArchived && each.StagedBarcode.Length > 0
            && each.SavedBarcode.Length == 0).ToList())
        {
            if (!uids.TryGetValue(row.RowId, out Guid packUid))
            {
                continue;   // no pack exists for the row yet
            }

            GuardedOutcome<CatalogEditOutcome> barcode = await administration.AssignBarcode.InvokeAsync(
                actor, new AssignBarcodeRequest(productUid, row.StagedBarcode, 1, packUid), cancellationToken)
                .ConfigureAwait(true);
            if (!BarcodeWasAssigned(barcode))
            {
                failed = row;
                row.BarcodeError = BarcodeRefusal(barcode);
                row.SaveError = row.BarcodeError;
                row.Issue = PackRowIssue.Refused;
                // Only a guard denial raises the toast. Catalogue verdicts are worded on the row
                // alone.
                if (barcode.Verdict != GuardVerdict.Executed)
                {
                    // a denial also balloons over the screen
                    packsRefusalToast = Localiser.Text(ProductsPageStringKeys.PackToastRefused,
                        new Dictionary<string, string> { ["reason"] = row.BarcodeError });
                }

                return Leftovers(rows, workDone, failed, uids);
            }

            // Clearing the staged barcode keeps a later stop from handing this barcode back as an
            // unsaved draft.
            row.StagedBarcode = string.Empty;
        }

        // the default flags last, once every pack they name is saved
        foreach (PackRowViewModel row in rows.Where(row => !row.IsMarkedArchived
            && ((soldAsKey == row.RowId) != (row.Saved?.IsDefaultSell ?? false)
                || (boughtAsKey == row.RowId) != (row.Saved?.IsDefaultBuy ?? false))).ToList())
        {
            GuardedOutcome<PackLevelOutcome> outcome = await administration.ChangePackLevel.InvokeAsync(
                actor, new ChangePackLevelRequest(uids[row.RowId],
                    IsDefaultSell: soldAsKey == row.RowId, IsDefaultBuy: boughtAsKey == row.RowId), cancellationToken)
                .ConfigureAwait(true);
            if (!Accepted(outcome))
            {
                Refused(row, outcome);
                return Leftovers(rows, workDone, failed, uids);
            }

            if (outcome.Result.Verdict == PackLevelVerdict.Applied)
            {
                Counted(row);
            }
        }

        return new List<PackRowSnapshot>();
    }

    /// <summary>Whether a pack-level operation was granted and either saved or found nothing to change.</summary>
    private static bool Accepted(GuardedOutcome<PackLevelOutcome> outcome)
    {
        // Unchanged counts as accepted, so a call that finds nothing to change does not stop the
        // save.
        return outcome.Verdict == GuardVerdict.Executed
            && (outcome.Result.Verdict == PackLevelVerdict.Applied || outcome.Result.Verdict == PackLevelVerdict.NoChange);
    }

    /// <summary>A row's holds count: what a pack is worth in the unit it holds, read from its text.</summary>
    private static decimal HoldsCountOf(PackRowViewModel row)
    {
        // AllowDecimalPoint alone permits no sign, group separator or surrounding spaces, which is
        // why the text is trimmed first. The separator is always '.', so "12.5" parses, while
        // "1,000" or "-2" throws FormatException.
        return decimal.Parse(row.HoldsText.Trim(), System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The pack uid a row holds under: <c>null</c> for the base unit; <paramref name="unknown"/> is
    /// raised when the chosen pack has no uid in the catalogue yet.</summary>
    private static Guid? SourceUid(PackRowViewModel row, Dictionary<Guid, Guid> uids, out bool unknown)
    {
        unknown = false;
        PackHoldsChoice source = row.HoldsOf;
        // A missing choice or an empty key stands for the base unit.
        if (source is null || source.Key == Guid.Empty)
        {
            return null;
        }

        if (uids.TryGetValue(source.Key, out Guid uid))
        {
            return uid;
        }

        unknown = true;
        return null;
    }

    /// <summary>The change a saved row needs — a new unit, the holds count against a chosen pack, a price, a
    /// sold or bought switch; <c>null</c> when the held pack has no uid yet.</summary>
    private ChangePackLevelRequest? ChangeOf(PackRowViewModel row, Dictionary<Guid, Guid> uids)
    {
        PackLevel saved = row.Saved;
        bool unitChanged = !string.Equals(row.UnitCode, saved.UnitCode, StringComparison.Ordinal);
        bool holdsChanged = row.HoldsTouched && row.Factor is { } held && held != saved.Factor;
        Money? price = TypedPackPrice(row);
        // A price that does not read as money is not sent, and clearing the price is never
        // requested.
        bool priceChanged = price is { } typed && typed != saved.SellPrice;
        Guid? source = null;
        if (holdsChanged)
        {
            source = SourceUid(row, uids, out bool unknown);
            if (unknown)
            {
                return null;
            }
        }

        Guid key = saved.Uid;
        string unitCode = unitChanged ? row.UnitCode : null;
        decimal? holds = holdsChanged ? HoldsCountOf(row) : null;
        Guid? holdsSource = source;
        Money? priceNext = priceChanged ? price : null;
        const bool priceIsCleared = false;
        Money? minimum = null;
        // A null switch leaves that setting as saved.
        bool? sold = row.IsSold == saved.IsSold ? null : row.IsSold;
        bool? bought = row.IsBought == saved.IsBought ? null : row.IsBought;
        return new ChangePackLevelRequest(key, unitCode, holds, holdsSource, priceNext, priceIsCleared, minimum,
            sold, bought, null, null, null);
    }

    /// <summary>Holds order: a row whose holds count is against another row still waiting follows it; everything
    /// else keeps its place.</summary>
    private static List<PackRowViewModel> OrderByHolds(List<PackRowViewModel> work)
    {
        List<PackRowViewModel> remaining = work.ToList();
        var ordered = new List<PackRowViewModel>();
        var waiting = new HashSet<Guid>(work.Select(row => row.RowId));
        while (remaining.Count > 0)
        {
            // A row may go next when nothing it holds under is still waiting: it holds the base
            // unit, its held row is done or not in the work, or it is a saved row whose holds were
            // never touched (no holds count is sent for it). If every remaining row waits on
            // another, as in a cycle, the first one goes anyway, so the loop always ends. Example:
            // A holds B and B holds the base unit gives B, then A.
            PackRowViewModel next = remaining.FirstOrDefault(row => row.HoldsOf is null || row.HoldsOf.Key == Guid.Empty
                || !waiting.Contains(row.HoldsOf.Key) || (row.Saved is not null && !row.HoldsTouched))
                ?? remaining[0];
            remaining.Remove(next);
            waiting.Remove(next.RowId);
            ordered.Add(next);
        }

        return ordered;
    }

    /// <summary>Words the refusal shown over a pack.</summary>
    private string RefusalOf(GuardedOutcome<PackLevelOutcome> outcome, PackRowViewModel row)
    {
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return RefusedText(outcome.Verdict, ProductsStringKeys.RefusedNotPermitted);
        }

        ResourceKey key = outcome.Result.Verdict switch
        {
            PackLevelVerdict.UnknownProduct => ProductsPageStringKeys.PackVerdictUnknownProduct,
            PackLevelVerdict.ProductCannotHavePacks => ProductsPageStringKeys.PackVerdictCannotHavePacks,
            PackLevelVerdict.UnknownUnit => ProductsPageStringKeys.PackVerdictUnknownUnit,
            PackLevelVerdict.UnitIsTheBase => ProductsPageStringKeys.PackVerdictUnitIsTheBase,
            PackLevelVerdict.UnitAlreadyAPack => ProductsPageStringKeys.PackVerdictUnitAlreadyAPack,
            PackLevelVerdict.FactorNotWhole => ProductsPageStringKeys.PackHoldsNotWhole,
            PackLevelVerdict.FactorOutOfRange => ProductsPageStringKeys.PackVerdictOutOfRange,
            PackLevelVerdict.FactorAlreadyHeld => ProductsPageStringKeys.PackVerdictFactorHeld,
            PackLevelVerdict.PriceMissing => ProductsPageStringKeys.PackPriceMissing,
            PackLevelVerdict.PriceNegative => ProductsPageStringKeys.PackVerdictPriceNegative,
            PackLevelVerdict.PriceAboveMrp => ProductsPageStringKeys.PackVerdictPriceAboveMrp,
            PackLevelVerdict.PriceBelowMinimum =>
                ProductsPageStringKeys.PackVerdictPriceBelowMinimumPlain,
            PackLevelVerdict.HoldsNotFound => ProductsPageStringKeys.PackHoldsChoose,
            PackLevelVerdict.PackInUse => ProductsPageStringKeys.PackVerdictInUse,
            PackLevelVerdict.UnknownPack => ProductsPageStringKeys.PackVerdictUnknownPack,
            PackLevelVerdict.PackArchived => ProductsPageStringKeys.PackVerdictArchived,
            PackLevelVerdict.CostNotPermitted => ProductsPageStringKeys.PackVerdictCostNotPermitted,
            PackLevelVerdict.DefaultNotAvailable => ProductsPageStringKeys.PackVerdictDefaultNotAvailable,
            _ => ProductsPageStringKeys.PackVerdictUnknown,
        };
        return Localiser.Text(key, new Dictionary<string, string> { ["pack"] = PackLabel(row) });
    }

    /// <summary>Words the refusal a barcode assignment met.</summary>
    private string BarcodeRefusal(GuardedOutcome<CatalogEditOutcome> outcome)
    {
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return RefusedText(outcome.Verdict, ProductsStringKeys.RefusedNotPermitted);
        }

        return outcome.Result.Verdict switch
        {
            CatalogEditVerdict.BarcodeTaken => Localiser.Text(
                ProductsStringKeys.RefusedBarcodeTaken,
                new Dictionary<string, string> { ["product"] = outcome.Result.ConflictingProductName }),
            CatalogEditVerdict.BarcodeUnencodable =>
                Localiser.Text(ProductsStringKeys.RefusedBarcodeUnencodable),
            CatalogEditVerdict.PackArchived or CatalogEditVerdict.PackNotFound => Localiser.Text(ProductsPageStringKeys.PackVerdictArchived,
                new Dictionary<string, string> { ["pack"] = string.Empty }),
            _ => Localiser.Text(ProductsPageStringKeys.PackBarcodeUnknown),
        };
    }

    /// <summary>What a stopped save leaves as drafts: every row the save did not finish, the failed row, and a
    /// finished row whose staged barcode is still unsaved.</summary>
    private List<PackRowSnapshot> Leftovers(List<PackRowViewModel> rows, HashSet<Guid> done,
        PackRowViewModel failed, Dictionary<Guid, Guid> uids)
    {
        var keep = new List<PackRowSnapshot>();
        foreach (PackRowViewModel row in rows)
        {
            // The failed row is left out of this check because a barcode refusal happens after its
            // row joined the done set. A finished row still comes back when its staged barcode was
            // never saved.
            if (done.Contains(row.RowId) && row != failed)
            {
                if (row.StagedBarcode.Length > 0 && !row.IsMarkedArchived)
                {
                    keep.Add(PackRowSnapshot.Of(row, uids, this));
                }

                continue;
            }

            keep.Add(PackRowSnapshot.Of(row, uids, this));
        }

        return keep;
    }

    /// <summary>Puts the pack row staging back the way the drafts left it: each draft's row or the live row of
    /// its saved pack, re-marked archived or restoring, the default flags and the packs line recomputed, every
    /// survivor announced.</summary>
    private void RestorePackStaging(List<PackRowSnapshot> keep)
    {
        if (keep.Count == 0)
        {
            return;
        }

        // which row each draft now belongs to: the live row of its saved pack or a new row for an unsaved one
        var uids = new Dictionary<Guid, Guid>();
        foreach (PackRowSnapshot snapshot in keep)
        {
            PackRowViewModel owner = null;
            if (snapshot.SavedUid is { } saved)
            {
                // A saved pack's live row may now sit among the archived rows.
                owner = PackRows.Concat(ArchivedPackRows).FirstOrDefault(each => each.RowId == saved);
            }

            // A draft whose saved pack has no live row is dropped. A new row is built only for an
            // unsaved draft.
            if (owner is null && snapshot.SavedUid is null)
            {
                owner = new PackRowViewModel(snapshot.RowId, null, OnPackRowEdited);
                PackRows.Add(owner);
            }

            if (owner is not null)
            {
                uids[snapshot.RowId] = owner.RowId;
                // An archived owner moves back into the live rows so it can be re-marked and
                // edited.
                if (ArchivedPackRows.Remove(owner))
                {
                    PackRows.Add(owner);
                }
            }
        }

        ReconcilePackUnitOptions();
        ReconcilePackChoices(seedUntouched: false);
        foreach (PackRowSnapshot snapshot in keep)
        {
            if (!uids.TryGetValue(snapshot.RowId, out Guid ownerUid))
            {
                continue;
            }

            // First cannot miss, because every mapped owner was put into PackRows above.
            PackRowViewModel row = PackRows.First(each => each.RowId == ownerUid);
            row.SeedUnit(snapshot.UnitCode, null);
            row.SeedPrice(snapshot.PriceText);
            row.SeedSwitches(snapshot.IsSold, snapshot.IsBought);
            row.StagedBarcode = snapshot.StagedBarcode;
            row.SeedBarcode(snapshot.StagedBarcode.Length > 0 ? snapshot.StagedBarcode : row.SavedBarcode);
            row.BarcodeError = snapshot.BarcodeError;
            row.BarcodeHolderUid = snapshot.BarcodeHolderUid;
            row.CanOpenHolder = routeProducts is not null;
            row.IsMarkedArchived = snapshot.IsMarkedArchived;
            row.IsRestoring = snapshot.IsRestoring;
            row.SaveError = snapshot.SaveError;
            if (snapshot.HoldsTouched)
            {
                PackHoldsChoice of = snapshot.HoldsOfKey is { } held
                    ? new PackHoldsChoice(uids.TryGetValue(held, out Guid keyed) ? keyed : held, string.Empty)
                    : null;
                row.SeedHolds(snapshot.HoldsText, of);
                row.TouchHolds();
            }
        }

        // the default flags follow the row each draft now belongs to
        soldAsKey = uids.TryGetValue(keep[0].SoldAsKey, out Guid soldOwner) ? soldOwner : keep[0].SoldAsKey;
        boughtAsKey = uids.TryGetValue(keep[0].BoughtAsKey, out Guid boughtOwner) ? boughtOwner : keep[0].BoughtAsKey;
        ReconcilePackUnitOptions();
        ReconcilePackChoices(seedUntouched: false);
        RecomputePacks();
        foreach (PackRowViewModel row in PackRows)
        {
            row.NotifyMarks();
            row.NotifyBarcode();
            row.AnnounceAll();
        }
    }
}

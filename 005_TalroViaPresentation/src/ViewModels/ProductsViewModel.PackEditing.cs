/*
 * Drives part of the product card: the category and brand pickers, the Medicine switch and its
 * conflict with serial tracking, and the pack table with its pricing and stock views. On opening a
 * product, `ClearPacks`, `ReadPackLevels` and `BuildPackRows` run in that order. They load the
 * saved pack levels and their barcodes, split them into live and archived rows, seed each row with
 * its saved values, then reconcile the options and recompute. Add, remove, restore and their undos
 * move rows between the two lists. They keep the sold-as and bought-as keys and the other rows'
 * holds-of links consistent, then announce the change. A background read marks saved levels
 * already used by documents, and `packLockGeneration` tells it whether its results are still
 * current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentIcons.Common;
using TalroVia.Application.Catalog;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Products &amp; services: stock items and services in one row shape, the kind fixed at creation.
/// </summary>
public sealed partial class ProductsViewModel : LocalisedViewModel
{
    /// <summary>
    /// The getter matches options on `Brand.Uid`, with a null Uid read as `Guid.Empty`, the same
    /// key `RebuildGroupOptions` gives such a brand.
    /// </summary>
    public PickerOption SelectedBrandOption
    {
        get
        {
            return BrandOptions.FirstOrDefault(option => Equals(option.Key, Brand.Uid ?? Guid.Empty));
        }
        set
        {
            // With no brands there is nothing to fall back to, so the value is ignored.
            if (Brands.Count == 0) return;
            // A null value, or a key no brand holds, selects the first brand; for example an
            // option keyed to a removed brand resolves to `Brands[0]`.
            Brand = value is null ? Brands[0] : Brands.FirstOrDefault(choice => Equals(choice.Uid ?? Guid.Empty, value.Key), Brands[0]);
            Notify(nameof(Brand));
            Notify(nameof(SelectedBrandOption));
        }
    }

    /// <summary>The category combo's last entry: creates a new category on selection.
    /// Empty when no write is allowed, so the menu shows nothing rather than being absent.</summary>
    public string CategoryActionText => IsWriteAllowed ? CategoryCreateLabel : string.Empty;

    /// <summary>The brand combo's last entry, same contract as <see cref="CategoryActionText"/>.</summary>
    public string BrandActionText => IsWriteAllowed ? BrandCreateLabel : string.Empty;

    /// <summary>
    /// Rebuilds both option lists from `Categories` and `Brands`, with null Uids as `Guid.Empty`
    /// and null names as empty text. It also re-reads the localised labels, so a language change
    /// shows up here. Selected options are not announced; `AnnounceGroupOptions` does that
    /// separately.
    /// </summary>
    private void RebuildGroupOptions()
    {
        CategoryOptions.Clear();
        foreach (var category in Categories)
        {
            CategoryOptions.Add(new PickerOption(category.Uid ?? Guid.Empty, category.Name ?? string.Empty));
        }

        BrandOptions.Clear();
        foreach (var brand in Brands)
        {
            BrandOptions.Add(new PickerOption(brand.Uid ?? Guid.Empty, brand.Name ?? string.Empty));
        }

        CategoryCreateLabel = Localiser.Text(ProductsStringKeys.CategoryCreate);
        BrandCreateLabel = Localiser.Text(ProductsStringKeys.BrandCreate);
        CategoryNoMatch = Localiser.Text(ProductsStringKeys.CategoryNoMatch);
        BrandNoMatch = Localiser.Text(ProductsStringKeys.BrandNoMatch);
        Notify(nameof(CategoryActionText));
        Notify(nameof(BrandActionText));
        Notify(nameof(CategoryNoMatch));
        Notify(nameof(BrandNoMatch));
    }

    /// <summary>
    /// Kept apart from the rebuild so callers can announce the selection once `Brand` and the
    /// category hold their final values.
    /// </summary>
    private void AnnounceGroupOptions()
    {
        Notify(nameof(SelectedCategoryOption));
        Notify(nameof(SelectedBrandOption));
    }

    // --- Medicine details and medicine reminders ---

    public bool IsMedicine
    {
        get => isMedicine;
        set
        {
            if (value == isMedicine) return;
            // Ticking on while serial tracking holds the item is refused; the notify makes the
            // bound tick re-read false and spring back.
            if (value && MedicineBlockedByElectronics)
            {
                Notify(nameof(IsMedicine));
                return;
            }

            // Unticking while any detail field holds text is refused and remembered, which shows
            // the refusal notice.
            if (!value && HoldsMedicineDetails)
            {
                medicineUntickRefused = true;
                Notify(nameof(IsMedicine));
                Notify(nameof(ShowsMedicineUntickRefusal));
                return;
            }

            // An accepted change clears any earlier refusal.
            medicineUntickRefused = false;
            isMedicine = value;
            // Only turning Medicine on touches tracking; turning it off leaves batch and expiry
            // tracking as they are.
            if (value) OfferLotAndExpiryTracking();
            Notify(nameof(IsMedicine));
            Notify(nameof(ShowsMedicineDetails));
            Notify(nameof(ShowsMedicineUntickRefusal));
        }
    }
    /// <summary>
    /// Follows the switch alone, so filled details with the switch off stay hidden.
    /// </summary>
    public bool ShowsMedicineDetails => isMedicine;

    /// <summary>True once the untick was refused because a field is filled; flips to false the moment everything is empty again.</summary>
    public bool ShowsMedicineUntickRefusal => medicineUntickRefused && HoldsMedicineDetails;

    /// <summary>True whenever any reason keeps the Medicine tick on: switch or a held detail.</summary>
    private bool MedicineIsOn => isMedicine || HoldsMedicineDetails;

    /// <summary>
    /// The two blocks exclude each other. Each needs one side on and the other off. When both are
    /// on, neither blocks, and `ShowsMedicineAndSerialWarning` shows instead.
    /// </summary>
    private bool ElectronicsBlockedByMedicine => MedicineIsOn && !SerialTracked;
    /// <summary>
    /// Example: serial tracked and no medicine switch or details gives true, which disables the
    /// Medicine tick.
    /// </summary>
    private bool MedicineBlockedByElectronics => SerialTracked && !MedicineIsOn;

    /// <summary>Medicine and serial tracking cannot hold one item together.</summary>
    public bool MedicineTickEnabled => !MedicineBlockedByElectronics;
    public bool ShowsMedicineBlockedReason => MedicineBlockedByElectronics;
    /// <summary>
    /// Shown only where the tracking toggles are shown and the opened item is not a parent.
    /// </summary>
    public bool ShowsElectronicsBlockedReason => ElectronicsBlockedByMedicine && ShowsTrackingToggles && !openedIsParent;
    public bool ShowsMedicineAndSerialWarning => MedicineIsOn && SerialTracked;

    /// <summary>The notice shown while the serial tick is blocked by medicine.</summary>
    public string ElectronicsBlockedReason => isMedicine ? electronicsBlockedByTick : electronicsBlockedByDetails;

    /// <summary>True when any detail field holds text.</summary>
    private bool HoldsMedicineDetails =>
        !string.IsNullOrWhiteSpace(genericName)
        || !string.IsNullOrWhiteSpace(saltComposition)
        || !string.IsNullOrWhiteSpace(strength)
        || !string.IsNullOrWhiteSpace(dosageForm)
        || !string.IsNullOrWhiteSpace(storageConditions);

    /// <summary>Turning MEDICINE on steers the card to lot and expiry tracking; the untick is not steered back.</summary>
    private void OfferLotAndExpiryTracking()
    {
        // Leaves tracking alone unless batch tracking is offered, toggles are shown, the item is
        // not a parent, is not serial tracked, and is a stocked kind.
        if (!OffersBatchTracking || !ShowsTrackingToggles || openedIsParent || SerialTracked
            || ChosenKind != ProductType.Stocked)
        {
            return;
        }

        // Writes the backing fields directly rather than through their properties.
        expiryTracked = true;
        batchTracked = true;
    }

    /// <summary>
    /// Splits a '|'-joined list, trimming entries and dropping empty ones; "a| b||c " gives a, b
    /// and c.
    /// </summary>
    private static string[] SuggestionList(string joined) => joined.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Asks `MedicineDetailsReminder` which fields are still missing; salt composition is not
    /// passed in. Returns empty when none are missing. Otherwise the localised labels are joined,
    /// in a fixed order, by the localised separator into the "fields" placeholder.
    /// </summary>
    private string MedicineReminderText()
    {
        var missing = MedicineDetailsReminder.MissingFor(
            isMedicine, genericName, strength, dosageForm, storageConditions);
        if (missing == MedicineField.None)
        {
            return string.Empty;
        }

        var names = new List<string>();
        if (missing.HasFlag(MedicineField.GenericName)) names.Add(Localiser.Text(ProductsStringKeys.GenericNameLabel));
        if (missing.HasFlag(MedicineField.Strength)) names.Add(Localiser.Text(ProductsStringKeys.StrengthLabel));
        if (missing.HasFlag(MedicineField.DosageForm)) names.Add(Localiser.Text(ProductsStringKeys.DosageFormLabel));
        if (missing.HasFlag(MedicineField.StorageConditions)) names.Add(Localiser.Text(ProductsStringKeys.StorageConditionsLabel));

        return Localiser.Text(ProductsPageStringKeys.MedicineStillEmpty,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["fields"] = string.Join(Localiser.Text(ProductsPageStringKeys.MedicineListSeparator), names),
            });
    }

    // --- Packs on this product card ---

    public bool ShowsPacksCard => PacksUnavailableReason == PacksUnavailable.None && packLevels is not null && IsFormOpen;
    /// <summary>
    /// Counts live rows only; archived rows do not keep the start view away.
    /// </summary>
    public bool ShowsPacksStart => ShowsPacksCard && PackRows.Count == 0;
    public bool ShowsPacksTable => ShowsPacksCard && PackRows.Count > 0;
    public bool CanEditPacks => IsWriteAllowed;

    /// <summary>One line faint in place of the table or the start, with an action on a card that can take one.</summary>
    public bool ShowsPacksUnavailable => packLevels is not null && IsFormOpen && PacksUnavailableText.Length > 0;
    public string PacksUnavailableText => PacksUnavailableReason switch
    {
        PacksUnavailable.Parent => Localiser.Text(ProductsPageStringKeys.PackHiddenParent),
        PacksUnavailable.Serial => Localiser.Text(ProductsPageStringKeys.PackHiddenSerial),
        _ => string.Empty,
    };

    public bool HasArchivedPacks => ArchivedPackRows.Count > 0;
    public bool ArchivedPacksOpen => archivedPacksOpen;
    public bool HasPacksOnHandLine => PacksOnHandLine.Length > 0 && ShowsPacksCard;

    /// <summary>The radio choice, mapped through <see cref="soldAsKey"/> to whichever model option holds it.</summary>
    public PackHoldsChoice SoldAs
    {
        // An unknown key, including `Guid.Empty` when no choice holds it, falls back to the first
        // choice.
        get => SoldAsChoices.FirstOrDefault(choice => choice.Key == soldAsKey) ?? SoldAsChoices.FirstOrDefault();
        set
        {
            // A null value clears the key; an unchanged key returns early so no edit is announced.
            var key = value?.Key ?? Guid.Empty;
            if (key == soldAsKey) return;
            soldAsKey = key;
            NotifyEdited();
        }
    }

    public PackHoldsChoice BoughtAs
    {
        get => BoughtAsChoices.FirstOrDefault(choice => choice.Key == boughtAsKey) ?? BoughtAsChoices.FirstOrDefault();
        set
        {
            var key = value?.Key ?? Guid.Empty;
            if (key == boughtAsKey) return;
            boughtAsKey = key;
            NotifyEdited();
        }
    }

    /// <summary>
    /// Checks run in order and the first hit wins, so a parent that is also serial tracked reports
    /// Parent. A closed form reports NotStocked. A unit with no definition, or an archived one,
    /// reports UnitUnknown.
    /// </summary>
    private ProductsViewModel.PacksUnavailable PacksUnavailableReason
    {
        get
        {
            if (!IsFormOpen)
            {
                return PacksUnavailable.NotStocked;
            }

            if (openedIsParent)
            {
                return PacksUnavailable.Parent;
            }

            if (ChosenKind != ProductType.Stocked)
            {
                return PacksUnavailable.NotStocked;
            }

            if (SerialTracked)
            {
                return PacksUnavailable.Serial;
            }

            var definition = DefinitionOf(UnitCode);
            return definition is null || definition.IsArchived ? PacksUnavailable.UnitUnknown : PacksUnavailable.None;
        }
    }

    // --- Pack pricing ---

    /// <summary>True when at least one live pack row is priced here — the reason to show the card.</summary>
    public bool ShowsPackPricing => ShowsPacksCard && PackRows.Any(row => !row.IsMarkedArchived);

    /// <summary>One outline per live pack, the default pack's first — PackTable, in the Many-Pack card.</summary>
    public IReadOnlyList<PackPricingRow> PackPricingRows => packPricing;

    /// <summary>True when the buy price is not this viewer's to see.</summary>
    public bool ShowsPackPricingPill => !CanSeeCost;

    /// <summary>The group headings of the pack pricing table.</summary>
    public IReadOnlyList<string> PackPricingGroupHeadings => packGroupHeadings;
    /// <summary>
    /// The table shows at most three group headings; any further ones are summarised in
    /// `PackPricingGroupMore`.
    /// </summary>
    public string PackPricingGroup1 => packGroupHeadings.Count > 0 ? packGroupHeadings[0] : string.Empty;
    public string PackPricingGroup2 => packGroupHeadings.Count > 1 ? packGroupHeadings[1] : string.Empty;
    public string PackPricingGroup3 => packGroupHeadings.Count > 2 ? packGroupHeadings[2] : string.Empty;
    public bool ShowsPackPricingGroup1 => packGroupHeadings.Count > 0;
    public bool ShowsPackPricingGroup2 => packGroupHeadings.Count > 1;
    public bool ShowsPackPricingGroup3 => packGroupHeadings.Count > 2;

    public string PackPricingGroupMore => packGroupMore;
    public bool HasPackPricingGroupMore => packGroupMore.Length > 0;

    public bool HasTaxPackHint => TaxPackHint.Length > 0;

    // --- Stock by pack ---

    /// <summary>True when the product holds packs and at least one of them is still active.</summary>
    public bool ShowsStockByPack => ShowsPacksCard && editing is not null && openedLevels.Any(level => !level.IsArchived);
    public bool HasStockByPackBreakdown => StockByPackBreakdown.Length > 0;
    public IReadOnlyList<PackSellableRow> StockByPackRows => packSellable;
    public bool HasStockByPackRows => packSellable.Count > 0;

    /// <summary>The latest background pack-lock read.</summary>
    public Task PackLocksRead => packLocksTask;

    /// <summary>
    /// Opens the product that already holds this row's barcode, when one is known; with no route
    /// handler nothing happens.
    /// </summary>
    public void OpenPackBarcodeHolder(PackRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.BarcodeHolderUid is { } holder)
        {
            routeProducts?.Invoke(ProductsIntent.Product(holder));
        }
    }

    /// <summary>
    /// Pack words are resolved before notifying, so `ArchivedPacksLine` is already current when
    /// bound views re-read it.
    /// </summary>
    public void ToggleArchivedPacks()
    {
        archivedPacksOpen = !archivedPacksOpen;
        ResolvePackWords();
        Notify(nameof(ArchivedPacksOpen));
        Notify(nameof(ArchivedPacksLine));
    }

    /// <summary>
    /// Resets every piece of pack state for the next product. A fresh barcode dictionary matters
    /// because `ReadPackLevels` only adds to it.
    /// </summary>
    private void ClearPacks()
    {
        openedLevels = Array.Empty<PackLevel>();
        packBarcodes = new Dictionary<Guid, string>();
        PackRows.Clear();
        ArchivedPackRows.Clear();
        openedSoldAs = Guid.Empty;
        openedBoughtAs = Guid.Empty;
        soldAsKey = Guid.Empty;
        boughtAsKey = Guid.Empty;
        packsChecked = false;
        packFixCount = 0;
        packCheckCount = 0;
        archivedPacksOpen = false;
        packsSaved = 0;
        packsRefusalToast = string.Empty;
        // Bumping the generation makes any lock read still running discard its results.
        packLockGeneration++;
        packGroupLines = new List<ProductGroupPriceLine>();
        packFloorPerUnit = null;
    }

    private void ReadPackLevels(Guid productUid)
    {
        // A missing store gives no levels. The flag passed as true asks the store for archived
        // levels too, which `BuildPackRows` splits out.
        openedLevels = packLevels?.ForProduct(productUid, true) ?? Array.Empty<PackLevel>();
        // Codes without a pack are skipped, and `TryAdd` keeps the first barcode met for each
        // pack.
        foreach (var code in barcodes.ForProduct(productUid))
            if (code.PackUid is { } pack) packBarcodes.TryAdd(pack, code.Value);
    }

    /// <summary>
    /// Each saved level becomes a row whose `RowId` is the level's Uid, listed as live or archived.
    /// </summary>
    private void BuildPackRows(Guid productUid)
    {
        PackRows.Clear();
        ArchivedPackRows.Clear();
        foreach (var level in openedLevels)
        {
            var row = new PackRowViewModel(level.Uid, level, OnPackRowEdited);
            if (level.IsArchived)
            {
                ArchivedPackRows.Add(row);
            }
            else
            {
                PackRows.Add(row);
            }
        }

        // The default pack is the first live level flagged for it; with none, the key is
        // `Guid.Empty`.
        openedSoldAs = openedLevels.FirstOrDefault(level => level is not null && level.IsDefaultSell && !level.IsArchived)?.Uid ?? Guid.Empty;
        openedBoughtAs = openedLevels.FirstOrDefault(level => level is not null && level.IsDefaultBuy && !level.IsArchived)?.Uid ?? Guid.Empty;
        soldAsKey = openedSoldAs;
        boughtAsKey = openedBoughtAs;

        // Both lists are seeded so that untouched rows compare equal to their saved state.
        foreach (var row in PackRows.Concat(ArchivedPackRows))
        {
            SeedSavedRow(row);
        }

        // Unit options are reconciled before choices, and choices seed untouched rows, before
        // totals are recomputed.
        ReconcilePackUnitOptions();
        ReconcilePackChoices(seedUntouched: true);
        RecomputePacks();

        // The lock read starts only when there are live rows; its task is exposed through
        // `PackLocksRead`.
        if (PackRows.Count > 0 && packLevels is not null)
        {
            packLocksTask = ReadPackLocksAsync(productUid);
        }
    }

    /// <summary>Has each saved level been used by a document line, off the UI thread.</summary>
    public async Task ReadPackLocksAsync(Guid productUid)
    {
        // Returns at once when there is no store or the product is no longer the one being edited.
        var store = packLevels;
        if (store is null || editing != productUid)
        {
            return;
        }

        // This read's generation, compared after the await to spot a newer read or a clear.
        var generation = ++packLockGeneration;
        var productUnit = ProductUnit();
        // Saved levels are snapshotted on the calling thread before the work moves to `Task.Run`.
        var saved = PackRows.Concat(ArchivedPackRows).Where(row => row.IsSaved).Select(row => row.Saved).ToArray();
        // Only live saved rows show as pending; archived rows are not marked.
        foreach (var row in PackRows.Where(row => row.IsSaved))
        {
            row.IsLockPending = true;
        }

        // A level counts as used, and so locked, when the product unit is unknown or its factor
        // can't be turned into a root factor; otherwise the store decides.
        var states = await Task.Run(() => saved.Select(level => new PackLockState(
            level.Uid,
            productUnit is null || !PackLevel.TryGetRootFactor(level.Factor, productUnit, out var factor)
            || store.IsUsedByDocument(productUid, level.UnitCode, factor))).ToArray());

        // Stale results are dropped when another read or a clear has bumped the generation, or the
        // edited product has changed.
        if (generation != packLockGeneration || editing != productUid)
        {
            return;
        }

        foreach (var state in states)
        {
            // Rows are matched by `RowId`, which equals the level Uid; rows removed meanwhile are
            // simply skipped.
            if (PackRows.Concat(ArchivedPackRows).FirstOrDefault(each => each.RowId == state.Uid) is { } row)
            {
                row.IsLocked = state.Used;
                row.IsLockPending = false;
            }
        }

        RecomputePacks();
    }

    /// <summary>A saved row's buffer holds its saved lines, so an untouched row rejoins the fixup comparison with no change.</summary>
    private void SeedSavedRow(PackRowViewModel row)
    {
        // A null sell price seeds an empty price text; the unit is seeded with no second value.
        var saved = row.Saved;
        row.SeedUnit(saved.UnitCode, null);
        row.SeedPrice(saved.SellPrice is { } sell ? Formatter.Editable(sell) : string.Empty);
        row.SeedSwitches(saved.IsSold, saved.IsBought);
        // The barcode goes both into the edit buffer and into `SavedBarcode`, the copy edits are
        // compared against.
        row.SeedBarcode(packBarcodes.TryGetValue(saved.Uid, out var barcode) ? barcode : string.Empty);
        row.SavedBarcode = packBarcodes.TryGetValue(saved.Uid, out var held) ? held : string.Empty;
        row.IsLockPending = false;
    }

    /// <summary>A staged pack row, its unit unset and both switches on.</summary>
    public PackRowViewModel AddPack()
    {
        // Returns null when the card is hidden or writing is not allowed, so callers must check
        // for null.
        if (!ShowsPacksCard || !IsWriteAllowed)
        {
            return null;
        }

        // A fresh Guid stands as this staged row's `RowId`; the row has no saved level.
        var row = new PackRowViewModel(Guid.NewGuid(), null, OnPackRowEdited);
        // A blank holds choice is seeded first. After reconciling refreshes `HoldsChoices`, the
        // row is re-seeded with the first real choice.
        row.SeedHolds(string.Empty, new PackHoldsChoice(Guid.Empty, string.Empty));
        row.SeedSwitches(true, true);
        PackRows.Add(row);
        ReconcilePackUnitOptions();
        ReconcilePackChoices(seedUntouched: false);
        row.SeedHolds(string.Empty, row.HoldsChoices.FirstOrDefault());

        // Keeps the archived section open only if it still has rows.
        archivedPacksOpen = archivedPacksOpen && ArchivedPackRows.Count > 0;
        NotifyEdited();
        NotifyPackCard();
        row.AnnounceAll();
        return row;
    }

    /// <summary>A staged row goes back at once; a saved pack, archived when the product is saved.</summary>
    public void RemovePack(PackRowViewModel row)
    {
        // Ignores rows outside the live list, and any change when writing is not allowed.
        ArgumentNullException.ThrowIfNull(row);
        if (!PackRows.Contains(row) || !IsWriteAllowed)
        {
            return;
        }

        // Removing a restoring row undoes the restore instead.
        if (row.IsRestoring)
        {
            UndoRestorePack(row);
            return;
        }

        // A saved row stays listed but marked, and is archived when the product is saved; a staged
        // row leaves the list at once.
        if (row.IsSaved)
        {
            row.IsMarkedArchived = true;
            row.NotifyMarks();
        }
        else
        {
            PackRows.Remove(row);
        }

        row.StagedBarcode = string.Empty;
        row.BarcodeError = string.Empty;
        row.BarcodeHolderUid = null;
        // Rows that held the removed one lose that link and are marked touched.
        foreach (var other in PackRows)
        {
            if (other.HoldsOf?.Key == row.RowId)
            {
                other.SeedHoldsOf(null);
                other.TouchHolds();
            }
        }

        // Its defaults go too.
        if (soldAsKey == row.RowId)
        {
            soldAsKey = Guid.Empty;
        }

        if (boughtAsKey == row.RowId)
        {
            boughtAsKey = Guid.Empty;
        }

        ReconcilePackUnitOptions();
        ReconcilePackChoices(seedUntouched: true);
        NotifyEdited();
        NotifyPackCard();
    }

    /// <summary>
    /// Only the mark is lifted; the staged barcode, holds links and defaults cleared by
    /// `RemovePack` stay cleared.
    /// </summary>
    public void UndoArchivePack(PackRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (!row.IsMarkedArchived)
        {
            return;
        }

        row.IsMarkedArchived = false;
        row.NotifyMarks();
        ReconcilePackUnitOptions();
        ReconcilePackChoices(seedUntouched: true);
        NotifyEdited();
        NotifyPackCard();
    }

    /// <summary>An archived saved pack comes back under Packs, marked as restoring.</summary>
    public void RestorePack(PackRowViewModel row)
    {
        // Only archived rows can be restored, and only with write access.
        ArgumentNullException.ThrowIfNull(row);
        if (!ArchivedPackRows.Contains(row) || !IsWriteAllowed)
        {
            return;
        }

        ArchivedPackRows.Remove(row);
        row.IsRestoring = true;
        row.NotifyMarks();
        PackRows.Add(row);
        ReconcilePackUnitOptions();
        ReconcilePackChoices(seedUntouched: true);
        NotifyEdited();
        NotifyPackCard();
    }

    /// <summary>Undoing a restore puts the archived row back where it was, locks and seeds untouched.</summary>
    public void UndoRestorePack(PackRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row not restoring, or no longer in the live list, is left alone.
        if (!row.IsRestoring || !PackRows.Remove(row))
        {
            return;
        }

        row.IsRestoring = false;
        row.NotifyMarks();
        ArchivedPackRows.Add(row);
        // Rows that picked the restored row as their holds-of lose that link, since it is archived
        // again.
        foreach (var other in PackRows)
        {
            if (other.HoldsOf?.Key == row.RowId)
            {
                other.SeedHoldsOf(null);
                other.TouchHolds();
            }
        }

        ReconcilePackUnitOptions();
        ReconcilePackChoices(seedUntouched: true);
        NotifyEdited();
        NotifyPackCard();
    }

    public void UseSuggestedPrice(PackRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Fills only a blank price (whitespace counts as blank), and only when a suggestion
        // exists.
        if (SuggestedPriceOf(row) is { } suggested && row.PriceText.Trim().Length == 0)
        {
            row.PriceText = Formatter.Editable(suggested);
        }
    }

    /// <summary>
    /// The callback each row is built with. Any edit clears the row's save error and a Refused
    /// issue, while other issues stay.
    /// </summary>
    private void OnPackRowEdited(PackRowViewModel row)
    {
        row.SaveError = string.Empty;
        if (row.Issue == PackRowIssue.Refused)
        {
            row.Issue = PackRowIssue.None;
        }

        NotifyEdited();
    }

    /// <summary>An edit to the product refreshes the rows it reasons about, and never writes; the rows are the operator's exact input.</summary>
    private void RefreshPacksFromEdit()
    {
        // Guards re-entry while reconciling, and skips the work when the card is hidden and there
        // are no rows at all.
        if (refreshingPacks || packLevels is null || (!ShowsPacksCard && PackRows.Count == 0 && ArchivedPackRows.Count == 0))
        {
            return;
        }

        refreshingPacks = true;
        try
        {
            ReconcilePackUnitOptions();
            ReconcilePackChoices(seedUntouched: false);
            RecomputePacks();
        }
        finally
        {
            // Reset in `finally` so an exception does not leave later refreshes blocked.
            refreshingPacks = false;
        }
    }

    private void ClearPackSaveErrors()
    {
        // Archived rows keep their errors; only live rows are cleared.
        foreach (var row in PackRows)
        {
            row.SaveError = string.Empty;
        }
    }

    /// <summary>
    /// Refreshes saved rows, live and archived, from `packBarcodes`. `SavedBarcode` takes the held
    /// value. The edit buffer shows the held barcode, or the staged one when none is held.
    /// </summary>
    private void SyncPackBarcodeFields()
    {
        foreach (var row in PackRows.Concat(ArchivedPackRows).Where(each => each.IsSaved))
        {
            var held = packBarcodes.TryGetValue(row.RowId, out var barcode) ? barcode : string.Empty;
            row.SavedBarcode = held;
            row.SeedBarcode(held.Length > 0 ? held : row.StagedBarcode);
            row.NotifyBarcode();
        }
    }
}

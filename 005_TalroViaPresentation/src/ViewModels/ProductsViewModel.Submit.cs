/*
 * Saves the product editor's form by checking each typed box in a fixed order, then sending either
 * a create or an edit of the product. The first check that fails stops the save. Most refusals set
 * the verdict, switch to the tab that owns the failure and refresh the form. After the save is
 * applied, the dependent records are written one after another: remaining barcodes, variants, a
 * default barcode, packs, reorder levels and suppliers. The form then opens a blank create, or
 * reopens the saved product with anything still staged put back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Inventory;
using TalroVia.Application.Licensing;
using TalroVia.Application.Payments;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Licensing;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The editor's state: the boxes behind Create and Edit, and the one action that saves them.
/// </summary>
/// <remarks>
/// Both modes go through the same checks before anything is sent.
/// </remarks>
public sealed partial class ProductsViewModel: LocalisedViewModel
{

    /// <summary>
    /// addAnother asks for a blank create form after a clean save. The local parsing checks come
    /// before the awaited tax lookup and barcode preparation, so a typing error is refused before
    /// any of those calls run.
    /// </summary>
    private async Task<CatalogEditVerdict> SubmitAsync(bool addAnother, CancellationToken cancellationToken)
    {
        // Cleared first so that a refused save carries no announcement from an earlier action.
        lastAction = ProductsAction.None;
        subject = Name;
        // Summary lines from an earlier attempt are dropped, so only this attempt's problems are
        // listed.
        ErrorSummary.Clear();
        // Parsing ignores culture: " 1,250.50 " reads as 1250.50. A leading minus is not an
        // allowed style, so a negative price fails to parse rather than reaching the zero test.
        if(!decimal.TryParse(Price, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out decimal amount) || amount < 0)
        {
            // Each refusal reports the guard as Executed with the refusal as the verdict, so it is
            // shown the same way as a refusal returned by a command.
            lastGuardVerdict = GuardVerdict.Executed;
            lastVerdict = PriceUnreadable;
            SelectTabOwningTheRefusal();
            Refresh();
            return PriceUnreadable;
        }

        // The out values are nullable and are passed unchanged to the create or the edit.
        if(!TryReadCost(out Money? costPrice))
        {
            lastGuardVerdict = GuardVerdict.Executed;
            lastVerdict = CostUnreadable;
            SelectTabOwningTheRefusal();
            Refresh();
            return CostUnreadable;
        }

        if(!TryReadMarkup(out int? markupBasisPoints))
        {
            lastGuardVerdict = GuardVerdict.Executed;
            lastVerdict = MarkupUnreadable;
            SelectTabOwningTheRefusal();
            Refresh();
            return MarkupUnreadable;
        }

        if(!TryReadMinPrice(out Money? minSellingPrice))
        {
            lastGuardVerdict = GuardVerdict.Executed;
            lastVerdict = MinPriceUnreadable;
            SelectTabOwningTheRefusal();
            Refresh();
            return MinPriceUnreadable;
        }

        if(!TryReadMrp(out Money? mrp))
        {
            lastGuardVerdict = GuardVerdict.Executed;
            lastVerdict = MrpUnreadable;
            SelectTabOwningTheRefusal();
            Refresh();
            return MrpUnreadable;
        }

        if(!LevelsAreReadable())
        {
            lastGuardVerdict = GuardVerdict.Executed;
            lastVerdict = LevelUnreadable;
            SelectTabOwningTheRefusal();
            Refresh();
            return LevelUnreadable;
        }

        if(!ExpiryBoxesAreReadable())
        {
            lastGuardVerdict = GuardVerdict.Executed;
            lastVerdict = ExpiryUnreadable;
            SelectTabOwningTheRefusal();
            Refresh();
            return ExpiryUnreadable;
        }

        // A null list stands for covers that failed their check, so one null test handles the
        // refusal.
        IReadOnlyList<WarrantyCover>? warrantyCovers = WarrantyCovers.Check() ? WarrantyCovers.ToCovers() : null;
        if(warrantyCovers is null)
        {
            lastGuardVerdict = GuardVerdict.Executed;
            lastVerdict = CatalogEditVerdict.WarrantyCoverInvalid;
            SelectTabOwningTheRefusal();
            Refresh();
            return CatalogEditVerdict.WarrantyCoverInvalid;
        }

        // A pack row with an issue refuses the save, and the summary above the form leads to the pack rows.
        if(!PacksAreSavable())
        {
            // Unlike the other refusals, this one leaves lastVerdict and the tab unchanged. It
            // only adds a summary line anchored to "ProductPackRows" and raises HasErrorSummary.
            ErrorSummary.Add(new ProductErrorLine(Localiser.Text(ProductsPageStringKeys.PackErrorLine), "ProductPackRows"));
            Notify(nameof(HasErrorSummary));
            return PacksUnsavable;
        }

        // The comparison is strict, so a price equal to the MRP is accepted: with an MRP of
        // 100.00, a price of 100.00 passes and 100.01 is refused.
        Money price = Money.FromDecimal(amount, currency);
        if(mrp is not null && price > mrp.Value)
        {
            lastGuardVerdict = GuardVerdict.Executed;
            lastVerdict = CatalogEditVerdict.PriceAboveMrp;
            SelectTabOwningTheRefusal();
            Refresh();
            return CatalogEditVerdict.PriceAboveMrp;
        }

        // Users who can see cost are held to the typed minimum; other users are held to
        // packFloorPerUnit. A price equal to the floor is allowed.
        Money? floor = CanSeeCost ? minSellingPrice : packFloorPerUnit;
        if(floor is not null && price.ScaledUnits < floor.Value.ScaledUnits)
        {
            lastGuardVerdict = GuardVerdict.Executed;
            lastVerdict = CatalogEditVerdict.PriceBelowMinimum;
            SelectTabOwningTheRefusal();
            Refresh();
            return CatalogEditVerdict.PriceBelowMinimum;
        }

        // ConfigureAwait(true) resumes on the captured context, so the property updates after each
        // await happen there.
        TaxGroupSave group = await ResolveTaxGroupForSaveAsync(cancellationToken).ConfigureAwait(true);
        if(group.Refusal != TaxRefusal.None)
        {
            lastGuardVerdict = GuardVerdict.Executed;
            lastVerdict = TaxUnreadable;
            SelectTabOwningTheRefusal();
            Refresh();
            return TaxUnreadable;
        }

        // A code still in the barcode box is staged, or one issued, before anything is written.
        if(!await PrepareBarcodesForSaveAsync(cancellationToken).ConfigureAwait(true)
            || !await PreparePackBarcodesForSaveAsync(cancellationToken).ConfigureAwait(true))
        {
            SelectTabOwningTheRefusal();
            Refresh();
            return CatalogEditVerdict.BarcodeTaken;
        }

        // One actor is started here and reused for the create or edit and for every follow-up
        // write below.
        UserActor actor = actors.BeginActionAs();
        // Taken before the save because later steps branch on create versus edit. The create
        // carries only the first staged barcode. It marks the product incomplete when no category
        // is chosen and falls back to "image/png" when the picture's media type is not recognised.
        bool wasAdding = editing is null;
        GuardedOutcome<CatalogEditOutcome> outcome = editing is { } id
            ? await EditAsync(actor, id, price, costPrice, markupBasisPoints, minSellingPrice, mrp, group.GroupUid, warrantyCovers, cancellationToken)
            : await administration.Create.InvokeAsync(actor, new NewProduct
            {
                Name = Name, Price = price,
                UnitCode = UnitCode,
                Sku = Sku, ReceiptName = ReceiptName, CategoryUid = Category.Uid, BrandUid = Brand.Uid,
                TaxGroupUid = group.GroupUid, PriceIsTaxInclusive = PriceIncludesTax,
                Barcode = stagedBarcodes.Count > 0 ? stagedBarcodes[0] : string.Empty,
                Type = ChosenKind, CostPrice = costPrice, Description = Description, Tags = ParsedTags(),
                IsLooseSaleAllowed = IsLooseSaleAllowed, MarkupBasisPoints = markupBasisPoints,
                MinSellingPrice = minSellingPrice, Mrp = mrp,
                PriceChangeAllowed = PriceChangeAllowed, DiscountProhibited = DiscountProhibited,
                IsFavourite = IsFavourite, TileColour = ChosenTileColour,
                Image = pendingPicture,
                ImageMediaType = pendingPicture is null
                    ? string.Empty
                    : ProductImageIdentity.MediaTypeOf(pendingPicture) ?? "image/png",
                ExpiryTracked = ExpiryTracked,
                BatchTracked = BatchTracked, SerialCaptureMode = SerialCapture, DeviceType = DeviceTypeToSave,
                IsIncomplete = !Category.Uid.HasValue,
                GenericName = GenericName, SaltComposition = SaltComposition, Strength = Strength,
                DosageForm = DosageForm, StorageConditions = StorageConditions,
                ShelfLocation = ShelfLocation, KitchenName = KitchenName, IsMedicine = IsMedicine,
                ExpiryReturnDays = TypedWholeNumber(ExpiryReturnDays),
                ExpiryDiscountDays = TypedWholeNumber(ExpiryDiscountDays), OnExpiry = OnExpiry.StoredAction,
                ReturnableToSupplier = ReturnableToSupplier,
                WarrantyCovers = warrantyCovers, WarrantyTerms = WarrantyTerms
            }, cancellationToken);

        // Named before the outcome is recorded, so its announcement says the product was saved.
        if(outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.Applied) lastAction = ProductsAction.Saved;
        // Record receives every outcome, whether applied, refused or not executed.
        Record(outcome);
        if(outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.Applied)
        {
            medicineReminder = MedicineReminderText();
            if(wasAdding)
            {
                // Kept only for a create; an edit leaves the previous value.
                lastCreatedUnitCode = UnitCode;
            }

            // The rest of the staged codes are assigned once the product id exists. Any codes this
            // returns are put back into staging and keep the form open.
            List<string> staged = wasAdding
                ? await AssignRemainingBarcodesAsync(actor, outcome.Result.ProductUid, cancellationToken)
                : [];
            // Reset before generating, so the flag reflects only this save. The task comes back
            // through ref and is awaited only when one was started.
            stagedVariantsFailed = false;
            Task? generatedVariants = null;
            GenerateStagedVariants(outcome.Result.ProductUid, cancellationToken, ref generatedVariants);
            if(generatedVariants is not null)
            {
                await generatedVariants.ConfigureAwait(true);
            }

            // Runs after the barcodes and variants above, so it sees the codes they added.
            await IssueBarcodeIfTheShopHasNoneAsync(outcome.Result.ProductUid, cancellationToken);
            List<PackRowSnapshot> stagedPacks = await SavePacksAsync(actor, outcome.Result.ProductUid, cancellationToken);

            // Uses the same pattern: a task is awaited only if the call handed one back.
            Task? reorderSave = null;
            SaveReorderLevels(actor, outcome.Result.ProductUid, cancellationToken, ref reorderSave);
            if(reorderSave is not null)
            {
                await reorderSave.ConfigureAwait(true);
            }

            Task? supplierSave = null;
            SaveProductSuppliers(actor, outcome.Result.ProductUid, cancellationToken, ref supplierSave);
            if(supplierSave is not null)
            {
                await supplierSave.ConfigureAwait(true);
            }

            // A blank form opens only when nothing is left over. For example, a create with one
            // barcode that stays staged reopens the saved product instead, so that code is not
            // lost.
            if(addAnother && staged.Count == 0 && !stagedVariantsFailed && stagedPacks.Count == 0)
            {
                BeginCreate();
            }
            else
            {
                ReopenSaved(outcome.Result.ProductUid);
                // A variant failure moves the user to the Variants tab, where the failed variants
                // can be retried.
                if(stagedVariantsFailed) SelectedTab = (int)ProductFormTab.Variants;
                RestoreStagedBarcodes(staged);
                RestorePackStaging(stagedPacks);
            }
        }
        else
        {
            // A refused save keeps no code it issued, so the next save issues one only if still none is typed.
            if(issuedForSave is { } issued) RemoveStagedBarcode(issued);
            // Moves the user to the tab for the refusal the save returned.
            SelectTabOwningTheRefusal();
        }

        // Raised after both applied and refused saves.
        Changed?.Invoke(this, EventArgs.Empty);
        // Converts the guarded outcome into the single verdict that callers receive.
        return Verdict(outcome);
    }

    /// <summary>
    /// Zero means None here, so a default value names no blocking reason.
    /// </summary>
    private enum PacksUnavailable
    {
        None = 0,
        Parent = 1,
        NotStocked = 2,
        Serial = 3,
        UnitUnknown = 4
    }

    /// <summary>
    /// No member is zero, so default(PricingBox) matches none of the named boxes.
    /// </summary>
    private enum PricingBox
    {
        Price = 1,
        Cost = 2,
        Markup = 3,
        Tax = 4
    }

    /// <summary>
    /// SubmitAsync resets this to None at the start and sets Saved only when the save is applied.
    /// </summary>
    private enum ProductsAction
    {
        None = 0,
        Saved = 1,
        Archived = 2,
        Restored = 3,
        LevelsSaved = 4
    }

    /// <summary>
    /// Only None lets the save go on; any other value ends it with TaxUnreadable.
    /// </summary>
    private enum TaxRefusal
    {
        None = 0,
        Invalid = 1,
        NotPermitted = 2,
        Unavailable = 3
    }

    /// <summary>
    /// Zero is None, so a default value means neither cost nor markup is marked.
    /// </summary>
    private enum WorkedOut
    {
        None = 0,
        Cost = 1,
        Markup = 2
    }

}

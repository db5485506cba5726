/*
 * Saves the product being edited from the view model's form fields, then attaches any barcodes
 * staged during editing. The record from the products lookup is copied with the form values and
 * sent through the guarded edit command. Staged barcodes are sent only after that edit is executed
 * and applied. Each one is sent in turn and removed from the staged list when accepted, so a
 * failure leaves the rest staged.
 */
using System.Net.Mail;
using System.ComponentModel;
using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Finance;
using GuardedPurchaseOutcome = TalroVia.Application.Security.GuardedOutcome<
    TalroVia.Domain.Procurement.GoodsReceiptOutcome>;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class ProductsViewModel : LocalisedViewModel
{
    private async Task<GuardedOutcome<CatalogEditOutcome>> SaveProductUnguardedAsync(
        Guid uid,
        UserActor actor,
        Money price,
        Guid? taxGroupUid,
        Money? typedCost,
        int? typedMarkup,
        Money? typedFloor,
        Money? typedMrp,
        IReadOnlyList<WarrantyCover> coversToSave,
        CancellationToken cancellationToken)
    {
        // An unknown uid returns an Executed guard result carrying UnknownProduct, so callers see
        // it as a business outcome rather than a permission denial.
        var product = products.Find(uid);
        if (product is null)
        {
            return new GuardedOutcome<CatalogEditOutcome>(
                GuardVerdict.Executed,
                new CatalogEditOutcome(CatalogEditVerdict.UnknownProduct, uid, default, string.Empty, default, default, string.Empty),
                Permissions.ProductEdit,
                PermissionLimit.Unbounded,
                0);
        }

        // Cost, markup and floor come from the form only when CanSeeCost; otherwise the stored
        // values pass through so a hidden field cannot blank them. For images, a new
        // pendingPicture wins, with its media type defaulting to "image/png" when undetectable.
        // Without one, pictureWaiting keeps the stored image, media type and hash, and anything
        // else clears all three. A product with no category is saved as incomplete.
        var outcome = await administration.Edit.InvokeAsync(
            actor,
            product with
            {
                Name = Name,
                RetailPrice = price,
                UnitCode = UnitCode,
                Sku = Sku,
                ReceiptName = ReceiptName,
                CategoryUid = Category.Uid,
                BrandUid = Brand.Uid,
                TaxGroupUid = taxGroupUid,
                PriceIsTaxInclusive = PriceIncludesTax,
                Type = ChosenKind,
                CostPrice = CanSeeCost ? typedCost : product.CostPrice,
                Description = Description,
                Tags = ParsedTags(),
                IsLooseSaleAllowed = IsLooseSaleAllowed,
                PriceChangeAllowed = PriceChangeAllowed,
                DiscountProhibited = DiscountProhibited,
                IsFavourite = IsFavourite,
                MarkupBasisPoints = CanSeeCost ? typedMarkup : product.MarkupBasisPoints,
                MinSellingPrice = CanSeeCost ? typedFloor : product.MinSellingPrice,
                Mrp = typedMrp,
                TileColour = ChosenTileColour,
                Image = pendingPicture ?? (pictureWaiting ? product.Image : null),
                ImageMediaType = pendingPicture is null
                    ? (pictureWaiting ? product.ImageMediaType : string.Empty)
                    : ProductImageIdentity.MediaTypeOf(pendingPicture) ?? "image/png",
                ImageHash = pendingPicture is not null
                    ? ProductImageIdentity.Compute(pendingPicture)
                    : pictureWaiting ? product.ImageHash : string.Empty,
                ExpiryTracked = ExpiryTracked,
                BatchTracked = BatchTracked,
                SerialCaptureMode = SerialCapture,
                DeviceType = DeviceTypeToSave,
                IsIncomplete = Category.Uid is null,
                GenericName = GenericName,
                SaltComposition = SaltComposition,
                Strength = Strength,
                DosageForm = DosageForm,
                StorageConditions = StorageConditions,
                ShelfLocation = ShelfLocation,
                KitchenName = KitchenName,
                IsMedicine = IsMedicine,
                ExpiryReturnDays = TypedWholeNumber(ExpiryReturnDays),
                ExpiryDiscountDays = TypedWholeNumber(ExpiryDiscountDays),
                OnExpiry = OnExpiry.StoredAction,
                ReturnableToSupplier = ReturnableToSupplier,
                WarrantyCovers = coversToSave,
                WarrantyTerms = WarrantyTerms
            },
            cancellationToken);
        // A denied guard, an edit that is not applied, or no staged barcodes all return the edit
        // outcome unchanged.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result.Verdict != CatalogEditVerdict.Applied || stagedBarcodes.Count == 0)
        {
            return outcome;
        }

        // A copy is enumerated because accepted codes are removed from stagedBarcodes inside the
        // loop.
        foreach (var code in stagedBarcodes.ToArray())
        {
            var assigned = await administration.AssignBarcode.InvokeAsync(
                actor,
                new AssignBarcodeRequest(uid, code, 1),
                cancellationToken);
            // The first failed assignment is returned at once; that code and any after it stay
            // staged, while earlier ones are already removed.
            if (!BarcodeWasAssigned(assigned))
            {
                return assigned;
            }
            stagedBarcodes.Remove(code);
            // On success the caller receives the last barcode assignment's outcome, not the
            // edit's.
            outcome = assigned;
        }
        return outcome;
    }
}

using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What the form's buttons and links do beyond saving: the picture, barcodes, restoring, the links
/// to other pages, and closing whatever sits over the form.
/// </summary>
public sealed partial class ProductsViewModel
{
    /// <summary>Raised after a product (or a blank form) was opened, so the view can show it from the start.</summary>
    public event EventHandler? Opened;

    /// <summary>Raised when the suppliers tab changed what it holds.</summary>
    public event EventHandler? SuppliersChanged;

    /// <summary>The product being corrected, or null while adding.</summary>
    public Guid? ProductUid => editing;

    /// <summary>Whether the refusal list above the form has lines.</summary>
    public bool HasErrorSummary => ErrorSummary.Count > 0;

    /// <summary>Whether the opened product is archived, so Restore is offered instead of Archive.</summary>
    public bool IsArchived => editing is not null && openedState != ProductState.Active;

    /// <summary>True when nothing holds the form; otherwise asks first and runs <paramref name="leave"/> once the edits are given up.</summary>
    public bool RequestLeave(Action leave)
    {
        ArgumentNullException.ThrowIfNull(leave);
        if (!isFormOpen || !HasUnsavedChanges || !IsWriteAllowed)
        {
            return true;
        }

        leaveOpen = true;
        leaveContinuation = () =>
        {
            CloseForm();
            leave();
        };
        NotifyLeave();
        return false;
    }

    /// <summary>Restores the archived product on the form.</summary>
    public async Task RestoreThisAsync(CancellationToken cancellationToken = default)
    {
        if (editing is not { } uid)
        {
            return;
        }

        subject = editingName;
        var outcome = await administration.Restore.InvokeAsync(actors.BeginActionAs(), uid, cancellationToken).ConfigureAwait(true);
        lastAction = outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.Applied
            ? ProductsAction.Restored
            : ProductsAction.None;
        Record(outcome);
        if (lastAction == ProductsAction.Restored)
        {
            ReopenSaved(uid);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Takes a barcode off the form: a staged one at once, a saved one from the product.</summary>
    public async Task RemoveBarcodeAsync(string code, CancellationToken cancellationToken = default)
    {
        if (RemoveStagedBarcode(code) || editing is not { } uid)
        {
            return;
        }

        var outcome = await administration.RemoveBarcode.InvokeAsync(
            actors.BeginActionAs(), new AssignBarcodeRequest(uid, code), cancellationToken).ConfigureAwait(true);
        Record(outcome);
        if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.Applied)
        {
            LoadBarcodeRows(uid);
            NotifyBarcodeState();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Takes a chosen picture, reduced to what the catalogue keeps; a file that is no picture is refused.</summary>
    public void ChoosePicture(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var reduced = pictures.Reduce(bytes);
        pictureRefused = reduced is null;
        if (reduced is not null)
        {
            pendingPicture = reduced.Bytes;
            pictureWaiting = false;
        }

        PictureSummary = pictureRefused ? Localiser.Text(ProductsStringKeys.RefusedImageUnreadable) : string.Empty;
        Notify(nameof(PictureSummary));
        Notify(nameof(Picture));
        NotifyEdited();
    }

    /// <summary>The picture the product is saved with: the one chosen, else the one it holds.</summary>
    public Avalonia.Media.Imaging.Bitmap? Picture => pendingPicture is { } chosen ? pictures.Draw(chosen)
        : pictureWaiting && editing is { } uid && products.Find(uid)?.Image is { } held ? pictures.Draw(held) : null;

    /// <summary>Takes the picture off the product at the next save.</summary>
    public void RemovePicture()
    {
        pendingPicture = null;
        pictureWaiting = false;
        pictureRefused = false;
        PictureSummary = string.Empty;
        Notify(nameof(PictureSummary));
        Notify(nameof(Picture));
        NotifyEdited();
    }

    /// <summary>Puts the category's tax rate back in the box.</summary>
    public void UseCategoryTax()
    {
        taxRate = CategoryRate(Category.Uid) is { } percent ? ProductPricingMath.PercentText(percent) : string.Empty;
        taxTouched = false;
        taxDirty = true;
        PricingBoxEdited(PricingBox.Tax);
        ResolveTaxSource();
        NotifyTaxSource();
        Notify(nameof(TaxRate));
        NotifyEdited();
    }

    /// <summary>Once the low stock tick settles, the quantity box and its hint show what the tick gave.</summary>
    public void ApplyLowStockFormulaBox()
    {
        Notify(nameof(LowStockQuantity));
        NotifyReorderPacksHint();
        NotifyEdited();
    }

    /// <summary>Shows the variants tab, where the product's options are managed.</summary>
    public void ManageOptions()
    {
        if (CanManageOptions)
        {
            SelectedTab = (int)ProductFormTab.Variants;
        }
    }

    /// <summary>Opens the price lists page.</summary>
    public void OpenPriceLists() => routeProducts?.Invoke(ProductsIntent.Page(NavigationDestination.ProductsPriceLists));

    /// <summary>Opens the stock on hand page at this product.</summary>
    public void OpenStockOnHand()
    {
        if (editing is { } uid)
        {
            routeStock?.Invoke(StockIntent.Product(uid));
        }
    }

    /// <summary>Opens the page that tracks this product's units or batches.</summary>
    public void OpenTrackingPage()
        => routeStock?.Invoke(StockIntent.Page(serialCapture != SerialCaptureMode.Off
            ? NavigationDestination.ProductsDevices
            : NavigationDestination.StockBatches));

    /// <summary>The stock tab's action: add serial units, or adjust the stock.</summary>
    public void SliceAction()
    {
        if (editing is not { } uid)
        {
            return;
        }

        routeStock?.Invoke(serialCapture != SerialCaptureMode.Off ? StockIntent.AddSerials(uid) : StockIntent.Adjust(uid));
    }

    /// <summary>Closes the supplier editor when it is open; false when there was nothing to close.</summary>
    public bool TryDismissSupplierPanel()
    {
        if (SupplierEditor is not { IsOpen: true } editor)
        {
            return false;
        }

        editor.Close();
        NotifyDialog();
        return true;
    }

    /// <summary>Closes the new-attribute form or the stock split when open; false when neither was.</summary>
    public bool TryDismissVariantDialog()
    {
        if (IsNewAttributeDialogOpen)
        {
            CancelNewVariantAttribute();
            NotifyDialog();
            return true;
        }

        if (Distribute is { IsOpen: true } distribute)
        {
            distribute.Close();
            NotifyDialog();
            return true;
        }

        return false;
    }

    /// <summary>Copies the first selected variant's figures down the other selected ones, on the variants tab only.</summary>
    public bool TryFillVariantsDown()
        => tab == ProductFormTab.Variants && IsWriteAllowed && VariantGrid is { } grid && grid.FillDown();

    private void RaiseOpened() => Opened?.Invoke(this, EventArgs.Empty);

    private void RaiseSuppliersChanged() => SuppliersChanged?.Invoke(this, EventArgs.Empty);
}

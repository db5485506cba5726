using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TalroVia.Presentation.Categories;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The Product page. Its dialogs (Archive, Leave, category editor, brand editor) are laid into the
/// page's own modal shell; the window is never used for them.
/// </summary>
public sealed partial class ProductPageView : UserControl
{
    // The action bar steps down to two rows once its actions stop fitting beside the page title.
    private const double ActionBarBreakWidth = 720;

    // The page model the page was last shown with.
    private ProductsViewModel? _opening;

    /// <summary>Creates the view and builds the Product page's own sections.</summary>
    public ProductPageView()
    {
        // The three section builders run after InitializeComponent, since they fill slots and the
        // dialog host that the markup creates.
        InitializeComponent();
        BarcodeRowList.ItemTemplate = new FuncDataTemplate<BarcodeChipViewModel>((_, _) => BuildBarcodeRow());
        // Tunnelling, so the save keys and Enter in the barcode boxes are seen whichever field has focus.
        AddHandler(KeyDownEvent, OnKeyDownTunnel, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddVariantSections();
        AddReorderSections();
        AddProductSupplierSections();
    }

    private void ShapeActionBar(bool narrow)
    {
        // The class already matches the requested shape, so the grid's columns are left as they
        // are rather than rebuilt.
        if (ActionBarGrid.Classes.Contains("narrow") == narrow)
        {
            return;
        }

        ActionBarGrid.Classes.Set("narrow", narrow);
        // Narrow uses one column so the actions wrap below the title; wide keeps the actions in an
        // auto-sized column beside it.
        ActionBarGrid.ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : "*,Auto");
    }

    /// <summary>Raised when the user goes back from the Product page.</summary>
    public event EventHandler? BackRequested;

    private ProductsViewModel? Model => DataContext as ProductsViewModel;

    private void OnProductOpened(object? sender, EventArgs e)
    {
        // Focus is asked for on the UI dispatcher twice, once as the tree loads and once when the
        // dispatcher next runs in the background.
        Dispatcher.UIThread.Post(ShowFromTheStart, DispatcherPriority.Loaded);
        // The Background post runs after layout has settled, so it catches controls that were not
        // yet ready at Loaded.
        Dispatcher.UIThread.Post(ShowFromTheStart, DispatcherPriority.Background);
        // A product opened for its history (ProductsIntent.ProductHistory) shows the History tab;
        // a form with no history (a new product) leaves it for the first tab.
        Dispatcher.UIThread.Post(() =>
        {
            if (Model?.SelectedTab == (int)ProductFormTab.History) PageTabs.SelectedItem = HistoryTab;
            else if (HistoryTab.IsSelected && Model?.ShowsHistoryTab != true) PageTabs.SelectedIndex = 0;
        }, DispatcherPriority.Loaded);
    }

    private void OnKeyDownBubble(object? sender, KeyEventArgs e)
    {
        // An open dialog owns its Escape; the page-level Back belongs to the plain form.
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        var model = Model;
        // While any dialog is open the page leaves Escape alone, even when the dialog did not mark
        // the key handled.
        if (model is null || model.IsDialogOpen)
        {
            return;
        }

        e.Handled = true;
        Back();
    }

    private void OnFieldEdited(object? sender, RoutedEventArgs e) => Model?.NotifyEdited();

    // ----- Actions ----------------------------

    private void Back()
    {
        var model = Model;
        if (model is null)
        {
            return;
        }

        // RequestLeave returning true means nothing blocks leaving; otherwise it keeps DoBack to
        // run once the user discards from the Leave prompt.
        if (model.RequestLeave(DoBack))
        {
            DoBack();
        }
    }

    private void DoBack()
    {
        // The form is cancelled before BackRequested is raised, so listeners see the page already
        // cleared.
        Model?.CancelForm();
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    private async Task SaveAndFocusAsync(ProductsViewModel model, bool addAnother)
    {
        var verdict = await model.SaveAsync(addAnother);
        // Focus moves only on a failed save that produced at least one error line, going to the
        // first field listed.
        if (verdict is TalroVia.Application.Catalog.CatalogEditVerdict.Applied or TalroVia.Application.Catalog.CatalogEditVerdict.NoChange ||
            !model.HasErrorSummary || model.ErrorSummary.Count == 0)
        {
            return;
        }

        FocusField(model.ErrorSummary[0].FieldName);
    }

    private void Save(bool addAnother)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }

        // The save is started without awaiting it, so in the add-another case FocusName runs
        // before the save completes.
        ProductsPageView.Observe(SaveAndFocusAsync(model, addAnother));

        if (addAnother)
        {
            FocusName();
        }
    }

    private void OnBack(object? sender, RoutedEventArgs e) => Back();

    private void OnCancel(object? sender, RoutedEventArgs e) => Back();

    private void OnSave(object? sender, RoutedEventArgs e) => Save(addAnother: false);

    private void OnSaveAndAddAnother(object? sender, RoutedEventArgs e) => Save(addAnother: true);

    private void OnErrorLine(object? sender, RoutedEventArgs e)
    {
        // Each error line carries the key of the field it points to.
        if (sender is Control { Tag: string fieldKey })
        {
            FocusField(fieldKey);
        }
    }

    private void OnArchive(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model?.ProductUid is { } uid)
        {
            ProductsPageView.Observe(model.ArchiveAsync(uid));
        }
    }

    private void OnArchiveKeep(object? sender, RoutedEventArgs e) => Model?.CloseArchive();

    private void OnArchiveConfirm(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null)
        {
            ProductsPageView.Observe(model.ConfirmArchiveAsync());
        }
    }

    private void OnRestore(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null)
        {
            ProductsPageView.Observe(model.RestoreThisAsync());
        }
    }

    private void OnLeaveKeep(object? sender, RoutedEventArgs e) => Model?.KeepEditing();

    private void OnLeaveDiscard(object? sender, RoutedEventArgs e) => Model?.ConfirmLeave();

    private void OnDismissDialog(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }

        if (model.IsLeaveOpen)
        {
            model.KeepEditing();
        }
        else if (!model.TryDismissSupplierPanel())
        {
            if (model.IsGroupEditorOpen)
            {
                model.CloseGroupEditor();
            }
            else if (model.Confirm.IsOpen)
            {
                model.Confirm.Close();
            }
            else if (!model.TryDismissVariantDialog())
            {
                model.CloseArchive();
            }
        }
    }

    // The confirmation prompt's own buttons; they settle that gate directly rather than going through
    // the model's main Save/Back verdict.
    private void OnConfirm(object? sender, RoutedEventArgs e)
    {
        if (Model?.Confirm?.Prompt is { } prompt)
        {
            ProductsPageView.Observe(prompt.ConfirmAsync());
        }
    }

    private void OnCancelConfirmation(object? sender, RoutedEventArgs e) => Model?.Confirm.Close();

    // ----- The photo -------------------------

    private async void OnChooseImage(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        // The TopLevel is looked up only when a model exists, so a null topLevel also covers a
        // missing model and makes the later model! dereference hold.
        var topLevel = model is null ? null : TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        var storage = topLevel.StorageProvider;
        var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = new[] { FilePickerFileTypes.ImagePng, FilePickerFileTypes.ImageJpg },
        });
        // A cancelled picker returns an empty list and leaves the current photo as it is.
        if (picked.Count == 0)
        {
            return;
        }

        // Only the file's bytes are kept, not its path.
        await using var file = await picked[0].OpenReadAsync();
        using var bytes = new MemoryStream();
        await file.CopyToAsync(bytes);
        model!.ChoosePicture(bytes.ToArray());
    }

    private void OnRemoveImage(object? sender, RoutedEventArgs e) => Model?.RemovePicture();

    private async void OnNewCategoryInline(object? sender, EventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }

        // The text typed into the picker is passed on as the start of the new category; the
        // editor's name field gets focus only when the editor actually opened.
        if (await model.BeginNewCategoryAsync((sender as PickerBox)?.ActionQuery))
        {
            CategoryEditor.FocusName();
        }
    }

    private async void OnNewBrandInline(object? sender, EventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }

        // Same as for categories: the typed text seeds the new brand, and focus moves only when
        // the editor opened.
        if (await model.BeginNewBrandAsync((sender as PickerBox)?.ActionQuery))
        {
            BrandEditor.FocusName();
        }
    }

    private void OnRemoveBarcode(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (sender is Control { Tag: string code } && model is not null)
        {
            ProductsPageView.Observe(model.RemoveBarcodeAsync(code));
        }
    }

    private void OnGenerateBarcode(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null)
        {
            ProductsPageView.Observe(ShowBarcodesOnceAsync(model.AddRandomBarcodeAsync()));
        }
    }

    // The barcode list is brought into view only when the new code was accepted.
    private async Task ShowBarcodesOnceAsync(Task<bool> accepting)
    {
        if (!await accepting)
        {
            return;
        }

        // Posted at Background so the list has been laid out with the new row before it is
        // scrolled to, and it is skipped if the list is hidden.
        Dispatcher.UIThread.Post(() =>
        {
            if (ProductBarcodeList.IsVisible)
            {
                ProductBarcodeList.BringIntoView();
            }
        }, DispatcherPriority.Background);
    }

    // ----- Packs -----------------------------

    // A pack row carries the live view-model it was added from under its own DataContext, so the
    // toolbar's Add button and Delete link find their rows without the page keeping a parallel list.
    private void OnAddPack(object? sender, RoutedEventArgs e)
    {
        // A null row means no model or no pack added, and focus then stays where it is.
        var row = Model?.AddPack();
        if (row is not null)
        {
            // Focus moves to the new pack's unit once its row is laid out.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => FocusPackUnit(row),
                Avalonia.Threading.DispatcherPriority.Loaded);
        }
    }

    private void OnRemovePack(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (sender is Control { DataContext: PackRowViewModel row } && model is not null)
        {
            model.RemovePack(row);
        }
    }

    private void OnUndoPack(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (sender is Control { DataContext: PackRowViewModel row } && model is not null)
        {
            // The row tells which of the two pending changes it stands for.
            if (row.IsRestoring)
            {
                model.UndoRestorePack(row);
            }
            else
            {
                model.UndoArchivePack(row);
            }
        }
    }

    private void OnRestorePack(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (sender is Control { DataContext: PackRowViewModel row } && model is not null)
        {
            model.RestorePack(row);
        }
    }

    private void OnOpenPackHolder(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (sender is Control { DataContext: PackRowViewModel row } && model is not null)
        {
            model.OpenPackBarcodeHolder(row);
        }
    }

    private void OnToggleArchivedPacks(object? sender, RoutedEventArgs e) =>
        Model?.ToggleArchivedPacks();

    private void OnPackBarcodeLostFocus(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        // A read-only barcode is never sent, and a blank, untouched field with nothing staged is
        // skipped too, so leaving an empty row does not trigger a check.
        if (sender is Control control && control.DataContext is PackRowViewModel row && model is not null &&
            !row.IsBarcodeReadOnly && (row.BarcodeText.Trim().Length > 0 ||
                                      row.StagedBarcode.Length > 0))
        {
            ProductsPageView.Observe(model.AcceptPackBarcodeAsync(row));
        }
    }

    private void OnPricingChanged(object? sender, RoutedEventArgs e) => Model?.Refresh();

    private void OnUseCategoryTax(object? sender, RoutedEventArgs e) => Model?.UseCategoryTax();

    private void OnTrackingChanged(object? sender, RoutedEventArgs e) => Model?.Refresh();

    private void OnOpenBasics(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null)
        {
            // Tab 0 is the Basics tab.
            model.SelectedTab = 0;
        }
    }

    private void OnOpenPriceLists(object? sender, RoutedEventArgs e) => Model?.OpenPriceLists();

    private void OnOpenStockOnHand(object? sender, RoutedEventArgs e) => Model?.OpenStockOnHand();

    private void OnOpenTrackingPage(object? sender, RoutedEventArgs e) => Model?.OpenTrackingPage();

    private void OnSliceAction(object? sender, RoutedEventArgs e) => Model?.SliceAction();
}

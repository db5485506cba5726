using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Catalog;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Categories;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Whole-page create/edit form for one product, laid out in tabs. Esc goes back, asking first
/// when the form holds unsaved edits.
/// </summary>
public sealed partial class ProductPageView : UserControl
{
    private const double ActionBarBreakWidth = 720d;

    public event EventHandler? BackRequested;
    public ProductPageView() { InitializeComponent();
        ActionBarGrid.SizeChanged += OnActionBarSizeChanged; }

    private ProductsViewModel? opening;

    private ProductsViewModel? Model => DataContext as ProductsViewModel;

    private void ShapeActionBar(bool narrow) {
        // Return early while the class already matches, so column definitions are rebuilt only
        // when the bar crosses between narrow and wide.
        if (ActionBarGrid.Classes.Contains("narrow") == narrow) return;
        ActionBarGrid.Classes.Set("narrow", narrow);
        ActionBarGrid.ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : "*,Auto"); }

    protected override void OnDataContextChanged(EventArgs e) {
        base.OnDataContextChanged(e);
        // Unhook the previous model first, or a swapped DataContext would leave two models calling
        // into this view.
        if (opening is not null) opening.Opened -= OnProductOpened;
        opening = Model;
        if (opening is not null) {
            opening.Opened += OnProductOpened;
            // Run once now too, because a model that is already open raises no new Opened.
            OnProductOpened(opening, EventArgs.Empty); } }

    // Opening resets the tabs' scroll offsets twice — at Loaded, and once more at Background —
    // so no tab's ScrollViewer keeps a leftover offset and the content starts from the top.
    private void OnProductOpened(object? sender, EventArgs e) {
        Dispatcher.UIThread.Post(ShowFromTheStart, DispatcherPriority.Loaded);
        Dispatcher.UIThread.Post(ShowFromTheStart, DispatcherPriority.Background); }

    private void ShowFromTheStart() {
        foreach (var viewer in PageTabs.Items.OfType<TabItem>()
                     .Select(tab => tab.Content).OfType<ScrollViewer>())
            viewer.Offset = default;
        // Focus the name only on the first tab, while shown, and when it is not already focused.
        // This lets the second posted pass leave focus alone.
        if (PageTabs.SelectedIndex == 0 && IsEffectivelyVisible && TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() != ProductName) ProductName.Focus(); }
    public void FocusName() => Dispatcher.UIThread.Post(
        () => ProductName.Focus(), DispatcherPriority.Loaded);

    // Save keys and Enter in the barcode boxes (tunnel: fires no matter which field has focus),
    // Esc (bubble: only when no inner handler used it).
    private void OnKeyDownTunnel(object? sender, KeyEventArgs e) {
        var model = Model;
        if (model is null || !IsEffectivelyVisible) return;
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Enter
            && e.Source is Visual source && ReferenceEquals(source.FindAncestorOfType<ValidatedTextBox>(true), ProductBarcode)) {
            e.Handled = true;
            ProductsPageView.Observe(ShowBarcodesOnceAsync(model.AcceptBarcodeAsync())); return; }
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Enter
            && e.Source is Visual packSource && packSource.FindAncestorOfType<ValidatedTextBox>(true) is { } pack
            && pack.DataContext is PackRowViewModel row && Equals(pack.Tag, "pack-barcode")) {
            e.Handled = true; // a pack's own barcode box accepts its scan for that pack
            ProductsPageView.Observe(model.AcceptPackBarcodeAsync(row)); return; }
        // The inline group editor (a Category / Brand sheet over this form) owns its own keys,
        // checked before the page's: Save on a Category sheet saves the Category; Save-and-add
        // on a Brand sheet saves that Brand and keeps the sheet open.
        // While one of its sheets is open, the page's own keys stay off.
        if (model.GroupEditor is { } editor && model.IsGroupEditorOpen) {
            if (model.IsCategoryEditorOpen && editor.PageKeys.Matches(SalesCommand.Save, e)) {
                e.Handled = true; ProductsPageView.Observe(editor.SaveCategoryAsync()); return; }
            if (model.IsBrandEditorOpen && editor.PageKeys.Matches(SalesCommand.SaveAndAddAnother, e)) {
                e.Handled = true; ProductsPageView.Observe(editor.SaveBrandAsync(true)); return; }
            // Enter on a Brand sheet saves it and closes the sheet; a focused button keeps its own Enter.
            if (model.IsBrandEditorOpen && e.KeyModifiers == KeyModifiers.None && e.Key == Key.Enter
                                        && !(e.Source is Visual focused && focused.FindAncestorOfType<Button>(true) is not null)) {
                e.Handled = true; ProductsPageView.Observe(editor.SaveBrandAsync(false)); return; }
            // Keys the sheet did not claim still return here, so Save, fill-down and archive Enter
            // never reach the form underneath.
            return;
        }
        if (model.PageKeys.Matches(SalesCommand.Save, e) && !model.IsDialogOpen && model.IsWriteAllowed) {
            e.Handled = true; Save(false); return; }
        if (model.PageKeys.Matches(SalesCommand.SaveAndAddAnother, e) && !model.IsDialogOpen && model.CanSaveAndAddHere) {
            e.Handled = true; Save(true);  return; }
        // Fill down across the variant list, where the edition has variants.
        if (EditionFeatures.Has(Feature.ProductVariants) && model.PageKeys.Matches(SalesCommand.FillDownSelection, e)
            && model.TryFillVariantsDown()) { e.Handled = true; return; }
        // Reached only when no earlier rule took the key, so an archive prompt's Enter never
        // competes with a barcode box.
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Enter && model.IsArchiveOpen) {
            e.Handled = true; ProductsPageView.Observe(model.ConfirmArchiveAsync()); return; } }

    private void OnKeyDownBubble(object? sender, KeyEventArgs e) {
        if (e.Handled) return;
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None) {
            // With a dialog open, Esc is left unhandled here and Back never runs.
            if (Model is { IsDialogOpen: false }) { e.Handled = true; Back(); } } }

    // Any field edit marks the form dirty.
    private void OnFieldEdited(object? sender, RoutedEventArgs e) => Model?.NotifyEdited();
    private void Back() {
        if (Model is not { } model) return;
        // When RequestLeave returns true the page leaves at once. Otherwise DoBack is handed over
        // for it to call.
        if (model.RequestLeave(DoBack)) DoBack(); }
    /// <summary>
    /// The form is cancelled before BackRequested is raised, so listeners see the page already
    /// reset.
    /// </summary>
    private void DoBack() { Model?.CancelForm(); BackRequested?.Invoke(this, EventArgs.Empty); }
    private async Task SaveAndFocusAsync(ProductsViewModel model, bool addAnother) {
        // ConfigureAwait(true) keeps the continuation on the UI thread, since FocusField touches
        // controls.
        var verdict = await model.SaveAsync(addAnother).ConfigureAwait(true);
        // Focus moves only when the save was not written and the summary has at least one entry.
        if (verdict != CatalogEditVerdict.Written && model.HasErrorSummary && model.ErrorSummary.Count > 0)
            FocusField(model.ErrorSummary[0].FieldName); }
    /// <summary>Saves the form; a failed save focuses the first field in error, and
    /// save-and-add puts focus back on the name.</summary>
    private void Save(bool addAnother) {
        if (Model is not { } model) return;
        ProductsPageView.Observe(SaveAndFocusAsync(model, addAnother));
        // This runs as soon as the save starts, not after it finishes. The posted focus lands at
        // Loaded priority.
        if (addAnother) FocusName(); }

    private void OnBack(object? sender, RoutedEventArgs e) => Back();
    private void OnCancel(object? sender, RoutedEventArgs e) => Back();
    private void OnSave(object? sender, RoutedEventArgs e) => Save(false);
    private void OnSaveAndAddAnother(object? sender, RoutedEventArgs e) => Save(true);

    // --- tab Ctrl+Tab cycling with focus reset -------------------------------------------------

    private void OnTabsKeyDown(object? sender, KeyEventArgs e) {
        if (e.Key != Key.Tab || !e.KeyModifiers.HasFlag(KeyModifiers.Control) || Model is not { } model) return;
        var direction = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1;
        var total = PageTabs.Items.Count;
        // Steps run from 1 to total-1, so the current tab is never picked again. Hidden tabs are
        // skipped, and with no other visible tab the key stays unhandled.
        for (var step = 1; step < total; step++) {
            // C#'s % keeps the sign of the left side, so adding total and taking % again wraps
            // backwards. For example, with tab 0 selected, Shift and 7 tabs: (-1 % 7 + 7) % 7 = 6.
            var next = ((model.SelectedTab + direction * step) % total + total) % total;
            if (PageTabs.Items[next] is TabItem { IsVisible: true }) {
                e.Handled = true; model.SelectedTab = next; PageTabs.SelectedIndex = next;
                // Posted at Loaded so the newly selected tab's fields exist before one is focused.
                Dispatcher.UIThread.Post(FocusFirstField, DispatcherPriority.Loaded); return; } } }

    private void FocusFirstField() =>
        PageTabs.GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(box => box is { IsEffectivelyEnabled: true, IsEffectivelyVisible: true })?.Focus();

    private void OnErrorLine(object? sender, RoutedEventArgs e) {
        if (sender is Control { Tag: string fieldName }) FocusField(fieldName); }
    private void FocusField(string fieldName) {
        if (string.IsNullOrEmpty(fieldName) || Model is not { } model) return;
        var field = this.FindControl<Control>(fieldName);
        if (field is null) return;
        if (field.FindLogicalAncestorOfType<TabItem>() is { } tab) {
            var index = PageTabs.Items.IndexOf(tab);
            // Switch the tab first, keeping model and control in step, so the field's content is
            // realized before focusing.
            if (index >= 0 && index != PageTabs.SelectedIndex) { model.SelectedTab = index; PageTabs.SelectedIndex = index; } }
        // Posted so the tab switch is laid out before focus and BringIntoView.
        Dispatcher.UIThread.Post(() => { FocusInside(field); field.BringIntoView(); }, DispatcherPriority.Loaded);
    }
    private static void FocusInside(Control field) {
        if (field is TokenListEditor tokens) tokens.FocusEntry();
        else if (field is WarrantyCoversEditorView covers) covers.FocusFirstProblem();
        // A list: its first focusable control.
        else if (field is ItemsControl list)
            list.GetVisualDescendants().OfType<InputElement>()
                .FirstOrDefault(each => each.Focusable && each.IsEffectivelyEnabled && each.IsEffectivelyVisible)?.Focus();
        else if (field is AffixBox && field.GetVisualDescendants().OfType<TextBox>().FirstOrDefault() is { } digits) digits.Focus(); // int/money box -> digits part
        else field.Focus(); }

    // --- dialog footers + popups ---------------------------------------------------------------

    private void OnArchive(object? sender, RoutedEventArgs e) {
        if (Model is { ProductUid: { } uid } model) ProductsPageView.Observe(model.ArchiveAsync(uid)); }
    private void OnArchiveKeep(object? sender, RoutedEventArgs e) => Model?.CloseArchive();
    private void OnArchiveConfirm(object? sender, RoutedEventArgs e) { if (Model is { } model) ProductsPageView.Observe(model.ConfirmArchiveAsync()); }
    private void OnRestore(object? sender, RoutedEventArgs e) { if (Model is { } model) ProductsPageView.Observe(model.RestoreThisAsync()); }
    private void OnLeaveKeep(object? sender, RoutedEventArgs e) => Model?.KeepEditing();
    private void OnLeaveDiscard(object? sender, RoutedEventArgs e) => Model?.ConfirmLeave();
    private void OnDismissDialog(object? sender, RoutedEventArgs e) {
        if (Model is not { } model) return;
        // The scrim closes one sheet, in this order: the leave prompt, the supplier panel,
        // the group editor, the confirmation, the variant dialog, and lastly the archive prompt.
        if (model.IsLeaveOpen) { model.KeepEditing(); return; }
        if (model.TryDismissSupplierPanel()) return;
        if (model.IsGroupEditorOpen) { model.CloseGroupEditor(); return; }
        if (model.Confirm.IsOpen) { model.Confirm.Close(); return; }
        if (model.TryDismissVariantDialog()) return;
        // This is the fallback when none of the sheets above was open.
        model.CloseArchive(); }

    private void OnConfirm(object? sender, RoutedEventArgs e) {
        if (Model is { Confirm.Prompt: { } prompt }) ProductsPageView.Observe(prompt.ConfirmAsync()); }
    private void OnCancelConfirmation(object? sender, RoutedEventArgs e) => Model?.Confirm.Close();

    private async void OnChooseImage(object? sender, RoutedEventArgs e) {
        if (Model is not { } model || TopLevel.GetTopLevel(this) is not { } top) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions {
            AllowMultiple = false,
            FileTypeFilter = [FilePickerFileTypes.ImagePng, FilePickerFileTypes.ImageJpg],
        });
        // An empty result means the picker was cancelled, and the picture stays as it was.
        if (files.Count == 0) return;
        await using var file = await files[0].OpenReadAsync();
        // The whole file is read into memory and handed over as one array.
        using var bytes = new MemoryStream();
        await file.CopyToAsync(bytes);
        model.ChoosePicture(bytes.ToArray());
    }
    private void OnRemoveImage(object? sender, RoutedEventArgs e) => Model?.RemovePicture();

    private async void OnNewCategoryInline(object? sender, EventArgs e) {
        if (Model is not { } model) return;
        // The picker's typed query seeds the new category, or null when the sender is not a
        // PickerBox. The sheet's name gets focus only when it actually opened.
        if (await model.BeginNewCategoryAsync((sender as PickerBox)?.ActionQuery).ConfigureAwait(true))
            CategoryEditor.FocusName(); }

    private async void OnNewBrandInline(object? sender, EventArgs e) {
        if (Model is not { } model) return;
        if (await model.BeginNewBrandAsync((sender as PickerBox)?.ActionQuery).ConfigureAwait(true))
            BrandEditor.FocusName(); }

    private void OnRemoveBarcode(object? sender, RoutedEventArgs e) {
        if (Model is { } model && (sender as Control)?.Tag is string barcode)
            ProductsPageView.Observe(model.RemoveBarcodeAsync(barcode)); }
    private void OnGenerateBarcode(object? sender, RoutedEventArgs e) {
        if (Model is { } model) ProductsPageView.Observe(ShowBarcodesOnceAsync(model.AddRandomBarcodeAsync())); }

    /// <summary>Scrolls the barcode list into view once, and only when the barcode was
    /// accepted.</summary>
    private async Task ShowBarcodesOnceAsync(Task<bool> accepting) {
        // A refused barcode leaves the scroll position alone.
        if (!await accepting.ConfigureAwait(true)) return;
        // Background priority lets the list take in the new barcode before it is brought into
        // view.
        Dispatcher.UIThread.Post(() => {
            if (ProductBarcodeList.IsVisible) ProductBarcodeList.BringIntoView();
        }, DispatcherPriority.Background);
    }

    private void OnAddPack(object? sender, RoutedEventArgs e) {
        // A null row means no pack was added, so nothing is focused. Loaded priority lets the new
        // row be realized first.
        if (Model?.AddPack() is { } row) Dispatcher.UIThread.Post(() => FocusPackUnit(row), DispatcherPriority.Loaded); }
    /// <summary>Jump focus to the new row's picker box so a unit can be typed straight away.
    /// The box is located by its own row, so a different row's box is never picked.</summary>
    private void FocusPackUnit(PackRowViewModel row) =>
        ProductPackRows.GetVisualDescendants().OfType<PickerBox>()
            .FirstOrDefault(box => ReferenceEquals(box.DataContext, row))?.Box?.Focus();
}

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

    private ProductsViewModel? opening;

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
            if (model.IsCategoryEditorOpen && editor.PageKeys.Matches(SalesCommand.PageSave, e)) {
                e.Handled = true; ProductsPageView.Observe(editor.SaveCategoryAsync()); return; }
            if (model.IsBrandEditorOpen && editor.PageKeys.Matches(SalesCommand.PageSaveAndAdd, e)) {
                e.Handled = true; ProductsPageView.Observe(editor.SaveBrandAsync(true)); return; }
            // Save or Enter on a Brand sheet saves it and closes the sheet; a focused button keeps its own Enter.
            if (model.IsBrandEditorOpen && (editor.PageKeys.Matches(SalesCommand.PageSave, e) || e.KeyModifiers == KeyModifiers.None && e.Key == Key.Enter
                                        && !(e.Source is Visual focused && focused.FindAncestorOfType<Button>(true) is not null))) {
                e.Handled = true; ProductsPageView.Observe(editor.SaveBrandAsync(false)); return; }
            // Keys the sheet did not claim still return here, so Save, fill-down and archive Enter
            // never reach the form underneath.
            return;
        }
        if (model.PageKeys.Matches(SalesCommand.PageSave, e) && !model.IsDialogOpen && model.IsWriteAllowed) {
            e.Handled = true; Save(false); return; }
        if (model.PageKeys.Matches(SalesCommand.PageSaveAndAdd, e) && !model.IsDialogOpen && model.CanSaveAndAddHere) {
            e.Handled = true; Save(true);  return; }
        // Fill down across the variant list, where the edition has variants.
        if (EditionFeatures.Has(Feature.ProductVariants) && model.PageKeys.Matches(SalesCommand.VariantsFillDown, e)
            && model.TryFillVariantsDown()) { e.Handled = true; return; }
        // Reached only when no earlier rule took the key, so an archive prompt's Enter never
        // competes with a barcode box.
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Enter && model.IsArchiveOpen) {
            e.Handled = true; ProductsPageView.Observe(model.ConfirmArchiveAsync()); return; } }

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
    /// <summary>Jump focus to the new row's picker box so a unit can be typed straight away.
    /// The box is located by its own row, so a different row's box is never picked.</summary>
    private void FocusPackUnit(PackRowViewModel row) =>
        ProductPackRows.GetVisualDescendants().OfType<PickerBox>()
            .FirstOrDefault(box => ReferenceEquals(box.DataContext, row))?.Box?.Focus();
}

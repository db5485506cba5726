/*
 * Code-behind for a supplier editor panel that passes its button clicks and a save shortcut to the
 * view model in DataContext. Attach runs on each DataContext change and Detach runs when the panel
 * leaves the visual tree, so at most one model has this panel's Opened handler, which calls
 * FocusFirst. Async saves are handed to Observe rather than awaited.
 */
using System;
using System.Threading.Tasks;
using TalroVia.Application.Sales;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Suppliers;

/// <summary>Panel - create/edit one supplier.</summary>
public sealed partial class SupplierEditorPanel : global::Avalonia.Controls.UserControl
{
    /// <summary>
    /// Subscribed model, or null after Detach or when DataContext is not a SupplierEditorViewModel.
    /// </summary>
    private SupplierEditorViewModel? model;

    internal static void Observe(Task running) =>
        ViewTasks.Observe(running);

    private void Attach()
    {
        // Unsubscribing the previous model first prevents stale or duplicate Opened handlers after
        // repeated DataContext changes.
        Detach();
        if (DataContext is SupplierEditorViewModel scoped)
        {
            this.model = scoped;
            this.model.Opened += this.OnOpened;
        }
    }

    private void Detach()
    {
        if (this.model is not null)
        {
            this.model.Opened -= this.OnOpened;
            this.model = null;
        }
    }

    private void OnOpened(object? sender, EventArgs e) => this.FocusFirst();

    private void OnKeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        // The shortcut acts only while the model reports IsOpen, and it marks the key as handled.
        if (this.model is { IsOpen: true } model && model.PageKeys.Matches(SalesCommand.SaveAndClose, e))
        {
            e.Handled = true;
            Observe(model.SaveAsync());
        }
    }

    private void OnCancel(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        this.model?.RequestClose();

    private void OnSave(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (this.model is not null)
        {
            Observe(this.model.SaveAsync());
        }
    }

    private void OnToggleMore(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        this.model?.ToggleMore();

    private void OnOpenOffer(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Nothing happens unless the clicked control's DataContext is a SupplierOffer, whose
        // SupplierUid picks the supplier.
        if (this.model is null ||
            sender is not global::Avalonia.Controls.Control button ||
            button.DataContext is not SupplierOffer offer)
        {
            return;
        }

        this.model.ChooseExisting(offer.SupplierUid);
    }

    private void OnDataContextChanged(object? sender, EventArgs e) => this.Attach();

    private void OnDetachedFromVisualTree(object? sender, global::Avalonia.VisualTreeAttachmentEventArgs e) => this.Detach();
}

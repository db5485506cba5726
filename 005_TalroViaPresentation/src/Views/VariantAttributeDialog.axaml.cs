using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using System;
using System.ComponentModel;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The "New Attribute" modal: name the attribute, type its values, then Create (or Escape / Cancel).
/// </summary>
[EditionFeature(Feature.ProductVariants)]
public sealed partial class VariantAttributeDialog : UserControl
{
    private ProductsViewModel? followed;

    public VariantAttributeDialog()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private ProductsViewModel? Model => DataContext as ProductsViewModel;

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unhook the previous model before following the new one, or a replaced DataContext would
        // keep raising focus requests into this dialog.
        if (followed != null) followed.PropertyChanged -= OnModelChanged;
        followed = Model;
        if (followed != null) followed.PropertyChanged += OnModelChanged;
    }

    /// <summary>
    /// The dialog opens straight into a typing task, so the Name box takes the caret as soon as
    /// the dialog is shown.
    /// </summary>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A comma turns the typed line into words while the box is still writing it, so the box
        // takes what the model kept once that write is over.
        if (e.PropertyName == nameof(ProductsViewModel.NewAttributeTyped) && followed is { } typing)
            Dispatcher.UIThread.Post(() => NewAttributeValueBox.SetCurrentValue(TextBox.TextProperty, typing.NewAttributeTyped));
        if (e.PropertyName != nameof(ProductsViewModel.IsNewAttributeDialogOpen)) return;
        // Only the transition to open moves focus; closing the dialog raises the same property and
        // is ignored.
        if (followed is { IsNewAttributeDialogOpen: true }) FocusSoon(nameof(NewAttributeNameBox));
    }

    private void OnCancelNewAttribute(object? sender, RoutedEventArgs e)
    {
        Model?.CancelNewVariantAttribute();
    }

    private void OnCreateAttribute(object? sender, RoutedEventArgs e)
    {
        // The create call is async; the returned task is passed to Observe rather than awaited in
        // this handler.
        if (Model is { } model) ProductsPageView.Observe(model.CreateVariantAttributeAsync());
    }

    /// <summary>
    /// Enter moves from the Name box straight into Values; Escape cancels the dialog.
    /// </summary>
    private void OnNewAttributeNameKeyDown(object? sender, KeyEventArgs e)
    {
        // Modified keys such as Shift+Enter or Ctrl+Enter fall through unhandled to other
        // handlers.
        if (e.KeyModifiers != KeyModifiers.None) return;
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            FocusSoon(nameof(NewAttributeValueBox));
        }
        else if (e.Key == Key.Escape && Model is { } model)
        {
            e.Handled = true;
            model.CancelNewVariantAttribute();
        }
    }

    /// <summary>
    /// Enter in the Values box turns the typed word into a value, or with nothing typed creates the attribute;
    /// Escape cancels the dialog.
    /// </summary>
    private void OnNewAttributeValueKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyModifiers != KeyModifiers.None || Model is not { } model) return;
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            if (model.NewAttributeTyped.Trim().Length > 0) model.CommitNewAttributeToken();
            else ProductsPageView.Observe(model.CreateVariantAttributeAsync());
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            model.CancelNewVariantAttribute();
        }
    }

    /// <summary>
    /// Focuses the named control once the freshly visible dialog has been laid out — focusing
    /// an invisible/unmeasured control quietly does nothing.
    /// </summary>
    private void FocusSoon(string name)
    {
        // Background priority runs the focus call after the pending layout pass, so the dialog
        // that has just become visible is measured first. A missing control returns null and
        // nothing is focused.
        Dispatcher.UIThread.Post(() => this.FindControl<Control>(name)?.Focus(), DispatcherPriority.Background);
    }
}

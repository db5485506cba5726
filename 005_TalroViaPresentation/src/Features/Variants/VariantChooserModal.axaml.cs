/*
 * Routes the variant chooser modal's actions, row activation and cancel to the sales screen's view
 * model. Named actions from ModalHost either move the selection by one row or choose the selected
 * index. Every handler does nothing when DataContext is not a SalesViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Variants;

[EditionFeature(Feature.Variations)]
public sealed partial class VariantChooserModal : ModalSurface
{
    public VariantChooserModal()
    {
        InitializeComponent();
        // Registered here so ModalHost action events routed through this modal reach
        // OnActionRequested.
        AddHandler(ModalHost.ActionRequestedEvent, OnActionRequested);
    }

    private SalesViewModel? Screen => DataContext as SalesViewModel;

    private void OnActionRequested(
        object? sender, ModalActionEventArgs e)
    {
        if (Screen is not { } screen)
        {
            return;
        }

        // Unrecognised action names are left unhandled, so other handlers can still act on them.
        switch (e.Action)
        {
            case "MoveVariantUp":
                // A step of -1 moves the selection one row up, and 1 moves it one row down.
                screen.MoveVariantSelection(-1);
                e.Handled = true;
                break;
            case "MoveVariantDown":
                screen.MoveVariantSelection(1);
                e.Handled = true;
                break;
            case "ChooseVariant":
                // The row is chosen by the current selection index, not by which row raised the
                // event.
                screen.TryChooseVariantAt(screen.SelectedVariantIndex);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Activating a row (Enter or a click) chooses the selected variant.
    /// </summary>
    private void OnVariantChosen(object? sender, RoutedEventArgs e)
    {
        if (Screen is not { } screen)
        {
            return;
        }

        screen.TryChooseVariantAt(screen.SelectedVariantIndex);
    }

    private void OnVariantCancelled(object? sender, RoutedEventArgs e) =>
        Screen?.Escape();
}

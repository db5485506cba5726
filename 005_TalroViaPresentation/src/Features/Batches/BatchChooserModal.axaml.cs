/*
 * Lets the user pick a batch, keeping all selection state in the SalesViewModel supplied as
 * DataContext. Named actions routed from ModalHost move the highlight or choose it, and the choose
 * and cancel handlers act on the same view model. When DataContext is not a SalesViewModel, every
 * handler does nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Batches;

[EditionFeature(Feature.BatchStockTracking)]
public sealed partial class BatchChooserModal : ModalSurface
{
    public BatchChooserModal()
    {
        InitializeComponent();
        AddHandler(ModalHost.ActionRequestedEvent, OnActionRequested);
    }

    private SalesViewModel? Screen => DataContext as SalesViewModel;

    private void OnActionRequested(object? sender, ModalActionEventArgs e)
    {
        if (Screen is null) return;
        // Only the three known actions are marked handled; any other action string is left
        // unhandled so it keeps routing.
        switch (e.Action)
        {
            case "MoveBatchUp":
                // The step is a signed offset, so -1 moves the highlight up and 1 moves it down.
                Screen.MoveBatchSelection(-1);
                e.Handled = true;
                break;
            case "MoveBatchDown":
                Screen.MoveBatchSelection(1);
                e.Handled = true;
                break;
            case "ChooseBatch":
                Screen.TryChooseHighlightedBatch();
                e.Handled = true;
                break;
        }
    }

    private void OnBatchChosen(object? sender, RoutedEventArgs e)
    {
        // The index must lie in the range of BatchChoices; -1, or an index that is at least Count,
        // chooses nothing.
        if (Screen is { SelectedBatchIndex: >= 0, } vm && vm.SelectedBatchIndex < vm.BatchChoices.Count)
            vm.ChooseBatch(vm.BatchChoices[vm.SelectedBatchIndex].Uid);
    }

    private void OnBatchCancelled(object? sender, RoutedEventArgs e)
    {
        Screen?.Escape();
    }
}

using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using FluentIcons.Common;
using TalroVia.Application;
using TalroVia.Application.Interchange;
using TalroVia.Presentation.Views;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
/// The store's import history. Lists past imports in a paged table, shows the selected
/// import in a record panel, and wires Show products / Edit in bulk / Print labels
/// for the selected import.
/// </summary>
[EditionFeature(Feature.Interchange)]
public sealed partial class ImportHistoryView : UserControl
{
    public ImportHistoryView() => InitializeComponent();

    /// <summary>
    /// Null until the DataContext is an ImportHistoryViewModel, so every handler skips or no-ops
    /// rather than throwing.
    /// </summary>
    private ImportHistoryViewModel? Model => DataContext as ImportHistoryViewModel;

    private void OnSelectionChanged(object? sender, EventArgs e)
    {
        // A cleared or non-row selection sets Selected to null, which hides the record panel
        // through HasSelection.
        if (Model is not null) Model.Selected = HistoryTable.SelectedItem as ImportHistoryRow;
    }

    private void OnShowProducts(object? sender, RoutedEventArgs e) => Model?.ShowProducts();

    private void OnEditInBulk(object? sender, RoutedEventArgs e) => Model?.EditInBulk();

    // Fire-and-forget into an observed Task.
    private void OnPrintLabels(object? sender, RoutedEventArgs e)
    {
        // Observe receives the running Task so a failed print is observed instead of being dropped
        // by the void handler.
        if (Model is not null) ImportStepsView.Observe(Model.PrintLabelsAsync());
    }
}

/*
 * Code-behind for the receipt designer page that turns button clicks into calls on the view model
 * held in DataContext. Save and test print return tasks that are handed to ViewTasks.Observe
 * rather than awaited. Handlers for a single row or text entry find it through the clicked
 * control's DataContext.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TalroVia.Presentation.Features.ReceiptSettings;

using TalroVia.Core.Editions;

/// <summary>
/// The receipt designer. It saves the settings, prints a test copy and
/// shows the paper preview; the logic lives in the view model.
/// </summary>
[EditionFeature(Feature.ReceiptsAndPrinting)]
public sealed partial class ReceiptDesignPageView : UserControl
{
    /// <summary>
    /// Creates the view bound to its model.
    /// </summary>
    public ReceiptDesignPageView(ReceiptDesignPageViewModel viewModel)
    {
        // A null model is rejected before the XAML is loaded.
        ArgumentNullException.ThrowIfNull(viewModel);

        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Only the XAML loader's freedom to construct the view requires this.
    /// </summary>
    public ReceiptDesignPageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This is null when DataContext is unset or of another type, as after the parameterless
    /// constructor, and then every handler does nothing.
    /// </summary>
    private ReceiptDesignPageViewModel? Model => DataContext as ReceiptDesignPageViewModel;

    private static void Observe(Task running) => ViewTasks.Observe(running);

    private void OnRowClick(object? sender, RoutedEventArgs e)
    {
        // Clicks from controls whose DataContext is not a section row are ignored.
        if (sender is Control button
            && button.DataContext is ReceiptSectionRowViewModel row)
        {
            this.Model?.ToggleOpen(row);
        }
    }

    private void OnTestPrint(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            // No token is passed, so nothing in the view can cancel a test print once started.
            Observe(model.TestPrintAsync(CancellationToken.None));
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => this.Model?.Cancel();

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.SaveAsync(CancellationToken.None));
        }
    }

    private void OnCompare(object? sender, RoutedEventArgs e) => this.Model?.ToggleCompare();

    private void OnDefaults(object? sender, RoutedEventArgs e) => this.Model?.BackToDefaults();

    private void OnAddFooter(object? sender, RoutedEventArgs e) => this.Model?.AddFooter();

    private void OnAddUrdu(object? sender, RoutedEventArgs e) => this.Model?.AddUrdu();

    private void OnRemoveFooter(object? sender, RoutedEventArgs e)
    {
        // The entry to remove is read from the clicked control's DataContext, as in OnRowClick.
        if (sender is Control button
            && button.DataContext is ReceiptTextEntryViewModel entry)
        {
            this.Model?.RemoveFooter(entry);
        }
    }

    private void OnRemoveUrdu(object? sender, RoutedEventArgs e)
    {
        if (sender is Control button
            && button.DataContext is ReceiptTextEntryViewModel entry)
        {
            this.Model?.RemoveUrdu(entry);
        }
    }
}

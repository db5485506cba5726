using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>Code-behind of the batch trace card. It looks up the consignments for a lot number, traces the one the operator picks and shows more of its movements, remainders and overrides on request.</summary>
[EditionFeature(Feature.BatchForensics)]
public sealed partial class BatchTraceCardView : UserControl
{
    /// <summary>Creates the card bound to the given view model.</summary>
    /// <param name="viewModel">The card's view model.</param>
    public BatchTraceCardView(BatchTraceCardViewModel viewModel)
    {
        // Checked before InitializeComponent so a null view model fails at construction rather
        // than leaving an unbound card.
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>Creates the card without a view model.</summary>
    public BatchTraceCardView()
    {
        // Leaves DataContext unset, so the card stays inert until one is assigned.
        InitializeComponent();
    }

    /// <summary>Looks up the consignments for the current lot number.</summary>
    /// <param name="sender">The Find button.</param>
    private async void OnTraceLotNumber(object? sender, RoutedEventArgs e)
    {
        // DataContext may be null when the parameterless constructor was used, so each handler
        // checks for the view model and does nothing without it.
        if (DataContext is BatchTraceCardViewModel viewModel)
        {
            // ConfigureAwait(true) resumes on the UI thread, since async void handlers continue
            // into view model state bound to controls.
            await viewModel.FindConsignmentsAsync().ConfigureAwait(true);
        }
    }

    /// <summary>Shows the rest of a movements list.</summary>
    /// <param name="sender">The movements More button.</param>
    private void OnShowMoreMovements(object? sender, RoutedEventArgs e)
        => (DataContext as BatchTraceCardViewModel)?.ShowMoreMovements();

    /// <summary>Shows the rest of a remaining list.</summary>
    /// <param name="sender">The remaining More button.</param>
    private void OnShowMoreRemaining(object? sender, RoutedEventArgs e)
        => (DataContext as BatchTraceCardViewModel)?.ShowMoreRemaining();

    /// <summary>Shows the rest of an override list.</summary>
    /// <param name="sender">The override More button.</param>
    private void OnShowMoreOverrides(object? sender, RoutedEventArgs e)
        => (DataContext as BatchTraceCardViewModel)?.ShowMoreOverrides();

    /// <summary>Looks up the consignments for the current lot number on the Return key.</summary>
    /// <param name="sender">The lot number box.</param>
    /// <param name="e">The key event data.</param>
    private async void OnLotNumberKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && DataContext is BatchTraceCardViewModel viewModel)
        {
            // Marking the key handled before the await keeps the Return press from bubbling on to
            // parent controls while the lookup runs.
            e.Handled = true;
            await viewModel.FindConsignmentsAsync().ConfigureAwait(true);
        }
    }

    /// <summary>Traces the picked consignment.</summary>
    /// <param name="sender">The candidate list.</param>
    /// <param name="e">The selection change.</param>
    private async void OnConsignmentChosen(object? sender, SelectionChangedEventArgs e)
    {
        // The list raises SelectionChanged when an item is deselected as well; the pattern match
        // skips a null or foreign SelectedItem, so only a picked consignment is traced.
        if (sender is ListBox { SelectedItem: ConsignmentChoiceViewModel choice }
            && DataContext is BatchTraceCardViewModel viewModel)
        {
            await viewModel.TraceConsignmentAsync(choice).ConfigureAwait(true);
        }
    }
}

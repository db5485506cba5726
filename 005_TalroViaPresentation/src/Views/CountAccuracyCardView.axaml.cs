/*
 * Shows the count-accuracy card: its view model becomes the data context, and a dropdown change
 * re-runs the view model's refresh once a period and a grouping are both chosen.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>This code-behind just routes a filter dropdown change into the view model's refresh.</summary>
[EditionFeature(Feature.StockCounts)]
public sealed partial class CountAccuracyCardView : UserControl
{
    public CountAccuracyCardView(CountAccuracyCardViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>Parameterless constructor for the Avalonia XAML designer.</summary>
    public CountAccuracyCardView() => InitializeComponent();

    private async void OnAccuracyChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only the view model set by the injecting constructor passes this check, so the designer
        // instance never refreshes.
        if (DataContext is not CountAccuracyCardViewModel viewModel)
        {
            return;
        }
        // A null or empty name on either selection skips the refresh.
        if (string.IsNullOrEmpty(viewModel.AccuracyPeriod.Name) || string.IsNullOrEmpty(viewModel.AccuracyGrouping.Name))
        {
            return;
        }
        // ConfigureAwait(true) resumes on the UI context after the refresh.
        await viewModel.RefreshAsync().ConfigureAwait(true);
    }
}

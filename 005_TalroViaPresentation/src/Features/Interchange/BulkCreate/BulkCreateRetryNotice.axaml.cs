using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Purchases;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// Dev-edition only (Edition.RequiresFeature(DevMode)).
/// The retry affordance for a BulkCreate that needs another attempt: a card
/// with a heading and explanation, the affected purchase, and a Retry button
/// that re-runs the purchase through BulkCreatePageViewModel.RetryPurchaseAsync.
/// </summary>
[EditionFeature(Feature.DevMode)]
public sealed partial class BulkCreateRetryNotice : UserControl
{
    /// <summary>
    /// InitializeComponent loads the markup whose bindings compile against BulkCreatePageViewModel.
    /// </summary>
    public BulkCreateRetryNotice()
    {
        InitializeComponent();
    }

    /// <summary>
    /// When DataContext is not a BulkCreatePageViewModel, a completed task is passed instead, so
    /// the click does nothing rather than failing. The retry runs with a default cancellation
    /// token, so it cannot be cancelled from here.
    /// </summary>
    private void OnRetry(object? sender, RoutedEventArgs e)
        => KeptPageRefresh.RunAsync(() =>
            (DataContext as BulkCreatePageViewModel)?.RetryPurchaseAsync(default)
            ?? System.Threading.Tasks.Task.CompletedTask);
}

using Avalonia.Controls;
using TalroVia.Core.Editions;
using Avalonia.Interactivity;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// The retry pill on the bulk-create page; opening it shows the rows waiting to be retried.
/// </summary>
[EditionFeature(Feature.Core)]
public sealed partial class BulkCreateRetryBanner : UserControl
{
    public BulkCreateRetryBanner() => InitializeComponent();

    /// <summary>
    /// Does nothing when the banner is not inside the bulk-create page's data context.
    /// </summary>
    private void OnOpen(object? sender, RoutedEventArgs e)
        => (DataContext as BulkCreatePageViewModel)?.ShowRetry();
}

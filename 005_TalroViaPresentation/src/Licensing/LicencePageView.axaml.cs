/*
 * Code-behind for the licence page: each event handler looks for a LicencePageViewModel in
 * DataContext and forwards the action to it, doing nothing when no such view model is set.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// The Licence page — licence status, entitlements, activation and plan options.
/// </summary>
[EditionFeature(Feature.LicenceAdmin)]
public partial class LicencePageView : UserControl
{
    public LicencePageView()
    {
        InitializeComponent();
    }

    /// <summary>The page over its view model, as the Setup host builds it.</summary>
    public LicencePageView(LicencePageViewModel viewModel) : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // The handlers read the view model back from DataContext, so setting it here is what lets
        // them act.
        DataContext = viewModel;
    }

    private async void OnCheckNow(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LicencePageViewModel vm)
        {
            // ConfigureAwait(true) resumes on the captured UI context; as async void, any
            // exception surfaces there rather than to a caller.
            await vm.CheckNowAsync().ConfigureAwait(true);
        }
    }

    private void OnActivate(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LicencePageViewModel vm)
        {
            // Activate is synchronous, so this handler is not async.
            vm.Activate();
        }
    }

    private async void OnOpenPricing(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LicencePageViewModel vm)
        {
            await vm.OpenPricingAsync().ConfigureAwait(true);
        }
    }

    private async void OnMessageBrarivan(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LicencePageViewModel vm)
        {
            await vm.MessageBrarivanAsync().ConfigureAwait(true);
        }
    }
}

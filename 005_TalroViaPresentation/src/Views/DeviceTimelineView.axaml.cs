using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// One device's complete story: its service rounds, drawn as a timeline.
/// Rounds list their events. Where an event names a customer, its link
/// opens that customer.
/// </summary>
[EditionFeature(Feature.ContactSync)]
public sealed partial class DeviceTimelineView : UserControl
{
    public DeviceTimelineView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Click handler for the customer link inside each event row; the row's own DataContext
    /// supplies the customer, while the view's DataContext supplies the view model that opens it.
    /// </summary>
    private void OnOpenCustomer(object? sender, RoutedEventArgs e)
    {
        if (DataContext is DeviceTimelineViewModel vm
            && (sender as Control)?.DataContext is DeviceEventRowViewModel
            {
                // Rows without a customer uid do nothing here.
                CustomerUid: { } uid
            })
        {
            vm.OpenCustomer(uid);
        }
    }
}

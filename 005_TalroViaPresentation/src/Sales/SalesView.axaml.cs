using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.Sales;

public sealed partial class SalesView : UserControl, IPageViewLifecycle
{
    /// <summary>
    /// Started once per process and shared by every instance, so keystroke timings are measured
    /// against one clock that never resets when a view reloads.
    /// </summary>
    private static readonly Stopwatch KeyClock = Stopwatch.StartNew();

    /// <summary>
    /// Once the view has loaded, warms the approval, payment, trade-in and
    /// find-product panels so their first open is quick.
    /// </summary>
    private void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        // Only queues the warm-ups.
        ScheduleApprovalWarm();
        SchedulePaymentWarm();
        ScheduleTradeInWarm();
        ScheduleFindProductWarm();
    }
}

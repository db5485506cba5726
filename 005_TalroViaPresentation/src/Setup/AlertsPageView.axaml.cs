/*
 * Hosts the alerts setup page, binds it to its view model and forwards the dismiss, save and
 * cancel clicks to it. The constructor subscribes to highlight requests from each current alert
 * row and from the seen-days item. On a request, the view finds that item's row border and scrolls
 * it into view.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Setup;

[EditionFeature(Feature.SetupAlerts)]
public sealed partial class AlertsPageView : UserControl
{
    public AlertsPageView(AlertsPageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        InitializeComponent();
        DataContext = viewModel;

        foreach (var row in viewModel.AlertRows)
            row.HighlightRequested += OnHighlightRequested;
        viewModel.SeenDays.HighlightRequested += OnHighlightRequested;
    }

    /// <summary>
    /// With this constructor the DataContext stays null, so the click handlers' type checks make
    /// them do nothing.
    /// </summary>
    public AlertsPageView() => InitializeComponent();

    void OnDismiss(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        (DataContext as AlertsPageViewModel)?.DismissConfirm();

    void OnSave(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is AlertsPageViewModel model)
            ViewTasks.Observe(model.SaveAsync());
    }

    void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        (DataContext as AlertsPageViewModel)?.Cancel();

    void OnHighlightRequested(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() =>
        {
            // Runs at Loaded priority, after pending layout work. The target is the first border
            // with the alert-row class whose DataContext is the requesting object itself. If no
            // border matches, nothing scrolls.
            var border = this.GetVisualDescendants()
                .OfType<Border>()
                .FirstOrDefault(b => b.Classes.Contains("alert-row")
                    && ReferenceEquals(b.DataContext, sender));
            if (border is not null) border.BringIntoView();
        }, DispatcherPriority.Loaded);
}

using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FluentIcons.Common;
using TalroVia.Application;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The physical-inventory page: draft a dated stock count, key counted stock, and
/// review the counts before they are approved.
/// </summary>
public sealed partial class StockCountsPageView : UserControl
{
    public StockCountsPageView()
    {
        InitializeComponent();
        // The page's keys are read on the way down, so they work with the keyboard in a box too;
        // the page itself takes the keyboard on a click and when the box that had it goes away.
        Focusable = true;
        Background = Avalonia.Media.Brushes.Transparent;
        AddHandler(KeyDownEvent, OnPageKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>Hands a key to the model's own handler; a key it answers goes no further.</summary>
    private void OnPageKeyDown(object? sender, KeyEventArgs e)
    {
        if (Model is not { } model) return;
        var handling = model.HandleAsync(TalroVia.Presentation.Sales.SalesKeyMap.Chord(e.Key, e.KeyModifiers));
        // A key the model does not answer comes back at once as None; every other one is the page's.
        if (handling.IsCompleted && handling.Result == CountCommand.None) return;
        e.Handled = true;
        Observe(handling.ContinueWith(done =>
        {
            if (done.Result == CountCommand.NewCount) Dispatcher.UIThread.Post(FocusCountName, DispatcherPriority.Loaded); else FocusScanSoon();
            Dispatcher.UIThread.Post(() => { if (!IsKeyboardFocusWithin) Focus(); }, DispatcherPriority.Background);
        }, TaskScheduler.FromCurrentSynchronizationContext()));
    }
}

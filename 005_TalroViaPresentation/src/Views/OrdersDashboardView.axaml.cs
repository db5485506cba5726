using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Loads its model once it is attached to a live window — the act of loading is deliberately here, in the
/// view, so the model stays testable without a visual root, and so a dashboard that is constructed but
/// never shown (a tab the user has not opened) costs nothing. The refresh key reloads in place; while a
/// load is in flight Escape cancels it.
/// </summary>
public sealed partial class OrdersDashboardView : UserControl
{
    private readonly OrdersDashboardViewModel model;

    /// <summary>Builds the dashboard over its model; the model loads once the view is attached.</summary>
    public OrdersDashboardView(OrdersDashboardViewModel model)
    {
        this.model = model;
        DataContext = model;
        InitializeComponent();
        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += OnDetached;
        KeyDown += OnKeyDown;
        SalesTile.Click += OnSalesDrill;
        CountTile.Click += OnCountDrill;
        AverageTile.Click += OnAverageDrill;
        ReturnsTile.Click += OnReturnsDrill;
        RetryButton.Click += OnRefresh;
        CancelReadButton.Click += OnCancel;
        Chart.PointerReleased += OnPointReleased;
    }
    private bool attached;

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // The flag keeps a second attach, such as re-parenting into another window, from starting
        // another load. Only the first attach loads.
        if (attached)
        {
            return;
        }

        attached = true;
        model.LoadAsync();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (model.PageKeys.Matches(SalesCommand.PageRefresh, e))
        {
            model.LoadAsync();
            // Marking the key handled stops the refresh key from also reaching parent handlers.
            e.Handled = true;
            return;
        }

        // Escape is claimed only while a load is running. Otherwise it stays unhandled and bubbles
        // to the enclosing window.
        if (e.Key == Key.Escape && model.IsBusy)
        {
            model.CancelRead();
            e.Handled = true;
        }
    }

    private void OnSalesDrill(object? sender, RoutedEventArgs e) => model.DrillSales();

    private void OnCountDrill(object? sender, RoutedEventArgs e) => model.DrillSales();

    private void OnAverageDrill(object? sender, RoutedEventArgs e) => model.DrillAverage();

    private void OnReturnsDrill(object? sender, RoutedEventArgs e) => model.DrillReturns();

    private void OnRefresh(object? sender, RoutedEventArgs e) => model.LoadAsync();

    private void OnCancel(object? sender, RoutedEventArgs e) => model.CancelRead();

    private void OnPointReleased(object? sender, PointerReleasedEventArgs e)
    {
        // One click, one bucket. The chart knows which bucket its pointer is over; the model knows how
        // to turn that bucket into the shared filter.
        if (e.InitialPressMouseButton == MouseButton.Left && Chart.SnapIndex is int index)
        {
            model.DrillPoint(index);
        }
    }

    /// <summary>
    /// Detaching releases the model unless the view is re-attached in the same pass. The attached
    /// flag stays set, so a later attach will not load again.
    /// </summary>
    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e) =>
        Dispatcher.UIThread.Post(() => { if (!this.IsAttachedToVisualTree()) model.Dispose(); });
}

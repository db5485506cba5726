/*
 * Connects the Products & Inventory markup to its view model. The constructor sets the model as
 * data context and hooks lifecycle and key events, and each button handler forwards to one model
 * method. Loading starts on first attachment to the visual tree, and detaching disposes the model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>The Products &amp; Inventory dashboard, bound to its model.</summary>
public sealed partial class ProductsDashboardView : UserControl
{
    private readonly ProductsDashboardViewModel model;
    /// <summary>
    /// Set on the first attachment, so later attachments skip the initial load.
    /// </summary>
    private bool attached;

    public ProductsDashboardView(ProductsDashboardViewModel model)
    {
        this.model = model;
        InitializeComponent();
        DataContext = model;
        AttachedToVisualTree += OnAttached;
        KeyDown += OnKeyDown;
        DetachedFromVisualTree += (_, _) => model.Dispose();
    }

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (attached) { return; }
        attached = true;
        // View constructed, shown, then refreshed once.
        model.LoadAsync();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // The refresh key is looked up through the model's PageKeys bindings rather than a fixed
        // key.
        if (model.PageKeys.Matches(SalesCommand.PageRefresh, e))
        {
            // Refresh — re-count the products numbers.
            model.LoadAsync();
            // Marking the key handled stops it from bubbling to parent controls, and the return
            // skips the Esc check.
            e.Handled = true;
            return;
        }

        // Esc — cancel the in-flight products count. Guarded on busy
        // because Esc is also the system default dialog-close key.
        if (e.Key == Key.Escape && model.IsBusy)
        {
            model.CancelRead();
            e.Handled = true;
        }
    }

    private void OnOpenActive(object? sender, RoutedEventArgs e) => model.OpenActive();

    private void OnOpenRanking(object? sender, RoutedEventArgs e) => model.OpenRanking();

    private void OnOpenNotSold(object? sender, RoutedEventArgs e) => model.OpenNotSold();

    /// <summary>
    /// A second entry point that calls the same model method as OnOpenRanking.
    /// </summary>
    private void OnOpenRanking2(object? sender, RoutedEventArgs e) => model.OpenRanking();

    private void OnAddFirst(object? sender, RoutedEventArgs e) => model.AddFirstProduct();

    private void OnSetUpCategories(object? sender, RoutedEventArgs e) => model.SetUpCategories();

    private void OnImport(object? sender, RoutedEventArgs e) => model.Import();

    /// <summary>
    /// Retry reruns the full load.
    /// </summary>
    private void OnRetry(object? sender, RoutedEventArgs e) => model.LoadAsync();

    private void OnCancelRead(object? sender, RoutedEventArgs e) => model.CancelRead();
}

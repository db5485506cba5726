/*
 * Keeps the list's scroll position across opening and closing a product page, driven by the view
 * model's IsPageOpen changes. Opening saves the viewport offset and scrolls to the top; closing
 * restores the saved offset; a new product's name field gets focus.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class ProductsPageView : UserControl
{
    public ProductsPageView(ProductsPageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        InitializeComponent();
        viewModel.PropertyChanged += OnModelChanged;
    }

    public ProductListView List => ListView;
    public ProductPageView? Page => PageHost.Child as ProductPageView;

    internal static void Observe(Task running)
    {
        ViewTasks.Observe(running);
    }

    /// <summary>
    /// Scroll offset saved when a page opens; only the latest one is kept.
    /// </summary>
    private Vector listOffset;

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ProductsPageViewModel.IsPageOpen)
            || sender is not ProductsPageViewModel model)
            return;
        // With no viewport ancestor, scrolling is skipped but focus handling below still runs.
        var viewport = this.FindAncestorOfType<PageViewport>();
        if (viewport is not null)
        {
            if (model.IsPageOpen)
            {
                listOffset = viewport.Offset;
                viewport.ScrollToOrigin();
                // A second scroll at Loaded priority keeps the page at the top once queued layout
                // for its content has run.
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    viewport.ScrollToOrigin, DispatcherPriority.Loaded);
            }
            else
            {
                // The local copy fixes the offset the posted restore will apply.
                var back = listOffset;
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => viewport.Offset = back, DispatcherPriority.Loaded);
            }
        }
        // Focus waits until the page is loaded; Page may still be null then, so the call is
        // guarded.
        if (model.IsPageOpen && model.Page.IsNew)
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => Page?.FocusName(), DispatcherPriority.Loaded);
    }
}

/*
 * Shows the products list and a single product's page inside one control bound to
 * ProductsPageViewModel. When the model's IsPageOpen changes, opening saves the enclosing
 * ScrollViewer's offset and scrolls to the top, and closing restores that offset. A new product
 * also gets its name field focused once layout settles.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Presentation.ViewModels;
using System.ComponentModel;

namespace TalroVia.Presentation.Views;

public sealed partial class ProductsPageView : UserControl
{
    /// <summary>
    /// Offset of the list, saved when the page opens and restored when it closes.
    /// </summary>
    private Avalonia.Vector listOffset;

    public ProductsPageView(ProductsPageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        DataContext = viewModel;
        InitializeComponent();

        viewModel.PropertyChanged += OnModelChanged;
        KeyDown += OnPageKeyDown;
    }

    // Ctrl+N starts a new product from the list and from the form; the form asks first when it holds edits.
    private void OnPageKeyDown(object? sender, KeyEventArgs e)
    {
        // Ignored while a dialog is open or writing is not allowed, so the key passes on
        // unhandled.
        if (DataContext is ProductsPageViewModel model && model.PageKeys.Matches(SalesCommand.PageNew, e)
            && model.List.IsWriteAllowed && !model.Page.IsDialogOpen)
        {
            e.Handled = true;
            if (model.IsListOpen) model.List.New();
            else model.Page.AskToLeave(model.List.New);
        }
    }

    public ProductListView List => ListView;

    public ProductPageView? Page => PageHost.Child as ProductPageView;

    internal static void Observe(Task? running)
        => ViewTasks.Observe(running);

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ProductsPageViewModel.IsPageOpen)
            || sender is not ProductsPageViewModel model)
        {
            return;
        }

        var viewport = this.FindAncestorOfType<ScrollViewer>();
        if (viewport is not null)
        {
            if (model.IsPageOpen)
            {
                listOffset = viewport.Offset;
                viewport.ScrollToHome();
                // Repeated at Loaded priority so the page still starts at the top after its layout
                // is measured.
                Dispatcher.UIThread.Post(
                    viewport.ScrollToHome,
                    DispatcherPriority.Loaded);
            }
            else
            {
                // Copied to a local so the posted lambda restores the offset saved at opening.
                var back = listOffset;
                Dispatcher.UIThread.Post(
                    () => viewport.Offset = back,
                    DispatcherPriority.Loaded);
            }
        }

        if (model.IsPageOpen && model.Page.IsNew)
        {
            // Page may not be hosted yet, hence the deferred post and the null check.
            Dispatcher.UIThread.Post(
                () => Page?.FocusName(),
                DispatcherPriority.Loaded);
        }
    }
}

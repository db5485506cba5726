using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The Trade-In dialog: the unit's codes, the customer, the product picker with its
/// inline create form, the seller, and the inline new-customer and new-product cards.
/// </summary>
[EditionFeature(Feature.SecondHand)]
public sealed partial class TradeInModalView : UserControl
{
    public TradeInModalView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private TradeInModalViewModel? Model => DataContext as TradeInModalViewModel;

    private TradeInModalViewModel? followed;

    /// <summary>
    /// The model arrives after this view constructs, so its events are hooked and
    /// unhooked whenever the DataContext changes.
    /// </summary>
    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Unhook the previous model before following the new one. Otherwise it would keep this
        // view referenced and its events would also fire here, so handlers would run twice.
        if (followed is not null)
        {
            followed.Opened -= OnOpened;
            followed.FocusRequested -= OnFocusRequested;
            followed.NewCustomer.Opened -= OnNewCustomerOpened;
            followed.NewProduct.Opened -= OnNewProductOpened;
            followed.HighlightMoved -= OnHighlightMoved;
            followed.NewProduct.HighlightMoved -= OnHighlightMoved;
        }
        followed = Model;
        if (followed is not null)
        {
            followed.Opened += OnOpened;
            followed.FocusRequested += OnFocusRequested;
            followed.NewCustomer.Opened += OnNewCustomerOpened;
            followed.NewProduct.Opened += OnNewProductOpened;
            followed.HighlightMoved += OnHighlightMoved;
            // Both the dialog and its new-product form raise HighlightMoved, and one handler
            // serves both.
            followed.NewProduct.HighlightMoved += OnHighlightMoved;
        }
    }

    private static void Observe(System.Threading.Tasks.Task running) =>
        SerialNumbersPageView.Observe(running);

    /// <summary>
    /// The highlight is driven by the model; this scrolls the highlighted row into view
    /// in whichever of the four lists holds it.
    /// </summary>
    private void OnHighlightMoved(object? sender, TradeInPickRow row) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The first list whose items contain the row wins. A row found in none of them, or a
            // list whose ItemsSource is not an IList, causes no scroll.
            foreach (var list in new[] { VariantList, ProductList, SellerList, LibraryMatchList })
            {
                // IndexOf gives -1 when the row is absent, so only a real index gets through.
                if (list.ItemsSource is System.Collections.IList items && items.IndexOf(row) is >= 0 and var index)
                {
                    list.ScrollIntoView(index);
                    return;
                }
            }
        }, Avalonia.Threading.DispatcherPriority.Loaded);

    /// <summary>
    /// Opening the dialog always starts on the product box.
    /// </summary>
    private void OnOpened(object? sender, System.EventArgs e) => OnFocusRequested(sender, "product");

    /// <summary>
    /// Focuses the field the model asks for: the seller box, the unit code (the second
    /// code when it shows, otherwise the serial), or the product box.
    /// </summary>
    private void OnFocusRequested(object? sender, string target) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Any target other than "seller" or "codes" falls back to the product box.
            Control control = target switch
            {
                "seller" => SellerBox,
                "codes" => TradeInSecond.IsVisible ? TradeInSecond : TradeInSerial,
                _ => ProductBox,
            };
            control.Focus();
        }, Avalonia.Threading.DispatcherPriority.Loaded);

    /// <summary>The inline card takes the focus the moment it opens.</summary>
    private void OnNewCustomerOpened(object? sender, System.EventArgs e) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => NewCustomerName.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);

    private void OnNewProductOpened(object? sender, System.EventArgs e) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => NewProductName.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);

    /// <summary>
    /// A committed code entry has the panel judge the codes it holds.
    /// </summary>
    private void OnCodeCommitted(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        // Marked handled only when a model exists; without one the event keeps routing.
        e.Handled = true;
        Observe(model.Panel.JudgeAsync());
    }

    private void OnCodeLeft(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        // Leaving a code field judges only while the dialog is open.
        if (model is not null && model.IsOpen) Observe(model.Panel.JudgeAsync());
    }

    private void OnNoticeAction(object? sender, RoutedEventArgs e) =>
        Model?.Panel.TakeNoticeAction();

    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Cancel();

    private void OnAccept(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.AcceptAsync());
    }

    /// <summary>
    /// A press on a pick row chooses the row it carries in its Tag.
    /// </summary>
    private void OnRowPressed(object? sender, PointerPressedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        // A press on a control without a pick row in its Tag is left unhandled.
        if ((sender as Control)?.Tag is TradeInPickRow row)
        {
            model.Choose(row);
            e.Handled = true;
        }
    }

    private void OnChangeProduct(object? sender, RoutedEventArgs e) => Model?.ChangeProduct();

    private void OnBackToProducts(object? sender, RoutedEventArgs e) => Model?.BackToProducts();

    private void OnCreateProduct(object? sender, RoutedEventArgs e) => Model?.OpenNewProduct();

    private void OnChangeSeller(object? sender, RoutedEventArgs e) => Model?.ChangeSeller();

    private void OnNewCustomerCancel(object? sender, RoutedEventArgs e) => Model?.NewCustomer.Close();

    private void OnNewCustomerAdd(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.NewCustomer.SubmitAsync());
    }

    private void OnNewProductCancel(object? sender, RoutedEventArgs e) => Model?.NewProduct.Close();

    private void OnNewProductAdd(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.NewProduct.SubmitAsync());
    }

    /// <summary>
    /// The library row's button hands its row to the new-product form.
    /// </summary>
    private void OnUseLibraryMatch(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        // Library rows go to UseLibrary, while match rows go to Use.
        if ((sender as Control)?.Tag is TradeInPickRow row) model.NewProduct.UseLibrary(row);
    }

    private void OnClearLibraryChoice(object? sender, RoutedEventArgs e) => Model?.NewProduct.ClearLibraryChoice();

    /// <summary>
    /// A match row's button hands its row to the new-product form.
    /// </summary>
    private void OnUseMatch(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        if ((sender as Control)?.Tag is TradeInPickRow row) model.NewProduct.Use(row);
    }
}

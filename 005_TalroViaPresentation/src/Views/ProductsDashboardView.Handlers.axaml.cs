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
/// The Products home: four stat tiles with a best-seller list and attention rows,
/// the click-through entry for the inventory surface. Data and open-states behind
/// <see cref="ProductsDashboardViewModel"/>; this partial only wires the clicks, keys and
/// the attach-time load.
/// </summary>
public sealed partial class ProductsDashboardView : UserControl
{
    private readonly ProductsDashboardViewModel model;
    private bool attached;
    private bool inTree;

    public ProductsDashboardView(ProductsDashboardViewModel model)
    {
        this.model = model;
        InitializeComponent();
        DataContext = model;
        // The page is built in code, so its tiles, buttons and keys are wired to their handlers here.
        ActiveTile.Click += ActiveTile_Click;
        SoldTile.Click += SoldTile_Click;
        NotSoldTile.Click += NotSoldTile_Click;
        RankingButton.Click += RankingButton_Click;
        AddProductButton.Click += AddProductButton_Click;
        CategoriesButton.Click += CategoriesButton_Click;
        ImportButton.Click += ImportButton_Click;
        RetryButton.Click += RetryButton_Click;
        CancelReadButton.Click += CancelReadButton_Click;
        KeyDown += OnKeyDown;
        AttachedToVisualTree += OnAttached;
        // Leaving the visual tree, without being re-attached in the same pass, disposes the model
        // this view was handed.
        DetachedFromVisualTree += (_, _) =>
        {
            inTree = false;
            Dispatcher.UIThread.Post(() => { if (!inTree) model.Dispose(); });
        };
    }

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Attach fires again whenever the view is re-parented, so only the first attach starts a
        // load.
        inTree = true;
        if (attached) return;
        attached = true;
        // Started without awaiting so the attach handler returns at once.
        model.LoadAsync();
    }

    private void ActiveTile_Click(object? sender, RoutedEventArgs e) => model.OpenActive();
    private void SoldTile_Click(object? sender, RoutedEventArgs e) => model.OpenRanking();
    private void NotSoldTile_Click(object? sender, RoutedEventArgs e) => model.OpenNotSold();

    private void RankingButton_Click(object? sender, RoutedEventArgs e) => model.OpenRanking();

    private void AddProductButton_Click(object? sender, RoutedEventArgs e) => model.AddFirstProduct();

    private void CategoriesButton_Click(object? sender, RoutedEventArgs e) => model.SetUpCategories();

    private void ImportButton_Click(object? sender, RoutedEventArgs e) => model.Import();

    private void RetryButton_Click(object? sender, RoutedEventArgs e) => model.LoadAsync();

    private void CancelReadButton_Click(object? sender, RoutedEventArgs e) => model.CancelRead();

    private void OnRowClicked(object? sender, RoutedEventArgs e)
    {
        // Rows are told apart by the DataContext of the clicked button; any other source is
        // ignored and left unhandled.
        if (e.Source is not Button { DataContext: { } row }) return;
        if (row is BestSellerRow leader)
            model.OpenProduct(leader.ProductUid);
        else if (row is AttentionRow action)
            model.OpenAttention(action.Kind);
        else
            return;
        // Marked handled only when a row type matched, so other clicks keep bubbling.
        e.Handled = true;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // The shared sales/search refresh chord re-reads; Escape cancels while reading.
        if (model.PageKeys.Matches(SalesCommand.PageRefresh, e))
        {
            model.LoadAsync();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && model.IsBusy)
        {
            model.CancelRead();
            e.Handled = true;
        }
    }
}

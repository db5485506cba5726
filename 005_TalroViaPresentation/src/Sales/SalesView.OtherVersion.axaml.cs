/*
 * Code-behind for the sales screen that wires a SalesViewModel into the view and turns its state
 * changes into focus moves. When the DataContext changes, the view drops its PropertyChanged
 * subscription on the old model, subscribes to the new one, asks for search focus at background
 * priority and seeds a category selection. Key presses in the item grid add the selected item on
 * Enter, start a quantity edit on a letter or digit, or steer the two-row no-results overlay,
 * whose highlight index lives on the view model. The static helpers build a red return-line cart
 * row in code, with resource-bound styling, and hand header column widths to FitFigure.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using System.ComponentModel;
using static TalroVia.Presentation.Common.ShortcutTextBox;

namespace TalroVia.Presentation.Sales;

public sealed partial class SalesView : UserControl, IPageViewLifecycle
{
    /// <summary>
    /// Used by SyncPosColumns as the fixed width handed over for the price column.
    /// </summary>
    private const double MinPriceColumnWidth = 96d;
    private const double CartActionButtonSize = 36d;
    private const double CartActionButtonGap = 8d;
    private const double DiscountColumnMinWidth = 135d;
    private const double FocusedQuantityEditWidth = 72d;

    private SalesViewModel? _viewModel;
    private TextBox? _activeQuantityTextBox;
    private string? _originalQuantity;
    private bool _cancellingQuantityEdit;

    public SalesView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // The pointer enter and exit handlers are attached once on the cart items control with
        // tunnel routing, not on each generated row.
        CartItemsControl.AddHandler(PointerEnteredEvent, OnCartRowPointerEntered, RoutingStrategies.Tunnel);
        CartItemsControl.AddHandler(PointerExitedEvent, OnCartRowPointerExited, RoutingStrategies.Tunnel);
    }

    public void OnNavigatedTo()
    {
        // Reloads the cart each time the page is shown; before a view model is set this does
        // nothing.
        _viewModel?.RefreshCart();
    }

    public void OnNavigatedFrom()
    {
        // Closes any open popovers when leaving the page, so none stay open for the next visit.
        _viewModel?.PopoverViewModel?.CloseAll();
    }

    internal static void SyncPosColumns(Border cartPane, Grid headerGrid)
    {
        // Before the pane has been laid out its width is 0, and syncing then would size columns
        // from meaningless actual widths.
        if (cartPane.Bounds.Width <= 0)
        {
            return;
        }
        double priceWidth = MinPriceColumnWidth;
        // The discount column is read from the header's column 4, with a floor of 135. For
        // example, an actual width of 120 becomes 135 and 150 stays 150.
        double discountWidth = Math.Max(headerGrid.ColumnDefinitions[4].ActualWidth, DiscountColumnMinWidth);
        // Columns 2, 3 and 4 of the header grid are passed as the action, price and discount
        // columns; the price always gets the fixed 96.
        FitFigure.SyncColumnPair(headerGrid, actionColumn: 2, priceColumn: 3, discountColumn: 4,
            priceWidth, discountWidth);
    }

    /// <summary>
    /// Builds in code one cart row for a returned line. Its texts bind by path to the row's
    /// DataContext (ProductName, ReturnBadge, Quantity, UnitLabel, UnitPriceText, LineTotalText),
    /// and its colours and font sizes follow theme resources.
    /// </summary>
    internal static Border BuildReturnLineRow()
    {
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        BindResource(row, Border.BackgroundProperty, "BrarivanDangerTintBrush");
        BindResource(row, Border.BorderBrushProperty, "BrarivanBorderBrush");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("34,*,96,120,136"),
            Margin = new Thickness(16, 0, 16, 0),
            MinHeight = 58
        };
        // Style selectors that target the cart-columns class also match this grid.
        grid.Classes.Add("cart-columns");
        row.Child = grid;

        var minusGlyph = new TextBlock
        {
            Text = ReturnFlowViewModel.MinusGlyph,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(minusGlyph, 0);
        BindResource(minusGlyph, TextBlock.FontSizeProperty, "BrarivanFontCaption");
        BindResource(minusGlyph, TextBlock.ForegroundProperty, "BrarivanDangerTextBrush");
        grid.Children.Add(minusGlyph);

        var namePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(namePanel, 1);
        grid.Children.Add(namePanel);

        var nameText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ProductName"),
            MaxWidth = 360,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(nameText, TextBlock.FontSizeProperty, "BrarivanFontBodyLarge");
        BindResource(nameText, TextBlock.ForegroundProperty, "BrarivanDangerTextBrush");
        namePanel.Children.Add(nameText);

        var badge = new Border
        {
            Padding = new Thickness(7, 1, 7, 1),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(badge, Border.BorderBrushProperty, "BrarivanDangerBrush");
        BindResource(badge, Border.BackgroundProperty, "BrarivanSurface1Brush");
        BindResource(badge, Border.CornerRadiusProperty, "BrarivanRadiusControl");
        namePanel.Children.Add(badge);

        var badgeText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ReturnBadge"),
            FontWeight = FontWeight.Bold
        };
        BindResource(badgeText, TextBlock.FontSizeProperty, "BrarivanFontMicro");
        BindResource(badgeText, TextBlock.ForegroundProperty, "BrarivanDangerTextBrush");
        badge.Child = badgeText;

        var quantityPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(quantityPanel, 2);
        grid.Children.Add(quantityPanel);

        var quantityText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Quantity"),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        BindResource(quantityText, TextBlock.FontSizeProperty, "BrarivanFontSubhead");
        BindResource(quantityText, TextBlock.ForegroundProperty, "BrarivanDangerTextBrush");
        quantityPanel.Children.Add(quantityText);

        var unitText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("UnitLabel"),
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 2)
        };
        BindResource(unitText, TextBlock.FontSizeProperty, "BrarivanFontCaption");
        BindResource(unitText, TextBlock.ForegroundProperty, "BrarivanText3Brush");
        quantityPanel.Children.Add(unitText);

        var priceFigure = new FitFigure
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(priceFigure, 3);
        grid.Children.Add(priceFigure);

        var priceText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("UnitPriceText"),
            FontWeight = FontWeight.SemiBold,
            FlowDirection = FlowDirection.LeftToRight,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.NoWrap
        };
        BindResource(priceText, TextBlock.FontSizeProperty, "BrarivanFontBodyLarge");
        BindResource(priceText, TextBlock.ForegroundProperty, "BrarivanDangerTextBrush");
        priceFigure.Child = priceText;

        var totalFigure = new FitFigure
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(totalFigure, 4);
        grid.Children.Add(totalFigure);

        var totalText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("LineTotalText"),
            FontWeight = FontWeight.Bold,
            FlowDirection = FlowDirection.LeftToRight,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.NoWrap
        };
        BindResource(totalText, TextBlock.FontSizeProperty, "BrarivanFontSubhead");
        BindResource(totalText, TextBlock.ForegroundProperty, "BrarivanDangerTextBrush");
        totalFigure.Child = totalText;

        return row;
    }

    private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
    {
        // Binding to the resource observable, not a one-time lookup, lets the value follow later
        // changes to the resource, such as a theme switch.
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_viewModel is not null)
        {
            // The old model must be unsubscribed first; otherwise its changes would still drive
            // focus in this view and a model set twice would fire the handler twice.
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = DataContext as SalesViewModel;

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;

            // Posting at background priority runs the focus request after pending layout work; the
            // lambda reads _viewModel when it runs, so a later DataContext change wins.
            Dispatcher.UIThread.Post(() =>
            {
                _viewModel?.FocusSearchRequested?.Invoke();
            }, DispatcherPriority.Background);

            SeedInitialSelection();
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reset when a fresh search/filter replaces the data.
        if (e.PropertyName == nameof(SalesViewModel.SearchResults) && _viewModel is not null)
        {
            // Index 0 highlights the add-as-new row, so each new result set starts on that row.
            _viewModel.NoResultsArrowIndex = 0;
            UpdateNoResultsHighlight();
        }

        if (e.PropertyName == nameof(SalesViewModel.StatusMessage) && _viewModel is not null)
        {
            FocusLatestInvalidSaleItem();
        }

        // AwaitingPayment moves focus to the paid amount; Success and Ready both send it back to
        // search; any other phase leaves focus where it is.
        if (e.PropertyName == nameof(SalesViewModel.PosPhase) && sender is SalesViewModel vm)
        {
            if (vm.PosPhase == PosPhases.AwaitingPayment)
            {
                FocusPaidInput();
            }
            else if (vm.PosPhase == PosPhases.Success)
            {
                FocusSearchLater();
            }
            else if (vm.PosPhase == PosPhases.Ready)
            {
                FocusSearchLater();
            }
        }

        if (e.PropertyName == nameof(SalesViewModel.ReceiptViewModel) && sender is SalesViewModel vm2)
        {
            // A receipt appearing takes focus to its done button; clearing it returns focus to
            // search.
            if (vm2.ReceiptViewModel is not null)
            {
                FocusReceiptDone();
            }
            else
            {
                FocusSearchLater();
            }
        }
    }

    private void OnInputPreview(object? sender, TextInputEventArgs e)
    {
        // Only input whose text is exactly a single dot is swallowed, so a decimal point typed on
        // its own never reaches the box.
        if (e.Text == ".")
        {
            e.Handled = true;
        }
    }

    private void OnEmailReceiptClick(object? sender, RoutedEventArgs e)
    {
        // Comparing with true also covers a missing receipt, since a null result is not equal to
        // true and the command is then not run.
        if (_viewModel?.ReceiptViewModel?.SendEmailCommand.CanExecute(null) == true)
        {
            _viewModel.ReceiptViewModel.SendEmailCommand.Execute(null);
        }
    }

    private void OnSmsReceiptClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel?.ReceiptViewModel?.SendSmsCommand.CanExecute(null) == true)
        {
            _viewModel.ReceiptViewModel.SendSmsCommand.Execute(null);
        }
    }

    /// <summary>
    /// Picks a starting category. For example, a selected row with Id 7 that is still in
    /// CategoryTreeRows is selected again; if 7 is gone, or nothing was selected (read as 0), the
    /// row with Id 0 is chosen if present. A negative current Id selects nothing.
    /// </summary>
    private void SeedInitialSelection()
    {
        if (_viewModel is null)
        {
            return;
        }

        int currentId = _viewModel.SelectedCategoryRow?.Id ?? 0;

        if (currentId > 0 &&
            _viewModel.CategoryTreeRows.Any(row => row.Id == currentId))
        {
            // A bare Category carrying only the Id is passed as sender; the click handler reads
            // nothing else, so the event args can be null.
            OnNoResultsItemClick(new Category
            {
                Id = currentId
            }, null!);

            return;
        }

        if (currentId >= 0 &&
            _viewModel.CategoryTreeRows.Any(row => row.Id == 0))
        {
            OnNoResultsItemClick(new Category
            {
                Id = 0
            }, null!);
        }
    }

    private void OnNoResultsItemClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null ||
            sender is not Category category)
        {
            return;
        }

        // Matching is by Id alone, and the first row with that Id wins; an Id missing from the
        // rows gives -1 and no selection.
        var index = _viewModel.CategoryTreeRows.ToList().FindIndex(row => row.Id == category.Id);

        if (index < 0)
        {
            return;
        }

        ApplyCategorySelection(_viewModel, index, refocusSearch: false);
    }

    private void OnNoResultsAddAsNew(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // Resets the highlight to the add-as-new row before the quick item dialog opens.
        _viewModel.NoResultsArrowIndex = 0;
        _viewModel.OpenQuickItemCommand.Execute(null);
        FocusQuickItemNameLater();
    }

    private void OnItemGridKeyDown(object? sender, KeyEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // Grid keys that are not the focus-search shortcut only act when focus is outside a text box.
        // Otherwise typing into the search or quantity box would add items or start edits.
        if (!IsShortcutEvent(e, "ItemSearch.FocusSearch"))
        {
            // Keys from a text box skip this block but still reach the overlay handling below, so
            // arrows and Enter steer the overlay while the search box has focus.
            if (e.Source is not TextBox)
            {
                if (e.Key == Key.Return &&
                    _viewModel.AddItemCommand.CanExecute(null))
                {
                    _viewModel.AddItemCommand.Execute(null);
                    FocusItemSearchLater();
                    e.Handled = true;
                    return;
                }

                // A single letter or digit starts an edit and is passed on as the command
                // parameter; for example, pressing 3 runs EditSelectedItemCommand with "3".
                if (_viewModel.EditSelectedItemCommand.CanExecute(null) &&
                    e.KeySymbol?.Length == 1 &&
                    char.IsLetterOrDigit(e.KeySymbol[0]))
                {
                    _viewModel.EditSelectedItemCommand.Execute(e.KeySymbol);
                    FocusQuantityInputLater();
                    e.Handled = true;
                    return;
                }
            }
        }
        else
        {
            // The focus-search shortcut is left unhandled here, so it can still reach other
            // handlers.
            return;
        }

        // Arrow, Enter and Escape handling for the overlay runs for keys other than the
        // focus-search shortcut, and only while the overlay is visible with a category to offer.
        var category = _viewModel.NoResultsCategory;

        if (!_viewModel.IsNoResultsOverlayVisible ||
            category is null)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                MoveNoResultsHighlight(_viewModel, 1);
                UpdateNoResultsHighlight();
                e.Handled = true;
                break;

            case Key.Up:
                MoveNoResultsHighlight(_viewModel, -1);
                UpdateNoResultsHighlight();
                e.Handled = true;
                break;

            // Index 0 is the add-as-new row, and any other index means the offered category. A
            // Return from outside a text box that AddItemCommand accepted never gets here, because
            // it returned earlier.
            case Key.Enter or Key.Return:
                if (_viewModel.NoResultsArrowIndex == 0)
                {
                    _viewModel.OpenQuickItemCommand.Execute(null);
                    FocusQuickItemNameLater();
                }
                else
                {
                    OnNoResultsItemClick(category, null!);
                }

                e.Handled = true;
                break;

            case Key.Escape:
                // Escape clears the search input rather than only hiding the overlay.
                _viewModel.ClearSearchInput();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Wraps the highlight around the two rows. From 1, moving +1 gives 2, which becomes 0; from 0,
    /// moving -1 gives -1, which becomes 1. One adjustment only, which is enough for the ±1 steps
    /// used here.
    /// </summary>
    private static void MoveNoResultsHighlight(SalesViewModel vm, int delta)
    {
        const int totalRows = 2;
        var next = vm.NoResultsArrowIndex + delta;
        if (next < 0) next += totalRows;
        if (next >= totalRows) next -= totalRows;
        vm.NoResultsArrowIndex = next;
    }

    private void UpdateNoResultsHighlight()
    {
        if (_viewModel is null)
        {
            return;
        }

        // Exactly one host carries the selected class: the add-as-new row at index 0, the category
        // row at any other index.
        var highlighted = _viewModel.NoResultsArrowIndex == 0;

        // Both named hosts are checked for null before use, so a missing host is skipped.
        if (NoResultsAddAsNewHost is not null)
        {
            NoResultsAddAsNewHost.Classes.Set("search-result-selected", highlighted);
        }

        if (NoResultsCategoryHost is not null)
        {
            NoResultsCategoryHost.Classes.Set("search-result-selected", !highlighted);
        }
    }
}

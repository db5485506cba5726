using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.BasicSerials)]
public sealed partial class TradeInModalView : UserControl
{
    private TradeInModalViewModel? followed;

    public TradeInModalView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private TradeInModalViewModel? Model => DataContext as TradeInModalViewModel;

    private static void Observe(System.Threading.Tasks.Task running) => SerialNumbersPageView.Observe(running);

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Handlers leave the previous model before joining the new one, so a replaced model no
        // longer drives this view and no handler is attached twice.
        if (followed is not null)
        {
            followed.Opened -= OnOpened;
            followed.FocusRequested -= OnFocusRequested;
            followed.NewCustomer.Opened -= OnNewCustomerOpened;
            followed.NewProduct.Opened -= OnNewProductOpened;
            followed.HighlightMoved -= OnHighlightMoved;
            // The new-product panel raises its own highlight moves, and the same handler serves
            // them because it searches every list, the library matches included.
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
            followed.NewProduct.HighlightMoved += OnHighlightMoved;
        }
    }

    // Keeps the highlighted row in sight in whichever list holds it.
    private void OnHighlightMoved(object? sender, TradeInPickRow row) => Dispatcher.UIThread.Post(() =>
    {
        // Only the first list whose items contain the row is scrolled; a row found in none of them
        // leaves every list where it is.
        foreach (var list in new ItemsControl[] { VariantList, ProductList, SellerList, LibraryMatchList })
        {
            // A list whose ItemsSource is not an IList, or is null, yields -1 and is skipped like
            // a list that lacks the row.
            int at = (list.ItemsSource as System.Collections.IList)?.IndexOf(row) ?? -1;
            if (at < 0)
            {
                continue;
            }
            list.ScrollIntoView(at);
            return;
        }
    }, DispatcherPriority.Loaded);

    /// <summary>
    /// Opening the dialog puts focus in the product field first.
    /// </summary>
    private void OnOpened(object? sender, EventArgs e) => OnFocusRequested(sender, "product");

    private void OnCodeCommitted(object? sender, RoutedEventArgs e)
    {
        TradeInModalViewModel? model = Model;
        if (model is null)
        {
            return;
        }
        // Marking the event handled keeps the commit from also reaching parent handlers; the check
        // runs at once, whether or not the dialog is open.
        e.Handled = true;
        // The check runs without awaiting; Observe takes the running task so the handler can
        // return at once.
        Observe(model.Panel.JudgeAsync());
    }

    private void OnCodeLeft(object? sender, RoutedEventArgs e)
    {
        TradeInModalViewModel? model = Model;
        // Leaving the code field only judges while the dialog is open, so losing focus as the
        // dialog closes starts no check.
        if (model?.IsOpen == true)
        {
            Observe(model.Panel.JudgeAsync());
        }
    }

    private void OnNoticeAction(object? sender, RoutedEventArgs e) => Model?.Panel.TakeNoticeAction();

    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Cancel();
    private void OnAccept(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.AcceptAsync());
        }
    }

    private void OnRowPressed(object? sender, PointerPressedEventArgs e)
    {
        // The row's Tag is bound to its own item, which is how a press finds the row that was
        // clicked.
        if (Model is { } model && (sender as Control)?.Tag is TradeInPickRow row)
        {
            model.Choose(row);
            // Only a press on a pickable row is marked handled; presses elsewhere keep routing.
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
        if (Model is { } model)
        {
            Observe(model.NewCustomer.SubmitAsync());
        }
    }

    private void OnNewProductCancel(object? sender, RoutedEventArgs e) => Model?.NewProduct.Close();
    private void OnNewProductAdd(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.NewProduct.SubmitAsync());
        }
    }

    private void OnUseLibraryMatch(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model && (sender as Control)?.Tag is TradeInPickRow row)
        {
            model.NewProduct.UseLibrary(row);
        }
    }
    /// <summary>
    /// Clearing the library choice goes straight to the new-product panel and needs no row.
    /// </summary>
    private void OnClearLibraryChoice(object? sender, RoutedEventArgs e) => Model?.NewProduct.ClearLibraryChoice();

    private void OnUseMatch(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model && (sender as Control)?.Tag is TradeInPickRow row)
        {
            model.NewProduct.Use(row);
        }
    }

    // A pickable row: either a match with its detail line, or the create row with its add icon, plus two chips.
    internal IDataTemplate PickRowTemplate => new FuncDataTemplate<TradeInPickRow>((_, _) => BuildPickRow());

    // A library match: title and detail, a brand chip, and its own "use" button.
    internal IDataTemplate LibraryMatchTemplate => new FuncDataTemplate<TradeInPickRow>((_, _) => BuildLibraryMatchRow());

    private Control BuildPickRow()
    {
        var row = new Border();
        row.Classes.Add("pick-row");
        row.BindClass("highlight", new Binding("IsHighlighted"), null);
        row.Bind(Control.TagProperty, new Binding());
        // Direct and bubbling presses both count, so a press on a child text or chip still chooses
        // the row.
        row.AddHandler(InputElement.PointerPressedEvent, OnRowPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 8 };
        row.Child = grid;

        var match = new StackPanel { Orientation = Orientation.Vertical, Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(match, 0);
        // The match panel and the create panel share column 0; IsMatch and IsCreate decide which
        // one shows.
        match.Bind(Visual.IsVisibleProperty, new Binding("IsMatch"));
        match.Children.Add(BuildRowTitle());
        TextBlock detail = BuildRowDetail();
        // The detail line always runs left to right, even when the surrounding flow direction is
        // reversed.
        detail.FlowDirection = FlowDirection.LeftToRight;
        match.Children.Add(detail);
        grid.Children.Add(match);

        var create = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(create, 0);
        // The create row spans all three columns, since it shows no chip or badge beside it when
        // only IsCreate is true.
        Grid.SetColumnSpan(create, 3);
        create.Bind(Visual.IsVisibleProperty, new Binding("IsCreate"));
        var icon = new SymbolIcon { Symbol = Symbol.Add };
        BindResource(icon, SymbolIcon.FontSizeProperty, "BrarivanIconInline");
        BindResource(icon, SymbolIcon.ForegroundProperty, "BrarivanBrandTextBrush");
        create.Children.Add(icon);
        TextBlock createTitle = BuildRowTitle();
        BindResource(createTitle, TextBlock.ForegroundProperty, "BrarivanBrandTextBrush");
        create.Children.Add(createTitle);
        grid.Children.Add(create);

        Border chip = BuildChip("Chip");
        Grid.SetColumn(chip, 1);
        chip.Bind(Visual.IsVisibleProperty, new Binding("HasChip"));
        grid.Children.Add(chip);

        Border badge = BuildChip("Badge");
        Grid.SetColumn(badge, 2);
        // Brand and warn are separate classes, so a row may carry both, either or neither.
        badge.BindClass("brand", new Binding("IsBadgeBrand"), null);
        badge.BindClass("warn", new Binding("IsBadgeWarning"), null);
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
        grid.Children.Add(badge);

        return row;
    }

    private Control BuildLibraryMatchRow()
    {
        // Library rows take only a bottom border, which draws a separator between stacked matches.
        var row = new Border { BorderThickness = new Avalonia.Thickness(0, 0, 0, 1) };
        row.Classes.Add("pick-row");
        row.BindClass("highlight", new Binding("IsHighlighted"), null);
        BindResource(row, Border.BorderBrushProperty, "BorderSubtleBrush");

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 10 };
        row.Child = grid;

        var text = new StackPanel { Orientation = Orientation.Vertical, Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 0);
        text.Children.Add(BuildRowTitle());
        TextBlock detail = BuildRowDetail();
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(detail);
        grid.Children.Add(text);

        Border chip = BuildChip("Chip");
        Grid.SetColumn(chip, 1);
        chip.Classes.Add("brand");
        chip.Bind(Visual.IsVisibleProperty, new Binding("HasChip"));
        grid.Children.Add(chip);

        var use = new Button();
        Grid.SetColumn(use, 2);
        use.Classes.Add("secondary");
        use.Classes.Add("compact");
        // The button's Tag carries the row for OnUseLibraryMatch; the row itself has no press
        // handler, so only the button picks a library match.
        use.Bind(Control.TagProperty, new Binding());
        use.AddHandler(Button.ClickEvent, OnUseLibraryMatch, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        use.Bind(ContentControl.ContentProperty, new Binding("ActionText"));
        grid.Children.Add(use);

        return row;
    }

    private static TextBlock BuildRowTitle()
    {
        var title = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        BindResource(title, TextBlock.FontSizeProperty, "BrarivanFontBodyLarge");
        return title;
    }

    private static TextBlock BuildRowDetail()
    {
        var detail = new TextBlock();
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
        BindResource(detail, TextBlock.FontSizeProperty, "BrarivanFontCaption");
        BindResource(detail, TextBlock.ForegroundProperty, "BrarivanText3Brush");
        return detail;
    }

    private static Border BuildChip(string textPath)
    {
        var chip = new Border { VerticalAlignment = VerticalAlignment.Center };
        chip.Classes.Add("chip");
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        chip.Child = text;
        return chip;
    }

    /// <summary>
    /// Binding to the resource observable rather than reading it once lets the value follow later
    /// resource or theme changes.
    /// </summary>
    private static void BindResource(Control target, Avalonia.AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}

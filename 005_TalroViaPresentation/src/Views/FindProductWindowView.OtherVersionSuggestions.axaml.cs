using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Code-behind for the find-product picker's content. The keyboard rules live here rather
/// than in a binding, because they are about which element owns native focus: Down/Up from
/// the search box move it into the results list, and Enter/Escape anywhere in the picker
/// settle it.
/// </summary>
public sealed partial class FindProductWindowView : UserControl
{
    /// <summary>
    /// The picker's keyboard rules run through OnKeyDown, which decides which element owns focus.
    /// </summary>
    public FindProductWindowView() => InitializeComponent();

    /// <summary>The template for one row of the results list.</summary>
    public IDataTemplate SuggestionTemplate => new FuncDataTemplate<object>((_, _) => BuildSuggestionRow());

    /// <summary>
    /// Escape always cancels. Enter confirms only while the suggestions are closed, so an open list
    /// keeps Enter for itself.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not FindProductWindowViewModel vm)
        {
            return;
        }

        // Each case returns, so a Down or Up pressed in the search box only moves focus into the
        // list. The row highlight moves on the next press.
        switch (e.Key)
        {
            case Key.Escape:
                vm.Cancel();
                e.Handled = true;
                return;
            case Key.Enter when !vm.Suggestions.IsOpen:
                vm.Confirm();
                e.Handled = true;
                return;
            // Down and Up both land on the list. The list's own handling below then picks the row.
            case Key.Down when SearchBox.IsFocused:
                SuggestionsList.Focus(NavigationMethod.Directional);
                e.Handled = true;
                return;
            case Key.Up when SearchBox.IsFocused:
                SuggestionsList.Focus(NavigationMethod.Directional);
                e.Handled = true;
                return;
        }

        // While the list owns focus, arrows move its highlighted row.
        if (SuggestionsList.IsFocused && SuggestionsList is SelectingItemsControl selecting)
        {
            switch (e.Key)
            {
                case Key.Down:
                    // The highlight is clamped to the last row, so holding Down stops at the end.
                    // On an empty list this gives -1, which means no selection.
                    selecting.SelectedIndex = Math.Min(selecting.SelectedIndex + 1, selecting.ItemCount - 1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    // The highlight is clamped to the first row and never wraps to the bottom.
                    selecting.SelectedIndex = Math.Max(selecting.SelectedIndex - 1, 0);
                    e.Handled = true;
                    break;
            }
        }
    }

    /// <summary>An area button carried the chosen product: take it and close.</summary>
    private void OnSuggestionChosen(object? sender, RoutedEventArgs e)
    {
        // The row button's Tag is bound to the row's Product, so an empty Tag or a missing view
        // model does nothing.
        if (sender is Button button && button.Tag is { } product && DataContext is FindProductWindowViewModel vm)
        {
            vm.Choose(product);
        }
    }

    /// <summary>
    /// One result row: a button carrying its product in <c>Tag</c>, with the row's texts on
    /// the left and its figure on the right.
    /// </summary>
    private Button BuildSuggestionRow()
    {
        // Code, Name and Detail sit side by side. Only Name is bold.
        var texts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        texts.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("Code") });
        texts.Children.Add(new TextBlock { FontWeight = FontWeight.Bold, [!TextBlock.TextProperty] = new Binding("Name") });
        texts.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("Detail") });

        var figure = new TextBlock { [!TextBlock.TextProperty] = new Binding("Price") };
        Grid.SetColumn(figure, 1);
        figure.Classes.Add("hint");
        figure.Classes.Add("num");

        // The "*" column gives the texts the spare width, and the Auto column keeps the price at
        // its own width on the right.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(texts);
        grid.Children.Add(figure);

        // The button stretches with its content, so the whole row width is clickable.
        var button = new Button
        {
            [!Control.TagProperty] = new Binding("Product"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 4, 0, 4),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = grid,
        };
        button.Classes.Add("secondary");
        button.Click += OnSuggestionChosen;
        return button;
    }
}

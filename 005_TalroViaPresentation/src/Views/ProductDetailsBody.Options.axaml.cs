/*
 * Builds one cell of a product-options grid in code and handles clicks on its button. Each cell
 * binds to its data context: a header (bold label plus an optional hint) and an option button
 * share one Panel, and the IsHeader and IsOption flags decide which of them shows. A click on the
 * button goes to OnOptionChosen, which passes the button's Tag to _state.ChooseVariant.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Application.Security;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.Views;

public sealed partial class ProductDetailsBody : UserControl
{
    private void OnOptionChosen(object? sender, RoutedEventArgs e)
    {
        // Clicks are ignored unless they come from a Button whose Tag, bound to the cell's data
        // context, is a string.
        if (sender is not Button b || b.Tag is not string v) return;
        // Closes the button's context menu, if one is attached, before the choice is passed on.
        b.ContextMenu?.Close();
        _state.ChooseVariant(v);
    }

    private Control BuildOptionCell()
    {
        // Only the right and bottom edges are drawn, so neighbouring cells share single grid lines
        // instead of doubled ones.
        var cell = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 1),
            Padding = new Thickness(4, 6, 4, 6),
            MinHeight = 40
        };
        cell.Classes.Add("grid-cell");
        cell.BindClass("current", new Binding("IsCurrent"), null);
        // Binding to the resource observable keeps the border brush in step whenever that resource
        // changes.
        cell.Bind(Border.BorderBrushProperty, cell.GetResourceObservable("BorderSubtleBrush"));

        // The header and the button overlap in this Panel, and their visibility bindings decide
        // which one shows.
        var panel = new Panel();
        cell.Child = panel;

        var header = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Bind(Visual.IsVisibleProperty, new Binding("IsHeader"));
        panel.Children.Add(header);

        var title = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        header.Children.Add(title);

        var hint = new TextBlock { TextAlignment = TextAlignment.Center };
        hint.Classes.Add("hint");
        hint.Classes.Add("num");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        // When HasHint is false, the hint line is hidden and only the title remains.
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
        header.Children.Add(hint);

        var option = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        option.Classes.Add("quiet");
        option.Classes.Add("compact");
        // A Binding with no path sets Tag to the whole data context, which OnOptionChosen then
        // reads.
        option.Bind(Control.TagProperty, new Binding());
        option.AddHandler(Button.ClickEvent, OnOptionChosen, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        option.Bind(Visual.IsVisibleProperty, new Binding("IsOption"));
        // The button's content is a TextBlock, so the label is also set as the accessible name.
        option.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        panel.Children.Add(option);

        var optionText = new TextBlock { FontWeight = FontWeight.SemiBold };
        optionText.Classes.Add("num");
        optionText.Bind(TextBlock.TextProperty, new Binding("Label"));
        option.Content = optionText;

        return cell;
    }
}

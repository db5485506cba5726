/*
 * Builds three small control trees for the sales view in code: a toolbar button with a title and
 * keycap shortcut, a two-column row of label and amount, and a centered grand-total block. Each
 * tree binds its text, classes and enabled state by property name against whatever DataContext it
 * inherits, so one builder serves any item that exposes those names. The builders share no state,
 * and each call returns a new tree.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Sales;

public sealed partial class SalesView : UserControl, IPageViewLifecycle
{
    private Button BuildToolbarButton()
    {
        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // Font size comes from a resource observable rather than a fixed value, so the title
        // follows the resource when it is redefined, for example on a theme change.
        title.Bind(TextBlock.FontSizeProperty, title.GetResourceObservable("BrarivanFontBody"));

        var shortcut = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
        };
        shortcut.Bind(TextBlock.TextProperty, new Binding("Shortcut"));
        shortcut.Bind(TextBlock.ForegroundProperty, shortcut.GetResourceObservable("BrarivanText3Brush"));

        // Wrapping the shortcut text in a Border with the keycap class lets styles draw it as a
        // key cap, apart from the title.
        var keycap = new Border
        {
            Classes = { "keycap" },
            Child = shortcut,
        };

        var button = new Button
        {
            Classes = { "action" },
            MinHeight = 38,
            Padding = new Thickness(11, 0),
            Content = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { title, keycap },
            },
        };
        // Adds the danger-ghost class while IsDanger is true and removes it when it is false; the
        // null argument passes no anchor for the subscription.
        button.BindClass("danger-ghost", new Binding("IsDanger"), null);
        button.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
        // Every button built here sends its clicks to this one handler, so the handler has to tell
        // commands apart by the sender or its DataContext.
        button.Click += OnToolbarCommand;
        button.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));
        return button;
    }

    private static Grid BuildLadderRow()
    {
        // The Auto first column sizes to the label, and the star column takes the remaining width,
        // so the right-aligned amount sits against the row's far edge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 16,
            Margin = new Thickness(0, 6),
        };
        var caption = new TextBlock
        {
            Classes = { "ladder-label" },
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        caption.Bind(TextBlock.TextProperty, new Binding("Label"));
        Grid.SetColumn(caption, 0);
        grid.Children.Add(caption);

        var amount = new TextBlock
        {
            Classes = { "ladder-amount" },
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.NoWrap,
        };
        // The discount class follows IsDiscount, so styles can mark discount lines differently
        // from ordinary amounts.
        amount.BindClass("discount", new Binding("IsDiscount"), null);
        amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));

        var ladder = new FitFigure
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Child = amount,
        };
        Grid.SetColumn(ladder, 1);
        grid.Children.Add(ladder);

        return grid;
    }

    private static StackPanel BuildGrandTotal()
    {
        var label = new TextBlock
        {
            Classes = { "ladder-label" },
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        // The currency affix and the plain amount sit side by side and are both bottom-aligned, so
        // they rest on the same bottom edge even when styles give them different sizes.
        var currency = new TextBlock
        {
            Classes = { "grand-currency" },
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
        };
        currency.Bind(TextBlock.TextProperty, new Binding("CurrencyAffix"));

        // ClipToBounds is off on this text and on its inner panel, so glyphs that overhang the
        // layout box stay visible instead of being cut.
        var rendered = new TextBlock
        {
            Classes = { "ladder-amount" },
            ClipToBounds = false,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
            TextWrapping = TextWrapping.NoWrap,
        };
        rendered.Bind(TextBlock.TextProperty, new Binding("AmountPlainText"));

        var panel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Vertical,
            Spacing = 2,
            Children = {
                label,
                new FitFigure
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 9,
                        ClipToBounds = false,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        Children = { currency, rendered },
                    },
                },
            },
        };
        // The dominant class follows IsDominant, so styles can emphasize this grand-total block
        // over the others.
        panel.BindClass("dominant", new Binding("IsDominant"), null);
        return panel;
    }
}

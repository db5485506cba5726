/*
 * Builds the dashboard's best-seller and attention rows in code. Each row is a stretched button
 * whose texts come from bindings resolved by name against the row's DataContext. Its Click goes to
 * OnRowClicked, which picks the action by that DataContext's type. Figure makes one fixed-width,
 * right-aligned number whose "strong" class follows a second bound flag. Trend draws the row's
 * values once, when the row is built, so later changes to the values do not redraw the line.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>The dashboard's row builders: a best seller of the leaderboard, and a thing that wants attention.</summary>
public sealed partial class ProductsDashboardView
{
    /// <summary>
    /// A best seller: its name (and incomplete tag), then units, sales, margin (hidden with its heading) and a trend
    /// line, in the widths the headings use. The whole row is a button that opens the product.
    /// </summary>
    private Control BuildLeaderRow(BestSellerRow? row)
    {
        // The ellipsis keeps a long name from pushing the figures column out of its Auto width.
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var tag = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        tag.Classes.Add("hint");
        tag.Bind(TextBlock.TextProperty, new Binding("IncompleteTag"));
        // The tag collapses unless IsIncomplete is true, so complete products show the name alone.
        tag.Bind(IsVisibleProperty, new Binding("IsIncomplete"));
        var words = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { name, tag } };

        // The row's own DataContext is the item, so this binding reads ShowsProfit from the
        // nearest UserControl ancestor's DataContext, which shows or hides the margin figure on
        // every row at once.
        var margin = Figure("Profit", "ProfitTop", 108);
        margin.Bind(IsVisibleProperty, new Binding("DataContext.ShowsProfit")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        var figures = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { Figure("Units", "UnitsTop", 104), Figure("Sales", "SalesTop", 116), margin, Trend(row, 128) },
        };
        Grid.SetColumn(figures, 1);

        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(20, 8),
            Content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12, Children = { words, figures } },
        };
        button.Classes.Add("dashboard-row");
        button.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Binding("AutomationName"));
        // One handler serves both row kinds, so the two builders must keep setting the row object
        // as the button's DataContext.
        button.Click += OnRowClicked;
        return button;
    }

    /// <summary>Something to look at: its label and line, and its count (in the warning tone when it warns).</summary>
    private Control BuildAttentionRow(AttentionRow? row)
    {
        var label = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        var line = new TextBlock { TextWrapping = TextWrapping.Wrap };
        line.Classes.Add("hint");
        line.Bind(TextBlock.TextProperty, new Binding("Line"));
        var count = new TextBlock { FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        count.Bind(TextBlock.TextProperty, new Binding("Count"));
        // The count carries the "warning" class only while IsWarning is true.
        count.BindClass("warning", new Binding("IsWarning"), null!);
        Grid.SetColumn(count, 1);
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 8),
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 12,
                Children = { new StackPanel { Spacing = 2, Children = { label, line } }, count },
            },
        };
        button.Classes.Add("dashboard-row");
        button.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Binding("AutomationName"));
        button.Click += OnRowClicked;
        return button;
    }

    private static TextBlock Figure(string path, string topPath, double width)
    {
        var figure = new TextBlock { Width = width, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        figure.Classes.Add("tabular");
        figure.Bind(TextBlock.TextProperty, new Binding(path));
        // The "strong" class follows the flag named by topPath, for example UnitsTop for the units
        // figure.
        figure.BindClass("strong", new Binding(topPath), null!);
        return figure;
    }

    /// <summary>The row's trend as a small line, scaled to its own highest and lowest points.</summary>
    private static Control Trend(BestSellerRow? row, double width)
    {
        const double height = 22;
        // A null row or a null Trend becomes an empty list, which leaves a blank polyline.
        var values = row?.Trend ?? [];
        var line = new Polyline { StrokeThickness = 1.5, Width = width, Height = height, VerticalAlignment = VerticalAlignment.Center };
        // The stroke tracks the resource, so a theme change recolours lines that are already
        // drawn.
        line.Bind(Shape.StrokeProperty, line.GetResourceObservable("BrarivanBrandBrush"));
        // A single value cannot make a line, and it would make the step divide by zero.
        if (values.Count > 1)
        {
            var high = values.Max();
            var low = values.Min();
            // A flat series has a span of zero, so 1 is used and every point sits on the bottom
            // row, y = 21.
            var span = high - low <= 0 ? 1 : high - low;
            // With width 128 and 5 values, the step is 126 / 4 = 31.5, so x runs from 1 to 127.
            // The lowest value maps to y = 21 and the highest to y = 1, because screen y grows
            // downward.
            var step = (width - 2) / (values.Count - 1);
            line.Points = [.. values.Select((value, index) => new Point(1 + index * step, height - 1 - (value - low) / span * (height - 2)))];
        }

        return line;
    }
}

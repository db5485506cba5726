using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>The statements' cards, rows, tiles and bars, built for the records of <see cref="MoneyStatementCard"/> and its kin.</summary>
public sealed partial class MoneyStatementsPageView
{
    private const double FigureWidth = 116;

    /// <summary>A statement card: its title and caption, the column headings when it has them, its rows, and its note.</summary>
    private Control BuildStatementCard()
    {
        var card = new TitledCard { Padding = new Thickness(0) };
        card.Bind(TitledCard.TitleProperty, new Binding("Title"));
        card.Bind(TitledCard.CaptionProperty, new Binding("Caption"));

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"), Margin = new Thickness(16, 8) };
        header.Bind(IsVisibleProperty, new Binding("HasHeaders"));
        header.Children.Add(Heading("Header1", null, 0));
        header.Children.Add(Heading("Header2", "HasHeader2", 1));
        header.Children.Add(Heading("Header3", "HasHeader3", 2));
        header.Children.Add(Heading("Header4", "HasHeader4", 3));

        var empty = new TextBlock { Margin = new Thickness(16, 12), TextWrapping = TextWrapping.Wrap };
        empty.Classes.Add("hint");
        empty.Bind(TextBlock.TextProperty, new Binding("DataContext.EmptySectionText")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        empty.Bind(IsVisibleProperty, new Binding("IsEmpty"));

        var rows = new ItemsControl { ItemTemplate = new FuncDataTemplate<MoneyStatementRow>((_, _) => BuildStatementRow()) };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));

        var note = new InlineNotice { Tone = InlineNoticeTone.Neutral, Margin = new Thickness(12) };
        note.Bind(InlineNotice.TextProperty, new Binding("Note"));
        note.Bind(IsVisibleProperty, new Binding("HasNote"));

        card.Content = new StackPanel { Children = { header, empty, rows, note } };
        return card;
    }

    /// <summary>
    /// One statement line: its label (indented under its parent, bold for a total, a band for a heading), its
    /// detail, and up to three figures. A line that can be drilled is a button that opens its entries.
    /// </summary>
    private Control BuildStatementRow()
    {
        var label = new TextBlock { TextWrapping = TextWrapping.Wrap };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.BindClass("strong", new Binding("IsEmphasised"), null!);
        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detail.Classes.Add("hint");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Bind(IsVisibleProperty, new Binding("HasDetail"));
        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { label, detail } };
        words.BindClass("child", new Binding("IsChild"), null!);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            Margin = new Thickness(16, 6),
            Children =
            {
                words,
                Figure("Amount", "HasAmount", 1),
                Figure("Amount2", "HasAmount2", 2),
                Figure("Amount3", "HasAmount3", 3),
            },
        };

        var band = new Border { Child = grid };
        band.BindClass("band", new Binding("IsHeading"), null!);
        band.BindClass("rule-top", new Binding("IsTotal"), null!);

        var row = new Button { Content = band, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        row.Classes.Add("stmt-row");
        row.Bind(IsEnabledProperty, new Binding("CanDrill"));
        row.Click += OnRowClicked;
        return row;
    }

    /// <summary>A summary card of the demo mode: its one line of text.</summary>
    private static Control BuildDemoCard()
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding());
        var card = new Border { Child = text, Margin = new Thickness(0, 0, 0, 8) };
        card.Classes.Add("card");
        return card;
    }

    /// <summary>The summary tiles share one row.</summary>
    private static Panel BuildTilesPanel() => new UniformGrid { Rows = 1, ColumnSpacing = 16 };

    private static Control BuildStatementTile()
    {
        var tile = new StatTile();
        tile.Bind(StatTile.LabelProperty, new Binding("Label"));
        tile.Bind(StatTile.TextProperty, new Binding("Text"));
        tile.Bind(StatTile.ToneProperty, new Binding("Tone"));
        return tile;
    }

    /// <summary>The position's checks stack under the balance date.</summary>
    private static Panel BuildBarsPanel() => new StackPanel { Spacing = 6 };

    /// <summary>One check of the position as a bar: green when the books agree, red when they do not.</summary>
    private static Control BuildPositionBar()
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        var bar = new Border { Width = 6, CornerRadius = new CornerRadius(3) };
        bar.BindClass("agrees", new Binding("Agrees"), null!);
        bar.Bind(Border.BackgroundProperty, new Binding("Agrees")
        {
            Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, IBrush>(agrees => agrees ? Brushes.SeaGreen : Brushes.Firebrick),
        });
        Grid.SetColumn(text, 1);
        return new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10, Children = { bar, text } };
    }

    /// <summary>One tie of the position: a tick or a cross and what it checked.</summary>
    private static Control BuildPositionTie()
    {
        var mark = new TextBlock { FontWeight = FontWeight.Bold };
        mark.Bind(TextBlock.TextProperty, new Binding("Agrees")
        {
            Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, string>(agrees => agrees ? "✓" : "✕"),
        });
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { mark, text } };
    }

    /// <summary>One entry behind a drilled line: when, what, and the amount.</summary>
    private static Control BuildDrillRow()
    {
        var when = new TextBlock { Width = 110, VerticalAlignment = VerticalAlignment.Center };
        when.Classes.Add("hint");
        when.Bind(TextBlock.TextProperty, new Binding("When"));
        var what = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        what.Bind(TextBlock.TextProperty, new Binding("What"));
        Grid.SetColumn(what, 1);
        var amount = new TextBlock { MinWidth = 90 };
        amount.Classes.Add("figure");
        amount.Bind(TextBlock.TextProperty, new Binding("Amount"));
        Grid.SetColumn(amount, 2);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10,
            Margin = new Thickness(12, 6),
            Children = { when, what, amount },
        };
    }

    private static TextBlock Heading(string path, string? visiblePath, int column)
    {
        var heading = new TextBlock { Width = column == 0 ? double.NaN : FigureWidth, TextAlignment = column == 0 ? TextAlignment.Left : TextAlignment.Right };
        heading.Classes.Add("hint");
        heading.Classes.Add("strong");
        heading.Bind(TextBlock.TextProperty, new Binding(path));
        if (visiblePath is not null)
        {
            heading.Bind(IsVisibleProperty, new Binding(visiblePath));
        }

        Grid.SetColumn(heading, column);
        return heading;
    }

    private static TextBlock Figure(string path, string visiblePath, int column)
    {
        var figure = new TextBlock { Width = FigureWidth };
        figure.Classes.Add("figure");
        figure.Bind(TextBlock.TextProperty, new Binding(path));
        figure.Bind(IsVisibleProperty, new Binding(visiblePath));
        figure.BindClass("strong", new Binding("IsEmphasised"), null!);
        Grid.SetColumn(figure, column);
        return figure;
    }
}

/*
 * Builds the money statements page's Avalonia templates in code. Panel templates set how item
 * lists are laid out, and data templates turn each item into a control whose properties are bound
 * to that item by name. Each template call creates new controls, so no control is shared between
 * items.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class MoneyStatementsPageView : UserControl
{
    public MoneyStatementsPageView() => InitializeComponent();

    public static readonly IDataTemplate DangerNoticeTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var notice = new InlineNotice
        {
            Tone = InlineNoticeTone.Danger,
            Margin = new Thickness(0, 0, 0, 8),
        };
        // A Binding with no path binds to the whole data context, so each item here must be the
        // message text itself, unlike the warning template, which reads a Text property.
        notice.Bind(InlineNotice.TextProperty, new Binding());
        return notice;
    });

    /// <summary>
    /// A single row puts every tile side by side at equal width: four tiles each get a quarter.
    /// </summary>
    public static readonly ITemplate<Panel?> StatTilesPanelTemplate = new FuncTemplate<Panel?>(() => new UniformGrid
    {
        Rows = 1,
        ColumnSpacing = 16,
    });

    public static readonly IDataTemplate StatTileTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var tile = new StatTile();
        // Bindings by name are resolved against the item at run time, so the item type is not
        // checked when compiling.
        tile.Bind(StatTile.LabelProperty, new Binding("Label"));
        tile.Bind(StatTile.TextProperty, new Binding("Value"));
        tile.Bind(StatTile.ToneProperty, new Binding("Tone"));
        return tile;
    });

    public static readonly ITemplate<Panel?> PillsPanelTemplate = new FuncTemplate<Panel?>(() => new WrapPanel
    {
        Orientation = Orientation.Horizontal,
    });

    public static readonly IDataTemplate PillTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        // Every pill gets the positive tone, and no item can change it.
        var pill = new StatusPill
        {
            Tone = StatusTone.Positive,
            Margin = new Thickness(0, 0, 8, 8),
        };
        pill.Bind(StatusPill.TextProperty, new Binding("Text"));
        return pill;
    });

    public static readonly IDataTemplate WarningNoticeTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var notice = new InlineNotice
        {
            Tone = InlineNoticeTone.Warning,
            Margin = new Thickness(0, 0, 0, 8),
        };
        notice.Bind(InlineNotice.TextProperty, new Binding("Text"));
        return notice;
    });

    public static readonly IDataTemplate StatementLineTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        // The fixed 150 width keeps stamps aligned from row to row even though their column is
        // Auto. Longer stamps wrap instead of widening the column.
        var stamp = new StampText
        {
            Width = 150,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        stamp.Classes.Add("hint");
        stamp.Bind(StampText.StampProperty, new Binding("Stamp"));

        var description = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Column 0 is the default, so only the description and the amount need a column set.
        Grid.SetColumn(description, 1);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));

        var amount = new TextBlock
        {
            MinWidth = 96,
            TextWrapping = TextWrapping.NoWrap,
        };
        amount.Classes.Add("figure");
        Grid.SetColumn(amount, 2);
        amount.Bind(TextBlock.TextProperty, new Binding("Amount"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12,
        };
        grid.Children.Add(stamp);
        grid.Children.Add(description);
        grid.Children.Add(amount);

        var border = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 8, 0, 8),
            Child = grid,
        };
        // Taking the brush from a resource observable makes it follow resource changes. The
        // top-only border draws a separator above each line.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderSubtleBrush"));
        return border;
    });
}

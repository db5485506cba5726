using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Keyboard;

public sealed partial class ShortcutGuideView : UserControl
{
    public ShortcutGuideView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private IDataTemplate CreateKeyCapTemplate()
    {
        return new FuncDataTemplate<ShortcutGuideKeyCap>((keyCap, _) => BuildKeyCap(keyCap));
    }

    private IDataTemplate CreateEntryTemplate()
    {
        // The entry item is ignored here; every row binds by path to its DataContext, which the
        // items host sets to the entry, so one builder serves all rows.
        return new FuncDataTemplate<ShortcutGuideEntryViewModel>((_, _) => BuildEntryRow());
    }

    private IDataTemplate CreateBlockTemplate()
    {
        return new FuncDataTemplate<ShortcutGuideBlock>((block, _) => BuildBlock(block));
    }

    private Control BuildEntryRow()
    {
        var keys = new ItemsControl
        {
            ItemTemplate = this.FindResource("KeyCapTemplate") as IDataTemplate,
            FlowDirection = FlowDirection.LeftToRight,
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = CreateKeyCapItemsPanel()
        };
        Grid.SetColumn(keys, 0);
        keys.Bind(ItemsControl.ItemsSourceProperty, new Binding("Keys"));
        // The key caps are separate visuals, so screen readers get one spoken label for the whole
        // combination.
        keys.Bind(AutomationProperties.NameProperty, new Binding("KeysLabel"));

        var prefix = new Run();
        prefix.Bind(Run.TextProperty, new Binding("DescriptionPrefix"));

        var highlight = new Run { FontWeight = FontWeight.Bold };
        highlight.Bind(Run.TextProperty, new Binding("DescriptionHighlight"));
        // Binding to the resource observable rather than reading the brush once lets the highlight
        // follow theme or resource changes after the row is built.
        highlight.Bind(TextElement.ForegroundProperty, highlight.GetResourceObservable("BrarivanBrandTextBrush"));

        var suffix = new Run();
        suffix.Bind(Run.TextProperty, new Binding("DescriptionSuffix"));

        var description = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(description, 1);
        description.Bind(TextBlock.FontSizeProperty, description.GetResourceObservable("BrarivanFontBodyLarge"));
        // Gives one accessible name instead of three separate runs.
        description.Bind(AutomationProperties.NameProperty, new Binding("Description"));
        description.Inlines!.Add(prefix);
        description.Inlines.Add(highlight);
        description.Inlines.Add(suffix);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(148, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            ColumnSpacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(keys);
        grid.Children.Add(description);

        // A fixed row height with only a bottom border makes the border act as the divider between
        // rows.
        var border = new Border
        {
            Height = 44,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid
        };
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BrarivanSurface3Brush"));
        return border;
    }
}

/*
 * Builds, in code, the data templates for the shortcut guide: a block template renders a group
 * heading over a list of entry rows, each row shows its keycaps beside its name, and a keycap
 * template draws one key. The block and row builders look up the "EntryTemplate" and
 * "KeyCapTemplate" resources by key, so those templates must be reachable from this control before
 * any block or row is built. The `as` cast leaves ItemTemplate null when a lookup does not yield
 * an IDataTemplate. Keycaps and blocks copy their item's values once at build time, while entry
 * rows bind to their DataContext and follow later changes.
 */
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
    /// <summary>
    /// Each keycap is built straight from its item, so its text and weight are fixed when the cap
    /// is created rather than bound.
    /// </summary>
    private IDataTemplate CreateKeyCapTemplate()
    {
        return new FuncDataTemplate<ShortcutGuideKeyCap>((keyCap, _) => BuildKeyCap(keyCap));
    }

    private IDataTemplate CreateEntryTemplate()
    {
        // The entry template ignores its item; the row it builds reads everything through bindings
        // resolved against the DataContext the hosting ItemsControl gives each generated row.
        return new FuncDataTemplate<ShortcutGuideEntryViewModel>((_, _) => BuildEntryRow());
    }

    private IDataTemplate CreateBlockTemplate()
    {
        return new FuncDataTemplate<ShortcutGuideBlock>((block, _) => BuildBlock(block));
    }

    private Control BuildEntryRow()
    {
        // LeftToRight keeps the keycaps in typing order even when the view itself flows right to
        // left.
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
        // Screen readers get the whole Keystroke string for the key list instead of each cap on
        // its own.
        keys.Bind(AutomationProperties.NameProperty, new Binding("Keystroke"));

        // The name is split into three runs, shown in the order prefix, highlight, suffix, so that
        // only the NameMatch part is bold and brand-coloured.
        var prefix = new Run();
        prefix.Bind(Run.TextProperty, new Binding("NameBefore"));

        var highlight = new Run { FontWeight = FontWeight.Bold };
        highlight.Bind(Run.TextProperty, new Binding("NameMatch"));
        // Binding to the resource observable keeps the brush current when the resource changes, as
        // with a theme switch; the same holds for the other resource bindings here.
        highlight.Bind(TextElement.ForegroundProperty, highlight.GetResourceObservable("BrarivanBrandTextBrush"));

        var suffix = new Run();
        suffix.Bind(Run.TextProperty, new Binding("NameAfter"));

        var description = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(description, 1);
        description.Bind(TextBlock.FontSizeProperty, description.GetResourceObservable("BrarivanFontBodyLarge"));
        // The accessible name is the whole Name, not the three separate runs.
        description.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        description.Inlines!.Add(prefix);
        description.Inlines.Add(highlight);
        description.Inlines.Add(suffix);

        // The fixed 200-pixel key column keeps descriptions aligned across rows, and the star
        // column gives the description the rest of the width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(200, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            ColumnSpacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(keys);
        grid.Children.Add(description);

        // The fixed 44-pixel height and 1-pixel bottom border draw a separator line under every
        // row.
        var border = new Border
        {
            Height = 44,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid
        };
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BrarivanSurface3Brush"));
        return border;
    }

    private static ITemplate<Panel?> CreateKeyCapItemsPanel() =>
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 });

    /// <summary>One keycap: the chord's key in bold, a modifier plain.</summary>
    private static Control BuildKeyCap(ShortcutGuideKeyCap keyCap)
    {
        var text = new TextBlock
        {
            Text = keyCap.Text,
            FontWeight = keyCap.IsKey ? FontWeight.Bold : FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center
        };
        var cap = new Border
        {
            Padding = new Thickness(6, 2),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Child = text
        };
        cap.Bind(Border.BorderBrushProperty, cap.GetResourceObservable("BrarivanBorderBrush"));
        return cap;
    }

    /// <summary>One group's block: its heading with icon and count, when shown, over its rows.</summary>
    private Control BuildBlock(ShortcutGuideBlock block)
    {
        // The heading is always built and only hidden when ShowsHeading is false.
        var heading = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 4),
            IsVisible = block.ShowsHeading
        };
        heading.Children.Add(new FluentIcons.Avalonia.SymbolIcon { Symbol = block.Icon, VerticalAlignment = VerticalAlignment.Center });
        heading.Children.Add(new TextBlock { Text = block.Heading, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        // The count is formatted with the current culture.
        heading.Children.Add(new TextBlock { Text = block.Count.ToString(System.Globalization.CultureInfo.CurrentCulture), Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center });

        var rows = new ItemsControl
        {
            ItemsSource = block.Entries,
            ItemTemplate = this.FindResource("EntryTemplate") as IDataTemplate,
            Focusable = false
        };
        return new StackPanel { Children = { heading, rows } };
    }
}

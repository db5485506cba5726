/*
 * Builds, in code, the control trees for the trade-in modal's pick rows. Each template property
 * returns a new template, and that template builds a fresh tree for each TradeInPickRow item.
 * Every text, visibility and style-class binding reads a property of that item, the row's data
 * context. Shared helpers build the title, detail line and chips, and they pull sizes and brushes
 * from theme resources by key. Row presses go to OnRowPressed and "use" clicks go to
 * OnUseLibraryMatch, and each element that raises them has its Tag bound to the row item.
 */
using Avalonia;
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

public sealed partial class TradeInModalView : UserControl
{

    // A pickable row: either a match with its detail line, or the create row with its add icon, plus two chips.
    internal IDataTemplate PickRowTemplate => new FuncDataTemplate<TradeInPickRow>((_, _) => BuildPickRow());

    // A library match: title and detail, a brand chip, and its own "use" button.
    internal IDataTemplate LibraryMatchTemplate => new FuncDataTemplate<TradeInPickRow>((_, _) => BuildLibraryMatchRow());

    private Control BuildPickRow()
    {
        var row = new Border();
        row.Classes.Add("pick-row");
        // The highlight style class follows IsHighlighted on the item, so highlight state lives in
        // the view model rather than in this control.
        row.BindClass("highlight", new Binding("IsHighlighted"), null);
        // An empty Binding binds Tag to the whole data context, so the pressed element carries its
        // row item with it.
        row.Bind(Control.TagProperty, new Binding());
        // Including Bubble also catches presses that start on the title, chips or icon inside the
        // row, not only on the border itself.
        row.AddHandler(InputElement.PointerPressedEvent, OnRowPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Column 0 takes the remaining width for the text, and the two Auto columns size to the
        // chip and the badge.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 8 };
        row.Child = grid;

        var match = new StackPanel { Orientation = Orientation.Vertical, Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(match, 0);
        // The match panel and the create panel share column 0, and IsMatch and IsCreate decide
        // which one is visible.
        match.Bind(Visual.IsVisibleProperty, new Binding("IsMatch"));
        match.Children.Add(BuildRowTitle());
        TextBlock detail = BuildRowDetail();
        // The detail line stays left-to-right even when the surrounding layout flows
        // right-to-left.
        detail.FlowDirection = FlowDirection.LeftToRight;
        match.Children.Add(detail);
        grid.Children.Add(match);

        var create = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(create, 0);
        // The create row spans all three columns so its title can use the full width.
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

        // The badge is a second chip bound to "Badge", and two flags on the item switch its brand
        // and warn style classes independently.
        Border badge = BuildChip("Badge");
        Grid.SetColumn(badge, 2);
        badge.BindClass("brand", new Binding("IsBadgeBrand"), null);
        badge.BindClass("warn", new Binding("IsBadgeWarning"), null);
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
        grid.Children.Add(badge);

        return row;
    }

    private Control BuildLibraryMatchRow()
    {
        // A bottom-only border draws a divider between stacked library matches.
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
        // Long detail text is cut with an ellipsis here, a setting the pick row does not add.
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
        // The button's Tag is the row item, so the click carries which match to use.
        use.Bind(Control.TagProperty, new Binding());
        // Handling Bubble as well means clicks raised from inside the button's content are also
        // delivered.
        use.AddHandler(Button.ClickEvent, OnUseLibraryMatch, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        use.Bind(ContentControl.ContentProperty, new Binding("ActionText"));
        grid.Children.Add(use);

        return row;
    }

    private static TextBlock BuildRowTitle()
    {
        // Titles are semibold and end in an ellipsis when they are too long for their column.
        var title = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        BindResource(title, TextBlock.FontSizeProperty, "BrarivanFontBodyLarge");
        return title;
    }

    private static TextBlock BuildRowDetail()
    {
        var detail = new TextBlock();
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // The detail line collapses when HasDetail is false, so rows without detail show only the
        // title.
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
        BindResource(detail, TextBlock.FontSizeProperty, "BrarivanFontCaption");
        BindResource(detail, TextBlock.ForegroundProperty, "BrarivanText3Brush");
        return detail;
    }

    /// <summary>
    /// textPath is the item property to show, such as "Chip" or "Badge", and callers add the
    /// visibility and class bindings themselves.
    /// </summary>
    private static Border BuildChip(string textPath)
    {
        var chip = new Border { VerticalAlignment = VerticalAlignment.Center };
        chip.Classes.Add("chip");
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        chip.Child = text;
        return chip;
    }

    private static void BindResource(Control target, Avalonia.AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Variants.BulkCreateOptions;

public sealed partial class BulkCreateOptionsPanel : UserControl
{
    /// <summary>
    /// One option card: the option's name, a hint and a remove button on top,
    /// the option's value chips below, then the "more values" and "add value"
    /// buttons and the inline box for typing a new value.
    /// </summary>
    private Control BuildOptionCard()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8,
        };

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(name, 0);
        // Bindings carry no source, so the card takes its values from the DataContext the
        // ItemsControl gives each item.
        name[!TextBlock.TextProperty] = new Binding("Name");
        header.Children.Add(name);

        var hint = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(hint, 1);
        hint.Classes.Add("hint");
        hint[!TextBlock.TextProperty] = new Binding("CountText");
        header.Children.Add(hint);

        var removeIcon = new SymbolIcon { Symbol = Symbol.Dismiss };
        // The icon size follows the BrarivanIconInline resource and updates when that resource
        // changes, not a fixed number.
        removeIcon.Bind(FluentIcons.Avalonia.Internals.GenericIcon.FontSizeProperty,
            removeIcon.GetResourceObservable("BrarivanIconInline"));
        var remove = new Button { Content = removeIcon };
        Grid.SetColumn(remove, 2);
        remove.Classes.Add("chip-cross");
        remove.Click += OnRemoveCard;
        // The button shows only an icon, so screen readers get their name from RemoveName.
        remove[!AutomationProperties.NameProperty] = new Binding("RemoveName");
        header.Children.Add(remove);

        var values = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildValueChipsPanel),
            ItemTemplate = new FuncDataTemplate<OptionValueChip>((chip, _) => BuildValueChip(chip)),
        };
        values[!ItemsControl.ItemsSourceProperty] = new Binding("VisibleValues");

        var addRow = new WrapPanel();
        // The whole row, including "more values", hides while a value is typed and no values are hidden.
        addRow[!Visual.IsVisibleProperty] = new Binding("ShowsAddRow");

        var moreText = new TextBlock();
        moreText[!TextBlock.TextProperty] = new Binding("MoreText");
        var more = new Button { Content = moreText };
        more.Classes.Add("add-chip");
        more[!Visual.IsVisibleProperty] = new Binding("HasMore");
        more.Click += OnMoreValues;
        addRow.Children.Add(more);

        var addIcon = new SymbolIcon { Symbol = Symbol.Add };
        addIcon.Bind(FluentIcons.Avalonia.Internals.GenericIcon.FontSizeProperty,
            addIcon.GetResourceObservable("BrarivanIconInline"));
        var addText = new TextBlock();
        addText[!TextBlock.TextProperty] = new Binding("AddValueText");
        var addContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        addContent.Children.Add(addIcon);
        addContent.Children.Add(addText);
        var add = new Button { Content = addContent };
        add.Classes.Add("add-chip");
        // Enabled and visible are bound separately: CanAddValue can grey the button out while it
        // still shows.
        add[!InputElement.IsEnabledProperty] = new Binding("CanAddValue");
        // The add button and the new-value box bind to the same flag with opposite senses, so
        // exactly one of them shows while a value is being typed or not.
        add[!Visual.IsVisibleProperty] = new Binding("!IsAddingValue");
        add.Click += OnBeginAddValue;
        addRow.Children.Add(add);

        var newValue = new TextBox
        {
            Width = 220,
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxLength = 40,
        };
        newValue[!Visual.IsVisibleProperty] = new Binding("IsAddingValue");
        // Two-way, so typed text reaches NewValueText before the key handler reads it.
        newValue[!TextBox.TextProperty] = new Binding("NewValueText") { Mode = BindingMode.TwoWay };
        newValue[!TextBox.PlaceholderTextProperty] = new Binding("NewValuePlaceholder");
        Capitalise.SetWords(newValue, true);
        newValue.KeyDown += OnNewValueKeyDown;
        // The placeholder doubles as the accessible name, since the box has no visible label.
        newValue[!AutomationProperties.NameProperty] = new Binding("NewValuePlaceholder");

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(header);
        content.Children.Add(values);
        content.Children.Add(addRow);
        content.Children.Add(newValue);

        // The bottom margin of 12 spaces cards apart when they are stacked.
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 12),
            Child = content,
        };
        card.Classes.Add("option-card");
        return card;
    }

    /// <summary>
    /// One option row of the preview: its values, the SKU suggested for it and what happens to it,
    /// tinted when it is added or taken away, with the cross that leaves it out.
    /// </summary>
    private Control BuildOptionRow(OptionRowModel row)
    {
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        name[!TextBlock.TextProperty] = new Binding(nameof(OptionRowModel.Name));
        name.Classes.Set("struck", row.Kind == OptionRowKind.Removed);
        var sku = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        sku.Classes.Add("hint");
        sku[!TextBlock.TextProperty] = new Binding(nameof(OptionRowModel.Sku));
        var action = new TextBlock();
        action.Classes.Add("hint");
        action[!TextBlock.TextProperty] = new Binding(nameof(OptionRowModel.Action));
        action[!Visual.IsVisibleProperty] = new Binding(nameof(OptionRowModel.HasAction));
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(name);
        text.Children.Add(sku);
        text.Children.Add(action);

        var icon = new SymbolIcon { Symbol = Symbol.Dismiss };
        icon.Bind(FluentIcons.Avalonia.Internals.GenericIcon.FontSizeProperty, icon.GetResourceObservable("BrarivanIconInline"));
        // A row already being taken away has nothing to leave out.
        var leaveOut = new Button { Content = icon, Tag = row.Key, VerticalAlignment = VerticalAlignment.Center, IsVisible = row.Kind != OptionRowKind.Removed };
        Grid.SetColumn(leaveOut, 1);
        leaveOut.Classes.Add("chip-cross");
        leaveOut[!AutomationProperties.NameProperty] = new Binding(nameof(OptionRowModel.LeaveOutLabel));
        leaveOut.Click += OnLeaveOut;

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        grid.Children.Add(text);
        grid.Children.Add(leaveOut);
        var cell = new Border { Child = grid };
        cell.Classes.Add("row-cell");
        cell.Classes.Set("added", row.Kind == OptionRowKind.Added);
        cell.Classes.Set("removed", row.Kind == OptionRowKind.Removed);
        return cell;
    }

    /// <summary>One left-out option: its values and the cross that puts it back.</summary>
    private Control BuildLeftOutChip()
    {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text[!TextBlock.TextProperty] = new Binding(nameof(OptionLeftOutChip.LeftOutValues));
        var icon = new SymbolIcon { Symbol = Symbol.Dismiss };
        icon.Bind(FluentIcons.Avalonia.Internals.GenericIcon.FontSizeProperty, icon.GetResourceObservable("BrarivanIconInline"));
        var putBack = new Button { Content = icon };
        putBack.Classes.Add("chip-cross");
        putBack[!TagProperty] = new Binding(nameof(OptionLeftOutChip.Key));
        putBack[!AutomationProperties.NameProperty] = new Binding(nameof(OptionLeftOutChip.PutBackLabel));
        putBack.Click += OnPutBack;
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        content.Children.Add(text);
        content.Children.Add(putBack);
        var token = new Border { Child = content };
        token.Classes.Add("token");
        return token;
    }

    /// <summary>The value chips wrap onto as many lines as the card's width needs.</summary>
    private static Panel? BuildValueChipsPanel() => new WrapPanel();

    /// <summary>
    /// One value chip: a toggle whose check is the value's tick, showing the value's name, the
    /// new mark for a value this screen made, and the sticker code as its tip.
    /// </summary>
    private static Control BuildValueChip(OptionValueChip chip)
    {
        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        name[!TextBlock.TextProperty] = new Binding(nameof(OptionValueChip.Name));
        var mark = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        mark.Classes.Add("hint");
        mark[!TextBlock.TextProperty] = new Binding(nameof(OptionValueChip.NewText));
        mark[!Visual.IsVisibleProperty] = new Binding(nameof(OptionValueChip.HasNewMark));
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(name);
        content.Children.Add(mark);

        var toggle = new Avalonia.Controls.Primitives.ToggleButton { Content = content, DataContext = chip };
        toggle.Classes.Add("value-chip");
        // Two-way, so a click ticks the value and a tick set by the model shows on the chip.
        toggle[!Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty] = new Binding(nameof(OptionValueChip.IsTicked)) { Mode = BindingMode.TwoWay };
        toggle[!ToolTip.TipProperty] = new Binding(nameof(OptionValueChip.Code));
        toggle[!AutomationProperties.NameProperty] = new Binding(nameof(OptionValueChip.Name));
        return toggle;
    }
}

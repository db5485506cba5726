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
        hint[!TextBlock.TextProperty] = new Binding("Hint");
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
        // The button shows only an icon, so screen readers get their name from RemoveLabel.
        remove[!AutomationProperties.NameProperty] = new Binding("RemoveLabel");
        header.Children.Add(remove);

        var values = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildValueChipsPanel),
            ItemTemplate = new FuncDataTemplate<OptionValueChip>((chip, _) => BuildValueChip(chip)),
        };
        values[!ItemsControl.ItemsSourceProperty] = new Binding("Values");

        var addRow = new WrapPanel();
        // The whole row, including "more values", hides when the option cannot take values; the
        // add button is then neither visible nor clickable, whatever CanAddValue says.
        addRow[!Visual.IsVisibleProperty] = new Binding("CanAddValues");

        var moreText = new TextBlock();
        moreText[!TextBlock.TextProperty] = new Binding("MoreValuesLabel");
        var more = new Button { Content = moreText };
        more.Classes.Add("add-chip");
        more[!Visual.IsVisibleProperty] = new Binding("HasMoreValues");
        more.Click += OnMoreValues;
        addRow.Children.Add(more);

        var addIcon = new SymbolIcon { Symbol = Symbol.Add };
        addIcon.Bind(FluentIcons.Avalonia.Internals.GenericIcon.FontSizeProperty,
            addIcon.GetResourceObservable("BrarivanIconInline"));
        var addText = new TextBlock();
        addText[!TextBlock.TextProperty] = new Binding("AddValueLabel");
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

/*
 * Builds one option row in code; every part binds by name to the row's data context: Checked
 * drives the selected look, Title and Description fill the text column, and HasCaps, Rejection and
 * Caps fill the key column.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace TalroVia.Presentation.Keyboard;

/// <summary>Phím tắt đổi được trong Cài đặt. Mỗi phương án chiếm hàng riêng.</summary>
public sealed partial class ShortcutEditList : UserControl
{
    /// <summary>Hàng của một phương án: dấu chọn, tên và mô tả, ghi chú và phím.</summary>
    private Border BuildOptionRow()
    {
        var option = new Border();
        option.Classes.Add("clash-option");
        // The "sel" class is on while Checked is true; the radio uses the same binding, so both
        // stay in step.
        option.BindClass("sel", new Binding("Checked"), null);
        // Passing false means presses a child already marked handled never reach OnOptionPressed.
        option.AddHandler(InputElement.PointerPressedEvent, OnOptionPressed,
            RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

        // With Auto, star, Auto columns, the radio and keys take their natural width while the
        // text takes the rest and wraps.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12d,
        };
        option.Child = grid;

        var radio = new Border { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(radio, 0);
        radio.Classes.Add("clash-radio");
        radio.BindClass("sel", new Binding("Checked"), null);
        grid.Children.Add(radio);

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var title = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap,
        };
        title.Classes.Add("edit-text");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // A dynamic resource lets the title colour follow theme changes.
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrarivanText1Brush"));
        texts.Children.Add(title);

        var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        description.Classes.Add("edit-note");
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        texts.Children.Add(description);

        var keys = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6d,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(keys, 2);
        // When HasCaps is false the whole column hides, the rejection note included.
        keys.Bind(Visual.IsVisibleProperty, new Binding("HasCaps"));
        grid.Children.Add(keys);

        var rejection = new TextBlock();
        rejection.Classes.Add("edit-note");
        rejection.Bind(TextBlock.TextProperty, new Binding("Rejection"));
        keys.Children.Add(rejection);

        // Left-to-right keeps the key sequence in reading order even inside a right-to-left
        // layout.
        var caps = new ShortcutCapsView
        {
            FlowDirection = FlowDirection.LeftToRight,
            VerticalAlignment = VerticalAlignment.Center,
        };
        caps.Bind(ShortcutCapsView.CapsProperty, new Binding("Caps"));
        keys.Children.Add(caps);

        return option;
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalroVia.Presentation.Views;

/// <summary>The section is built in code (<see cref="BuildLayout"/>); these are its list items.</summary>
public sealed partial class DeviceFactsEditorView
{
    private void InitializeComponent() => BuildLayout();

    /// <summary>A variant the device can be moved to, by its label.</summary>
    private static Control BuildVariantChoiceItem()
    {
        var text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        return text;
    }

    /// <summary>A condition in the segmented choice, by its name.</summary>
    private static Control BuildConditionChoiceItem()
    {
        var text = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }

    /// <summary>One warranty cover's end date: its header, the date box with its calendar, and its hint or error.</summary>
    private static Control BuildCoverEndItem()
    {
        var header = new TextBlock { FontWeight = FontWeight.SemiBold };
        header.Bind(TextBlock.TextProperty, new Binding("Header"));
        var date = new DatePickerBox { HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 180 };
        date.Bind(DatePickerBox.RuleProperty, new Binding("Rule"));
        date.Bind(DatePickerBox.TextProperty, new Binding("Text") { Mode = BindingMode.TwoWay });
        date.Bind(DatePickerBox.SelectedDateProperty, new Binding("SelectedDate") { Mode = BindingMode.TwoWay });
        date.Bind(DatePickerBox.PlaceholderProperty, new Binding("Placeholder"));
        date.Bind(DatePickerBox.AccessibleNameProperty, new Binding("Label"));
        date.Bind(DatePickerBox.CalendarLabelProperty, new Binding("CalendarLabel"));
        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        hint.Classes.Add("hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        hint.Bind(IsVisibleProperty, new Binding("HasHint"));
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        error.Classes.Add("warning");
        error.Bind(TextBlock.TextProperty, new Binding("Error"));
        error.Bind(IsVisibleProperty, new Binding("HasError"));
        return new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 8), Children = { header, date, hint, error } };
    }
}

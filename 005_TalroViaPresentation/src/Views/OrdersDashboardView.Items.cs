using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalroVia.Presentation.Views;

/// <summary>The dashboard's list items: a register to filter by, and one payment method's share of the takings.</summary>
public sealed partial class OrdersDashboardView
{
    private static Control BuildRegisterChoiceItem()
    {
        var text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }

    /// <summary>The payment shares stack one under another.</summary>
    private static Panel BuildPaymentSharesPanel() => new StackPanel { Spacing = 10 };

    /// <summary>A method's share: its name, amount and percent on one line, and a bar filled to its fraction.</summary>
    private static Control BuildPaymentShareItem()
    {
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var amount = new TextBlock { FontWeight = FontWeight.SemiBold };
        amount.Classes.Add("tabular");
        amount.Bind(TextBlock.TextProperty, new Binding("Amount"));
        var percent = new TextBlock { MinWidth = 44, TextAlignment = TextAlignment.Right };
        percent.Classes.Add("hint");
        percent.Bind(TextBlock.TextProperty, new Binding("Percent"));
        Grid.SetColumn(amount, 1);
        Grid.SetColumn(percent, 2);
        var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 10, Children = { name, amount, percent } };

        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, MinHeight = 6 };
        bar.Bind(Avalonia.Controls.Primitives.RangeBase.ValueProperty, new Binding("Fraction"));
        var item = new StackPanel { Spacing = 4, Children = { line, bar } };
        item.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Binding("AutomationName"));
        item.Bind(OpacityProperty, new Binding("IsEmpty") { Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, double>(empty => empty ? 0.5 : 1) });
        return item;
    }
}
